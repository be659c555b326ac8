/*
 * Copies a PeopleMediationRecordDocument field by field into flat string data for the record
 * template. The defaults only matter for instances built without From.
 */
using System;
using MIRARIO.Calc.Core.Documents;

namespace MIRARIO.Calc.App.Services.Print;

/// <summary>
/// 调解笔录 → 模板数据的薄投影：字段逐一取自 PeopleMediationRecordDocument。
/// </summary>
public sealed class RecordPrintData
{
    public string Title { get; set; } = "调 解 笔 录";
    public string CaseNo { get; set; } = string.Empty;
    public string Time { get; set; } = string.Empty;
    public string Place { get; set; } = string.Empty;
    public string Mediator { get; set; } = string.Empty;
    public string Recorder { get; set; } = string.Empty;
    public string PartyLines { get; set; } = string.Empty;
    public string Body { get; set; } = string.Empty;
    /// <summary>
    /// From replaces this and the other preset lines with the document's values, so the defaults
    /// apply only to instances built directly.
    /// </summary>
    public string ConfirmLine { get; set; } = "对以上调解笔录内容是否同意，同意请签名确认。";
    public string SignIntro { get; set; } = "当事人或代理人（签字或捺印）：";
    public string SignatureBlock { get; set; } = string.Empty;
    public string WitnessLine { get; set; } = "其他见证人签名：";

    public static RecordPrintData From(PeopleMediationRecordDocument document, string caseNo)
    {
        // Only the document is null-checked; caseNo is copied unchanged.
        ArgumentNullException.ThrowIfNull(document);
        return new RecordPrintData
        {
            CaseNo = caseNo,
            Title = document.Title,
            Time = document.Time,
            Place = document.Place,
            Mediator = document.Mediator,
            Recorder = document.Recorder,
            PartyLines = document.PartyLines,
            Body = document.Body,
            ConfirmLine = document.ConfirmLine,
            SignIntro = document.SignIntro,
            SignatureBlock = document.SignatureBlock,
            WitnessLine = document.WitnessLine,
        };
    }
}
