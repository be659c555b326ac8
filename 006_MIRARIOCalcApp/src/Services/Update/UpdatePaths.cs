namespace MIRARIO.Calc.App.Services.Update;

/// <summary>
/// 解析便携更新使用的路径：状态、日志、暂存与备份都位于 <c>%APPDATA%/MIRARIO.Calc/update/</c> 下
/// （便携引导器读 <c>update/pending.json</c> 与 <c>update/update.cmd</c>）。
/// </summary>
public sealed class UpdatePaths
{
    /// <summary>保留最近 N 个备份；&gt;N 时删最旧。</summary>
    public const int BackupKeep = 3;

    /// <summary>保留最近 N 个下载的安装包。</summary>
    public const int InstallerKeep = 2;

    /// <summary>清理历史时为当前活跃包 + 目标包留出的最小磁盘空间。</summary>
    public const long MinFreeBytes = 1610612736L; // 1.5 GiB

    private readonly string _appDataRoot;

    /// <param name="appDataRoot">
    /// 状态/历史的根目录。未显式传入或空白时回退到 <c>%APPDATA%/MIRARIO.Calc</c>。
    /// </param>
    public UpdatePaths(string? appDataRoot = null)
    {
        // An explicit root is made absolute once, so a relative path resolves against the current
        // directory at construction time.
        _appDataRoot = string.IsNullOrWhiteSpace(appDataRoot)
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MIRARIO.Calc")
            : Path.GetFullPath(appDataRoot);
    }

    /// <summary>全局数据目录 <c>%APPDATA%\MIRARIO.Calc</c> / Global data folder <c>%APPDATA%\MIRARIO.Calc</c>.</summary>
    public string AppDataRoot => _appDataRoot;

    /// <summary>升级状态目录：<c>%APPDATA%/MIRARIO.Calc/update</c>。</summary>
    public string UpdateRoot => Path.Combine(_appDataRoot, "update");

    /// <summary>升级前数据库 + 配置快照的备份目录（<c>update/backup/</c>）。 / Pre-update database snapshot root (update/backup), kept separate from the pre-install snapshot.</summary>
    public string BackupRoot => Path.Combine(UpdateRoot, "backup");

    /// <summary>下载升级包的暂存目录（<c>update/staging/&lt;版本&gt;/</c>）。 / Staging root for downloaded packages.</summary>
    public string StagingRoot => Path.Combine(UpdateRoot, "staging");

    /// <summary>清单声明的安装包（<c>update/installers/</c>）。 / Installer descriptor root (<c>update/installers/</c>).</summary>
    public string InstallerRoot => Path.Combine(UpdateRoot, "installers");

    /// <summary>装前快照目录根（UpdateRoot\install-backup，与 StagingRoot 解耦）/ Pre-replacement snapshot root (UpdateRoot\install-backup).</summary>
    public string InstallBackupRoot => Path.Combine(UpdateRoot, "install-backup");

    /// <summary>即将覆盖安装标记文件 / Marker file telling that the installer update is imminent.</summary>
    public string PrepareExitMarkerFile => Path.Combine(UpdateRoot, "prepare-exit.marker");

    /// <summary>便携更新日志（<c>update/_update.log</c>）。 / Update log (update/_update.log), the single log UpdateLog appends to.</summary>
    public string LogFile => Path.Combine(UpdateRoot, "_update.log");

    /// <summary>更新请求清单文件路径 / Path to the update request manifest.</summary>
    public string PendingFile => Path.Combine(UpdateRoot, "pending.json");

    /// <summary>就绪标记文件路径 / Path to the ready marker file.</summary>
    public string ReadyFile => Path.Combine(UpdateRoot, "ready.ok");

    /// <summary>UpdateState 状态文件路径 / Path to the UpdateState file.</summary>
    public string StateFile => Path.Combine(UpdateRoot, "state.json");

    /// <summary>安装批处理脚本绝对路径 / Absolute path to the installer batch script.</summary>
    public string ScriptFile => Path.Combine(UpdateRoot, "update.cmd");

    /// <summary>回退请求文件路径 / Path to the rollback request file.</summary>
    public string RollbackRequestFile => Path.Combine(UpdateRoot, "rollback.req");

    /// <summary>设置文件</summary>
    public string SettingsFile => Path.Combine(_appDataRoot, "settings.json");

    /// <summary>本地凭据根目录（<c>%APPDATA%/MIRARIO.Calc/v5</c>）。 / Local credential folder AppData/MIRARIO.Calc/v5.</summary>
    public string LicensingDirectory => Path.Combine(_appDataRoot, "v5");

    /// <summary>用户模板目录（<c>%APPDATA%/MIRARIO.Calc/templates</c>）。 / Default user-template folder (AppData/MIRARIO.Calc/templates).</summary>
    public string UserTemplateDirectory => Path.Combine(_appDataRoot, "templates");

    /// <summary>新建备份目录（<see cref="BackupRoot"/> 下）。 / New snapshot directory named <c>&lt;sanitized-version&gt;-&lt;yyyyMMdd-HHmmss&gt;</c> under BackupRoot.</summary>
    public string NewBackupDirectory(string fromVersion, DateTime createdAt)
        => NewBackupDirectory(BackupRoot, fromVersion, createdAt);

    /// <summary>新建备份目录（<c>&lt;root&gt;\&lt;版本&gt;-yyyyMMdd-HHmmss</c>）。 / New snapshot directory inside <paramref name="root"/>.</summary>
    public static string NewBackupDirectory(string root, string fromVersion, DateTime createdAt)
        => Path.Combine(Path.GetFullPath(root), SanitizeSegment(fromVersion) + "-" + createdAt.ToString("yyyyMMdd-HHmmss"));

    /// <summary>新的 <c>_previous</c> 包目录路径 / Path of a new <c>_previous</c> package folder.</summary>
    public static string NewPreviousDirectory(string appRoot, string fromVersion)
        => Path.Combine(Path.GetFullPath(appRoot), "_previous", SanitizeSegment(fromVersion));

    /// <summary>清理路径片段 / Sanitize a path segment.</summary>
    public static string SanitizeSegment(string? value)
    {
        // Blank input gives "unknown", so the result is never an empty path segment.
        if (string.IsNullOrWhiteSpace(value))
            return "unknown";
        var sb = new System.Text.StringBuilder(value.Length);
        foreach (var ch in value)
            sb.Append(char.IsLetterOrDigit(ch) || ch == '-' || ch == '.' || ch == '_' ? ch : '_');
        // Trimming '.' and '_' at both ends prevents "." or ".." segments. Example: "../x" becomes
        // ".._x", then "x". "..." becomes "unknown".
        var cleaned = sb.ToString().Trim('.', '_');
        return cleaned.Length == 0 ? "unknown" : cleaned;
    }
}
