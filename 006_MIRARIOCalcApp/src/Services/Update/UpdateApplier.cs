/*
 * Prepares and launches a self-update that runs after the window closes. Prepare checks the
 * package and backup, then builds a pending plan with a fresh operation id and nonce. It stores
 * that plan, writes a Windows batch script from it, and records a running state. Launch then
 * starts that script through cmd.exe, and the app is expected to exit so the script can replace
 * its files. Abort withdraws a prepared update that was not launched. Prepare must succeed before
 * Launch, because Launch only accepts a result with Ok set and a script path.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;

namespace MIRARIO.Calc.App.Services.Update;

/// <summary>Prepare 的结果：写好的 pending.json 与 update.cmd。</summary>
public sealed class UpdateApplyPrepared
{
    /// <summary>
    /// Stays false on every failure path; Prepare sets it only after both the plan and the script
    /// are written.
    /// </summary>
    public bool Ok { get; init; }
    public string Message { get; init; } = string.Empty;
    public UpdatePendingPlan? Plan { get; init; }
    public string? ScriptFile { get; init; }
}

public sealed class UpdateApplyLaunchResult
{
    public bool Ok { get; init; }
    public string Message { get; init; } = string.Empty;
}

/// <summary>
/// 关窗升级：Prepare 写 update/pending.json 与 update/update.cmd，Launch 启动脚本后主程序退出。
/// 脚本等主程序退出 → 旧程序移入 _previous → 解包 → 以 --after-update 启动新版并等 ready.ok；
/// 等不到就搬回旧程序并以 --after-rollback 启动。脚本只在 Windows 上有。
/// </summary>
public sealed class UpdateApplier(UpdatePaths? paths = null, UpdateStateStore? store = null)
{
    /// <summary>
    /// When only a store is given, its Paths are reused, so the plan, script and ready file resolve
    /// to the store's locations.
    /// </summary>
    private readonly UpdatePaths _paths = paths ?? store?.Paths ?? new UpdatePaths();
    private readonly UpdateStateStore _store = store ?? new UpdateStateStore(paths);

    public UpdateApplyPrepared Prepare(UpdateApplyRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Both checks return before any file is written, so a missing package or backup leaves no
        // pending plan behind.
        if (string.IsNullOrWhiteSpace(request.PackageFile) || !File.Exists(request.PackageFile))
        {
            return new UpdateApplyPrepared { Message = "升级包不存在，请重新检查更新。" };
        }

        if (string.IsNullOrWhiteSpace(request.BackupDirectory) || !Directory.Exists(request.BackupDirectory))
        {
            return new UpdateApplyPrepared { Message = "升级前备份不存在，已停止升级。" };
        }

        // An empty AppRoot falls back to the running app's base directory, made absolute so the
        // script does not depend on its working directory.
        var appRoot = Path.GetFullPath(string.IsNullOrWhiteSpace(request.AppRoot) ? AppContext.BaseDirectory : request.AppRoot);
        // Nonce is 16 random bytes as 32 lowercase hex characters, and the script only accepts a
        // ready file containing it. Attempts adds one to the caller's count, so 0 becomes 1.
        var plan = new UpdatePendingPlan
        {
            OperationId = Guid.NewGuid().ToString("N"),
            Nonce = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant(),
            FromVersion = request.FromVersion,
            ToVersion = request.ToVersion,
            PackageFile = Path.GetFullPath(request.PackageFile),
            BackupDirectory = Path.GetFullPath(request.BackupDirectory),
            BackupId = request.BackupId ?? string.Empty,
            CreatedAt = DateTime.Now.ToString("o"),
            Attempts = request.Attempts + 1,
            Paths = new UpdatePendingPaths
            {
                AppRoot = appRoot,
                StationRoot = request.StationRoot,
                DatabasePath = request.DatabasePath,
                WorkingDirectory = request.WorkingDirectory ?? appRoot,
                PreviousDirectory = UpdatePaths.NewPreviousDirectory(appRoot, request.FromVersion),
                ReadyFile = _paths.ReadyFile,
                LogFile = _paths.LogFile
            }
        };

        // The old ready file is removed before the new plan exists, so a marker left from an
        // earlier run is not read as this run's result.
        _store.ClearReady();
        if (!_store.TryWritePending(plan))
        {
            return new UpdateApplyPrepared { Message = "写不进升级计划（update/pending.json），请检查用户目录权限。" };
        }

        try
        {
            File.WriteAllText(_paths.ScriptFile, BuildScript(plan, Environment.ProcessId), new UTF8Encoding(false));
        }
        catch (Exception ex)
        {
            _store.ClearPending();
            return new UpdateApplyPrepared { Message = "写不出升级脚本：" + ex.Message };
        }

        // The result of this state write is not checked, so a failure here does not stop Prepare
        // from reporting success.
        _store.TryWriteState(new UpdateState
        {
            Result = "running",
            OperationId = plan.OperationId,
            From = plan.FromVersion,
            To = plan.ToVersion,
            UpdatedAt = DateTime.Now.ToString("o")
        });
        UpdateLog.Append(_paths, "INFO", $"升级已就绪 {plan.OperationId}：{plan.FromVersion} → {plan.ToVersion}，包 {plan.PackageFile}");
        return new UpdateApplyPrepared { Ok = true, Message = "升级已就绪。", Plan = plan, ScriptFile = _paths.ScriptFile };
    }

    public UpdateApplyLaunchResult Launch(UpdateApplyPrepared prepared, string? workingDirectory)
    {
        ArgumentNullException.ThrowIfNull(prepared);
        if (!prepared.Ok || prepared.ScriptFile is null)
        {
            return new UpdateApplyLaunchResult { Message = "升级尚未就绪。" };
        }

        if (!UpdatePlatform.CanSelfUpdate)
        {
            return new UpdateApplyLaunchResult { Message = UpdatePlatform.ManualInstallHint };
        }

        try
        {
            // The script path is quoted inside /c so paths with spaces work, and no console window
            // is shown. Disposing the Process object only releases the handle; the script keeps
            // running.
            using var process = Process.Start(new ProcessStartInfo
            {
                FileName = "cmd.exe",
                Arguments = "/c \"" + prepared.ScriptFile + "\"",
                WorkingDirectory = string.IsNullOrWhiteSpace(workingDirectory) ? _paths.UpdateRoot : workingDirectory,
                UseShellExecute = false,
                CreateNoWindow = true
            });
            if (process is null)
            {
                return new UpdateApplyLaunchResult { Message = "升级脚本没有启动。" };
            }

            UpdateLog.Append(_paths, "INFO", "升级脚本已启动：" + prepared.ScriptFile);
            return new UpdateApplyLaunchResult { Ok = true, Message = "升级脚本已启动。" };
        }
        catch (Exception ex)
        {
            return new UpdateApplyLaunchResult { Message = "启动升级脚本失败：" + ex.Message };
        }
    }

    /// <summary>撤回已就绪的升级：清掉计划与脚本，记下中止原因。</summary>
    public void Abort(string reason)
    {
        // The plan is read before it is cleared so the aborted state can still carry its operation
        // id and versions; with no plan these stay null.
        var plan = _store.TryReadPending();
        _store.ClearPending();
        _store.ClearReady();
        // Errors deleting the script are ignored so the aborted state and log entry are always
        // written.
        try { File.Delete(_paths.ScriptFile); } catch { }
        _store.TryWriteState(new UpdateState
        {
            Result = "aborted",
            Action = "abort",
            OperationId = plan?.OperationId,
            From = plan?.FromVersion,
            To = plan?.ToVersion,
            Message = reason,
            UpdatedAt = DateTime.Now.ToString("o")
        });
        UpdateLog.Append(_paths, "WARN", "升级已中止：" + reason);
    }

    /// <summary>
    /// The script polls tasklist every second until the given pid is gone, then copies the app into
    /// PREV, skipping _previous and PrintStation\data. A robocopy exit code of 8 or more jumps to
    /// abort, which restarts the old exe with --after-abort. A failed Expand-Archive jumps to
    /// rollback. After starting the new exe it checks the ready file up to 60 times, one second
    /// apart, for both the nonce and result=ok. If the loop ends without a match, control falls
    /// into rollback, which kills the exe and mirrors PREV back.
    /// </summary>
    private static string BuildScript(UpdatePendingPlan plan, int pid)
    {
        var paths = plan.Paths;
        var exe = Path.Combine(paths.AppRoot, "MIRARIO.Calc.App.exe");
        // Lines are joined with CRLF, and the final empty string ends the file with a newline.
        // chcp 65001 matches the BOM-less UTF-8 file, and trimming the trailing backslash from APP
        // keeps paths like %APP%\_previous well formed.
        return string.Join("\r\n",
            "@echo off",
            "setlocal",
            "chcp 65001 >nul",
            $"set \"APP={paths.AppRoot.TrimEnd('\\')}\"",
            $"set \"PKG={plan.PackageFile}\"",
            $"set \"PREV={paths.PreviousDirectory}\"",
            $"set \"LOG={paths.LogFile}\"",
            $"set \"READY={paths.ReadyFile}\"",
            $"set \"EXE={exe}\"",
            $"set \"OP={plan.OperationId}\"",
            "echo [%date% %time%][INFO] update.cmd %OP% start>>\"%LOG%\"",
            ":wait",
            $"tasklist /FI \"PID eq {pid}\" | find \"{pid}\" >nul && (timeout /t 1 /nobreak >nul & goto wait)",
            "if exist \"%PREV%\" rmdir /s /q \"%PREV%\"",
            "robocopy \"%APP%\" \"%PREV%\" /E /XD \"%APP%\\_previous\" \"%APP%\\PrintStation\\data\" >nul",
            "if errorlevel 8 goto abort",
            "powershell -NoProfile -Command \"Expand-Archive -LiteralPath $env:PKG -DestinationPath $env:APP -Force\"",
            "if errorlevel 1 goto rollback",
            "del \"%READY%\" 2>nul",
            "start \"\" \"%EXE%\" --after-update %OP%",
            "for /l %%i in (1,1,60) do (",
            $"  findstr /c:\"nonce={plan.Nonce}\" \"%READY%\" >nul 2>&1 && findstr /c:\"result=ok\" \"%READY%\" >nul 2>&1 && goto done",
            "  timeout /t 1 /nobreak >nul",
            ")",
            ":rollback",
            "echo [%date% %time%][ERROR] update.cmd %OP% rollback>>\"%LOG%\"",
            "taskkill /IM MIRARIO.Calc.App.exe /F >nul 2>&1",
            "robocopy \"%PREV%\" \"%APP%\" /MIR /XD \"%APP%\\_previous\" \"%APP%\\PrintStation\\data\" >nul",
            "start \"\" \"%EXE%\" --after-rollback %OP%",
            "goto end",
            ":abort",
            "echo [%date% %time%][ERROR] update.cmd %OP% abort>>\"%LOG%\"",
            "start \"\" \"%EXE%\" --after-abort %OP%",
            "goto end",
            ":done",
            "echo [%date% %time%][INFO] update.cmd %OP% done>>\"%LOG%\"",
            ":end",
            "endlocal",
            string.Empty);
    }
}
