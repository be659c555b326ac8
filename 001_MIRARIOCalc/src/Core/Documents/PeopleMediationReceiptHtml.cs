/*
 * Renders a people's mediation reception registration form as a complete, print-ready A4 HTML
 * page. ToPrintableHtml first builds the table body in a StringBuilder, one row per paper party
 * row followed by fixed rows for time, facts, unit and the handler's opinion block, then wraps it
 * in a page shell with embedded print CSS. Every value taken from the document passes through
 * Escape before it is inserted, and multi-line fields then have their newlines turned into line
 * breaks.
 */
using System.Text;
using MIRARIO.Calc.Core.Model;

namespace MIRARIO.Calc.Core.Documents;

/// <summary>
/// 《人民调解工作首次接待登记表（结案用）》（表十一）。
/// </summary>
public static class PeopleMediationReceiptHtml
{
    public static string ToPrintableHtml(PeopleMediationReceiptDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);

        var html = new StringBuilder(2048);
        html.Append("<h1>").Append(Escape(document.Title)).AppendLine("</h1>");
        // The number line is written only when it is non-empty, so an empty number leaves no blank
        // centred div under the title.
        if (document.Number.Length > 0)
        {
            html.Append("<div class=\"doc-no\">").Append(Escape(document.Number)).AppendLine("</div>");
        }

        html.AppendLine("<table class=\"rt\"><colgroup>");
        // The five column widths add up to exactly 100% (15 + 6.5 + 19.5 + 39 + 20). Because the
        // table uses a fixed layout, changing one width means rebalancing the others.
        html.AppendLine("<col style=\"width:15%\" /><col style=\"width:6.5%\" /><col style=\"width:19.5%\" /><col style=\"width:39%\" /><col style=\"width:20%\" />");
        html.AppendLine("</colgroup>");
        html.AppendLine("<tr><th>姓\u3000\u3000名</th><th>性别</th><th>出生年月</th><th>单位或住址</th><th>联系电话</th></tr>");
        // Each paper row becomes one fixed-height party row. The CSS clips an address that runs
        // past two lines instead of letting the row grow.
        foreach (var r in document.PaperRows)
        {
            html.Append("<tr class=\"party\"><td class=\"l\">").Append(Escape(r.Name))
                .Append("</td><td>").Append(Escape(r.Gender))
                .Append("</td><td>").Append(Escape(r.Birth))
                .Append("</td><td class=\"l\">").Append(Escape(r.Address))
                .Append("</td><td>").Append(Escape(r.Phone))
                .AppendLine("</td></tr>");
        }
        // The label spans the first two columns (15% + 6.5% = 21.5%) and the value spans the other
        // three (78.5%). The same split is used for the mediation unit row.
        html.Append("<tr class=\"h26\"><td class=\"l\" colspan=\"2\">接待时间</td><td class=\"l\" colspan=\"3\">")
            .Append(Escape(document.AcceptDate)).AppendLine("</td></tr>");
        // Escaping runs before the newline replacement. If the order were reversed, the inserted
        // <br /> tags would themselves be escaped and show up as literal text. This row has no
        // fixed height, so it takes up whatever is left of the table's 226mm.
        html.Append("<tr><td class=\"l facts\" colspan=\"5\"><b>纠纷简要情况：</b><div class=\"facts-body\">")
            .Append(Escape(document.Facts).Replace("\n", "<br />", StringComparison.Ordinal))
            .AppendLine("</div></td></tr>");
        html.Append("<tr class=\"h26\"><td class=\"l\" colspan=\"2\">调解单位</td><td class=\"l\" colspan=\"3\">")
            .Append(Escape(document.Unit)).AppendLine("</td></tr>");
        // The vertical label fills only the first column and the opinion cell spans the remaining
        // four. The opinion text, signature and both conclusion lines all stay inside that one
        // cell.
        html.AppendLine("<tr class=\"tall\"><td class=\"vlabel\">承办人意见</td><td class=\"opinion\" colspan=\"4\">");
        html.Append("<div class=\"op-text\">").Append(Escape(document.Opinion).Replace("\n", "<br />", StringComparison.Ordinal)).AppendLine("</div>");
        html.Append("<div class=\"sign\">承办人：").Append(Escape(document.Handler)).AppendLine("</div>");
        html.Append("<div class=\"concl\">").Append(Escape(document.RefuseLineText)).AppendLine("</div>");
        html.Append("<div class=\"concl\">").Append(Escape(document.FailedLineText)).AppendLine("</div>");
        html.AppendLine("</td></tr>");
        html.AppendLine("</table>");

