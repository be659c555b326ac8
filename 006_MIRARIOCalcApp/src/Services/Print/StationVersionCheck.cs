/*
 * Compares the print station's self-reported version with the client version from
 * DocumentStyleSyncService.AppVersion and turns the outcome into status-bar and detail texts.
 * Evaluate normalizes both strings and returns Unknown when either one is empty. Otherwise it
 * orders them with TemplateStore.CompareVersions. TryConsumeWarning then uses the static
 * _warnShown flag so that, per process, at most one caller gets true for a result that needs
 * attention.
 */
using MIRARIO.Calc.App.Services.Styles;
using MIRARIO.Calc.Rendering;
using MIRARIO.Printing;

namespace MIRARIO.Calc.App.Services.Print;

/// <summary>
/// 客户端版本 与 打印站版本的关系。
/// 本检查只做<b>提醒</b>，不拦截打印。
/// </summary>
public enum StationVersionRelation
{
    /// <summary>版本未知（未配置/尚未联通/响应里没带版本号）：UI 当作「未知」静默处理。</summary>
    Unknown,

    /// <summary>打印站版本与客户端一致：不提醒。</summary>
    Matches,

    /// <summary>打印站版本低于本机客户端：提醒用户升级打印站（本机仍可照常工作）。</summary>
    StationOlder,

    /// <summary>打印站版本高于本机客户端：仅提示。</summary>
    StationNewer
}

/// <param name="Relation">本次判定。</param>
/// <param name="StationVersion">打印站自报版本（已去前导 v、已去构建元数据）；未知时为空串。</param>
/// <param name="ClientVersion">本机客户端版本（同上规范化）。</param>
/// <param name="NeedsAttention">是否需要提醒用户（<see cref="StationVersionRelation.StationOlder"/> /
/// <see cref="StationVersionRelation.StationNewer"/>）。</param>
/// <param name="ShortNote">状态栏尾注，<c>NeedsAttention=false</c> 时为空串。</param>
/// <param name="LongNote">详细说明（为什么要升级/怎么升级），同上为空串。</param>
public sealed record StationVersionCheckResult(
    StationVersionRelation Relation,
    string StationVersion,
    string ClientVersion,
    bool NeedsAttention,
    string ShortNote,
    string LongNote);

/// <summary>
/// 判定打印站版本与本机客户端版本是否相当。
/// </summary>
public static class StationVersionCheck
{
    /// <summary>
    /// 0 means no warning has been shown yet and 1 means one has. It changes only through
    /// Interlocked calls and stays 1 for the life of the process unless ResetWarningForTests runs.
    /// </summary>
    private static int _warnShown;

    /// <summary>
    /// 纯计算版本关系；不做任何 I/O。任一版本为空时
    /// 返回 <see cref="StationVersionRelation.Unknown"/>。
    /// </summary>
    public static StationVersionCheckResult Evaluate(string? stationVersion)
    {
        // Both sides go through Normalize, so "v1.4.2+abc" and "1.4.2" compare as the same text
        // "1.4.2".
        string clientVersion = Normalize(DocumentStyleSyncService.AppVersion);
        string station = Normalize(stationVersion);

        // A station that reports no version, or only build metadata such as "+abc", normalizes to
        // empty and yields Unknown with no notes.
        if (station.Length == 0 || clientVersion.Length == 0)
        {
            return new StationVersionCheckResult(
                StationVersionRelation.Unknown,
                station,
                clientVersion,
                NeedsAttention: false,
                ShortNote: string.Empty,
                LongNote: string.Empty);
        }

        // The code reads a negative diff as the station being lower than the client and a positive
        // one as higher.
        int diff = TemplateStore.CompareVersions(station, clientVersion);
        if (diff == 0)
        {
            return new StationVersionCheckResult(
                StationVersionRelation.Matches,
                station,
                clientVersion,
                NeedsAttention: false,
                ShortNote: string.Empty,
                LongNote: string.Empty);
        }

        // For example, station "1.3.0" against client "1.4.0" takes the older branch, and the
        // short note names both versions with a "v" prefix added back.
        bool stationOlder = diff < 0;
        string shortNote = stationOlder ? $"（打印站 v{station} 比本机客户端 v{clientVersion} 旧，建议升级）" :
                                                  $"（打印站 v{station} 比本机客户端 v{clientVersion} 新）";
        string detail = stationOlder ? "这台打印站的版本比本机客户端旧。\n\n" +
                                        "打印站与客户端是配套发行的，版本差得太远时，可能出现：\n" +
                                        "  · 新版客户端用到的新文书样式，旧打印站里没有（打印时会报「缺少模板」）；\n" +
                                        "  · 排版细节以打印站里的模板为准，和界面上看到的预览可能有出入。\n\n" +
                                        "本次打印不受影响，可以照常继续。\n" +
                                        "要彻底解决，请在这台打印机所连的电脑上安装最新版打印站（官网首页有下载入口）。" :
                                                  "这台打印站的版本比本机客户端新。\n\n" +
                                                  "通常是打印站先升了、客户端还没升。一般不影响打印；\n" +
                                                  "若打印出来的版式与界面预览对不上，请把本机客户端升级到同一版本。\n\n" +
                                                  "本次打印不受影响，可以照常继续。";

        return new StationVersionCheckResult(
            stationOlder ? StationVersionRelation.StationOlder : StationVersionRelation.StationNewer,
            station,
            clientVersion,
            NeedsAttention: true,
            ShortNote: shortNote,
            LongNote: detail);
    }

    /// <summary>
    /// 进程内只提醒一次：若判定为需要提醒且此前尚未提醒过，返回 true。
    /// </summary>
    public static bool TryConsumeWarning(StationVersionCheckResult result)
    {
        ArgumentNullException.ThrowIfNull(result);

        // Results that need no attention never touch the flag, so an earlier Unknown or Matches
        // result still leaves the single warning available for a later mismatch.
        if (!result.NeedsAttention)
        {
            return false;
        }

        // CompareExchange 保证并发下只有一个调用者拿到 0→1 的机会
        return Interlocked.CompareExchange(ref _warnShown, 1, 0) == 0;
    }

    /// <summary>仅单元测试用：把一次性提醒重置为未弹状态。</summary>
    internal static void ResetWarningForTests() => Interlocked.Exchange(ref _warnShown, 0);

    /// <remarks>
    /// 规范化：去构建元数据（+ 之后的部分）、去前导 v/V。
    /// </remarks>
    internal static string Normalize(string? version)
    {
        // Null, empty or whitespace input becomes an empty string, which Evaluate treats as
        // unknown.
        if (string.IsNullOrWhiteSpace(version))
        {
            return string.Empty;
        }

        string trimmed = version.Trim();
        // Everything from the first '+' on is dropped, for example "2.0.1+build.7" becomes
        // "2.0.1".
        int plus = trimmed.IndexOf('+');
        if (plus >= 0)
        {
            trimmed = trimmed[..plus];
        }
        // Trims again because the text before '+' may end in spaces, as in "1.2 +x".
        trimmed = trimmed.Trim();

        // The length check keeps a lone "v" as it is, so it is not reduced to an empty string. For
        // example, " V2.0.1 " ends up as "2.0.1".
        if (trimmed.Length > 1 && trimmed[0] is 'v' or 'V')
        {
            trimmed = trimmed[1..];
        }

        return trimmed.Trim();
    }
}
