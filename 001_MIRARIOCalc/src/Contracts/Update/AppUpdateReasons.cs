/*
 * Fixed reason codes the update check can return, the field names listed as signed, and
 * user-facing Chinese text for each reason.
 */
namespace MIRARIO.Calc.Contracts.Update;

/// <summary>
/// <c>updateAvailable=false</c> 时服务器给的原因码。
/// </summary>
public static class AppUpdateReasons
{
    public const string NoRelease = "no-release";
    public const string UpToDate = "up-to-date";
    public const string NewerVersion = "newer-version";
    public const string Mandatory = "mandatory";
    public const string RolloutExcluded = "rollout-excluded";
    public const string NotModified = "not-modified";

    /// <summary>参与签名的字段清单。</summary>
    public static readonly string[] SignedFields =
    {
        "version", "url", "setupUrl", "sha256", "bytes", "minVersion", "mandatory", "rolloutPercent", "publishedAt"
    };

    /// <summary>
    /// UpToDate and NotModified share the same message; an unknown non-blank code is echoed back,
    /// and a null or blank one gets a generic message.
    /// </summary>
    public static string Describe(string? reason) => reason switch
    {
        NoRelease => "服务器上还没有正式发布版本。",
        UpToDate => "已是最新版本。",
        NewerVersion => "发现新版本。",
        Mandatory => "本次为强制更新，请尽快完成升级。",
        RolloutExcluded => "新版本正在分批推送，本机还未轮到（可稍后再试）。",
        NotModified => "已是最新版本。",
        _ when !string.IsNullOrWhiteSpace(reason) => $"服务器返回：{reason}",
        _ => "服务器未说明原因。"
    };
}
