/*
 * Appends timestamped, level-tagged lines to the update log under UpdateRoot, retrying briefly on
 * I/O contention and swallowing every failure inside the try.
 */
namespace MIRARIO.Calc.App.Services.Update;

/// <summary>
/// 便携更新日志落到 <c>update/_update.log</c>。客户端记录检查/下载/校验事件。
/// 写入器不得抛出异常 —— 日志故障绝不能打断更新/回滚。
/// </summary>
public static class UpdateLog
{
    /// <summary>尽力而为地向 <c>_update.log</c> 追加一行，绝不抛出异常。</summary>
    public static void Append(UpdatePaths paths, string level, string message)
    {
        ArgumentNullException.ThrowIfNull(paths);
        try
        {
            Directory.CreateDirectory(paths.UpdateRoot);
            var line = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}][{level}] {message}{Environment.NewLine}";
            // Up to three attempts 50 ms apart on IOException; the third failure escapes the
            // filter and is swallowed by the outer catch.
            for (int attempt = 0; attempt < 3; attempt++)
            {
                try
                {
                    // FileShare.ReadWrite lets other readers and writers keep the log open while
                    // this line is appended.
                    using var stream = new FileStream(paths.LogFile, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
                    using var writer = new StreamWriter(stream);
                    writer.Write(line);
                    return;
                }
                catch (IOException) when (attempt < 2) { Thread.Sleep(50); }
            }
        }
        catch
        {
            // 绝不能让写日志的错误冒泡出去。
        }
    }
}
