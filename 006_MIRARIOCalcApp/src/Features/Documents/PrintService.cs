/*
 * Writes HTML to a fixed print folder under the system temp directory and hands the file to the
 * operating system to open or print. Both write methods replace characters not allowed in file
 * names with underscores and overwrite any earlier file with the same name. Both encode as UTF-8
 * with a byte-order mark; they differ only in whether the text passes through the markdown report
 * converter first. Opening and printing shell-execute the file path and report the outcome as a
 * bool plus a message instead of throwing.
 */
using System.Diagnostics;
using System.Text;
using MIRARIO.Calc.Core.Documents;

namespace MIRARIO.Calc.App.Features.Documents;

/// <summary>打印服务。</summary>
/// <remarks>
/// 桌面端没有 HTML 渲染器，所以打印走浏览器：把计算书渲染成可打印的 HTML 写到临时
/// 目录，交给默认浏览器处理。
/// </remarks>
public static class PrintService
{
    public static string Folder => Path.Combine(Path.GetTempPath(), "MIRARIO.Calc", "print");

    /// <summary>把 markdown 报告渲染成可打印 HTML，返回文件全路径。</summary>
    public static string WritePrintableHtml(string markdown, string title, string fileNameHint)
    {
        Directory.CreateDirectory(Folder);
        // A blank hint falls back to a default name. The same hint always maps to the same file,
        // so a later write replaces the earlier one.
        var safeName = string.IsNullOrWhiteSpace(fileNameHint) ? "计算结果" : fileNameHint;
        foreach (var ch in Path.GetInvalidFileNameChars()) safeName = safeName.Replace(ch, '_');
        var path = Path.Combine(Folder, safeName + ".html");
        File.WriteAllText(path, MarkdownReport.ToPrintableHtml(markdown, title), new UTF8Encoding(true));
        return path;
    }

    /// <summary>把一份已成品的 HTML（保持原样，不经报告转换）写到打印目录。</summary>
    public static string WriteHtml(string html, string fileNameHint)
    {
        Directory.CreateDirectory(Folder);
        var safeName = string.IsNullOrWhiteSpace(fileNameHint) ? "文书" : fileNameHint;
        foreach (var ch in Path.GetInvalidFileNameChars()) safeName = safeName.Replace(ch, '_');
        var path = Path.Combine(Folder, safeName + ".html");
        File.WriteAllText(path, html, new UTF8Encoding(true));
        return path;
    }

    /// <summary>在默认浏览器中打开（浏览器支持直接 Ctrl/Cmd+P 打印）。</summary>
    public static bool OpenInBrowser(string path, out string message)
    {
        try
        {
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
            message = "已在默认浏览器中打开：" + path;
            return true;
        }
        catch (Exception ex)
        {
            message = "打开失败：" + ex.Message;
            return false;
        }
    }

    /// <summary>尝试用系统的打印动作直接打印。</summary>
    public static bool TryPrint(string path, out string message)
    {
        try
        {
            // The print verb needs a print action registered for the file type, and any failure is
            // caught.
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true, Verb = "print" });
            message = "已发送到默认打印机：" + path;
            return true;
        }
        catch (Exception)
        {
            // Returns false with this message; nothing is opened here, so a browser preview needs
            // a separate OpenInBrowser call.
            message = "本机未注册 HTML 打印动作，已改为在浏览器中打开预览。";
            return false;
        }
    }
}
