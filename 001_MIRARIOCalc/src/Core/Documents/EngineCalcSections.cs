/*
 * Turns the engine's text lists into report lines. Items builds the compensation list plus a total
 * line, Sharing builds compulsory-insurance lines followed by liability lines, and Settlement
 * builds settlement lines with receive/pay markers. Each section first drops blank entries and
 * trims the rest through CleanLines, then ends every line with a semicolon except the last, which
 * gets a full stop. ToParagraph joins any of these lists with newlines and indents every line
 * after the liability lead sentence.
 */
namespace MIRARIO.Calc.Core.Documents;

using System;
using System.Collections.Generic;
using System.Text;

using MIRARIO.Calc.Contracts.Engine;

/// <summary>
/// 送算结果文档的共享排版：计算表（各方赔偿项目与总计）、分摊段（交强险赔偿与责任赔偿）、
/// 结算段（[+]/[-] 替换为（收）/（付））。
/// </summary>
public static class EngineCalcSections
{
    /// <summary>交强险分项说明。</summary>
    public const string InsuranceCategoryNote = "（上述的“第一项”、“第二项”、“第三项”分别代表交强险的死亡伤残责任限额分项、医疗费用责任限额分项和财产损失责任限额分项。）";

    /// <summary>责任赔偿段引导句。</summary>
    public const string LiabilityShareLead = "扣除交强险赔偿后，各方当事人承担责任或无过错责任赔偿如下：";

    /// <summary>计算表"各方赔偿项目"行与费用总计。</summary>
    public static List<string> Items(EngineCalcNumbers? numbers)
    {
        var items = CleanLines(numbers?.PcxmText);
        // With no items the total line is skipped as well, even if PczjText holds a value.
        if (items.Count == 0) return [];

        var result = new List<string>(items.Count + 1);
        for (var i = 0; i < items.Count; i++)
            result.Add(items[i] + (i == items.Count - 1 ? "。" : "；"));

        // numbers cannot be null here, because a null numbers gives an empty list and returns
        // above. Only the first non-blank total is used, and the uppercase amount is added in
        // parentheses only when it is present.
        var total = FirstNonEmpty(numbers!.PczjText);
        if (total.Length > 0)
        {
            var totalCn = string.IsNullOrWhiteSpace(numbers.PczjCn) ? string.Empty : numbers.PczjCn.Trim();
            result.Add(string.IsNullOrEmpty(totalCn)
                ? "上述各方费用总计：" + total + "元。"
                : $"上述各方费用总计：{total}元（大写：{totalCn}）。");
        }

        return result;
    }

    /// <summary>分摊段：交强险赔偿 + zrpc(selfpc) + zrpc(allpc)；无明细则空。</summary>
    public static List<string> Sharing(EngineCalcNumbers? numbers)
    {
        var result = new List<string>();
        if (numbers is null) return result;

        var jqpc = CleanLines(numbers.JqpcText);
        // Every insurance line gets a semicolon, including the last, because the category note
        // follows it.
        foreach (var item in jqpc) result.Add(item + "；");

        var hasJqpc = jqpc.Count > 0;
        if (hasJqpc)
            result.Add(InsuranceCategoryNote);

        // selfpc lines come before allpc lines. A missing dictionary, a missing key or a null list
        // contributes nothing.
        var responsibility = new List<string>(CleanLines(ZrpcLines(numbers, "selfpc")));
        responsibility.AddRange(CleanLines(ZrpcLines(numbers, "allpc")));
        if (responsibility.Count == 0) return result;

        // The lead sentence is added only when insurance lines precede it, so ToParagraph indents
        // only in that case.
        if (hasJqpc)
            result.Add(LiabilityShareLead);
        for (var i = 0; i < responsibility.Count; i++)
            result.Add(responsibility[i] + (i == responsibility.Count - 1 ? "。" : "；"));
        return result;
    }

    /// <summary>结算明细段：逐行规范收付标记 + 统一句号。</summary>
    public static List<string> Settlement(EngineCalcNumbers? numbers)
    {
        var items = CleanLines(numbers?.TjpcText);
        var result = new List<string>(items.Count);
        for (var i = 0; i < items.Count; i++)
            result.Add(NormalizeSettleSign(items[i]) + (i == items.Count - 1 ? "。" : "；"));
        return result;
    }

    /// <summary>连续段落：逐行换行，责任赔偿引导句之后的行加缩进。</summary>
    public static string ToParagraph(List<string> lines, string indent = "    ")
    {
        var text = new StringBuilder();
        var indentFollowing = false;
        foreach (var line in lines)
        {
            if (text.Length > 0) text.Append('\n');
            if (indentFollowing) text.Append(indent);
            text.Append(line);
            // The check runs after appending, so the lead line itself stays unindented and every
            // later line is indented.
            if (line.EndsWith(LiabilityShareLead, StringComparison.Ordinal)) indentFollowing = true;
        }

        return text.ToString();
    }

    /// <summary>清洗：跳过 null/空行、逐行 Trim 保序。</summary>
    public static List<string> CleanLines(IReadOnlyList<string>? values)
    {
        var cleaned = new List<string>();
        if (values is null) return cleaned;
        foreach (var value in values)
        {
            if (!string.IsNullOrWhiteSpace(value)) cleaned.Add(value.Trim());
        }

        return cleaned;
    }

    /// <summary>Where(非空白).FirstOrDefault() + 清洗；无则空串。</summary>
    public static string FirstNonEmpty(IReadOnlyList<string>? values)
    {
        if (values is null) return string.Empty;
        foreach (var value in values)
        {
            if (!string.IsNullOrWhiteSpace(value)) return value.Trim();
        }

        return string.Empty;
    }

    /// <summary>结算行收付标记：[+…]/[-…] → （收）/（付）；其它格式原样。</summary>
    public static string NormalizeSettleSign(string line)
    {
        // Example: "[+]A" has ']' at index 2 and becomes "（收）A", and "[-x]B" becomes "（付）B". The
        // first ']' must sit at index 2 to 4. If it does not, or if the character after '[' is not
        // a plus or minus variant, the line is returned unchanged.
        if (line.Length < 3 || line[0] != '[') return line;
        var right = line.IndexOf(']');
        if (right is < 2 or > 4) return line;
        var replacement = line[1] switch
        {
            '+' or '＋' => "（收）",
            '-' or '—' or '－' => "（付）",
            _ => null,
        };
        return replacement is null ? line : replacement + line[(right + 1)..];
    }

    private static IReadOnlyList<string> ZrpcLines(EngineCalcNumbers numbers, string key)
    {
        if (numbers.ZrpcText is not null && numbers.ZrpcText.TryGetValue(key, out var lines) && lines is not null)
            return lines;
        return [];
    }
}
