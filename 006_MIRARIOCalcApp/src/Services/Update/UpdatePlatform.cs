/*
 * Chooses labels, tips and hints for the update entry. Each switchable member depends on
 * CanSelfUpdate, which is true only on Windows.
 */
namespace MIRARIO.Calc.App.Services.Update;

/// <summary>
/// 本平台的升级方式：Windows 由 update.cmd 自动升级；其它系统只提示手动安装。
/// </summary>
public static class UpdatePlatform
{
    /// <summary>只有 Windows 有升级脚本（update.cmd）。</summary>
    public static bool CanSelfUpdate => OperatingSystem.IsWindows();

    public static string EntryText => CanSelfUpdate ? "检查更新" : "获取新版本";

    public static string EntryTip => CanSelfUpdate
        ? "检查新版本；升级前自动体检并备份案件数据，关闭程序后完成升级"
        : "查看是否有新版本；本系统需下载安装包手动安装";

    public static string ApplyText => CanSelfUpdate ? "立即更新" : "前往下载";

    /// <summary>
    /// The same hint text is returned on every platform.
    /// </summary>
    public static string ManualInstallHint =>
        "本系统不支持自动升级：请点「前往下载」获取新版安装包，关闭本程序后手动安装。案件数据保存在用户目录，安装不会改动。";
}
