/*
 * Settable data describing one update: versions, package and backup locations, database and root
 * paths, and an attempt count. String properties without initializers start as null.
 */
namespace MIRARIO.Calc.App.Services.Update;

/// <summary>
/// 主窗口退出后由辅助器完成复制和老版本恢复的计划。
/// </summary>
public sealed class UpdateApplyRequest
{
    public string BackupId { get; set; }

    public string FromVersion { get; set; } = string.Empty;

    public string ToVersion { get; set; } = string.Empty;

    public string BackupDirectory { get; set; }

    public string PackageFile { get; set; } = string.Empty;

    public string DatabasePath { get; set; } = string.Empty;

    public string StationRoot { get; set; }

    public string AppRoot { get; set; }

    public string WorkingDirectory { get; set; }

    public int Attempts { get; set; }
}