        // The $$ raw string makes single braces literal, so CSS rules need no doubling. Only
        // {{...}} holes are interpolated, and the html builder's content is inserted through its
        // ToString.
        return $$"""
            <!DOCTYPE html>
            <html lang="zh-CN">
            <head>
            <meta charset="utf-8" />
            <title>{{Escape(document.Title)}}</title>
            <style>
              @page { size: A4; margin: 20mm 18mm; }
              html, body { margin: 0; padding: 0; }
              body {
                font-family: "SimSun", "宋体", "Noto Serif CJK SC", serif;
                font-size: 11pt; line-height: 1.75; color: #000;
                padding: 18px 6vw 24px;
              }
              h1 { font-size: 17pt; font-weight: 700; text-align: center; margin: 0 0 6pt; letter-spacing: 3pt; }
              .doc-no { text-align: center; font-size: 10.5pt; margin: 0 0 12pt; }
              /* 表格纵向撑满整张 A4：= 页面内容高 257mm（297−上下各 20mm）再扣掉标题+编号实际占的 ~29mm（实测 106px），
                 留一点余量取 226mm；否则表格会把纸撑爆成两页 */
              table.rt { width: 100%; border-collapse: collapse; table-layout: fixed; height: 226mm; }
              table.rt th, table.rt td { border: 1px solid #000; padding: 4pt 5pt; vertical-align: middle; }
              table.rt th { font-weight: 400; text-align: center; height: 34pt; padding: 2pt 5pt; }
              table.rt td { text-align: center; }
              table.rt td.l { text-align: left; }
              /* 当事人行固定行高（可放下两行）：住址可换行但不撑高，超过两行裁掉 */
              table.rt tr.party td { height: 34pt; line-height: 1.5; padding: 2pt 5pt; overflow: hidden; }
              /* 接待时间 / 调解单位行也是固定高度，把剩余高度留给「纠纷简要情况」 */
              table.rt tr.h26 td { height: 26pt; padding: 2pt 5pt; }
              table.rt td.facts { padding: 7pt 8pt; vertical-align: top; }
              .facts-body { white-space: normal; line-height: 1.9; }
              td.vlabel {
                width: 30pt; text-align: center; letter-spacing: 2pt;
                writing-mode: vertical-rl; text-orientation: upright;
              }
              /* 承办人意见：高度固定（不随页面拉大），顶部意见 + 签名 + 横线，两条结论依次排 */
              td.opinion { text-align: left; vertical-align: top; padding: 8pt 10pt; height: 92pt; }
              .op-text { text-indent: 2em; white-space: normal; }
              .sign { text-align: right; margin-top: 16pt; padding-right: 4em; }
              .concl { margin-top: 12pt; white-space: normal; line-height: 2; }
              .concl + .concl { margin-top: 14pt; }
              @media print { body { padding: 0; } }
            </style>
            </head>
            <body>
            {{html}}
            </body>
            </html>
            """;
    }

    /// <summary>
    /// Returns an empty string for null or empty input. Otherwise it copies the text character by
    /// character, replacing &amp;, &lt;, &gt; and " with their entities; for example,
    /// a&lt;b&amp;"c" becomes a&amp;lt;b&amp;amp;&amp;quot;c&amp;quot;. The +16 capacity leaves
    /// room for a few entities before the builder has to grow.
    /// </summary>
    private static string Escape(string? text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return string.Empty;
        }

        var builder = new StringBuilder(text.Length + 16);
        foreach (var c in text)
        {
            switch (c)
            {
                case '&':
                    builder.Append("&amp;");
                    break;
                case '<':
                    builder.Append("&lt;");
                    break;
                case '>':
                    builder.Append("&gt;");
                    break;
                case '"':
                    builder.Append("&quot;");
                    break;
                default:
                    builder.Append(c);
                    break;
            }
        }

        return builder.ToString();
    }
}
