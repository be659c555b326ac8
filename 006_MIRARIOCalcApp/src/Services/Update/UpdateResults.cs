/*
 * Result and request shapes for backup, verify, restore and install steps. Each result carries Ok
 * and a static Fail factory that sets Ok false and records the message.
 */
namespace MIRARIO.Calc.App.Services.Update;

/// <summary>升级前备份的参数。</summary>
public sealed class UpdateBackupRequest
{
    public string? DatabasePath { get; set; }
    public string FromVersion { get; set; } = string.Empty;
    public string ToVersion { get; set; } = string.Empty;
}

public sealed class UpdateBackupResult
{
    public bool Ok { get; set; }
    public string? Message { get; set; }
    public string BackupId { get; set; } = string.Empty;
    public string? Directory { get; set; }
    public UpdateBackupManifest? Manifest { get; set; }

    /// <summary>
    /// BackupId stays empty and Directory null on failure.
    /// </summary>
    public static UpdateBackupResult Fail(string message) => new() { Ok = false, Message = message };
}

public sealed class UpdateVerifyResult
{
    public bool Ok { get; set; }
    public List<string> Errors { get; set; } = new();
    public int FilesChecked { get; set; }
    public int ProgramChecked { get; set; }

    /// <summary>
    /// The message becomes the only entry in Errors.
    /// </summary>
    public static UpdateVerifyResult Fail(string message) => new() { Ok = false, Errors = [message] };
}

public sealed class UpdateRestoreResult
{
    public bool Ok { get; set; }
    public string? Message { get; set; }
    public int FilesRestored { get; set; }
    public List<string> Warnings { get; set; } = new();

    public static UpdateRestoreResult Fail(string message) => new() { Ok = false, Message = message };
}

/// <summary>--backup-for-install 的结果。</summary>
public sealed class UpdateInstallSnapshotResult
{
    public bool Ok { get; set; }
    public string? Message { get; set; }
    public string? Directory { get; set; }
    /// <summary>-1 = 读不出案件数。</summary>
    public int CaseRecordCount { get; set; }
    public string? DatabasePath { get; set; }

    public static UpdateInstallSnapshotResult Fail(string message) => new() { Ok = false, Message = message };
}

/// <summary>--verify-after-install 的结果。</summary>
public sealed class UpdateInstallVerifyResult
{
    public bool Ok { get; set; }
    public string? Message { get; set; }
    /// <summary>
    /// Get-only lists; Fail puts the message in both Message and Errors.
    /// </summary>
    public List<string> Errors { get; } = new();
    public List<string> Notes { get; } = new();
    public int FilesChecked { get; set; }
    /// <summary>
    /// Both counts start at -1, the same value CaseRecordCount uses for an unreadable count, so a
    /// result that never sets them does not read as zero cases.
    /// </summary>
    public int CasesBefore { get; set; } = -1;
    public int CasesAfter { get; set; } = -1;

    public static UpdateInstallVerifyResult Fail(string message)
    {
        var result = new UpdateInstallVerifyResult { Ok = false, Message = message };
        result.Errors.Add(message);
        return result;
    }
}
