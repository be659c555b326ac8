/*
 * Loads and saves the single user-edited results template as a UTF-8 Markdown file under AppData.
 * Load returns null when nothing was saved, so the caller falls back to the built-in template.
 */
using System.IO;
using System.Text;

namespace MIRARIO.Calc.App.Features.Documents;

/// <summary>
/// 结果正文模板（Markdown，占位符 [jbxx] [pcxm] [ssfd] [zzsz]），存于
/// %AppData%/MIRARIO.Calc/templates/results-template.md；没有文件时用内置模板。
/// </summary>
public static class ResultsTemplateStore
{
    public static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MIRARIO.Calc", "templates", "results-template.md");

    /// <summary>保存的模板；没有保存过（或读不到）返回 null。</summary>
    public static string? Load()
    {
        try
        {
            return File.Exists(FilePath) ? File.ReadAllText(FilePath, Encoding.UTF8) : null;
        }
        catch (IOException)
        {
            // Only IOException is turned into null; other exceptions, such as
            // UnauthorizedAccessException, reach the caller.
            return null;
        }
    }

    public static void Save(string template)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        // Overwrites the whole file and writes no byte-order mark.
        File.WriteAllText(FilePath, template, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
    }
}
