/*
 * Runs after the update script calls back, using the pending plan read through UpdateStateStore.
 * RunAfterUpdate runs named checks into "name=ok/failed" tokens and writes a ready marker carrying
 * the plan's nonce. Only on success does it mark the backup applied and clear the pending plan.
 * RunAfterRollback restores data from the plan's backup. RunAfterRollback and RunAfterAbort both
 * go through Finish, which clears the pending, ready and rollback-request markers. Every path
 * writes state.json and a log line.
 */
using System.Text.Json;

namespace MIRARIO.Calc.App.Services.Update;

/// <summary>
/// Checks is get-only and is filled with AddRange after construction.
/// </summary>
public sealed class UpdateHealthResult
{
    public bool Ok { get; init; }
    public List<string> Checks { get; } = new();
    public string Message { get; init; } = string.Empty;
}

/// <summary>
/// 升级脚本回调的收尾：--after-update 自检新版本并写 ready.ok，--after-rollback 还原数据，
/// --after-abort 记下中止；三者都把结局写进 update/state.json（主界面「版本」一行读它）。
/// </summary>
public sealed class UpdateHealthCheck(UpdatePaths? paths = null)
{
    private readonly UpdatePaths _paths = paths ?? new UpdatePaths();

    public UpdateHealthResult RunAfterUpdate(string operationId)
    {
        var store = new UpdateStateStore(_paths);
        var plan = store.TryReadPending();
        var checks = new List<string>();
        var errors = new List<string>();

        // The plan must exist and its operation id must match exactly, case-sensitively.
        Check(checks, errors, "pending", plan is not null && string.Equals(plan.OperationId, operationId, StringComparison.Ordinal),
            "升级计划与操作号不符");
        var exe = Environment.ProcessPath;
        Check(checks, errors, "exe", !string.IsNullOrEmpty(exe) && File.Exists(exe), "主程序文件不存在");
        Check(checks, errors, "settings", SettingsReadable(), "设置文件无法读取");
        // Without a plan, or with a blank database path, the database check is not run and not
        // listed.
        var database = plan?.Paths.DatabasePath;
        if (!string.IsNullOrWhiteSpace(database))
        {
            string quickCheck;
            // A missing file yields "missing" and an exception yields its message; both fail the
            // check because only "ok" passes.
            try { quickCheck = File.Exists(database) ? UpdateBackupService.CheckSqliteCopy(database).QuickCheck : "missing"; }
            catch (Exception ex) { quickCheck = ex.Message; }
            Check(checks, errors, "database", string.Equals(quickCheck, "ok", StringComparison.OrdinalIgnoreCase), "案件库校验未通过：" + quickCheck);
        }

        var ok = errors.Count == 0;
        // When ok is true the "pending" check passed, which requires a non-null plan, so plan!
        // holds here.
        var message = ok ? $"已升级到 {plan!.ToVersion}。" : string.Join("；", errors);
        if (plan is not null)
        {
            // The marker is written even on failure, with result "failed", whenever a plan exists.
            store.TryWriteReady(new UpdateReadyMarker { Result = ok ? "ok" : "failed", Nonce = plan.Nonce });
            if (ok)
            {
                // The pending plan is cleared only on success; after a failure it stays, so a
                // later --after-rollback can still read it.
                new UpdateBackupService(_paths).MarkApplied(plan.BackupDirectory, true);
                store.ClearPending();
            }
        }

        // Written even without a plan, in which case From and To are null.
        store.TryWriteState(new UpdateState
        {
            Result = ok ? "ok" : "failed",
            OperationId = operationId,
            From = plan?.FromVersion,
            To = plan?.ToVersion,
            Message = ok ? null : "升级后自检未通过：" + message,
            UpdatedAt = DateTime.Now.ToString("o")
        });
        // Example: "--after-update X：pending=ok, exe=ok, settings=ok, database=ok 已升级到 …".
        UpdateLog.Append(_paths, ok ? "INFO" : "ERROR", $"--after-update {operationId}：{string.Join(", ", checks)} {message}");
        var result = new UpdateHealthResult { Ok = ok, Message = message };
        result.Checks.AddRange(checks);
        return result;
    }

