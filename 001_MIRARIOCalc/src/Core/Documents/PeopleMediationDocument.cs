/*
 * Holds a finished mediation agreement as a title, a number and an ordered block list, and renders
 * the blocks as plain text, print Markdown or (text, bold) runs. ToPrintMarkdown picks a wrapper
 * for each block kind and, for most kinds, calls InlineMarkdown, which joins the runs from
 * ToInlineRuns. ToInlineRuns relies on AddRuns to turn paired ** markers into bold toggles. The
 * getters expose no setters, and PlainText, CharCount and the Markdown output are rebuilt from
 * Blocks on every call.
 */
namespace MIRARIO.Calc.Core.Documents;

/// <summary>
/// 调解协议业务文档快照 = 标题 + 编号 + 业务块序列。
/// 不含界面/规则。
/// </summary>
public sealed class PeopleMediationDocument
{
    public PeopleMediationDocument(string title, string number, IReadOnlyList<AgreementBlock> blocks)
    {
        Title = title ?? string.Empty;
        Number = number ?? string.Empty;
        // A null block list becomes an empty one, so the renderers and counters below never need a
        // null check.
        Blocks = blocks ?? [];
    }

    /// <summary>标题。</summary>
    public string Title { get; }

    /// <summary>编号。</summary>
    public string Number { get; }

    /// <summary>全部业务块（编辑器/打印的输入序列）。</summary>
    public IReadOnlyList<AgreementBlock> Blocks { get; }

    /// <summary>块文本按行拼接。</summary>
    public string PlainText
    {
        get
        {
            var sb = new System.Text.StringBuilder();
            foreach (var b in Blocks)
                sb.Append(b.Text).Append('\n');
            // Trimming drops the final separator, but it also drops newlines left by empty blocks
            // at the end.
            return sb.ToString().TrimEnd('\n');
        }
    }

    /// <summary>
    /// 生成打印用 Markdown，每块一行：
    /// <list type="bullet">
    /// <item>Title     → "# " + 去缩进文本</item>
    /// <item>Heading   → **去缩进文本**</item>
    /// <item>Center    → [center]行内 Markdown[/center]</item>
    /// <item>Number / Right → [right]行内 Markdown[/right]</item>
    /// <item>Signature → 原文去尾部空白</item>
    /// <item>Footer    → 去缩进文本</item>
    /// <item>其他      → 行内 Markdown</item>
    /// </list>
    /// </summary>
    public string ToPrintMarkdown()
    {
        var sb = new System.Text.StringBuilder();
        foreach (var b in Blocks)
        {
            var text = b.TrimmedText;
            switch (b.Kind)
            {
                case AgreementBlockKind.Title:
                    // Title, Heading and Footer use TrimmedText as is, so any ** inside them is
                    // printed literally rather than parsed.
                    sb.Append("# ").Append(text).Append('\n');
                    break;
                case AgreementBlockKind.Heading:
                    sb.Append("**").Append(text).Append("**").Append('\n');
                    break;
                case AgreementBlockKind.Center:
                    sb.Append("[center]").Append(InlineMarkdown(b)).Append("[/center]").Append('\n');
                    break;
                case AgreementBlockKind.Number:
                case AgreementBlockKind.Right:
                    sb.Append("[right]").Append(InlineMarkdown(b)).Append("[/right]").Append('\n');
                    break;
                case AgreementBlockKind.Signature:
                    // Unlike the other kinds, Signature keeps its leading whitespace and trims
                    // only the end.
                    sb.Append(b.Text.TrimEnd()).Append('\n');
                    break;
                case AgreementBlockKind.Footer:
                    sb.Append(text).Append('\n');
                    break;
                default:
                    sb.Append(InlineMarkdown(b)).Append('\n');
                    break;
                }
        }
        return sb.ToString().TrimEnd('\n');
    }

