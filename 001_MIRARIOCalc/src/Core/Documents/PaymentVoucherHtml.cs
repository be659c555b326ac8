/*
 * Lays a PaymentVoucherDocument out as one A4 HTML page. The voucher fields are HTML-escaped into
 * a bordered block that ends in a signature table, and that block is dropped into a fixed page
 * template with inline print CSS. Only the title, number line, pay date, payer unit, payer name
 * and amount line are written into the page.
 */
using System.Text;

namespace MIRARIO.Calc.Core.Documents;

/// <summary>
/// 把凭证排成一页可印的 HTML（A4）。
/// </summary>
public static class PaymentVoucherHtml
{
    public static string ToPrintableHtml(PaymentVoucherDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);

        // The body is built first, so the raw-string template below only has to splice it in once.
        var body = new StringBuilder(2048);
        body.AppendLine("<div class=\"voucher\">");
        body.Append("<div class=\"title\">").Append(Escape(document.Title)).AppendLine("</div>");
        body.Append("<div class=\"number\">").Append(Escape(document.NumberLine)).AppendLine("</div>");
        // The pay date sits alone in the meta line, right-aligned by CSS.
        body.Append("<div class=\"meta\">").Append(Escape(document.PayDate)).AppendLine("</div>");
        body.AppendLine("<div class=\"rule\"></div>");
        body.AppendLine("<div class=\"payer\">");
        // Only one of PayerUnit and PayerName is non-empty, so one of these two labelled spans
        // always prints with no value after it.
        body.Append("<span class=\"unit\"><b>交款单位</b>").Append(Escape(document.PayerUnit)).Append("</span>");
        body.Append("<span class=\"name\"><b>姓名</b>").Append(Escape(document.PayerName)).Append("</span>");
        body.AppendLine("</div>");
        body.AppendLine("<div class=\"rule\"></div>");
        body.AppendLine("<div class=\"fee\">交款经济赔偿费</div>");
        // The amount line is written with its two leading ideographic spaces kept, unlike the
        // plain-text form, and CSS adds further left padding.
        body.Append("<div class=\"amount\">").Append(Escape(document.AmountLine)).AppendLine("</div>");
        body.AppendLine("<div class=\"rule\"></div>");
        // The five-column table puts a borderless seal cell first, then a label cell and a blank
        // cell for the payee, then the same pair for the payer. The colgroup widths add up to 100%
        // of the table.
        body.AppendLine("<table class=\"sign\"><colgroup>");
        body.AppendLine("<col class=\"c-seal\" /><col class=\"c-lab\" /><col class=\"c-mid\" /><col class=\"c-lab\" /><col class=\"c-end\" />");
        body.AppendLine("</colgroup><tr>");
        body.Append("<td class=\"seal\">调解部门盖章</td>");
        body.Append("<td class=\"label\">收<br/>款<br/>人</td>");
        // These blank cells hold no text; only their top and bottom borders, plus the right border
        // on the last cell, draw the box.
        body.Append("<td class=\"blank\"></td>");
        body.Append("<td class=\"label\">交<br/>款<br/>人</td>");
        body.Append("<td class=\"blank\"></td>");
        body.AppendLine("</tr></table>");
        body.AppendLine("</div>");

        // In a $$ raw string single braces stay literal, so the CSS blocks need no escaping, and
        // only {{…}} interpolates the title and body.
        return
$$"""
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
  /* 外框 2pt，内部横线 1pt（老版 pen2=2 / pen1=1，百分之一英寸坐标系） */
  .voucher { border: 2pt solid #000; padding: 18pt 6pt 9pt; }
  .title { font-size: 16pt; font-weight: 700; text-align: center; letter-spacing: 3pt; }
  .number { margin-top: 4pt; text-align: center; font-weight: 700; }
  .meta { margin-top: 24pt; text-align: right; padding-right: 20pt; }
  .rule { border-top: 1pt solid #000; margin: 6pt 6pt 0; }
  .payer { display: flex; margin: 8pt 6pt 10pt; }
  .payer .unit { flex: 0 0 62%; }
  .payer .unit b, .payer .name b { margin-right: 1.5em; font-weight: 400; }
  .fee { margin: 8pt 6pt 0; }
  .amount { margin: 4pt 6pt 12pt; padding-left: 1.5em; font-size: 14pt; font-weight: 700; }
  /* 签名框只占右侧 380..710（老版比例），左侧留白放「调解部门盖章」 */
  table.sign { width: 88%; margin-left: 12%; border-collapse: collapse; table-layout: fixed; }
  table.sign col.c-seal { width: 30%; }
  table.sign col.c-lab { width: 10%; }
  table.sign col.c-mid { width: 31%; }
  table.sign col.c-end { width: 31%; }
  table.sign td { height: 66pt; vertical-align: middle; }
  table.sign td.seal { border: none; vertical-align: top; padding: 16pt 0 0 2pt; height: 64pt; }
  table.sign td.label { border: 1pt solid #000; text-align: center; font-weight: 700; line-height: 1.15; }
  table.sign td.blank { border-top: 1pt solid #000; border-bottom: 1pt solid #000; }
  table.sign td.blank:last-child { border-right: 1pt solid #000; }
  @media print { body { padding: 0; } }
</style>
</head>
<body>
{{body}}
</body>
</html>
""";
    }

    /// <summary>
    /// Ampersands are replaced character by character from the original text, so entities produced
    /// here are never escaped a second time.
    /// </summary>
    private static string Escape(string text)
    {
        // Null or empty input returns an empty string, so an empty voucher field prints nothing.
        if (string.IsNullOrEmpty(text)) return string.Empty;

        var builder = new StringBuilder(text.Length + 16);
        foreach (var ch in text)
        {
            switch (ch)
            {
                case '&': builder.Append("&amp;"); break;
                case '<': builder.Append("&lt;"); break;
                case '>': builder.Append("&gt;"); break;
                case '"': builder.Append("&quot;"); break;
                default:
                    builder.Append(ch);
                    break;
            }
        }

        return builder.ToString();
    }
}
