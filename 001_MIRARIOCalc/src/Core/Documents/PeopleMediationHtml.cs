/*
 * Renders a mediation agreement document as HTML. ToBodyHtml maps each block's kind to an element
 * or CSS class and escapes its text with HtmlEscape. ToPrintableHtml wraps that body in an A4 page
 * template whose styles give those classes their alignment and indentation.
 */
using System.Text;

namespace MIRARIO.Calc.Core.Documents;

public static class PeopleMediationHtml
{
    /// <summary>生成可供预览和打印页面使用的 HTML 正文。</summary>
    public static string ToBodyHtml(PeopleMediationDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);

        // 64 characters per block is only an initial capacity estimate; the builder grows as
        // needed.
        var body = new StringBuilder(document.Blocks.Count * 64);
        foreach (var block in document.Blocks)
        {
            var text = HtmlEscape(block.TrimmedText);
            switch (block.Kind)
            {
                case AgreementBlockKind.Title:
                    body.Append("<h1>").Append(text).AppendLine("</h1>");
                    break;
                case AgreementBlockKind.Number:
                    body.Append("<div class=\"doc-no\">").Append(text).AppendLine("</div>");
                    break;
                case AgreementBlockKind.Center:
                    body.Append("<p class=\"ctr\">").Append(text).AppendLine("</p>");
                    break;
                case AgreementBlockKind.Right:
                    body.Append("<p class=\"rgt\">").Append(text).AppendLine("</p>");
                    break;
                case AgreementBlockKind.Heading:
                    // An indented heading gets both hd and ind; p.hd.ind is more specific than
                    // p.hd and restores the 2em first-line indent.
                    body.Append(block.Indent > 0 ? "<p class=\"hd ind\"><b>" : "<p class=\"hd\"><b>")
                        .Append(text)
                        .AppendLine("</b></p>");
                    break;
                case AgreementBlockKind.Signature:
                    // Only trailing whitespace is removed, and the sig class sets white-space:
                    // pre-wrap, so leading spaces and line breaks inside a signature block
                    // survive.
                    body.Append("<p class=\"sig\">").Append(HtmlEscape(block.Text.TrimEnd())).AppendLine("</p>");
                    break;
                case AgreementBlockKind.Footer:
                    body.Append("<div class=\"sign-date\">").Append(text).AppendLine("</div>");
                    break;
                default:
                    if (block.TrimmedText.Length == 0)
                    {
                        // 空行一律输出不带 .ind 的占位段，空白来自 class="gap" 的固定行距，
                        // 避免空段落带着首行缩进。
                        body.Append("<p class=\"gap\">&nbsp;</p>");
                    }
                    else
                    {
                        // Any positive Indent adds the 2em first-line indent; zero or a negative
                        // value leaves the paragraph flush.
                        body.Append(block.Indent > 0 ? "<p class=\"ind\">" : "<p>").Append(text).AppendLine("</p>");
                    }

                    break;
            }
        }

        return body.ToString();
    }

    public static string ToPrintableHtml(PeopleMediationDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);

        // A null or whitespace Title falls back to PeopleMediationAgreement.DefaultTitle, but only
        // for the page's title tag; the visible heading comes from Title-kind blocks.
        var title = string.IsNullOrWhiteSpace(document.Title) ? PeopleMediationAgreement.DefaultTitle : document.Title;
        return $@"<!DOCTYPE html>
<html lang=""zh-CN"">
<head>
<meta charset=""utf-8"" />
<title>{HtmlEscape(title)}</title>
<style>
  @page {{ size: A4; margin: 25mm 22mm; }}
  html, body {{ margin: 0; padding: 0; }}
  body {{
    font-family: ""SimSun"", ""宋体"", ""Noto Serif CJK SC"", serif;
    font-size: 12pt; line-height: 1.9; color: #000;
    padding: 24px 10vw;
  }}
  h1 {{ font-size: 20pt; font-weight: 700; text-align: center; margin: 0 0 6pt; letter-spacing: 2pt; }}
  .doc-no {{ text-align: right; font-size: 11pt; margin: 0 0 18pt; }}
  p {{ margin: 0 0 4pt; text-align: justify; }}
  p.ind {{ text-indent: 2em; }}
  p.hd {{ text-indent: 0; }}
  /* 小标题也可能要求首行缩进（class=""hd ind""），不能被上一条清零 */
  p.hd.ind {{ text-indent: 2em; }}
  p.ctr {{ text-indent: 0; text-align: center; }}
  p.rgt {{ text-indent: 0; text-align: right; }}
  p.gap {{ margin: 0; }}
  p.sig {{ margin-top: 10pt; white-space: pre-wrap; text-align: justify; }}
  .sign-date {{ text-align: right; margin-top: 6pt; }}
  @media print {{ body {{ padding: 0; }} }}
</style>
</head>
<body>
{ToBodyHtml(document)}
</body>
</html>";
    }

    /// <summary>
    /// Turns &amp;, &lt;, &gt; and " into entities; null or empty input returns an empty string.
    /// </summary>
    private static string HtmlEscape(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return string.Empty;
        }

        var builder = new StringBuilder(text.Length + 16);
        foreach (var ch in text)
        {
            switch (ch)
            {
                case '&': builder.Append("&amp;"); break;
                case '<': builder.Append("&lt;"); break;
                case '>': builder.Append("&gt;"); break;
                case '"': builder.Append("&quot;"); break;
                default: builder.Append(ch); break;
            }
        }

        return builder.ToString();
    }
}
