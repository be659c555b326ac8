/*
 * Provides the people's mediation agreement as a document template and reads its printed HTML back
 * into a document model. The template asks an injected factory for the model of a case, turns it
 * into printable HTML and returns UTF-8 bytes with a byte-order mark. The reader scans the HTML
 * for h1, p and div blocks and maps each block's class names to a kind and an indent. It decodes
 * the inner text by stripping tags and expanding a few entities. Title and document number come
 * from the first blocks of those kinds.
 */
using System.Text.RegularExpressions;
using MIRARIO.Calc.Core.Documents;
using MIRARIO.Calc.Core.Model;

namespace MIRARIO.Calc.App.Features.Documents;

/// <summary>人民调解协议书的供给方——文书模型由调用方注入的工厂生成。</summary>
public sealed class PeopleMediationAgreementTemplate(
    Func<CaseRecord, PeopleMediationDocument> factory) : DocumentTemplateBase
{
    public override string Key => "peopleMediation";
    public override string Title => "人民调解协议书";
    public override DocumentCategory Category => DocumentCategory.PeopleMediation;
    public override bool IsAvailable => true;

    /// <summary>
    /// A null case, or one with no parties, cannot be rendered.
    /// </summary>
    public override bool CanRender(CaseRecord caseRecord)
        => caseRecord is not null && caseRecord.Parties.Count > 0;

    protected override DocumentResult Build(CaseRecord caseRecord)
    {
        var html = PeopleMediationHtml.ToPrintableHtml(factory(caseRecord));
        var file = "人民调解协议书-" + caseRecord.CaseId + ".html";
        // The byte-order mark lets a program that opens the file directly detect UTF-8.
        return new DocumentResult(file, "text/html",
            new System.Text.UTF8Encoding(encoderShouldEmitUTF8Identifier: true).GetBytes(html));
    }
}

/// <summary>把 <see cref="PeopleMediationHtml.ToPrintableHtml"/> 的输出读回一份文书模型。</summary>
/// <remarks>
/// 读取器只认转换器印出来的这几种段落容器（见 <see cref="PeopleMediationHtml"/>）：
/// 不是通用 HTML 解析器，也不解析行内格式。
/// </remarks>
public static class PeopleMediationHtmlReader
{
    /// <summary>段落容器只有 <c>h1</c>、<c>p</c>、<c>div</c> 三种。</summary>
    private static readonly Regex BlockRegex = new(
        "<(h1|p|div)(?<attrs>[^>]*)>(?<inner>.*?)</\\1>",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.Singleline);

