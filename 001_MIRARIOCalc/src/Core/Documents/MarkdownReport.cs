/*
 * Converts a small subset of Markdown to HTML one line at a time: headings, rule lines, bullet and
 * numbered lists, and paragraphs, with bold and inline code inside each line. Two flags track
 * which list is open. A blank line, heading, rule or paragraph closes it, and switching list kind
 * closes the other kind. ToPrintableHtml wraps the body in a fixed A4 print stylesheet and escapes
 * the title itself, since body text is already escaped by ToInline. Each line is handled on its
 * own, so multi-line constructs such as nested lists or code blocks are not recognised.
 */
namespace MIRARIO.Calc.Core.Documents;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

/// <summary>
/// 案件 / 送算结果的纯 Markdown 排版工具：Markdown→HTML body 与完整可打印 HTML 文档。
/// </summary>
public static class MarkdownReport
{
    /// <summary>Markdown → HTML body：行扫描 + 内联强调 / 代码；h1/h2/h3、ul/ol、hr、p。</summary>
    public static string ToBodyHtml(string markdown)
    {
        var html = new StringBuilder();
        var inUl = false;
        var inOl = false;

        void CloseLists()
        {
            if (inUl) { html.AppendLine("</ul>"); inUl = false; }
            if (inOl) { html.AppendLine("</ol>"); inOl = false; }
        }

        foreach (var raw in SplitLines(markdown ?? string.Empty))
        {
            // Leading spaces are trimmed, so indentation never nests lists, and "    - x" is still
            // a top-level bullet.
            var line = raw.TrimEnd().TrimStart();
            if (line.Length == 0) { CloseLists(); continue; }

            // 水平线（---）：任何开列表先收口。
            if (line.Length >= 3 && line.All(c => c == '-')) { CloseLists(); html.AppendLine("<hr/>"); continue; }

            // Each marker needs its trailing space, so "#Title" falls through to a paragraph.
            if (line.StartsWith("### ", StringComparison.Ordinal)) { CloseLists(); html.Append("<h3>").Append(ToInline(line[4..])).AppendLine("</h3>"); }
            else if (line.StartsWith("## ", StringComparison.Ordinal)) { CloseLists(); html.Append("<h2>").Append(ToInline(line[3..])).AppendLine("</h2>"); }
            else if (line.StartsWith("# ", StringComparison.Ordinal)) { CloseLists(); html.Append("<h1>").Append(ToInline(line[2..])).AppendLine("</h1>"); }
            else if (line.StartsWith("- ", StringComparison.Ordinal) || line.StartsWith("* ", StringComparison.Ordinal))
            {
                if (inOl) { html.AppendLine("</ol>"); inOl = false; }
                if (!inUl) { html.AppendLine("<ul>"); inUl = true; }
                html.Append("<li>").Append(ToInline(line[2..])).AppendLine("</li>");
            }
            else if (TryReadOrderedItem(line, out var rest))
            {
                if (inUl) { html.AppendLine("</ul>"); inUl = false; }
                if (!inOl) { html.AppendLine("<ol>"); inOl = true; }
                html.Append("<li>").Append(ToInline(rest)).AppendLine("</li>");
            }
            else { CloseLists(); html.Append("<p>").Append(ToInline(line)).AppendLine("</p>"); }
        }

        // A list still open at the end of input is closed here so the tags balance.
        CloseLists();
        return html.ToString();
    }

