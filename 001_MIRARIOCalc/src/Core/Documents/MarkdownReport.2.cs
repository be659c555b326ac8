/*
 * Converts a small Markdown subset to HTML line by line, classifying each trimmed line in turn as
 * blank, horizontal rule, h3/h2/h1 heading, bullet item, numbered item, or paragraph. The flags
 * inUl and inOl track open lists. CloseLists ends them whenever a non-list block or blank line
 * appears, and switching between bullet and numbered items closes the other kind first. ToInline
 * turns **bold** and `code` spans into tags and escapes everything else. ToPrintableHtml wraps the
 * body in a self-contained A4 page.
 */
using System.Text;

namespace MIRARIO.Calc.Core.Documents;

/// <summary>最小 Markdown → HTML 渲染器。</summary>
public static class MarkdownReport
{
    /// <summary>把 Markdown 渲染为 HTML 正文片段（不含 html/head/body 外壳）。</summary>
    public static string ToBodyHtml(string markdown)
    {
        var html = new StringBuilder();
        var inUl = false;
        var inOl = false;

        void CloseLists()
        {
            if (inUl)
            {
                html.AppendLine("</ul>");
                inUl = false;
            }

            if (inOl)
            {
                html.AppendLine("</ol>");
                inOl = false;
            }
        }

        // Null input is treated as empty, which produces an empty string.
        foreach (var raw in SplitLines(markdown ?? string.Empty))
        {
            // Both ends are trimmed, so indentation is lost and nested list items come out as one
            // flat list.
            var line = raw.TrimEnd().TrimStart();
            if (line.Length == 0)
            {
                CloseLists();
                continue;
            }

            // Only a line of three or more dashes becomes a rule; "--" falls through to a
            // paragraph.
            if (line.Length >= 3 && line.All(ch => ch == '-'))
            {
                CloseLists();
                html.AppendLine("<hr/>");
                continue;
            }

            // The space after the hashes is required: "#Title" is not a heading and becomes a
            // paragraph.
            if (line.StartsWith("### ", StringComparison.Ordinal))
            {
                CloseLists();
                html.Append("<h3>").Append(ToInline(line[4..])).AppendLine("</h3>");
                continue;
            }

            if (line.StartsWith("## ", StringComparison.Ordinal))
            {
                CloseLists();
                html.Append("<h2>").Append(ToInline(line[3..])).AppendLine("</h2>");
                continue;
            }

            if (line.StartsWith("# ", StringComparison.Ordinal))
            {
                CloseLists();
                html.Append("<h1>").Append(ToInline(line[2..])).AppendLine("</h1>");
                continue;
            }

            // The item text starts after the two-character marker.
            if (line.StartsWith("- ", StringComparison.Ordinal)
                || line.StartsWith("* ", StringComparison.Ordinal))
            {
                if (inOl)
                {
                    html.AppendLine("</ol>");
                    inOl = false;
                }

                if (!inUl)
                {
                    html.AppendLine("<ul>");
                    inUl = true;
                }

                html.Append("<li>").Append(ToInline(line[2..])).AppendLine("</li>");
                continue;
            }

            // For example, "12. text" yields "text", and a following "- x" would close this <ol>
            // before opening a <ul>.
            if (TryReadOrderedItem(line, out var orderedText))
            {
                if (inUl)
                {
                    html.AppendLine("</ul>");
                    inUl = false;
                }

                if (!inOl)
                {
                    html.AppendLine("<ol>");
                    inOl = true;
                }

                html.Append("<li>").Append(ToInline(orderedText)).AppendLine("</li>");
                continue;
            }

            // Each non-blank line becomes its own <p>; consecutive lines are not joined into one
            // paragraph.
            CloseLists();
            html.Append("<p>").Append(ToInline(line)).AppendLine("</p>");
        }

        // Closes any list still open when the input ends without a blank line.
        CloseLists();
        return html.ToString();
    }

    /// <summary>生成可直接保存/打印/另存为 PDF 的 HTML 页（自含样式；标题居中）。</summary>
    public static string ToPrintableHtml(string markdown, string title)
    {
        // The title is escaped here, while the body is already HTML and is inserted as-is.
        var body = ToBodyHtml(markdown);
        return
$$"""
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

    private static string ToInline(string text)
    {
        var sb = new StringBuilder(text.Length + 16);
        for (var i = 0; i < text.Length; i++)
        {
            var c = text[i];
            // Example: for "a**b**c" at i=1, the search from index 3 finds "**" at 4, appends
            // <strong>b</strong>, and sets i=5 so the loop resumes at 'c'. An unmatched "**" falls
            // through and is emitted as literal asterisks. The inner text is escaped but not
            // parsed further.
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
                // Setting i to the closing backtick lets the loop increment step past it. A lone
                // backtick is emitted literally.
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

    private static bool TryReadOrderedItem(string trimmed, out string text)
    {
        text = string.Empty;
        var i = 0;
        while (i < trimmed.Length && char.IsAsciiDigit(trimmed[i]))
        {
            i++;
        }

        // At least one digit plus two more characters (delimiter and space) are required, so "3."
        // or "3" is not an item.
        if (i == 0 || i + 1 >= trimmed.Length)
        {
            return false;
        }

        if (trimmed[i] is not ('.' or ')'))
        {
            return false;
        }

        if (trimmed[i + 1] != ' ')
        {
            return false;
        }

        // The original number is discarded, so the <ol> numbers its items from 1 regardless of the
        // source numbering.
        text = trimmed[(i + 2)..].TrimStart();
        return true;
    }

    /// <summary>
    /// "&amp;" is replaced first so the entities produced by the later replacements are not escaped
    /// again.
    /// </summary>
    private static string HtmlEscape(string text)
        => text.Replace("&", "&amp;")
               .Replace("<", "&lt;")
               .Replace(">", "&gt;")
               .Replace("\"", "&quot;");

    /// <summary>
    /// "\r\n", a lone "\r" and a lone "\n" each count as one break. A trailing break yields no
    /// extra empty line, and empty text yields no lines.
    /// </summary>
    private static IEnumerable<string> SplitLines(string text)
    {
        var start = 0;
        for (var i = 0; i < text.Length; i++)
        {
            if (text[i] == '\r')
            {
                yield return text[start..i];
                if (i + 1 < text.Length && text[i + 1] == '\n')
                {
                    i++;
                }

                start = i + 1;
                continue;
            }

            if (text[i] == '\n')
            {
                yield return text[start..i];
                start = i + 1;
            }
        }

        if (start < text.Length)
        {
            yield return text[start..];
        }
    }
}