    /// <summary>
    /// Takes the first class attribute, single- or double-quoted; its value may hold several
    /// space-separated names.
    /// </summary>
    private static readonly Regex ClassRegex = new("class\\s*=\\s*[\"'](?<cls>[^\"']*)[\"']",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Matches any tag, including one that spans lines, so Decode drops inline markup entirely.
    /// </summary>
    private static readonly Regex TagRegex = new("<[^>]+>",
        RegexOptions.Compiled | RegexOptions.Singleline);

    /// <remarks>
    /// 认不出的段落容器一律按正文读，不会因类名陌生而丢掉一段。
    /// </remarks>
    public static PeopleMediationDocument? Read(string? html)
    {
        // Null or blank input yields null, and so does HTML with no recognised blocks.
        if (string.IsNullOrWhiteSpace(html)) return null;

        var blocks = new List<AgreementBlock>();
        var title = string.Empty;
        var number = string.Empty;
        // The closing tag must repeat the opening tag name and the match is lazy, so a nested
        // element of the same name ends the block at its first closing tag. Text outside any block
        // is ignored.
        foreach (Match m in BlockRegex.Matches(html))
        {
            var tag = m.Groups[1].Value.ToLowerInvariant();
            var cls = ReadClass(m.Groups["attrs"].Value);
            var sig = Has(cls, "sig");
            // Whitespace is kept only for blocks whose class includes sig, whatever their tag.
            var text = Decode(m.Groups["inner"].Value, preserveWhitespace: sig);

            AgreementBlockKind kind;
            var indent = 0;
            // The tag decides first: h1 is always the title, and a div is number, footer or body
            // by class. Only p blocks reach the class checks below, whose order settles clashes,
            // so a p with both ctr and hd becomes Center.
            if (tag == "h1")
            {
                kind = AgreementBlockKind.Title;
            }
            else if (tag == "div")
            {
                // 打印条是桌面端自己拼出来的外壳，不是正文。
                if (Has(cls, "print-bar")) continue;
                kind = Has(cls, "doc-no") ? AgreementBlockKind.Number
                    : Has(cls, "sign-date") ? AgreementBlockKind.Footer
                    : AgreementBlockKind.Body;
            }
            else if (Has(cls, "ctr"))
            {
                kind = AgreementBlockKind.Center;
            }
            else if (Has(cls, "rgt"))
            {
                kind = AgreementBlockKind.Right;
            }
            else if (Has(cls, "sig"))
            {
                kind = AgreementBlockKind.Signature;
            }
            else if (Has(cls, "hd"))
            {
                kind = AgreementBlockKind.Heading;
                // The ind class gives an indent of two, for headings and body text only.
                indent = Has(cls, "ind") ? 2 : 0;
            }
            else if (Has(cls, "gap"))
            {
                // 空白段读回时还成一段空正文。
                blocks.Add(new AgreementBlock(AgreementBlockKind.Body, string.Empty, 0));
                continue;
            }
            else
            {
                kind = AgreementBlockKind.Body;
                indent = Has(cls, "ind") ? 2 : 0;
            }

            // Only the first title and the first number go into the model, but later ones still
            // remain as blocks.
            if (kind == AgreementBlockKind.Title && title.Length == 0) title = text;
            if (kind == AgreementBlockKind.Number && number.Length == 0) number = text;
            // The indent is stored on the block and also written into the text as that many
            // ideographic spaces (U+3000); empty text stays empty.
            if (indent > 0 && text.Length > 0) text = new string('\u3000', indent) + text;
            blocks.Add(new AgreementBlock(kind, text, indent));
        }

        return blocks.Count == 0 ? null : new PeopleMediationDocument(title, number, blocks);
    }

    /// <summary>
    /// Splits on plain spaces only and compares names ignoring case, so "doc-no main" matches
    /// doc-no but "doc-no-x" does not.
    /// </summary>
    private static bool Has(string classes, string token)
        => classes.Length > 0 && classes.Split(' ', StringSplitOptions.RemoveEmptyEntries)
                                         .Any(c => string.Equals(c, token, StringComparison.OrdinalIgnoreCase));

    private static string ReadClass(string attrs)
    {
        var m = ClassRegex.Match(attrs);
        return m.Success ? m.Groups["cls"].Value : string.Empty;
    }

    private static string Decode(string html, bool preserveWhitespace)
    {
        var raw = TagRegex.Replace(html, string.Empty);  // 行内格式标签一律不留
        var sb = new System.Text.StringBuilder(raw.Length);
        for (var i = 0; i < raw.Length; i++)
        {
            if (raw[i] != '&') { sb.Append(raw[i]); continue; }
            // A name of more than seven characters between & and ; is left as text. For example,
            // &quot; has five.
            var semi = raw.IndexOf(';', i + 1);
            // 只认几种具名实体和十进制数字实体：&amp; &lt; &gt; &quot; &#NN;
            if (semi < 0 || semi - i > 8) { sb.Append(raw[i]); continue; }
            var ent = raw[(i + 1)..semi];
            // Names match case-sensitively. After # only a decimal number parses, and text that
            // fails to parse becomes a space.
            var plain = ent switch
            {
                "nbsp" => " ",
                "amp" => "&",
                "lt" => "<",
                "gt" => ">",
                "quot" => "\"",
                "apos" => "'",
                _ when ent.StartsWith('#') => char.ConvertFromUtf32(
                    int.TryParse(ent[1..], out var cp) ? cp : ' '),
                _ => null,
            };
            // An unknown name keeps the ampersand and advances one character, so the rest of the
            // name is copied as plain text.
            if (plain is null) { sb.Append('&'); continue; }
            sb.Append(plain);
            // Jumps to the semicolon, and the loop increment then resumes after it.
            i = semi;
        }
        // Line endings become \n first. Outside signature blocks, every run of spaces, tabs and
        // newlines becomes one space and the ends are trimmed; signature blocks only lose trailing
        // whitespace.
        var joined = Regex.Replace(sb.ToString(), "\\r\\n?", "\n");
        // 签署区的版式靠源文件里的换行维持，所以这一段原样留着那些换行。
        return preserveWhitespace
            ? joined.TrimEnd()
            : Regex.Replace(joined, "[ \\t\\r\\n]+", " ").Trim();
    }
}
