/*
 * Plain settable parameter bag the updater reads when applying an update; four string properties
 * start as empty strings, the other strings start as null, and Attempts starts at zero.
 */
namespace MIRARIO.Calc.App.Services.Update;

/// <summary>更新器读取的应用更新参数。</summary>
public sealed class UpdateApplyRequest
{
    public string BackupDirectory { get; set; }

    public string BackupId { get; set; }

    public string DatabasePath { get; set; } = string.Empty;

    public string StationRoot { get; set; }

    public string AppRoot { get; set; }

    public string WorkingDirectory { get; set; }

    public string PackageFile { get; set; } = string.Empty;

    public string FromVersion { get; set; } = string.Empty;

    public string ToVersion { get; set; } = string.Empty;

    public int Attempts { get; set; }
}