    /// <summary>脚本已搬回旧程序：把案件数据还原到升级前备份，记为「已回滚」。</summary>
    public UpdateHealthResult RunAfterRollback(string operationId)
    {
        var store = new UpdateStateStore(_paths);
        var plan = store.TryReadPending();
        var checks = new List<string>();
        var message = "升级失败，已回滚到 " + (plan?.FromVersion ?? "旧版本") + "。";
        // Data is restored only when a plan exists and its backup directory is still present;
        // otherwise the check reads "restore=skipped".
        if (plan is not null && Directory.Exists(plan.BackupDirectory))
        {
            var backup = new UpdateBackupService(_paths);
            var restore = backup.Restore(plan.BackupDirectory);
            // Example token: "restore=ok(12)" when 12 files were restored.
            checks.Add(restore.Ok ? $"restore=ok({restore.FilesRestored})" : "restore=failed");
            if (!restore.Ok)
            {
                message += " 数据还原失败：" + restore.Message;
            }

            // The backup is marked as not applied with "rollback" whether or not the restore
            // succeeded.
            backup.MarkApplied(plan.BackupDirectory, false, "rollback");
        }
        else
        {
            checks.Add("restore=skipped");
        }

        Finish(store, plan, operationId, "failed", "rollback", message);
        // Ok is true even when the restore failed; that failure shows only in Message and in the
        // Checks token.
        var result = new UpdateHealthResult { Ok = true, Message = message };
        result.Checks.AddRange(checks);
        return result;
    }

    /// <summary>脚本没动程序文件就停下：记为「已中止」。</summary>
    public UpdateHealthResult RunAfterAbort(string operationId)
    {
        var store = new UpdateStateStore(_paths);
        var plan = store.TryReadPending();
        var message = "升级未开始，已中止；程序文件未改动。";
        Finish(store, plan, operationId, "aborted", "abort", message);
        var result = new UpdateHealthResult { Ok = true, Message = message };
        // Reports whether a plan existed, though Finish clears the markers either way.
        result.Checks.Add(plan is null ? "pending=missing" : "pending=cleared");
        return result;
    }

    private void Finish(UpdateStateStore store, UpdatePendingPlan? plan, string operationId, string outcome, string action, string message)
    {
        // The three markers are cleared before the state is written, so the final state.json is
        // the last record of this operation.
        store.ClearPending();
        store.ClearReady();
        store.ClearRollbackRequest();
        store.TryWriteState(new UpdateState
        {
            Result = outcome,
            Action = action,
            OperationId = operationId,
            From = plan?.FromVersion,
            To = plan?.ToVersion,
            Message = message,
            UpdatedAt = DateTime.Now.ToString("o")
        });
        // Both rollback and abort are logged at WARN.
        UpdateLog.Append(_paths, "WARN", $"--after-{action} {operationId}：{message}");
    }

    private bool SettingsReadable()
    {
        // A missing settings file counts as readable.
        if (!File.Exists(_paths.SettingsFile))
        {
            return true;
        }

        try
        {
            // The deserialized value is discarded; only an exception makes the settings count as
            // unreadable.
            JsonSerializer.Deserialize(File.ReadAllText(_paths.SettingsFile), AppJsonContext.Default.AppSettings);
            return true;
        }
        catch
        {
            return false;
        }
    }

    private static void Check(List<string> checks, List<string> errors, string name, bool ok, string error)
    {
        // Appends a token such as "exe=ok" and adds the error text to errors only on failure.
        checks.Add(name + (ok ? "=ok" : "=failed"));
        if (!ok)
        {
            errors.Add(error);
        }
    }
}
