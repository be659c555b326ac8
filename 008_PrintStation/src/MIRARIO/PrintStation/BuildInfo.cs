/*
 * Derives a display version, a full version string and a build time from the executing assembly.
 * The version falls back from the informational-version attribute to the assembly version, then to
 * "1.0.0". SplitVersion cuts that string at the first plus sign.
 */
using System.Reflection;

namespace MIRARIO.PrintStation;

/// <summary>
/// 构建版本与构建时间，供启动横幅、菜单信息、托盘提示共用，避免各处各写一份。
/// </summary>
/// <remarks>
/// 版本依据 InformationalVersion；取不到时才退回 Assembly.GetName().Version。
/// </remarks>
public static class BuildInfo
{
    /// <summary>显示用版本号，形如 3.15.1。"v" 由各端自行拼接。</summary>
    public static string Version => SplitVersion(InformationalVersion).Version;

    /// <summary>完整版本字符串，含提交 SHA。</summary>
    public static string FullVersion => InformationalVersion;

    /// <summary>
    /// Recomputed on every access, so Version and FullVersion always come from the same source
    /// chain.
    /// </summary>
    private static string InformationalVersion =>
        Assembly.GetExecutingAssembly().GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
        ?? Assembly.GetExecutingAssembly().GetName().Version?.ToString()
        ?? "1.0.0";

    /// <summary>
    /// 拆出 SemVer 核心版本与提交 SHA。
    /// </summary>
    /// <remarks>
    /// 无 "+" 时 SHA 为空。
    /// </remarks>
    internal static (string Version, string? Commit) SplitVersion(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return ("1.0.0", null);
        var plus = raw.IndexOf('+');
        // A plus at index zero is not split, so "+abc" comes back whole. "3.15.1+abc" gives
        // ("3.15.1", "abc"), and "3.15.1+" gives a null commit.
        return plus > 0
            ? (raw[..plus], plus + 1 < raw.Length ? raw[(plus + 1)..] : null)
            : (raw, null);
    }

    /// <summary>本程序集文件的最后写入时间（UTC），文件不存在时返回 MinValue。</summary>
    public static DateTimeOffset BuildTime
    {
        get
        {
            var location = Assembly.GetExecutingAssembly().Location;
            // An empty Location makes File.Exists false, so MinValue is returned instead of
            // throwing.
            return File.Exists(location)
                ? File.GetLastWriteTimeUtc(location)
                : DateTimeOffset.MinValue;
        }
    }
}
