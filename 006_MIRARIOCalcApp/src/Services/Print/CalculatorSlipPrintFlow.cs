/*
 * Lays out the calculator toolbar's finished calculations as a markup slip and passes it to the
 * shared result print flow. PrintAsync first checks the print licence and then rejects an empty
 * record list. Each refusal is shown in a dialog and also returned as the status text. Otherwise
 * BuildMarkdown numbers the records, escapes each field through Normalize so user text cannot turn
 * into heading or markup syntax, and the result is printed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Avalonia.Controls;
using MIRARIO.Calc.App.Licensing;

namespace MIRARIO.Calc.App.Services.Print;

/// <summary>计算器工具栏「打印」的一条记录：算式 = 结果。</summary>

public sealed record CalculatorSlipLine(string Expression, string Result);

/// <summary>把计算器工具栏的计算记录（算式 = 结果）排成文稿，交给结果打印流程打印。</summary>
public static class CalculatorSlipPrintFlow
{
    public const string Title = "数据校对便笺";
    private const string DialogTitle = "核对";

    /// <returns>状态说明（授权被拦或没有记录时为对应提示），可能为 null。</returns>
    public static async Task<string?> PrintAsync(
        Window owner,
        string? caseNo,
        IReadOnlyList<CalculatorSlipLine> lines,
        AppSettings settings,
        Action<string>? report = null,
        Action? openPrintStationSettings = null)
    {
        ArgumentNullException.ThrowIfNull(lines);
        ArgumentNullException.ThrowIfNull(settings);

        // The licence check runs before the empty-list check, so an unlicensed user sees the
        // licence message even when there are no records.
        if (!LicenseGuard.Ensure(LicenseCapability.Print, out string? licenseMessage))
        {
            await MessageDialog.ShowAsync(owner, DialogTitle, licenseMessage!);
            return licenseMessage;
        }

        if (lines.Count == 0)
        {
            await MessageDialog.ShowAsync(owner, DialogTitle, "还没有可打印的计算记录：请先按「=」算出结果。");
            return "还没有可打印的计算记录：请先按「=」算出结果。";
        }

        // The print time is read once here; BuildMarkdown itself takes the time as a parameter, so
        // it never reads the clock.
        string md = BuildMarkdown(lines, DateTime.Now);
        // ConfigureAwait(true) resumes on the caller's context, which the caller needs because it
        // holds an Avalonia window.
        return await SimpleResultPrintFlow.PrintContentAsync(
            owner, caseNo, md, settings, report, openPrintStationSettings, "zh-results-markdown")
            .ConfigureAwait(true);
    }

    /// <summary>把计算记录排成文稿：每次计算成一条「序号. 算式 = 结果」，
    /// 末尾附记录条数和打印时间。</summary>
    public static string BuildMarkdown(IReadOnlyList<CalculatorSlipLine> lines, DateTime printedAt)
    {
        ArgumentNullException.ThrowIfNull(lines);
        var sb = new StringBuilder();
        sb.Append("# ").AppendLine(Title);
        sb.AppendLine("[center]交通事故损害赔偿计算软件 · 专用计算器[/center]");
        sb.AppendLine("---");
        for (int i = 0; i < lines.Count; i++)
        {
            // Example: the record ("1+2", "3") at index 0 becomes the line "1. 1+2 = 3".
            CalculatorSlipLine line = lines[i];
            sb.Append(i + 1).Append(". ")
                .Append(Normalize(line.Expression)).Append(" = ").Append(Normalize(line.Result))
                .AppendLine();
        }
        sb.AppendLine();
        sb.Append("[right]共 ").Append(lines.Count).AppendLine(" 条记录[/right]");
        // Invariant culture keeps the footer in the fixed yyyy-MM-dd HH:mm form whatever the
        // machine's locale.
        sb.Append("[right]打印时间：")
            .Append(printedAt.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture))
            .AppendLine("[/right]");
        return sb.ToString();
    }

    /// <summary>换行并成空格；开头若出现 <c>#</c> 等打印规则语法，前头加零宽空格转义，免得
    /// 排成文稿后被模板当成抬头行。</summary>
    private static string Normalize(string? text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return string.Empty;
        }
        // The \r\n pair is replaced before the lone \r and \n, so one Windows line break becomes a
        // single space instead of two.
        string flattened = text.Replace("\r\n", " ", StringComparison.Ordinal)
                               .Replace('\r', ' ')
                               .Replace('\n', ' ').Trim();
        // A leading zero-width space leaves the first visible character unchanged on paper but
        // stops the template from reading it as syntax.
        bool needEscape = flattened.Length > 0 && flattened[0] is '#' or '*' or '-' or '>' or '[' or ']' or '_';
        return needEscape ? "\u200B" + flattened : flattened;
    }
}