    /// <summary>完整可打印 HTML 文档：打印版 CSS（宋体 / 11pt / 1.9 / A4 20mm 18mm）。</summary>
    public static string ToPrintableHtml(string markdown, string title)
    {
        var body = ToBodyHtml(markdown);
        // The $$ raw string keeps the CSS's single braces literal; only double-brace expressions
        // are interpolated.
        return $$"""
                <!DOCTYPE html>
                <html lang="zh-CN">
                <head>
                <meta charset="utf-8" />
                <title>{{HtmlEscape(title)}}</title>
                <style>
                  @page { size: A4; margin: 20mm 18mm; }
                  html, body { margin: 0; padding: 0; }
                  body {
                    font-family: "SimSun", "宋体", "Microsoft YaHei", serif;
                    font-size: 11pt; line-height: 1.9; color: #111;
                    padding: 24px 8vw;
                  }
                  h1 { font-size: 18pt; text-align: center; margin: 0 0 18pt; font-weight: 700; }
                  h2 { font-size: 13pt; margin: 16pt 0 6pt; font-weight: 700; }
                  h3 { font-size: 11.5pt; margin: 12pt 0 4pt; font-weight: 700; }
                  p  { margin: 0 0 6pt; text-align: justify; }
                  ul, ol { margin: 0 0 8pt; padding-left: 2em; }
                  li { margin: 0 0 3pt; }
                  hr { border: 0; border-top: 1px solid #999; margin: 12pt 0; }
                  code { font-family: Consolas, monospace; background: #f3f4f6; padding: 0 2px; }
                  strong { font-weight: 700; }
                  @media print { body { padding: 0; } }
                </style>
                </head>
                <body>
                {{body}}
                </body>
                </html>
                """;
    }

    /// <summary>行内强调 / 代码：**强调**、`行内代码`，其余字符 HTML 转义。</summary>
    private static string ToInline(string text)
    {
        var sb = new StringBuilder(text.Length + 16);
        for (var i = 0; i < text.Length; i++)
        {
            var c = text[i];
            // Example: for "a **b** c", i=2 finds end=5, emits <strong>b</strong> and sets i=6, so
            // the loop resumes at index 7 after the closing pair. An unmatched "**" or backtick is
            // escaped as plain text, and text inside the markers is escaped but not parsed
            // further.
            if (c == '*' && i + 1 < text.Length && text[i + 1] == '*')
            {
                var end = text.IndexOf("**", i + 2, StringComparison.Ordinal);
                if (end > 0)
                {
                    sb.Append("<strong>").Append(HtmlEscape(text[(i + 2)..end])).Append("</strong>");
                    i = end + 1;
                    continue;
                }
            }
            if (c == '`')
            {
                var end = text.IndexOf('`', i + 1);
                if (end > 0)
                {
                    sb.Append("<code>").Append(HtmlEscape(text[(i + 1)..end])).Append("</code>");
                    i = end;
                    continue;
                }
            }
            sb.Append(HtmlEscape(c.ToString()));
        }

        return sb.ToString();
    }

    /// <summary>"N. 文本"或"N) 文本"有序列表项。</summary>
    private static bool TryReadOrderedItem(string trimmed, out string text)
    {
        text = string.Empty;
        var i = 0;
        // Example: "12) item" reads digits up to i=2, sees ')' and then a space, and returns
        // "item". "12.item" fails on the space check, and "12." fails because nothing follows the
        // dot.
        while (i < trimmed.Length && char.IsAsciiDigit(trimmed[i])) { i++; }
        if (i == 0 || i + 1 >= trimmed.Length) return false;
        if (trimmed[i] is not ('.' or ')')) return false;
        if (trimmed[i + 1] != ' ') return false;

        text = trimmed[(i + 2)..].TrimStart();
        return true;
    }

    /// <summary>
    /// '&amp;' is replaced first so that the entities added by the later replacements are not
    /// escaped a second time.
    /// </summary>
    private static string HtmlEscape(string text)
        => text.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;");

    /// <summary>按 \r/\n/\r\n 切行。</summary>
    private static IEnumerable<string> SplitLines(string text)
    {
        var start = 0;
        for (var i = 0; i < text.Length; i++)
        {
            // A '\r' directly followed by '\n' is consumed as one break, so "\r\n" yields no extra
            // empty line, and a trailing break yields no final empty string.
            if (text[i] == '\r')
            {
                yield return text.Substring(start, i - start);
                if (i + 1 < text.Length && text[i + 1] == '\n') { i++; }
                start = i + 1;
            }
            else if (text[i] == '\n')
            {
                yield return text.Substring(start, i - start);
                start = i + 1;
            }
        }

        if (start < text.Length) yield return text.Substring(start);
    }
}