    /// <summary>把单个业务块的运行序列映射为 Markdown（加粗运行写作 **bold**）。</summary>
    public static string InlineMarkdown(AgreementBlock block)
    {
        var sb = new System.Text.StringBuilder();
        foreach (var (text, bold) in ToInlineRuns(block))
        {
            // Skipping empty runs avoids emitting a bare "****".
            if (text.Length == 0)
                continue;
            if (bold)
                sb.Append("**").Append(text).Append("**");
            else
                sb.Append(text);
        }
        return sb.ToString();
    }

    /// <summary>把业务块拆为 (文本, 是否加粗) 运行序列：标题/分段整行加粗；签名行取原文；正文保留前导缩进并加粗开头的固定标签；**...** 成对标记切换加粗。</summary>
    public static IReadOnlyList<(string Text, bool Bold)> ToInlineRuns(AgreementBlock block)
    {
        ArgumentNullException.ThrowIfNull(block);
        var runs = new List<(string Text, bool Bold)>();
        if (block.Text.Length == 0)
            return runs;
        if (block.Kind == AgreementBlockKind.Title || block.Kind == AgreementBlockKind.Heading)
        {
            // With forceBold, the whole line is bold and a ** pair inside it switches back to
            // normal text.
            AddRuns(runs, block.TrimmedText, forceBold: true);
            return runs;
        }
        if (block.Kind == AgreementBlockKind.Signature)
        {
            runs.Add((block.Text.TrimEnd(), false));
            return runs;
        }
        if (block.Kind == AgreementBlockKind.Body)
        {
            var body = block.TrimmedText;
            // The prefix is the part of Text before TrimmedText, found by the length difference.
            // For example, Text "  纠纷事实：x" with TrimmedText "纠纷事实：x" gives a two-space prefix.
            var prefix = block.Text[..(block.Text.Length - body.Length)];
            if (prefix.Length > 0)
                runs.Add((prefix, false));
            // Only the first matching label is split off, so the order of BoldLabels decides which
            // one wins.
            foreach (var label in BoldLabels)
            {
                if (body.StartsWith(label, StringComparison.Ordinal))
                {
                    runs.Add((label, true));
                    body = body[label.Length..];
                    break;
                }
            }
            AddRuns(runs, body, forceBold: false);
            return runs;
        }
        AddRuns(runs, block.TrimmedText, forceBold: false);
        return runs;
    }

    /// <summary>解析 **...** 对为加粗切换的运行；forceBold 时成对标记内为非加粗；未闭合的 ** 原样保留。</summary>
    private static void AddRuns(List<(string Text, bool Bold)> runs, string text, bool forceBold)
    {
        var i = 0;
        while (i < text.Length)
        {
            // Worked trace for forceBold false: "a**b**c" yields ("a", false), ("b", true) and
            // ("c", false).
            var open = text.IndexOf("**", i, StringComparison.Ordinal);
            if (open < 0)
            {
                runs.Add((text[i..], forceBold));
                break;
            }
            if (open > i)
                runs.Add((text[i..open], forceBold));
            var close = text.IndexOf("**", open + 2, StringComparison.Ordinal);
            if (close < 0)
            {
                // An unclosed marker stays in the text. For example, "a**b" yields ("a", false)
                // and then ("**b", false).
                runs.Add((text[open..], forceBold));
                break;
            }
            var inner = text[(open + 2)..close];
            // An empty pair such as "x****y" adds nothing, so the result is "x" then "y".
            if (inner.Length > 0)
                runs.Add((inner, !forceBold));
            i = close + 2;
        }
    }

    /// <summary>业务块数（行数）。</summary>
    public int LineCount => Blocks.Count;

    /// <summary>块文本累计的非空白字符数。</summary>
    public int CharCount
    {
        get
        {
            var sum = 0;
            foreach (var b in Blocks)
            {
                var t = b.Text;
                for (var i = 0; i < t.Length; i++)
                    if (!char.IsWhiteSpace(t[i])) sum++;
            }
            return sum;
        }
    }

    /// <summary>
    /// Body blocks whose trimmed text starts with one of these labels get the label as a separate
    /// bold run.
    /// </summary>
    private static readonly string[] BoldLabels = ["纠纷事实：", "调解前，"];
}
