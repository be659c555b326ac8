/*
 * Snapshots the case database, settings and the program directory's templates before an overwrite
 * install, then checks after the install that this data came through unchanged. Create checks the
 * program directory and resolves the database path from settings. It then has UpdateBackupService
 * copy the data into the install-backup root without hashing program files, and verifies that copy
 * at once; any failure comes back as Fail. Verify later reads the snapshot manifest and collects
 * every mismatch into one error list instead of stopping at the first. The two methods share only
 * the UpdatePaths instance and the snapshot directory that Create returns and Verify is given.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace MIRARIO.Calc.App.Services.Update;

/// <summary>
/// 覆盖安装快照：安装前把案件库、设置与程序目录里的模板写进独立快照目录
/// （AppData/MIRARIO.Calc/update/install-backup/），并立即自检快照是否一致；快照不通过就不安装。
/// 安装完成后由 <see cref="Verify"/> 再核对一次数据没丢。
/// </summary>
public sealed class UpdateInstallSnapshotService
{
    /// <summary>
    /// Root for the settings file, the install-backup root and the AppData root used to resolve the
    /// database; both phases must see the same one.
    /// </summary>
    private readonly UpdatePaths _paths;

    public UpdateInstallSnapshotService(UpdatePaths? paths = null)
    {
        _paths = paths ?? new UpdatePaths();
    }

    /// <summary>
    /// 读取安装流程传入的程序目录（<paramref name="appRoot"/>）和设置里的案件库路径，
    /// 生成装前快照；完成后自检，失败返回 Fail（安装流程会中止）。
/// </summary>
/// <param name="appRoot">
/// 受安装程序影响的程序目录。快照要覆盖本次安装会替换/新增的内置数据，所以模板直接从这里读。
/// </param>
public UpdateInstallSnapshotResult Create(string appRoot)
{
        // Blank input is rejected before GetFullPath, which throws on an empty path.
        if (string.IsNullOrWhiteSpace(appRoot))
            return UpdateInstallSnapshotResult.Fail("未指定程序目录，无法做装前快照。");
        string normalizedAppRoot;
        try
        {
            // GetFullPath can throw on malformed paths; the catch turns that into a Fail message
            // so the install flow gets a result instead of an exception.
            normalizedAppRoot = Path.GetFullPath(appRoot);
        }
        catch (Exception ex)
        {
            return UpdateInstallSnapshotResult.Fail($"程序目录无效：{appRoot}（{ex.Message}）");
        }
        if (!Directory.Exists(normalizedAppRoot))
            return UpdateInstallSnapshotResult.Fail(
                "程序目录不存在：" + normalizedAppRoot + "，无法做装前快照。");
        // Never null: a missing or unparsable settings file yields a default AppSettings, whose
        // DatabasePath is passed to the resolver as it stands.
        var settings = ReadSettings();
        // 按设置解析当前案件库路径。
        var databasePath = DatabasePathResolver.Resolve(null, settings.DatabasePath, normalizedAppRoot, _paths.AppDataRoot);
        // 快照不哈希程序文件，但带上程序目录里的模板。
        var service = new UpdateBackupService(_paths)
        {
            AppRoot = normalizedAppRoot,
            StationRoot = Path.Combine(normalizedAppRoot, "PrintStation"),
            HashProgramFiles = false,
            IncludeAppTemplates = true,
            BackupRootOverride = _paths.InstallBackupRoot,
        };
        // FromVersion is the running version with any "+" suffix removed; ToVersion is passed
        // empty.
        var backup = service.Create(new UpdateBackupRequest
        {
            DatabasePath = databasePath,
            FromVersion = CurrentVersion(),
            ToVersion = string.Empty,
        });
        // A null Directory counts as failure even when Ok is true, because the self-check and the
        // later Verify both need the snapshot path.
        if (!backup.Ok || backup.Directory is null)
            return UpdateInstallSnapshotResult.Fail(backup.Message ?? "装前快照失败。");

        // 自检：刚拷好的快照必须能通过校验。
        var integrity = service.Verify(backup.Directory);
        if (!integrity.Ok)
        {
            // The reason is logged before returning so the install log records why the install was
            // blocked.
            service.AppendLog("ERROR", "装前快照自检未通过，已阻止安装：" + string.Join("；", integrity.Errors));
            return UpdateInstallSnapshotResult.Fail(
                "装前快照自检未通过，已中止安装以防数据丢失：" + string.Join("；", integrity.Errors));
        }

        // Either -1 (database file missing or the count threw) or the row count; here it is only
        // logged and returned, never compared.
        var casesBefore = SafeCountCases(databasePath);
        service.AppendLog("INFO",
            $"覆盖安装装前快照完成：{Path.GetFileName(backup.Directory)}，" +
            $"案件 {casesBefore} 条，库 {databasePath}，程序目录 {normalizedAppRoot}");
        // The caller keeps Directory so it can hand it to Verify after the installer runs.
        return new UpdateInstallSnapshotResult
        {
            Ok = true,
            Directory = backup.Directory,
            CaseRecordCount = casesBefore,
            DatabasePath = databasePath,
        };
}

    /// <summary>
    /// 安装后核对：参照物是装前快照目录里的清单与拷贝，安装动作没碰过它。核对六项：
    /// ① 每个数据文件还在、SHA256 与快照一致；② 案件库案件数没减少；③ 案件库完整性没坏；
    /// ④ 案件库版本没回退；⑤ 证照/站点/默认登记人等设置没变；⑥ 客户端主程序还在。
    /// 六项全过才算通过；否则把不一致写进安装日志并把错误清单给调用方。
    /// </summary>
    public UpdateInstallVerifyResult Verify(string backupDirectory)
    {
        if (string.IsNullOrWhiteSpace(backupDirectory))
            return UpdateInstallVerifyResult.Fail("未指定装前快照目录，无法核对。");
        // No existence check here; a missing directory or manifest comes back through
        // TryReadManifest's manifestError.
        var snapshotDir = Path.GetFullPath(backupDirectory);
        // A plain service over the same paths; here it only reads the manifest and appends to the
        // log.
        var service = new UpdateBackupService(_paths);
        var manifest = service.TryReadManifest(snapshotDir, out var manifestError);
        if (manifest is null)
            return UpdateInstallVerifyResult.Fail(manifestError ?? "装前快照清单读取失败。");

        var result = new UpdateInstallVerifyResult();

        // ① 数据文件与快照逐字节一致。模板镜像（app-templates*）与登记表拷贝只是冗余拷贝，不当作核对项。
        foreach (var entry in manifest.Files)
        {
            var rel = entry.Rel;
            // Template mirrors and registry copies are skipped, so FilesChecked counts only real
            // data files.
            if (rel.StartsWith("app-templates/", StringComparison.OrdinalIgnoreCase)
                || rel.StartsWith("app-templates-station/", StringComparison.OrdinalIgnoreCase)
                || UpdateBackupService.IsRegistryCopy(rel))
                continue;
            var target = entry.Target;
            // Entries without a live target location have nothing to compare against and are
            // skipped without an error.
            if (string.IsNullOrWhiteSpace(target))
                continue;
            if (!File.Exists(target))
            {
                result.Errors.Add($"覆盖安装后数据文件消失：{rel}（原位置 {target}）");
                continue;
            }
            string actual;
            try
            {
                actual = UpdateBackupService.Sha256File(target);
            }
            catch (Exception ex)
            {
                result.Errors.Add($"覆盖安装后无法读取数据文件：{rel}（{ex.Message}）");
                continue;
            }
            // Hex digests are compared case-insensitively, so "AB12" and "ab12" match.
            if (!string.Equals(actual, entry.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                result.Errors.Add($"覆盖安装后数据文件内容已变：{rel}");
                continue;
            }
            // Incremented only for files that exist and hash-match, so it can be lower than the
            // manifest's file count.
            result.FilesChecked++;
        }

        // ②③④ 案件库案件数 / 完整性 / 版本。
        var dbInfo = manifest.Database;
        if (dbInfo is not null)
        {
            // The manifest stores BackupRel with forward slashes; they are converted to the
            // platform separator before combining with the snapshot directory.
            var snapshotDb = Path.Combine(snapshotDir, dbInfo.BackupRel.Replace('/', Path.DirectorySeparatorChar));
            result.CasesBefore = SafeCountCases(snapshotDb);
            result.CasesAfter = SafeCountCases(dbInfo.TargetPath);
            // A count of -1 means unknown and disables this check. Example: before 120 and after
            // 118 adds an error; before 120 and after -1 adds none here, and a missing database is
            // reported further down instead.
            if (result.CasesBefore >= 0 && result.CasesAfter >= 0 && result.CasesAfter < result.CasesBefore)
                result.Errors.Add($"案件数减少：安装前 {result.CasesBefore} 条，安装后 {result.CasesAfter} 条。");
            if (File.Exists(dbInfo.TargetPath))
            {
                try
                {
                    // Runs only on the live database; the snapshot copy is used just for the case
                    // count above.
                    var (integrity, afterVersion) = UpdateBackupService.CheckSqliteCopy(dbInfo.TargetPath);
                    if (!string.Equals(integrity, "ok", StringComparison.OrdinalIgnoreCase))
                        result.Errors.Add("覆盖安装后案件库完整性校验未通过：" + integrity);
                    // Only a lower version fails; the same or a higher user version after the
                    // install passes.
                    if (afterVersion < dbInfo.UserVersion)
                        result.Errors.Add($"案件库版本回退：安装前 {dbInfo.UserVersion}，安装后 {afterVersion}。");
                }
                catch (Exception ex)
                {
                    // Any exception from the integrity or version check becomes one error entry
                    // instead of aborting the remaining checks.
                    result.Errors.Add("覆盖安装后案件库校验异常：" + ex.Message);
                }
            }
            else
            {
                result.Errors.Add("覆盖安装后案件库不存在：" + dbInfo.TargetPath);
            }
        }

        // ⑤ 证照 / 站点 / 默认登记人没变 = 登记不受安装影响。快照里没有 settings.json（首次安装没有旧设置）
        // 就跳过这项，不当错误。
        CheckSettings(result, snapshotDir, manifest);

        // ⑥ 客户端主程序还在。
        var appExe = Path.Combine(manifest.AppRoot, OperatingSystem.IsWindows() ? "MIRARIO.Calc.App.exe" : "MIRARIO.Calc.App");
        // The executable name depends on the OS and is looked up under the AppRoot recorded in the
        // manifest, not the current directory.
        if (!File.Exists(appExe))
            result.Errors.Add("覆盖安装后客户端主程序不存在：" + appExe);

        // Only Errors decide the outcome; entries in Notes, such as a skipped settings check,
        // never make it fail.
        result.Ok = result.Errors.Count == 0;
        if (result.Ok)
            service.AppendLog("INFO",
                $"覆盖安装后核对通过：数据文件 {result.FilesChecked} 个逐字节一致，" +
                $"案件 {result.CasesBefore} → {result.CasesAfter} 条。");
        else
        {
            service.AppendLog("ERROR", "覆盖安装后核对未通过：" + string.Join("；", result.Errors));
            // The combined message is set only if Message is still null, and it lists each error
            // on its own line.
            result.Message ??= "覆盖安装后发现下列问题（数据并未被安装程序改动，快照可用于恢复）：" + Environment.NewLine
                                + string.Join(Environment.NewLine, result.Errors);
        }
        return result;
}

    /// <summary>
    /// Compares five settings between the snapshot's copy and the live settings file. A missing
    /// snapshot entry or an unreadable file adds a note and skips the check, so it cannot fail
    /// Verify.
    /// </summary>
    private void CheckSettings(UpdateInstallVerifyResult result, string backupDirectory, UpdateBackupManifest manifest)
    {
        // Found by the manifest's relative path; the copy is then read from the matching
        // data/settings.json path under the snapshot directory.
        var settingsEntry = manifest.Files.FirstOrDefault(f => string.Equals(f.Rel, "data/settings.json", StringComparison.OrdinalIgnoreCase));
        if (settingsEntry is null)
        {
            result.Notes.Add("装前快照里没有 settings.json（首次安装），跳过设置核对。");
            return;
        }
        var beforeSettings = ReadSettingsFile(Path.Combine(backupDirectory, "data", "settings.json"));
        var afterSettings = ReadSettingsFile(_paths.SettingsFile);
        if (beforeSettings is null || afterSettings is null)
        {
            result.Notes.Add("设置文件读取失败，跳过设置核对（不影响数据安全）。");
            return;
        }
        void CompareSetting(string name, string before, string after)
        {
            // Null and empty count as equal, but the comparison is ordinal, so a change in letter
            // case alone is reported.
            if (!string.Equals(before ?? string.Empty, after ?? string.Empty, StringComparison.Ordinal))
                result.Errors.Add($"设置项 {name} 在覆盖安装后发生变化：安装前「{Describe(before)}」→ 安装后「{Describe(after)}」。");
        }
        CompareSetting("RegionCode", beforeSettings.RegionCode, afterSettings.RegionCode);
        CompareSetting("PrintStationUrl", beforeSettings.PrintStationUrl, afterSettings.PrintStationUrl);
        CompareSetting("PrintStationToken", beforeSettings.PrintStationToken, afterSettings.PrintStationToken);
        CompareSetting("PrintOperator", beforeSettings.PrintOperator, afterSettings.PrintOperator);
        CompareSetting("DatabasePath", beforeSettings.DatabasePath, afterSettings.DatabasePath);
    }

    /// <summary>
    /// Shows a blank value as "(空)" so the message never contains an empty pair of quotes.
    /// </summary>
    internal static string Describe(string value) =>
        string.IsNullOrWhiteSpace(value) ? "(空)" : value;

    private AppSettings ReadSettings()
    {
        // Falls back to default settings rather than null, so Create can always read DatabasePath.
        return ReadSettingsFile(_paths.SettingsFile) ?? new AppSettings();
    }

    private static AppSettings? ReadSettingsFile(string path)
    {
        try
        {
            if (!File.Exists(path)) return null;
            var content = File.ReadAllText(path);
            // Any exception, including malformed JSON, ends in the catch below and yields null,
            // the same as a missing file.
            return JsonSerializer.Deserialize(content, AppJsonContext.Default.AppSettings);
        }
        catch
        {
            return null;
        }
    }

    private static int SafeCountCases(string? databasePath)
    {
        try
        {
            // File.Exists returns false for null, so a null path gives -1 without an exception.
            if (!File.Exists(databasePath)) return -1;
            return UpdateBackupService.CountCaseRecords(databasePath);
        }
        catch
        {
            return -1;
        }
    }

    /// <summary>
    /// 当前程序版本（快照的 FromVersion 用）：取 <see cref="MIRARIO.Calc.App.Services.Styles.DocumentStyleSyncService.AppVersion"/>
    /// 中 "+" 之前的部分；没有 "+" 时原样返回。
    /// </summary>
    private static string CurrentVersion()
    {
        // Example: "1.2.3+abc" gives "1.2.3". A string with no "+", or with "+" at index 0, is
        // returned whole because the test is plus > 0.
        var full = Styles.DocumentStyleSyncService.AppVersion;
        var plus = full.IndexOf('+');
        return plus > 0 ? full[..plus] : full;
    }
}
