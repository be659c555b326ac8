/*
 * Plain data holders describing one update backup. The manifest class gathers lists of the three
 * entry types plus a separate primary Database entry. Every property is settable, and the
 * non-nullable strings and lists start as empty values, so a partly filled object holds no null in
 * those fields.
 */
namespace MIRARIO.Calc.App.Services.Update;

/// <summary>备份里的一份数据文件：相对路径、原位置、大小与 SHA-256。</summary>
public sealed class UpdateFileEntry
{
    /// <summary>
    /// Path of the file relative to the backup directory, paired with Target, its original
    /// location.
    /// </summary>
    public string Rel { get; set; } = string.Empty;
    public string Target { get; set; } = string.Empty;
    public long Bytes { get; set; }
    public string Sha256 { get; set; } = string.Empty;
}

/// <summary>程序文件基线（升级后核对用）。</summary>
public sealed class UpdateProgramEntry
{
    public string Rel { get; set; } = string.Empty;
    public long Bytes { get; set; }
    public string Sha256 { get; set; } = string.Empty;
    public string LastWriteUtc { get; set; } = string.Empty;
}

/// <summary>清点时跳过的项及原因。</summary>
public sealed class UpdateSkippedEntry
{
    public string Rel { get; set; } = string.Empty;
    public string Reason { get; set; } = string.Empty;
}

/// <summary>备份里的一个 SQLite 库：原位置、副本位置、侧车与完整性结果。</summary>
public sealed class UpdateDatabaseInfo
{
    public string TargetPath { get; set; } = string.Empty;
    public string BackupRel { get; set; } = string.Empty;
    public long Bytes { get; set; }
    public string Sha256 { get; set; } = string.Empty;
    /// <summary>
    /// Names of the SQLite sidecar files kept with this database copy; the list starts empty.
    /// </summary>
    public List<string> Sidecars { get; set; } = new();
    /// <summary>
    /// Integrity check text for the copy; other code here treats "ok" (case-insensitive) as a pass
    /// and any other text as a failure.
    /// </summary>
    public string QuickCheck { get; set; } = string.Empty;
    public int UserVersion { get; set; }
}

/// <summary>备份目录里的 manifest.json。</summary>
public sealed class UpdateBackupManifest
{
    public string BackupId { get; set; } = string.Empty;
    public string FromVersion { get; set; } = string.Empty;
    public string ToVersion { get; set; } = string.Empty;
    /// <summary>本地时间，"o" 格式。</summary>
    public string CreatedAt { get; set; } = string.Empty;
    public string AppRoot { get; set; } = string.Empty;
    public string? StationRoot { get; set; }
    /// <summary>
    /// Tells whether station data was backed up, separately from whether StationRoot is set.
    /// </summary>
    public bool StationIncluded { get; set; }
    public List<UpdateFileEntry> Files { get; set; } = new();
    public List<UpdateDatabaseInfo> Databases { get; set; } = new();
    /// <summary>主库（用户打开的库）。</summary>
    public UpdateDatabaseInfo? Database { get; set; }
    public List<UpdateProgramEntry> Program { get; set; } = new();
    public List<UpdateSkippedEntry> Skipped { get; set; } = new();
    /// <summary>
    /// FileCount, TotalBytes and the program totals are stored values, not computed from the lists
    /// here, so whoever fills the lists must set them too.
    /// </summary>
    public int FileCount { get; set; }
    public long TotalBytes { get; set; }
    public int ProgramFileCount { get; set; }
    public long ProgramBytes { get; set; }
    /// <summary>升级结果：null = 尚未知道。</summary>
    public bool? AppliedOk { get; set; }
    /// <summary>
    /// Explains a failed outcome recorded in AppliedOk.
    /// </summary>
    public string? FailureReason { get; set; }
}
