/*
 * Renders a rights-notice document as a self-contained printable HTML page. It writes the title,
 * one paragraph per non-empty content line, and a right-aligned block with the notifying unit and
 * the notice time. Then come the confirmation line, the signature prompt, an empty paragraph and
 * the date row. All text is escaped, and the styles are inlined in a raw-string template.
 */
using System.Text;

namespace MIRARIO.Calc.Core.Documents;

/// <summary>离线转换：<see cref="PeopleMediationRightsNoticeDocument"/> → 打印用 HTML。
/// 形态与 <see cref="PeopleMediationApplicationHtml"/> / <see cref="PeopleMediationRecordHtml"/>
/// 同源（@page A4、SimSun 12pt、text-indent 2em、简约）。</summary>
public static class PeopleMediationRightsNoticeHtml
{
    public static string ToPrintableHtml(PeopleMediationRightsNoticeDocument document)
    {
        // Throws on a null document; its properties are never null because the document's
        // constructor turns nulls into empty strings.
        ArgumentNullException.ThrowIfNull(document);
        var body = new StringBuilder(4096);

        body.Append("<h1>").Append(Escape(document.Title)).AppendLine("</h1>");

        // 段落：按 '\n' 分段，空行跳过；首行缩进由 CSS text-indent 控制
        foreach (var raw in document.Content.Split('\n'))
        {
            // TrimEnd also removes a '\r' left when Content holds CRLF breaks, because the split
            // is on '\n' only.
            var line = raw.TrimEnd();
            if (line.Length == 0) continue;
            body.Append("<p>").Append(Escape(line)).AppendLine("</p>");
        }

        // The unit and time paragraphs sit in the sign-unit div, which aligns them right and
        // cancels the 2em indent that every other paragraph gets.
        body.AppendLine("<div class=\"sign-unit\">");
        body.Append("<p>告知单位：").Append(Escape(document.Unit)).AppendLine("</p>");
        body.Append("<p>告知时间：").Append(Escape(document.NoticeDate)).AppendLine("</p>");
        body.AppendLine("</div>");

        body.Append("<p class=\"gap\">").Append(Escape(document.ConfirmLine)).AppendLine("</p>");
        body.Append("<p>").Append(Escape(document.SignIntro)).AppendLine("</p>");
        // An empty paragraph with class blank is placed between the signature prompt and the date
        // row.
        body.AppendLine("<p class=\"blank\"></p>");
        body.Append("<p class=\"dates\">").Append(Escape(document.DateLine)).AppendLine("</p>");

        // The $$ raw string means only doubled braces interpolate, so the single braces in the CSS
        // stay literal.
        return $$"""
<!DOCTYPE html>
<html lang="zh-CN">
<head>
<meta charset="utf-8" />
<title>{{Escape(document.Title)}}</title>
<style>
  @page { size: A4; margin: 22mm 20mm 18mm 22mm; }
  html, body { margin: 0; padding: 0; }
  body {
    font-family: "SimSun", "宋体", "Noto Serif CJK SC", serif;
    font-size: 12pt; line-height: 1.6; color: #000;
    padding: 18px 6vw 24px;
  }
  h1 { font-size: 18pt; font-weight: 700; text-align: center; margin: 0 0 10pt; letter-spacing: 4pt; }
  p { margin: 0; text-indent: 2em; }
  .sign-unit { margin-top: 12pt; text-align: right; }
  .sign-unit p { text-indent: 0; }
  p.gap { margin-top: 14pt; }
  p.dates { text-indent: 0; margin-top: 4pt; }
  @media print { body { padding: 0; } }
</style>
</head>
<body>
{{body}}
</body>
</html>
""";
    }

    private static string Escape(string? text)
    {
        // Null or empty text gives an empty string; otherwise the four listed characters are
        // replaced with entities and every other character is copied as is.
        if (string.IsNullOrEmpty(text)) return string.Empty;
        var sb = new StringBuilder(text.Length + 16);
        foreach (var ch in text)
        {
            switch (ch)
            {
                case '&': sb.Append("&amp;"); break;
                case '<': sb.Append("&lt;"); break;
                case '>': sb.Append("&gt;"); break;
                case '"': sb.Append("&quot;"); break;
                default: sb.Append(ch); break;
            }
        }
        return sb.ToString();
    }
}
