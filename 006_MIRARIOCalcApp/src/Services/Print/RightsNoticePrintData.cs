/*
 * Holds the fields of a rights-and-obligations notice for printing. It has defaults for the title,
 * confirmation line, signature prompt and date line, plus a factory that copies these fields from
 * a core notice document.
 */
using System;
using MIRARIO.Calc.Core.Documents;

namespace MIRARIO.Calc.App.Services.Print;

/// <summary>权利义务告知书打印入参。</summary>
public sealed class RightsNoticePrintData
{
    public string Title { get; set; } = "权利义务告知书";
    public string CaseNo { get; set; } = string.Empty;
    public string Unit { get; set; } = string.Empty;
    public string NoticeDate { get; set; } = string.Empty;
    public string Content { get; set; } = string.Empty;
    public string ConfirmLine { get; set; } = "以上内容已经告知我们，并明确表示愿意自觉遵守。";
    public string SignIntro { get; set; } = "当事人或代理人签名：";
    /// <summary>
    /// Four blank year/month/day slots, separated and padded with ideographic spaces (U+3000).
    /// </summary>
    public string DateLine { get; set; } = "\u3000\u3000年\u3000月\u3000日\u3000\u3000\u3000年\u3000月\u3000日\u3000\u3000\u3000年\u3000月\u3000日\u3000\u3000\u3000年\u3000月\u3000日";

    /// <summary>
    /// Throws on a null document. Every text field is copied from the document and replaces the
    /// defaults; only the case number comes from the caller.
    /// </summary>
    public static RightsNoticePrintData From(PeopleMediationRightsNoticeDocument document, string caseNo)
    {
        ArgumentNullException.ThrowIfNull(document);
        return new RightsNoticePrintData
        {
            CaseNo = caseNo,
            Title = document.Title,
            Unit = document.Unit,
            NoticeDate = document.NoticeDate,
            Content = document.Content,
            ConfirmLine = document.ConfirmLine,
            SignIntro = document.SignIntro,
            DateLine = document.DateLine
        };
    }
}
