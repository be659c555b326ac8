/*
 * Chooses between three start modes: installer callbacks that run headless and end the process
 * with an exit code, post-update callbacks that finish an upgrade step and usually continue into
 * the UI, and normal startup. Install handling writes the last snapshot directory to a pointer
 * file, `_last.txt`, under InstallBackupRoot. A later verify call with no snapshot argument reads
 * that file back. Every callback outcome is appended to the update log. Startup flags are copied
 * into MainWindow static properties before Avalonia starts, so they must be set ahead of
 * StartWithClassicDesktopLifetime.
 */
using Avalonia;
using System;
using System.IO;
using System.Text;
using MIRARIO.Calc.App.Services.Update;

namespace MIRARIO.Calc.App;

class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        // Install arguments are checked before update arguments, and Environment.Exit passes
        // installCode to the calling installer as the process exit code.
        if (TryHandleInstallArgs(args, out var installCode))
        {
            Environment.Exit(installCode);
        }

        // Returning here ends Main without opening any window; this only happens when the
        // post-update health check fails or throws.
        if (TryHandleUpdateArgs(args))
        {
            return;
        }

        var dbIdx = Array.IndexOf(args, "--db");
        // Only the first "--db" counts, and only when a value follows it, so a trailing "--db"
        // with nothing after it is ignored.
        if (dbIdx >= 0 && args.Length > dbIdx + 1)
        {
            MainWindow.StartupDatabase = args[dbIdx + 1];
        }

        // --license：启动时弹出授权码对话框
        MainWindow.StartupShowLicense = Array.IndexOf(args, "--license") >= 0;

        // Each flag is true when the exact token appears anywhere in args.
        MainWindow.StartupSelfTestCalc = Array.IndexOf(args, "--selftest-calc") >= 0;

        BuildAvaloniaApp()
            .StartWithClassicDesktopLifetime(args);
    }

    /// <summary>
    /// 处理安装回调的两个参数模式，不启动 UI（装前快照 / 装后核对）。
    /// <para>--backup-for-install &lt;安装目录&gt;：创建装前快照并记录快照目录指针；成功退出码 0，失败 2。</para>
    /// <para>--verify-after-install &lt;快照目录&gt;：装后核对数据文件与案件数；成功 0，不符合 3。
    /// 快照目录为空时回退读指针文件。</para>
    /// 返回 true 表示已按安装参数处理掉，调用方须直接退出。
    /// </summary>
    private static bool TryHandleInstallArgs(string[] args, out int exitCode)
    {
        // The out parameter needs a value on the early false return as well.
        exitCode = 0;
        int backupIdx = Array.IndexOf(args, "--backup-for-install");
        int verifyIdx = Array.IndexOf(args, "--verify-after-install");
        if (backupIdx < 0 && verifyIdx < 0)
        {
            return false;
        }

        try
        {
            // When both install flags are given, only the backup runs and verify is skipped.
            if (backupIdx >= 0)
            {
                // Without a following argument, the directory the app runs from is snapshotted.
                string installDir = args.Length > backupIdx + 1 ? args[backupIdx + 1] : AppContext.BaseDirectory;
                var snapshotService = new UpdateInstallSnapshotService();
                UpdateInstallSnapshotResult result = snapshotService.Create(installDir);
                if (result.Ok)
                {
                    SafeAppendLog("INFO", $"装前快照就绪：{result.Directory}（案件 {result.CaseRecordCount} 条，库 {result.DatabasePath}）");
                    SafeWriteInstallBackupPointer(result.Directory);
                    exitCode = 0;
                }
                else
                {
                    SafeAppendLog("ERROR", "装前快照失败，已阻止安装：" + result.Message);
                    // 失败时也落一份明确的空指针，避免装后核对抓到上一次的过期指针。
                    SafeWriteInstallBackupPointer(string.Empty);
                    // 退出码 2：装前快照失败
                    exitCode = 2;
                }

                return true;
            }

            // An empty snapshot argument, or none at all, falls back to the pointer left by the
            // last backup call.
            string snapshot = args.Length > verifyIdx + 1 ? args[verifyIdx + 1] : string.Empty;
            if (snapshot.Length == 0)
            {
                // A missing pointer file, a blank pointer, or a directory that no longer exists
                // all give null, so Verify then receives an empty string.
                snapshot = SafeReadInstallBackupPointer() ?? string.Empty;
            }

            var verifyService = new UpdateInstallSnapshotService();
            UpdateInstallVerifyResult verify = verifyService.Verify(snapshot);
            if (verify.Ok)
            {
                SafeAppendLog("INFO", $"覆盖安装后核对通过：数据文件 {verify.FilesChecked} 个一致，案件 {verify.CasesBefore} → {verify.CasesAfter} 条");
                exitCode = 0;
            }
            else
            {
                // 核对失败：退出码 3
                SafeAppendLog("ERROR", "覆盖安装后核对未通过：" + verify.Message);
                exitCode = 3;
            }

            return true;
        }
        catch (Exception ex)
        {
            SafeAppendLog("ERROR", $"安装回调参数处理异常：{ex}");
            // 装前快照参数异常退出 2，装后核对参数异常退出 3
            exitCode = backupIdx >= 0 ? 2 : 3;
            return true;
        }
    }

    private static void SafeWriteInstallBackupPointer(string directory)
    {
        try
        {
            var paths = new UpdatePaths();
            Directory.CreateDirectory(paths.InstallBackupRoot);
            // The reader uses this same fixed file name, so the two must stay in step.
            string pointer = Path.Combine(paths.InstallBackupRoot, "_last.txt");
            // The pointer is overwritten each time, so it only ever names the latest snapshot. The
            // empty string written on failure reads back as null.
            File.WriteAllText(pointer, directory, new UTF8Encoding(false));
        }
        catch
        {
            // 指针写不了只是核对时回退不了，不影响安装流程
        }
    }

    private static string? SafeReadInstallBackupPointer()
    {
        try
        {
            var paths = new UpdatePaths();
            string pointer = Path.Combine(paths.InstallBackupRoot, "_last.txt");
            if (!File.Exists(pointer))
            {
                return null;
            }

            string value = File.ReadAllText(pointer).Trim();
            // The value is trimmed before the check because a stray newline would make
            // Directory.Exists fail.
            return value.Length > 0 && Directory.Exists(value) ? value : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// 把安装与升级阶段动作落进本机 update.log。
    /// 写失败一律吞掉——日志绝不影响回调的退出码。
    /// </summary>
    private static void SafeAppendLog(string level, string message)
    {
        try
        {
            var paths = new UpdatePaths();
            Directory.CreateDirectory(paths.UpdateRoot);
            // Each entry is one line in the form "[local time][LEVEL] message".
            string line = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}][{level}] {message}{Environment.NewLine}";
            File.AppendAllText(paths.LogFile, line, new UTF8Encoding(false));
        }
        catch
        {
            // 日志写不了不影响主流程
        }
    }

    /// <summary>
    /// 处理 --after-update / --after-rollback / --after-abort 的收尾动作。
    /// 仅 --after-update 自检未通过时返回 true，调用方应退出；其余情况继续启动应用。
    /// </summary>
    private static bool TryHandleUpdateArgs(string[] args)
    {
        int afterUpdateIdx = Array.IndexOf(args, "--after-update");
        int afterRollbackIdx = Array.IndexOf(args, "--after-rollback");
        int afterAbortIdx = Array.IndexOf(args, "--after-abort");
        if (afterUpdateIdx < 0 && afterRollbackIdx < 0 && afterAbortIdx < 0)
        {
            return false;
        }

        try
        {
            var healthCheck = new UpdateHealthCheck();
            // When several flags are present, precedence is after-update, then after-abort, then
            // after-rollback.
            if (afterUpdateIdx >= 0)
            {
                string operationId = args.Length > afterUpdateIdx + 1 ? args[afterUpdateIdx + 1] : string.Empty;
                var result = healthCheck.RunAfterUpdate(operationId);
                string logLevel = result.Ok ? "INFO" : "ERROR";
                SafeAppendLog(logLevel, $"升级后自检{(result.Ok ? "通过" : "失败")}：{string.Join(", ", result.Checks)} {result.Message}");
                // The result is inverted: a failed check returns true, which makes Main stop
                // before the UI starts.
                return !result.Ok;
            }

            if (afterAbortIdx >= 0)
            {
                // 升级中止：收尾后继续启动应用。
                string operationId = args.Length > afterAbortIdx + 1 ? args[afterAbortIdx + 1] : string.Empty;
                var abortResult = healthCheck.RunAfterAbort(operationId);
                SafeAppendLog("INFO", "升级中止收尾：" + string.Join(", ", abortResult.Checks) + " " + abortResult.Message);
                return false;
            }

            // This point is reached only when --after-rollback is present; a missing operation id
            // is passed on as an empty string.
            string afterRollbackOperationId = args.Length > afterRollbackIdx + 1 ? args[afterRollbackIdx + 1] : string.Empty;
            var rollbackResult = healthCheck.RunAfterRollback(afterRollbackOperationId);
            SafeAppendLog("INFO", "回滚收尾：" + string.Join(", ", rollbackResult.Checks) + " " + rollbackResult.Message);
            return false;
        }
        catch (Exception ex)
        {
            // 处理异常时：--after-update 退出，其余情况继续启动应用。
            SafeAppendLog("ERROR", $"升级参数处理异常：{ex}");
            // Only an --after-update failure blocks startup. Abort and rollback exceptions are
            // logged and the app still opens.
            return afterUpdateIdx >= 0;
        }
    }

    // Avalonia configuration, don't remove; also used by visual designer.
    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .LogToTrace();
}
