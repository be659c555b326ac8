/*
 * Prints a list of calculator records as a slip through SimpleResultPrintFlow. PrintAsync checks
 * the Print capability first and then rejects an empty list. In both refusal cases it shows a
 * dialog and returns the message instead of printing. Otherwise it builds markdown stamped with
 * the current local time and passes it on with the zh-results-markdown profile. BuildMarkdown
 * takes the timestamp as a parameter, so the same lines and time always produce the same text.
 * Normalize keeps each record on a single numbered line.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Threading.Tasks;
using Avalonia.Controls;
using MIRARIO.Calc.App.Licensing;

namespace MIRARIO.Calc.App.Services.Print;

/// <summary>
/// 计算器便笺打印 =「可核对的计算记录」：记录公式与结果，
/// 便于当事人与机构核对调解时的计算基础。
/// 能力门控 = <see cref="LicenseCapability.Print"/>。
/// PDF 复用 <see cref="SimpleResultPrintFlow"/>的打印导出链。
/// 内容以 markdown 喂给渲染器（标题 + 正文 段落块），渲染配置 = zh-results-markdown。
/// </summary>
public static class CalculatorSlipPrintFlow
{
    public const string Title = "数据校对便笺";
    private const string DialogTitle = "核对";

    /// <summary>
    /// 授权门控 → 便笺 markdown → 交给简单结果打印流程。
    /// 授权不可用：弹提示并返回提示文字，不打印。空记录同样弹提示返回。
    /// </summary>
    public static async Task<string> PrintAsync(
        Window? owner,
        string? caseNo,
        IReadOnlyList<CalculatorSlipLine> lines,
        AppSettings settings,
        Action<string>? report = null,
        Action? openPrintStationSettings = null)
    {
        ArgumentNullException.ThrowIfNull(lines);
        ArgumentNullException.ThrowIfNull(settings);
        // The license check runs before the empty-list check, so an unlicensed user sees the
        // license message even when there are no records.
        if (!LicenseGuard.Ensure(LicenseCapability.Print, out var licenseMessage))
        {
            await MessageDialog.ShowAsync(owner, DialogTitle, licenseMessage);
            return licenseMessage;
        }
        if (lines.Count == 0)
        {
            const string msg = "还没有可打印的计算记录：请先按「=」算出结果。";
            await MessageDialog.ShowAsync(owner, DialogTitle, msg);
            return msg;
        }
        // DateTime.Now is local time, and it becomes the printed-time line at the bottom of the
        // slip.
        var markdown = BuildMarkdown(lines, DateTime.Now);
        return await SimpleResultPrintFlow.PrintContentAsync(
            owner, caseNo, markdown, settings, report, openPrintStationSettings, "zh-results-markdown");
    }

    /// <summary>纯构造：便笺 markdown = 标题 + 分隔 + 编号行（公式 = 结果）+ 合计行 + 打印时间。</summary>
    public static string BuildMarkdown(IReadOnlyList<CalculatorSlipLine> lines, DateTime printedAt)
    {
        ArgumentNullException.ThrowIfNull(lines);
        var sb = new StringBuilder();
        sb.Append("# ").AppendLine(Title);
        sb.AppendLine("[center]交通事故损害赔偿计算软件 · 专用计算器[/center]");
        sb.AppendLine("---");
        for (var i = 0; i < lines.Count; i++)
        {
            var line = lines[i];
            // Numbering is 1-based. Example: the record ("3+4", "7") at index 0 becomes "1. 3+4 =
            // 7".
            sb.Append(i + 1).Append(". ").Append(Normalize(line.Expression)).Append(" = ").Append(Normalize(line.Result)).AppendLine();
        }
        sb.AppendLine();
        sb.Append("[right]共 ").Append(lines.Count).AppendLine(" 条记录[/right]");
        // The invariant culture and the fixed 24-hour pattern keep the timestamp identical
        // whatever the user's regional settings are.
        sb.Append("[right]打印时间：").Append(printedAt.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture)).AppendLine("[/right]");
        return sb.ToString();
    }

    private static string Normalize(string? text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return string.Empty;
        }
        // "\r\n" is replaced before the single characters, so a CRLF becomes one space rather than
        // two; the result is then trimmed.
        var oneLine = text.Replace("\r\n", " ", StringComparison.Ordinal).Replace('\r', ' ').Replace('\n', ' ').Trim();
        // 编号行以 `N. ` 形式出：若表达式/结果首字符像 markdown 标记（# * - > [ ] _ 等），前置 ZWSP 转义
        // 避免渲染器把数据行解释成标题/列表 等。
        if (oneLine.Length > 0 && oneLine[0] is '#' or '*' or '-' or '>' or '[' or ']' or '_')
        {
            oneLine = "\u200B" + oneLine;
        }
        return oneLine;
    }
}
