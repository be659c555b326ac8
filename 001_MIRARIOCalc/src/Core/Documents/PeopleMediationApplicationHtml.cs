/*
 * Builds a complete printable A4 HTML page for a civil mediation application: a centred title, one
 * block of underlined fill-in fields per applicant and respondent, the dispute facts, numbered
 * requests, a declaration and a right-aligned signature area. ToPrintableHtml assembles the body
 * in a StringBuilder and hands each party list to AppendPartyBlock. Every user-supplied value
 * passes through Escape before it is appended. The finished body is then spliced into a fixed page
 * template whose embedded CSS draws each .u blank as a bottom border with a minimum width.
 */
using System.Text;

namespace MIRARIO.Calc.Core.Documents;

/// <summary>
/// 人民调解委员会民事调解申请书 → 可打印 HTML 版（规范写法）。
///
/// 设计原则：
///  - 左侧「标签」按【业务需要】定义：姓名、性别、民族、年龄、
///    职业或职务、联系方式、单位或住址。
///  - 每个标签右侧紧跟「下划线」，用于手写填写。
///  - 长内容（地址）允许视觉更宽；关系紧密的靠近列（如姓名 / 性别）同组。
///  - 标签按「申请人」-「被申请人」分块展示。
/// </summary>
public static class PeopleMediationApplicationHtml
{
    /// <summary>
    /// Returns the whole page as one string; the requests div is written even when Requests is
    /// empty, so in that case it is simply an empty div.
    /// </summary>
    public static string ToPrintableHtml(PeopleMediationApplicationDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);

        var body = new StringBuilder(2048);
        body.Append("<h1>").Append(Escape(document.Title)).AppendLine("</h1>");

        // Applicants come before respondents, and each list yields one party div per row, so an
        // empty list adds nothing.
        AppendPartyBlock(body, "申请人", document.Applicants);
        AppendPartyBlock(body, "被申请人", document.Respondents);

        body.AppendLine("<p class=\"label\">纠纷简要情况：</p>");
        // Escaping runs before the newline replacement so the inserted <br /> tags stay live
        // markup while typed angle brackets are neutralised; for example "a<b\nc" becomes
        // "a&lt;b<br />c".
        body.Append("<p class=\"facts\"><span class=\"u\">")
            .Append(Escape(document.Facts).Replace("\n", "<br />", StringComparison.Ordinal))
            .AppendLine("</span></p>");

        // 申请事项逐条编号（1、2、3、…），首条前加「当事人申请事项」引导语
        body.AppendLine("<div class=\"requests\">");
        for (var i = 0; i < document.Requests.Count; i++)
        {
            body.Append("<p class=\"request\"><span class=\"no\">");
            // Only the first request carries the lead-in phrase inside its 8em number span, so
            // requests A and B render as "当事人申请事项 1、A" and then "2、B".
            if (i == 0)
            {
                body.Append("当事人申请事项 ");
            }

            body.Append(i + 1).Append("、");
            body.Append("</span><span class=\"u wide\">").Append(Escape(document.Requests[i]))
                .AppendLine("</span></p>");
        }
        body.AppendLine("</div>");

        body.Append("<p class=\"decl\">").Append(Escape(document.Declaration)).AppendLine("</p>");

        body.AppendLine("<div class=\"sign\">");
        body.AppendLine("<p>申请人（签名盖章或按指印）<span class=\"u sign-line\"></span></p>");
        body.Append("<p>").Append(Escape(document.ApplyDate)).AppendLine("</p>");
        body.AppendLine("</div>");

        // Verbatim interpolated string: CSS braces are doubled so they print literally, quotes are
        // doubled, and {body} inserts the builder's text through ToString.
        return $@"<!DOCTYPE html>
<html lang=""zh-CN"">
<head>
<meta charset=""utf-8"" />
<title>{Escape(document.Title)}</title>
<style>
  @page {{ size: A4; margin: 24mm 22mm; }}
  html, body {{ margin: 0; padding: 0; }}
  body {{
    font-family: ""SimSun"", ""宋体"", ""Noto Serif CJK SC"", serif;
    font-size: 12pt; line-height: 2; color: #000;
    padding: 18px 6vw 24px;
  }}
  h1 {{ font-size: 18pt; font-weight: 700; text-align: center; margin: 0 0 14pt; letter-spacing: 4pt; }}
  p {{ margin: 0; }}
  .party {{ margin: 0 0 4pt; }}
  /* 「标签 + 横线」：用 inline-block 撑出固定宽度，内容更长时自动变宽 */
  .u {{ display: inline-block; border-bottom: 1px solid #000; padding: 0 3pt; min-width: 4em; }}
  .u.w1 {{ min-width: 2.5em; }}
  .u.w2 {{ min-width: 4em; }}
  .u.w3 {{ min-width: 6em; }}
  .u.w4 {{ min-width: 9em; }}
  .u.wide {{ min-width: 68%; }}
  .label {{ margin-top: 6pt; }}
  p.facts .u {{ display: inline; border-bottom: 0; text-decoration: underline; padding: 0; }}
  .requests {{ margin-top: 4pt; }}
  .request {{ text-indent: 0; }}
  .request .no {{ display: inline-block; min-width: 8em; }}
  .request .u {{ min-width: 66%; }}
  .decl {{ text-indent: 2em; margin-top: 8pt; }}
  .sign {{ margin-top: 26pt; text-align: right; }}
  .sign p {{ line-height: 2.4; }}
  .u.sign-line {{ min-width: 14em; }}
  @media print {{ body {{ padding: 0; }} }}
</style>
</head>
<body>
{body}
</body>
</html>";
    }

    private static void AppendPartyBlock(StringBuilder body, string role, IReadOnlyList<ApplicationPartyRow> rows)
    {
        foreach (var row in rows)
        {
            // "申请人" has three characters and "被申请人" has four; a full-width space (U+3000) pads any
            // three-character role so the 姓名 label lines up for both roles.
            var rolePadding = role.Length == "申请人".Length ? "\u3000" : string.Empty;
            body.AppendLine("<div class=\"party\">");

            // 第一行：姓名 + 性别 + 民族 + 年龄
            body.Append("<p>").Append(role).Append(rolePadding).Append("姓名")
                .Append("<span class=\"u\">").Append(Escape(row.Name)).Append("</span>")
                .Append("性别")
                .Append("<span class=\"u w1\">").Append(Escape(row.Gender)).Append("</span>")
                .Append("民族")
                .Append("<span class=\"u w2\">").Append(Escape(row.Nationality)).Append("</span>")
                .Append("年龄")
                .Append("<span class=\"u w1\">").Append(Escape(row.Age)).Append("</span>")
                .Append("</p>");

            // 第二行：职业或职务 + 联系方式
            body.Append("<p>")
                .Append("职业或职务")
                .Append("<span class=\"u w4\">").Append(Escape(row.Occupation)).Append("</span>")
                .Append("联系方式")
                .Append("<span class=\"u w3\">").Append(Escape(row.Contact)).Append("</span>")
                .Append("</p>");

            // 第三行：单位或住址（宽幅）
            body.Append("<p>")
                .Append("单位或住址")
                .Append("<span class=\"u wide\">").Append(Escape(row.Address)).Append("</span>")
                .Append("</p>");

            body.AppendLine("</div>");
        }
    }

    /// <summary>
    /// Replaces &amp;, &lt;, &gt; and " with entities and copies every other character unchanged;
    /// null or empty input yields an empty string, so a missing field renders as a blank underline.
    /// </summary>
    private static string Escape(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return string.Empty;
        }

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
