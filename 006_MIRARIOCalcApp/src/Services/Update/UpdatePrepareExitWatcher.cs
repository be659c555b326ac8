/*
 * Polls for a one-time marker file and reports whether the app should exit.
 */
namespace MIRARIO.Calc.App.Services.Update;

/// <summary>
/// 安装程序即将覆盖安装时写下 <see cref="UpdatePaths.PrepareExitMarkerFile"/>；
/// 主窗口每 3 秒问一次，看到标记就静默退出，释放文件锁。标记读到即删，只生效一次。
/// </summary>
public sealed class UpdatePrepareExitWatcher(UpdatePaths? paths = null)
{
    private readonly UpdatePaths _paths = paths ?? new UpdatePaths();

    public bool ShouldExitNow()
    {
        try
        {
            if (!File.Exists(_paths.PrepareExitMarkerFile))
            {
                return false;
            }

            // The marker is deleted before returning true, so the signal fires once. If the delete
            // throws, the method returns false and the marker stays for the next poll.
            File.Delete(_paths.PrepareExitMarkerFile);
            UpdateLog.Append(_paths, "INFO", "收到覆盖安装的退出标记，程序静默退出。");
            return true;
        }
        catch
        {
            return false;
        }
    }
}
