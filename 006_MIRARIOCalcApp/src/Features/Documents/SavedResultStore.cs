/*
 * Keeps one Markdown snapshot per case in the results folder under AppData. Save overwrites it,
 * and Load reads it back with the file's last-write time as the saved time, so no timestamp is
 * stored inside the file.
 */
using System.IO;
using System.Text;

namespace MIRARIO.Calc.App.Features.Documents;

/// <summary>The last "简单计算" report of a case, as saved.</summary>
public sealed record SavedResult(string CaseId, string Markdown, DateTime SavedAt);

/// <summary>
/// 结果报告快照：每案一份 Markdown（%AppData%/MIRARIO.Calc/results/&lt;案件号&gt;.md），
/// 保存时间取文件的写入时间；删案件时随之删除。
/// </summary>
public static class SavedResultStore
{
    private static string Root => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MIRARIO.Calc");

    public static string CaseFolder => Path.Combine(Root, "results");

    public static string PathOf(string caseId)
    {
        // Public so callers can find the snapshot file. Invalid file-name characters become '_',
        // so 'A/1' maps to 'A_1.md'.
        foreach (var c in Path.GetInvalidFileNameChars()) caseId = caseId.Replace(c, '_');
        return Path.Combine(CaseFolder, caseId + ".md");
    }

    public static void Save(string caseId, string markdown)
    {
        if (string.IsNullOrWhiteSpace(caseId)) throw new ArgumentException("案件号不能为空。", nameof(caseId));
        Directory.CreateDirectory(CaseFolder);
        // Null markdown is written as an empty file, so a later Load returns empty Markdown rather
        // than null.
        File.WriteAllText(PathOf(caseId), markdown ?? string.Empty, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
    }

    /// <summary>读回某案的结果；从没算过（或读不到）返回 null。</summary>
    public static SavedResult? Load(string caseId)
    {
        if (string.IsNullOrWhiteSpace(caseId)) return null;
        try
        {
            var path = PathOf(caseId);
            // SavedAt is the file's local last-write time, so copying or touching the file changes
            // the reported save time.
            return File.Exists(path)
                ? new SavedResult(caseId, File.ReadAllText(path, Encoding.UTF8), File.GetLastWriteTime(path))
                : null;
        }
        catch (IOException)
        {
            // Only IOException maps to null; other failures reach the caller.
            return null;
        }
    }
}
