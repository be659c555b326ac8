/*
 * Takes a full offline backup before an update and can later verify it, restore it and prune old
 * ones. Create plans the files first: the open database with its WAL/SHM sidecars, settings,
 * licence files, user templates, optional print-station data and a registry export. It then checks
 * free space and copies each file through a shared-read handle, comparing hashes of source and
 * copy. Next it runs quick_check on each copied database, records program-file baselines, checks
 * the on-disk totals against the manifest and writes manifest.json last. Verify, VerifyProgram,
 * Restore and MarkApplied all read that manifest back. Temporary export files are kept in an
 * instance list that Create's finally block empties.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace MIRARIO.Calc.App.Services.Update;

/// <summary>
/// 升级前完整离线备份。
///
/// 设计要点：
/// - 数据库连同 WAL/SHM 侧车一起复制（只复制 .db 而丢弃正在写入的侧车会默默丢失最后一次保存）。
/// - 复制一律走共享读句柄（FileShare.Read|Write|Delete）：便携版工作法就是直接点开网盘里的案件库，
///   独占读会被对方电脑整份粉碎。复制时对方正在写也不影响：备份记录的是字节快照时刻；
///   硬需求是备份后还原出来的库能开、QuickCheck = ok——无害的 WAL 中途漏拷是 SQLite 崩溃一致性承诺的范畴。
/// - 备份不是快照：它只覆盖"备份那一刻本机一侧的文件"，对方电脑改的文件照片不会被带进备份——
///   还原会把它反向覆盖回去。
/// - 删除只删列出的文件，绝不 Directory.Delete(AppRoot) 整目录——那会抹掉运行日志和打印机驱动。
/// - 清单最后写，写不上清单的备份算不存在。
/// </summary>
public sealed class UpdateBackupService
{
    /// <summary>
    /// One planned copy. Source is the absolute file on this machine and Rel is the forward-slash
    /// path inside the backup folder. Database is set only on a database's main file, never on its
    /// sidecars.
    /// </summary>
    private sealed class BackupItem
    {
        public string Source { get; init; } = string.Empty;
        public string Rel { get; init; } = string.Empty;
        public UpdateDatabaseInfo? Database { get; init; }
    }

    /// <summary>
    /// Result of BuildCopyPlan. Items are copied in list order. Skipped becomes the manifest's skip
    /// list, so a missing optional file is recorded instead of failing the backup.
    /// </summary>
    private sealed class CopyPlan
    {
        public List<BackupItem> Items { get; } = new();
        public List<UpdateSkippedEntry> Skipped { get; } = new();
    }

    /// <summary>
    /// Sits at the top of each backup folder and is excluded from the CountFiles totals, because it
    /// is written after those totals are known.
    /// </summary>
    private const string ManifestFileName = "manifest.json";
    private const string DataFolder = "data";
    private const string StationFolder = "station";
    /// <summary>
    /// Prefix for the user's opened database, so a database named main.db is stored as
    /// "data/db/main.db".
    /// </summary>
    private const string DbFolder = "data/db";
    private const string RegistryFolder = "registry";
    /// <summary>
    /// Appended to the full database file name, for example "main.db" gives "main.db-wal" and
    /// "main.db-shm". Used when planning, in scratch checks and before restoring.
    /// </summary>
    private static readonly string[] DbSidecarSuffixes = { "-wal", "-shm" };

    private readonly UpdatePaths _paths;

    /// <summary>
    /// Restore skips these entries. The match is case-insensitive, so "Registry/x" also counts.
    /// </summary>
    public static bool IsRegistryCopy(string rel)
    {
        return rel.StartsWith("registry/", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Temp files created while planning, currently only the registry export. They must live until
    /// the copy loop has read them, so deletion waits for Create's finally block.
    /// </summary>
    private readonly List<string> _temporaryFiles = new();

    /// <summary>应用根目录（含 MIRARIO.Calc.App.exe）。测试可注入伪目录；默认取进程目录。</summary>
    public string AppRoot { get; set; } = AppContext.BaseDirectory;

    /// <summary>
    /// 是否对每个程序文件算 SHA-256 基线。默认开启。
    /// 复制时漏拷检测（备份文件重新哈希比对）始终开启，不受此开关影响。测试可关闭。
    /// </summary>
    public bool HashProgramFiles { get; set; } = true;

    /// <summary>
    /// Without an argument a default UpdatePaths instance is used for every location and for
    /// logging.
    /// </summary>
    public UpdateBackupService(UpdatePaths? paths = null)
    {
        _paths = paths ?? new UpdatePaths();
    }

    /// <summary>GUI 模式可把站点根显式交进来；不给时按应用根下的 PrintStation 目录判定。</summary>
    public string? StationRoot { get; set; }

    /// <summary>显式指定的备份根目录；为空时使用 UpdatePaths.BackupRoot。</summary>
    public string? BackupRootOverride { get; set; }

    /// <summary>是否同时备份应用随包模板（templates 目录）。</summary>
    public bool IncludeAppTemplates { get; set; }

    public UpdatePaths Paths => _paths;

    /// <summary>
    /// A blank override falls back to UpdatePaths.BackupRoot. A relative override is resolved
    /// against the current working directory.
    /// </summary>
    private string BackupRoot => string.IsNullOrWhiteSpace(BackupRootOverride)
        ? _paths.BackupRoot
        : Path.GetFullPath(BackupRootOverride);

    /// <summary>
    /// Returns a failed result instead of throwing. No folder exists until the database, size and
    /// free-space checks have passed. Once the folder exists, any exception deletes it again.
    /// createdAt fixes the timestamp used for the folder name and for CreatedAt.
    /// </summary>
    public UpdateBackupResult Create(UpdateBackupRequest request, DateTime? createdAt = null)
    {
        ArgumentNullException.ThrowIfNull(request);
        var now = createdAt ?? DateTime.Now;

        if (string.IsNullOrWhiteSpace(request.DatabasePath))
        {
            return UpdateBackupResult.Fail("未指定案件数据库路径，无法备份。");
        }

        var databasePath = Path.GetFullPath(request.DatabasePath);
        if (!File.Exists(databasePath))
        {
            return UpdateBackupResult.Fail($"案件数据库不存在：{databasePath}。请先确认程序启动时打开的库是否被移动或删除。");
        }

        var appRoot = Path.GetFullPath(AppRoot);
        var stationRoot = ResolveStationRoot();

        // 计划：先清点再复制。
        var plan = BuildCopyPlan(databasePath, stationRoot);
        var items = plan.Items;
        var skipped = plan.Skipped;

        // Sizes are taken at planning time. The fixed margin in EnsureFreeSpace is added on top of
        // this sum.
        long requiredBytes = 0;
        foreach (var item in items)
        {
            // A file that disappears between planning and this point aborts the backup before
            // anything is written.
            try { requiredBytes += new FileInfo(item.Source).Length; }
            catch (Exception ex) { return UpdateBackupResult.Fail($"读取文件失败：{item.Source}（{ex.Message}）"); }
        }

        var spaceError = EnsureFreeSpace(BackupRoot, requiredBytes);
        if (spaceError != null)
        {
            return UpdateBackupResult.Fail(spaceError);
        }

        // If the timestamped name already exists, MakeUniqueDirectory adds a numeric or random
        // suffix, so an older backup is never written into.
        var backupDirectory = UpdatePaths.NewBackupDirectory(BackupRoot, request.FromVersion, now);
        backupDirectory = MakeUniqueDirectory(backupDirectory);
        // The final folder name, including any suffix, becomes the BackupId.
        var backupId = Path.GetFileName(backupDirectory);

        // The manifest stays in memory until every check has passed. Skipped is the same list the
        // plan filled.
        var manifest = new UpdateBackupManifest
        {
            BackupId = backupId,
            FromVersion = request.FromVersion ?? string.Empty,
            ToVersion = request.ToVersion ?? string.Empty,
            CreatedAt = now.ToString("o"),
            AppRoot = appRoot,
            StationRoot = stationRoot,
            StationIncluded = stationRoot != null,
            Skipped = skipped
        };

        try
        {
            Directory.CreateDirectory(backupDirectory);

            foreach (var item in items)
            {
                // Rel always uses '/'. It is converted to the local separator only when building a
                // disk path.
                var relativePath = item.Rel.Replace('/', Path.DirectorySeparatorChar);
                var destination = Path.Combine(backupDirectory, relativePath);
                Directory.CreateDirectory(Path.GetDirectoryName(destination)!);

                // 复制前取源文件哈希基线；目标文件读回同一哈希即证明共享读复制没有漏拷。
                var sourceBefore = Sha256File(item.Source);
                CopyFileShared(item.Source, destination);

                // If another machine changes the source between hashing and copying, the digests
                // differ and the whole backup is discarded. The hash stored in the manifest is
                // that of the copy.
                var destinationDigest = Sha256File(destination);
                if (!string.Equals(sourceBefore, destinationDigest, StringComparison.OrdinalIgnoreCase))
                {
                    // 最外层统一删除这份不完整的备份。
                    throw new IOException($"备份副本与原文件不一致：{item.Rel}");
                }

                // Target is the absolute original path, and Restore writes the file back there.
                manifest.Files.Add(new UpdateFileEntry
                {
                    Rel = item.Rel,
                    Target = Path.GetFullPath(item.Source),
                    Bytes = new FileInfo(destination).Length,
                    Sha256 = destinationDigest
                });

                // The info object is the same reference held by the plan item. Filling it here is
                // what later goes into manifest.Databases, with size and hash taken from the copy.
                if (item.Database != null)
                {
                    item.Database.BackupRel = item.Rel;
                    item.Database.Bytes = new FileInfo(destination).Length;
                    item.Database.Sha256 = destinationDigest;
                }
            }

            // 逐库完整性校验（只校验本次实际备份的库）。
            foreach (var item in items)
            {
                if (item.Database == null)
                {
                    continue;
                }

                // Checks the copy in the backup folder, not the live file. WithScratchCopy copies
                // it once more to a temp folder, together with any sidecars that were backed up
                // next to it.
                var (quickCheck, userVersion) = CheckSqliteCopy(Path.Combine(backupDirectory, item.Rel.Replace('/', Path.DirectorySeparatorChar)));
                item.Database.QuickCheck = quickCheck;
                item.Database.UserVersion = userVersion;
                manifest.Databases.Add(item.Database);
                manifest.Database ??= item.Database;  // 主库 = 首个被记录的库（即用户打开的库）

                // A result other than "ok" throws, and the catch block deletes the whole backup
                // folder.
                if (!string.Equals(quickCheck, "ok", StringComparison.OrdinalIgnoreCase))
                {
                    throw new IOException($"数据库完整性校验失败（{item.Rel}）：{quickCheck}");
                }
            }

            // 程序文件基线（升级后用于校验）。应用根下的 PrintStation/ 由站点根单独采集，站点数据目录不计入。
            if (HashProgramFiles)
            {
                // Application files exclude PrintStation/. The station is collected by the second
                // call with the same "PrintStation/" prefix, so a default station under the app
                // root is not counted twice. Only its literal data/ subfolder is left out.
                CollectProgramEntries(appRoot, string.Empty, manifest.Program, rel => !rel.StartsWith("PrintStation/", StringComparison.OrdinalIgnoreCase));
                if (stationRoot != null)
                {
                    CollectProgramEntries(stationRoot, "PrintStation/", manifest.Program, rel => !rel.StartsWith("PrintStation/data/", StringComparison.OrdinalIgnoreCase));
                }
            }

            // 备份完整性门禁：磁盘上实际文件数/字节数必须等于清单记录的预期。
            var (diskFiles, diskBytes) = CountFiles(backupDirectory, ManifestFileName);
            var expectedCount = manifest.Files.Count;
            var expectedBytes = manifest.Files.Sum(f => f.Bytes);
            if (diskFiles != expectedCount || diskBytes != expectedBytes)
            {
                throw new IOException($"备份文件数与预期不符：磁盘 {diskFiles} 个 / {diskBytes} 字节，" +
                                      $"清单 {expectedCount} 个 / {expectedBytes} 字节。");
            }

            // Verify later compares the disk against these totals.
            manifest.FileCount = diskFiles;
            manifest.TotalBytes = diskBytes;
            manifest.ProgramFileCount = manifest.Program.Count;
            manifest.ProgramBytes = manifest.Program.Sum(p => p.Bytes);
            // Null means the update outcome is not yet known; MarkApplied fills it in afterwards.
            manifest.AppliedOk = null;
            // Written last. If this throws, the catch block removes the folder, so ListBackups,
            // which needs a manifest, never shows this attempt.
            WriteManifest(backupDirectory, manifest);

            AppendLog("INFO", $"备份完成 {backupId}：数据 {diskFiles} 个文件 / {FormatBytes(diskBytes)}，" +
                              $"程序 {manifest.ProgramFileCount} 个 / {FormatBytes(manifest.ProgramBytes)}，库 {databasePath}");

            // Pruning runs after the new backup is complete, so the newest backup is always among
            // those kept. Failed deletions are only left uncounted.
            PruneBackups(keep: UpdatePaths.BackupKeep);

            return new UpdateBackupResult { Ok = true, BackupId = backupId, Directory = backupDirectory, Manifest = manifest };
        }
        catch (Exception ex)
        {
            // Deletes only the folder created by this attempt, and swallows any error while doing
            // so.
            TryDeleteDirectory(backupDirectory);
            AppendLog("ERROR", $"备份失败（已清理半成品）：{ex.Message}");
            return UpdateBackupResult.Fail($"备份失败：{ex.Message}");
        }
        finally
        {
            CleanupTemporaryFiles();
        }
    }

    /// <summary>
    /// Each path is deleted on its own. The list is cleared even if some deletes fail, so a
    /// leftover file is not retried.
    /// </summary>
    private void CleanupTemporaryFiles()
    {
        foreach (var path in _temporaryFiles)
        {
            try
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch
            {
                // 临时文件清理失败不影响已完成的备份。
            }
        }
        _temporaryFiles.Clear();
    }

    /// <summary>逐一核对磁盘上的备份文件与清单（大小、哈希）及数据库完整性。不校验 manifest.json 自身。</summary>
    public UpdateVerifyResult Verify(string backupDirectory)
    {
        var manifest = TryReadManifest(backupDirectory, out var readError);
        if (manifest == null)
        {
            return UpdateVerifyResult.Fail(readError ?? "备份清单读取失败。");
        }

        var errors = new List<string>();
        var filesChecked = 0;

        foreach (var entry in manifest.Files)
        {
            var path = Path.Combine(backupDirectory, entry.Rel.Replace('/', Path.DirectorySeparatorChar));
            if (!File.Exists(path))
            {
                errors.Add($"缺少备份文件：{entry.Rel}");
                continue;
            }

            var info = new FileInfo(path);
            if (info.Length != entry.Bytes)
            {
                errors.Add($"备份文件大小不符：{entry.Rel}（实际 {info.Length}，清单 {entry.Bytes}）");
                continue;
            }

            if (!string.Equals(Sha256File(path), entry.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                errors.Add($"备份文件内容不符：{entry.Rel}");
                continue;
            }

            filesChecked++;
        }

        // Reruns quick_check and compares user_version with what Create recorded. For example, a
        // recorded 7 against a read 6 is reported.
        foreach (var database in manifest.Databases)
        {
            var path = Path.Combine(backupDirectory, database.BackupRel.Replace('/', Path.DirectorySeparatorChar));
            if (!File.Exists(path))
            {
                errors.Add($"缺少数据库备份：{database.BackupRel}");
                continue;
            }

            try
            {
                var (quickCheck, userVersion) = CheckSqliteCopy(path);
                if (!string.Equals(quickCheck, "ok", StringComparison.OrdinalIgnoreCase))
                {
                    errors.Add($"数据库完整性校验失败（{database.BackupRel}）：{quickCheck}");
                }

                if (userVersion != database.UserVersion)
                {
                    errors.Add($"数据库版本与清单不符：{database.BackupRel}（实际 {userVersion}，清单 {database.UserVersion}）");
                }
            }
            catch (Exception ex)
            {
                errors.Add($"数据库校验异常（{database.BackupRel}）：{ex.Message}");
            }
        }

        // The total over the whole folder catches stray extra files that no manifest entry would
        // reveal.
        var (count, bytes) = CountFiles(backupDirectory, ManifestFileName);
        if (count != manifest.FileCount || bytes != manifest.TotalBytes)
        {
            errors.Add($"备份内容与清单不符：磁盘 {count} 个 / {bytes} 字节，" +
                       $"清单 {manifest.FileCount} 个 / {manifest.TotalBytes} 字节。");
        }

        return new UpdateVerifyResult { Ok = errors.Count == 0, Errors = errors, FilesChecked = filesChecked };
    }

    /// <summary>升级后校验：安装目录的程序文件必须存在且大小与基线一致。</summary>
    public UpdateVerifyResult VerifyProgram(string backupDirectory)
    {
        var manifest = TryReadManifest(backupDirectory, out var readError);
        if (manifest == null)
        {
            return UpdateVerifyResult.Fail(readError ?? "备份清单读取失败。");
        }

        var errors = new List<string>();
        var programChecked = 0;

        foreach (var entry in manifest.Program)
        {
            // For example "PrintStation/bin/x" maps to the current station root plus "bin/x".
            var path = entry.Rel.StartsWith("PrintStation/", StringComparison.OrdinalIgnoreCase)
                ? Path.Combine(ResolveStationRoot() ?? string.Empty, entry.Rel.Substring("PrintStation/".Length).Replace('/', Path.DirectorySeparatorChar))
                : Path.Combine(manifest.AppRoot, entry.Rel.Replace('/', Path.DirectorySeparatorChar));

            if (!File.Exists(path))
            {
                errors.Add($"程序文件缺失：{entry.Rel}");
                continue;
            }

            var info = new FileInfo(path);
            if (info.Length != entry.Bytes)
            {
                errors.Add($"程序文件大小已变：{entry.Rel}（当前 {info.Length}，备份时 {entry.Bytes}）");
                continue;
            }

            programChecked++;
        }

        return new UpdateVerifyResult { Ok = errors.Count == 0, Errors = errors, ProgramChecked = programChecked };
    }

    /// <summary>
    /// 从备份还原。默认只允许还原"最近一次备份"；还原更早的备份需显式允许。
    /// </summary>
    public UpdateRestoreResult Restore(string backupDirectory, bool allowNonLatest = false)
    {
        var directory = Path.GetFullPath(backupDirectory);
        var latest = FindLatestBackup();
        // With no backups at all, latest is null and the check is skipped. Paths are compared in
        // full form and case-insensitively.
        if (!allowNonLatest && latest != null && !string.Equals(Path.GetFullPath(latest), directory, StringComparison.OrdinalIgnoreCase))
        {
            return UpdateRestoreResult.Fail($"只允许还原最近一次备份（{Path.GetFileName(latest)}）。更早的备份请交技术支持手工处理。");
        }

        // Verify re-hashes every file, so a damaged backup is rejected before any live file is
        // touched.
        var verify = Verify(directory);
        if (!verify.Ok)
        {
            return UpdateRestoreResult.Fail("备份自身校验未通过，已中止还原：" + string.Join("；", verify.Errors));
        }

        var manifest = TryReadManifest(directory, out var readError);
        if (manifest == null)
        {
            return UpdateRestoreResult.Fail("备份清单读取失败。");
        }

        var warnings = new List<string>();
        var restored = 0;

        try
        {
            // Live -wal/-shm files beside each .db target are removed first. SQLite would
            // otherwise replay a leftover log over the restored database. Backed-up sidecars are
            // manifest entries of their own and are copied back by the next loop.
            foreach (var entry in manifest.Files)
            {
                if (!entry.Target.EndsWith(".db", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                foreach (var suffix in DbSidecarSuffixes)
                {
                    var sidecar = entry.Target + suffix;
                    if (File.Exists(sidecar))
                    {
                        File.Delete(sidecar);
                    }
                }
            }

            // Files are restored in manifest order, each overwritten and re-hashed. A mismatch
            // returns failure at once, and files already restored stay in place.
            foreach (var entry in manifest.Files)
            {
                if (IsRegistryCopy(entry.Rel))
                {
                    continue;
                }

                var source = Path.Combine(directory, entry.Rel.Replace('/', Path.DirectorySeparatorChar));
                var destination = entry.Target;
                Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                File.Copy(source, destination, overwrite: true);

                if (!string.Equals(Sha256File(destination), entry.Sha256, StringComparison.OrdinalIgnoreCase))
                {
                    return UpdateRestoreResult.Fail($"还原后校验失败：{entry.Rel}（目标 {destination}）");
                }

                restored++;
            }

            // Files are already in place at this point, so a failed quick_check is only a warning.
            foreach (var database in manifest.Databases)
            {
                var (quickCheck, _) = CheckSqliteCopy(database.TargetPath);
                if (!string.Equals(quickCheck, "ok", StringComparison.OrdinalIgnoreCase))
                {
                    warnings.Add($"还原后数据库校验未通过（{database.TargetPath}）：{quickCheck}");
                }
            }

            AppendLog("INFO", $"数据已还原：{manifest.BackupId}，{restored} 个文件。");
        }
        catch (Exception ex)
        {
            AppendLog("ERROR", $"还原失败：{ex.Message}");
            // Any exception ends up here, including a target file still locked by a running
            // program.
            return UpdateRestoreResult.Fail("还原失败：" + ex.Message + "。请先关闭正在运行的程序后重试。");
        }

        // The exported registry copy exists only as a file in the backup and was never imported
        // above.
        if (File.Exists(Path.Combine(directory, RegistryFolder, "license.reg")))
        {
            warnings.Add("授权注册表副本未自动导入（授权以文件副本为准）；如授权异常，重新启动程序会自动重新拉取。");
        }

        return new UpdateRestoreResult { Ok = true, FilesRestored = restored, Warnings = warnings };
    }

    /// <summary>所有带清单的备份目录，按名称倒序（即按时间倒序）。</summary>
    public IReadOnlyList<string> ListBackups()
    {
        if (!Directory.Exists(BackupRoot))
        {
            return Array.Empty<string>();
        }

        return Directory.GetDirectories(BackupRoot)
            .Where(d => File.Exists(Path.Combine(d, ManifestFileName)))
            .OrderByDescending(d => Path.GetFileName(d), StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>最近一次备份目录；无备份返回 null。</summary>
    public string? FindLatestBackup()
    {
        // Relies on ListBackups' descending order: the first entry is taken as the newest.
        return ListBackups().FirstOrDefault();
    }

    /// <summary>只清理本模块自己的旧备份，至少保留一份。</summary>
    public int PruneBackups(int keep = UpdatePaths.BackupKeep)
    {
        var backups = ListBackups();
        if (backups.Count <= Math.Max(keep, 1))
        {
            return 0;
        }

        var removed = 0;
        foreach (var directory in backups.Skip(Math.Max(keep, 1)))
        {
            if (TryDeleteDirectory(directory))
            {
                removed++;
            }
        }

        if (removed > 0)
        {
            // The message shows keep as passed in, not the value raised to 1.
            AppendLog("INFO", $"清理旧备份 {removed} 份（保留最近 {keep} 份）。");
        }

        return removed;
    }

    /// <summary>升级完成后把"是否成功"回填到清单。</summary>
    public bool MarkApplied(string backupDirectory, bool ok, string? failureReason = null)
    {
        var manifest = TryReadManifest(backupDirectory, out _);
        if (manifest == null)
        {
            return false;
        }

        manifest.AppliedOk = ok;
        manifest.FailureReason = failureReason;
        try
        {
            WriteManifest(backupDirectory, manifest);
            return true;
        }
        catch (Exception ex)
        {
            AppendLog("ERROR", $"回填备份结果失败：{ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Never throws. A missing or unparsable file returns null with error set. A JSON null also
    /// returns null but leaves error null, which callers replace with a generic message.
    /// </summary>
    public UpdateBackupManifest? TryReadManifest(string backupDirectory, out string? error)
    {
        error = null;
        try
        {
            var path = Path.Combine(backupDirectory, ManifestFileName);
            if (!File.Exists(path))
            {
                error = "备份清单不存在：" + path;
                return null;
            }

            return JsonSerializer.Deserialize(File.ReadAllText(path), AppJsonContext.Default.UpdateBackupManifest);
        }
        catch (Exception ex)
        {
            error = "备份清单解析失败：" + ex.Message;
            return null;
        }
    }

    public void AppendLog(string level, string message)
    {
        UpdateLog.Append(_paths, level, message);
    }

    /// <summary>数据库侧车文件一并备份：复制库而丢弃正在写入的 WAL，会静默丢失最后一次保存。</summary>
    private CopyPlan BuildCopyPlan(string databasePath, string? stationRoot)
    {
        var plan = new CopyPlan();
        var items = plan.Items;
        var skipped = plan.Skipped;

        void AddFile(string source, string rel)
        {
            if (!File.Exists(source))
            {
                skipped.Add(new UpdateSkippedEntry { Rel = rel, Reason = "文件不存在" });
                return;
            }

            items.Add(new BackupItem { Source = source, Rel = rel });
        }

        // Lists every file below root, sorted case-insensitively, so the manifest order is the
        // same between runs. For example "sub/x" under the user templates becomes
        // "data/templates/sub/x".
        void AddTree(string root, string relPrefix)
        {
            if (!Directory.Exists(root))
            {
                // Always recorded with exactly one trailing slash, for example "data/templates/".
                skipped.Add(new UpdateSkippedEntry { Rel = relPrefix.TrimEnd('/') + "/", Reason = "目录不存在" });
                return;
            }

            foreach (var file in Directory.GetFiles(root, "*", SearchOption.AllDirectories).OrderBy(p => p, StringComparer.OrdinalIgnoreCase))
            {
                var rel = Path.GetRelativePath(root, file).Replace('\\', '/');
                items.Add(new BackupItem { Source = file, Rel = relPrefix + rel });
            }
        }

        // 程序设置 settings.json
        AddFile(_paths.SettingsFile, "data/settings.json");

        // 账号同步配置（与 settings.json 同级）。
        AddFile(Path.Combine(_paths.AppDataRoot, "style-sync.json"), "data/style-sync.json");

        // 授权文件
        foreach (var file in new[] { "license.dat", "cache.key", "device.key" })
        {
            // Each of the three licence files lands under "data/v5/"; any that are missing are
            // listed as skipped.
            AddFile(Path.Combine(_paths.LicensingDirectory, file), "data/v5/" + file);
        }

        AddTree(_paths.UserTemplateDirectory, "data/templates/");

        // 当前打开的数据库及其侧车。
        AddDatabase(items, databasePath, DbFolder);

        if (stationRoot != null)
        {
            // station.json is both copied and read for overridden data and template locations.
            AddFile(Path.Combine(stationRoot, "station.json"), "station/station.json");
            var (stationData, stationTemplates) = ReadStationLayout(stationRoot);
            var stationDb = Path.Combine(stationData, "station.db");
            AddDatabase(items, stationDb, "station/data");
            AddTree(stationTemplates, "station/templates/");
        }

        if (IncludeAppTemplates)
        {
            AddTree(Path.Combine(Path.GetFullPath(AppRoot), "templates"), "app-templates/");
            if (stationRoot != null)
            {
                AddTree(Path.Combine(stationRoot, "templates"), "app-templates-station/");
            }
        }

        // Runs last. Its temp file is copied like any other item and deleted at the end of Create.
        TryExportRegistry(items, skipped);
        return plan;
    }

    /// <summary>
    /// Adds nothing when the file is missing; Create has already required the user's database to
    /// exist. The main file is added first, then whichever sidecars exist at this moment. Bytes
    /// here is a planning-time size that Create replaces with the copy's size, and Sha256 stays
    /// empty until then.
    /// </summary>
    private static void AddDatabase(List<BackupItem> items, string databasePath, string relFolder)
    {
        if (!File.Exists(databasePath))
        {
            return;
        }

        var fileName = Path.GetFileName(databasePath);
        var rel = relFolder + "/" + fileName;
        var info = new UpdateDatabaseInfo
        {
            TargetPath = Path.GetFullPath(databasePath),
            BackupRel = rel,
            Bytes = new FileInfo(databasePath).Length,
            Sha256 = string.Empty,
            Sidecars = new List<string>()
        };

        items.Add(new BackupItem { Source = databasePath, Rel = rel, Database = info });

        // -wal / -shm 侧车（必须一起备份，见上注释）
        foreach (var suffix in DbSidecarSuffixes)
        {
            // For example a database at D:\cases\main.db with a log gives D:\cases\main.db-wal and
            // rel "data/db/main.db-wal".
            var sidecar = databasePath + suffix;
            if (File.Exists(sidecar))
            {
                var sidecarRel = rel + suffix;
                info.Sidecars.Add(sidecarRel);
                items.Add(new BackupItem { Source = sidecar, Rel = sidecarRel });
            }
        }
    }

    /// <summary>
    /// Defaults are data/ and templates/ under the station root. station.json can override each
    /// through dataDirectory or templateDirectory. Any read or parse error keeps both defaults.
    /// </summary>
    private static (string Data, string Templates) ReadStationLayout(string stationRoot)
    {
        var data = Path.Combine(stationRoot, DataFolder);
        var templates = Path.Combine(stationRoot, "templates");

        try
        {
            var file = Path.Combine(stationRoot, "station.json");
            if (!File.Exists(file))
            {
                return (data, templates);
            }

            using var document = JsonDocument.Parse(File.ReadAllText(file));
            var root = document.RootElement;
            data = ResolveStationFolder(root, "dataDirectory", stationRoot, data);
            templates = ResolveStationFolder(root, "templateDirectory", stationRoot, templates);
        }
        catch
        {
            // 坏的 station.json 不应让备份功能不可用——落回约定的固定位置。
        }

        return (data, templates);
    }

    /// <summary>
    /// The property name is matched case-insensitively and the first string value wins; non-string
    /// values are skipped. Blank falls back, an absolute path is used as is, and a relative one
    /// such as "db" becomes the station root plus "db". A non-object root throws inside
    /// EnumerateObject and ReadStationLayout catches it.
    /// </summary>
    private static string ResolveStationFolder(JsonElement root, string propertyName, string stationRoot, string fallback)
    {
        foreach (var property in root.EnumerateObject())
        {
            if (string.Equals(property.Name, propertyName, StringComparison.OrdinalIgnoreCase)
                && property.Value.ValueKind == JsonValueKind.String)
            {
                var value = property.Value.GetString();
                if (string.IsNullOrWhiteSpace(value))
                {
                    return fallback;
                }

                return Path.IsPathRooted(value) ? value : Path.Combine(stationRoot, value);
            }
        }

        return fallback;
    }

    /// <summary>站点根：GUI 模式显式指定；否则取应用根下的 PrintStation/ 目录。</summary>
    private string? ResolveStationRoot()
    {
        // An explicit root that does not exist is ignored silently and the default is tried.
        if (!string.IsNullOrWhiteSpace(StationRoot) && Directory.Exists(StationRoot))
        {
            return Path.GetFullPath(StationRoot);
        }

        // Null means neither station data nor station program files take part in the backup.
        var fallback = Path.Combine(Path.GetFullPath(AppRoot), "PrintStation");
        if (!Directory.Exists(fallback))
        {
            return null;
        }

        return fallback;
    }

    /// <summary>用系统自带 reg.exe 导出授权注册表副本。</summary>
    private void TryExportRegistry(List<BackupItem> items, List<UpdateSkippedEntry> skipped)
    {
        var regExe = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "reg.exe");
        if (!File.Exists(regExe))
        {
            skipped.Add(new UpdateSkippedEntry { Rel = "registry/license.reg", Reason = "reg.exe 不存在" });
            return;
        }

        var temp = Path.Combine(Path.GetTempPath(), "zgcalc-license-" + Guid.NewGuid().ToString("N") + ".reg");
        try
        {
            using var process = Process.Start(new ProcessStartInfo(regExe)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                ArgumentList = { "export", "HKCU\\Software\\MELSAREL\\MIRARIO.Calc\\v5", temp, "/y" }
            });

            if (process == null)
            {
                skipped.Add(new UpdateSkippedEntry { Rel = "registry/license.reg", Reason = "reg.exe 未能启动" });
                return;
            }

            // Waits up to five seconds and ignores whether the process finished. Reading ExitCode
            // of a process still running throws, and the catch block turns that into a Skipped
            // entry.
            process.WaitForExit(5000);
            if (process.ExitCode != 0 || !File.Exists(temp))
            {
                skipped.Add(new UpdateSkippedEntry { Rel = "registry/license.reg", Reason = $"reg export 退出码 {process.ExitCode}（授权文件副本已单独备份，无影响）" });
                return;
            }

            items.Add(new BackupItem { Source = temp, Rel = "registry/license.reg" });
        }
        catch (Exception ex)
        {
            skipped.Add(new UpdateSkippedEntry { Rel = "registry/license.reg", Reason = "导出异常：" + ex.Message });
        }
        finally
        {
            // The temp file is registered whenever it exists, even after a failed export, so
            // Create's finally block still deletes it.
            if (File.Exists(temp))
            {
                _temporaryFiles.Add(temp);
            }
        }
    }

    /// <summary>采集 root 下经 include 过滤的程序文件基线。</summary>
    private void CollectProgramEntries(string root, string relPrefix, List<UpdateProgramEntry> target, Func<string, bool> include)
    {
        if (!Directory.Exists(root))
        {
            return;
        }

        foreach (var file in Directory.GetFiles(root, "*", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.OrdinalIgnoreCase))
        {
            var rel = relPrefix + Path.GetRelativePath(root, file).Replace('\\', '/');
            if (!include(rel))
            {
                continue;
            }

            var info = new FileInfo(file);
            target.Add(new UpdateProgramEntry
            {
                Rel = rel,
                Bytes = info.Length,
                Sha256 = HashProgramFiles ? Sha256File(file) : string.Empty,
                LastWriteUtc = info.LastWriteTimeUtc.ToString("o")
            });
        }
    }

    /// <summary>
    /// 在数据库的本机临时副本上运行 quick_check 并读取 user_version。
    /// </summary>
    internal static (string QuickCheck, int UserVersion) CheckSqliteCopy(string databasePath)
    {
        return WithScratchCopy(databasePath, connection =>
        {
            using var quickCheck = connection.CreateCommand();
            quickCheck.CommandText = "PRAGMA quick_check;";
            var result = Convert.ToString(quickCheck.ExecuteScalar()) ?? string.Empty;

            using var version = connection.CreateCommand();
            version.CommandText = "PRAGMA user_version;";
            var userVersion = Convert.ToInt32(version.ExecuteScalar());
            return (result, userVersion);
        });
    }

    /// <summary>
    /// Returns -1 when the query raises a SqliteException, for example when the table is missing.
    /// </summary>
    internal static int CountCaseRecords(string databasePath)
    {
        return WithScratchCopy(databasePath, connection =>
        {
            try
            {
                using var command = connection.CreateCommand();
                command.CommandText = "SELECT COUNT(*) FROM case_record;";
                return Convert.ToInt32(command.ExecuteScalar());
            }
            catch (SqliteException)
            {
                // 库结构损坏/旧版无此表：计数无意义，由 quick_check 另行判定。
                return -1;
            }
        });
    }

    /// <summary>源库复制到本机临时目录后在副本上跑 pragma。</summary>
    private static T WithScratchCopy<T>(string databasePath, Func<SqliteConnection, T> action)
    {
        var scratchDirectory = Path.Combine(Path.GetTempPath(), "zgcalc-update-check", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(scratchDirectory);

        try
        {
            var sourceName = Path.GetFileName(databasePath);
            var localCopy = Path.Combine(scratchDirectory, sourceName);

            // WAL 模式下有效改动可能全在已提交的 WAL 侧车里，只复制 .db 会丢。
            CopyFileShared(databasePath, localCopy);
            foreach (var suffix in DbSidecarSuffixes)
            {
                if (File.Exists(databasePath + suffix))
                {
                    CopyFileShared(databasePath + suffix, localCopy + suffix);
                }
            }

            var builder = new SqliteConnectionStringBuilder
            {
                DataSource = localCopy
            };

            using var connection = new SqliteConnection(builder.ToString());
            connection.Open();
            // The using declaration disposes the connection when the try block ends, before the
            // finally block deletes the folder.
            return action(connection);
        }
        finally
        {
            TryDeleteDirectory(scratchDirectory);
        }
    }

    /// <summary>备份数据 + 1.5 GB 固定余量；可用空间不足时返回错误提示。</summary>
    private string? EnsureFreeSpace(string location, long requiredBytes)
    {
        try
        {
            // Falls back to "C:\\" when GetPathRoot returns null.
            var pathRoot = Path.GetPathRoot(Path.GetFullPath(location)) ?? "C:\\";
            var drive = new DriveInfo(pathRoot);
            if (!drive.IsReady)
            {
                return null; // 极端情况放行，实际写入会给出真实错误。
            }

            var free = drive.AvailableFreeSpace;
            var needed = requiredBytes + (1536L << 20); // +1.5 GB 安全余量
            if (free < needed)
            {
                return $"磁盘空间不足：{pathRoot} 剩余 {FormatBytes(free)}，" +
                       $"本次备份与升级至少需要 {FormatBytes(needed)}（含 1.5 GB 安全余量）。请清理空间后重试。";
            }

            return null;
        }
        catch
        {
            return null; // 空间查询失败不阻断备份，实际写入会给出真实错误。
        }
    }

    /// <summary>
    /// Skips only a file with that name directly in root; a copy nested deeper is counted. root
    /// goes through GetFullPath so that a relative root still matches.
    /// </summary>
    private static (int Files, long Bytes) CountFiles(string root, string excludeTopLevelFileName)
    {
        var count = 0;
        long bytes = 0;
        foreach (var file in Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories))
        {
            if (string.Equals(Path.GetFileName(file), excludeTopLevelFileName, StringComparison.OrdinalIgnoreCase)
                && string.Equals(Path.GetDirectoryName(file), Path.GetFullPath(root), StringComparison.OrdinalIgnoreCase))
            {
                continue; // manifest.json 自身不计入基数（它只能在内容和大小都算完后写入）。
            }

            count++;
            bytes += new FileInfo(file).Length;
        }

        return (count, bytes);
    }

    /// <summary>
    /// If X exists, tries X-02 through X-99 in order and returns the first free one. After 98 taken
    /// names it appends six random hex characters.
    /// </summary>
    internal static string MakeUniqueDirectory(string directory)
    {
        if (!Directory.Exists(directory))
        {
            return directory;
        }

        for (var i = 2; i < 100; i++)
        {
            var candidate = directory + "-" + i.ToString("00");
            if (!Directory.Exists(candidate))
            {
                return candidate;
            }
        }

        return directory + "-" + Guid.NewGuid().ToString("N").Substring(0, 6);
    }

    /// <summary>
    /// Overwrites the whole file using the AppJsonContext type info, which keeps the format
    /// identical to what TryReadManifest expects.
    /// </summary>
    private static void WriteManifest(string directory, UpdateBackupManifest manifest)
    {
        Directory.CreateDirectory(directory);
        File.WriteAllText(Path.Combine(directory, ManifestFileName), JsonSerializer.Serialize(manifest, AppJsonContext.Default.UpdateBackupManifest));
    }

    /// <summary>
    /// Returns true when the folder is gone, including when it never existed, and false on any
    /// error.
    /// </summary>
    internal static bool TryDeleteDirectory(string directory)
    {
        try
        {
            if (Directory.Exists(directory))
            {
                Directory.Delete(directory, recursive: true);
            }

            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Returns 64 lowercase hex characters. Verify, Restore and Create compare digests
    /// case-insensitively anyway.
    /// </summary>
    internal static string Sha256File(string path)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete, 1 << 16, FileOptions.SequentialScan);
        return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
    }

    /// <summary>
    /// The source is opened with Read, Write and Delete sharing, so it can be read while another
    /// process writes to it. The destination is truncated or created and held exclusively during
    /// the copy.
    /// </summary>
    internal static void CopyFileShared(string source, string destination)
    {
        using var input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete, 1 << 16, FileOptions.SequentialScan);
        using var output = new FileStream(destination, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 16);
        input.CopyTo(output);
    }

    /// <summary>
    /// Below 1 GiB the value is shown in MB, otherwise in GB, using the current culture's decimal
    /// separator. For example 524288000 gives "500.00 MB" and 1610612736 gives "1.50 GB".
    /// </summary>
    internal static string FormatBytes(long bytes)
    {
        if (bytes < 1L << 30)
        {
            return (bytes / 1048576.0).ToString("0.00") + " MB";
        }

        return (bytes / 1073741824.0).ToString("0.00") + " GB";
    }
}
