/*
 * Turns a rendered mediation record into a self-contained printable HTML page. It writes the title
 * and the time, place and mediator/recorder header, then the party lines, body, confirmation,
 * signature and witness sections. Multi-line fields are split into one paragraph per non-empty
 * line, and a CSS class sets the indentation. Every text value passes through Escape before it is
 * embedded, and the styles are inlined in a raw-string template.
 */
using System.Text;

namespace MIRARIO.Calc.Core.Documents;

/// <summary>离线转换：<see cref="PeopleMediationRecordDocument"/> → 打印用 HTML。
/// 形态与 <see cref="PeopleMediationApplicationHtml"/> / <see cref="PeopleMediationHtml"/>
/// 保持同源（@page A4、SimSun 12pt、line-height 2，仿单据原貌）。</summary>
public static class PeopleMediationRecordHtml
{
    public static string ToPrintableHtml(PeopleMediationRecordDocument document)
    {
        // Throws on a null document.
        ArgumentNullException.ThrowIfNull(document);
        var body = new StringBuilder(2048);

        body.Append("<h1>").Append(Escape(document.Title)).AppendLine("</h1>");
        body.Append("<p>调解时间：").Append(Escape(document.Time)).AppendLine("</p>");
        body.Append("<p>调解地点：").Append(Escape(document.Place)).AppendLine("</p>");
        // The mediator and recorder share one flex paragraph, so the two spans sit at the two ends
        // of the same line.
        body.Append("<p class=\"pair\"><span>调 解 员：").Append(Escape(document.Mediator)).Append("</span>")
            .Append("<span>记 录 员：").Append(Escape(document.Recorder)).AppendLine("</span></p>");

        // PartyLines, Body and SignatureBlock are read as newline-joined strings; a blank field
        // adds no paragraphs.
        AppendLines(body, document.PartyLines, "party");
        AppendLines(body, document.Body, "line");

        body.Append("<p class=\"gap\">").Append(Escape(document.ConfirmLine)).AppendLine("</p>");
        body.Append("<p>").Append(Escape(document.SignIntro)).AppendLine("</p>");

        AppendLines(body, document.SignatureBlock, "sign");

        body.Append("<p class=\"gap\">").Append(Escape(document.WitnessLine)).AppendLine("</p>");

        // The $$ raw string means only doubled braces interpolate, so the single braces in the CSS
        // stay literal.
        return $$"""
<!DOCTYPE html>
<html lang="zh-CN">
<head>
<meta charset="utf-8" />
<title>{{Escape(document.Title)}}</title>
<style>
  @page { size: A4; margin: 25mm 22mm 22mm 25mm; }
  html, body { margin: 0; padding: 0; }
  body {
    font-family: "SimSun", "宋体", "Noto Serif CJK SC", serif;
    font-size: 12pt; line-height: 2; color: #000;
    padding: 18px 6vw 24px;
  }
  h1 { font-size: 18pt; font-weight: 700; text-align: center; margin: 0 0 12pt; letter-spacing: 6pt; }
  p { margin: 0; }
  p.pair { display: flex; justify-content: space-between; }
  p.party, p.line, p.sign { text-indent: 2em; }
  p.gap { margin-top: 10pt; text-indent: 2em; }
  @media print { body { padding: 0; } }
</style>
</head>
<body>
{{body}}
</body>
</html>
""";
    }

    private static void AppendLines(StringBuilder body, string? text, string cssClass)
    {
        if (string.IsNullOrWhiteSpace(text)) return;
        // CRLF is turned into LF before splitting. Only trailing whitespace is trimmed, so leading
        // ideographic spaces stay, and empty lines are dropped.
        foreach (var raw in text.Replace("\r\n", "\n", StringComparison.Ordinal).Split('\n'))
        {
            var line = raw.TrimEnd();
            if (line.Length == 0) continue;
            body.Append("<p class=\"").Append(cssClass).Append("\">").Append(Escape(line)).AppendLine("</p>");
        }
    }

    private static string Escape(string? text)
    {
        // Null or empty text gives an empty string; otherwise the four listed characters are
        // replaced with entities and every other character, including CJK text, is copied as is.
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
