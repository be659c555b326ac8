/*
 * Copies a mediation record document into a flat print object, field by field and without changing
 * text length or layout. From overwrites every property, including the default confirmation,
 * signature intro and witness lines. Those defaults therefore only appear when an instance is
 * created directly.
 */
using MIRARIO.Calc.Core.Documents;

namespace MIRARIO.Calc.App.Services.Print;

/// <summary>
/// 调解笔录（第 6 号）打印数据：打印层自己的纯数据对象。
/// 笔录本身不定长，这里只摊平模板里会落点的字段，不为长度做任何处理。
/// </summary>
public sealed class RecordPrintData
{
    public static RecordPrintData From(PeopleMediationRecordDocument document, string caseNo)
    {
        // Only the document is null-checked. caseNo is stored unchanged.
        ArgumentNullException.ThrowIfNull(document);

        // Multi-line fields such as PartyLines, Body and SignatureBlock are passed through as
        // single strings, so line breaking is left to the template.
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

    // 标题
    public string Title { get; set; } = "调 解 笔 录";

    // 案件标识
    public string CaseNo { get; set; } = string.Empty;

    // “时间：….”整行
    public string Time { get; set; } = string.Empty;

    // “调解地点：….”整行
    public string Place { get; set; } = string.Empty;

    // “调解人：….”整行
    public string Mediator { get; set; } = string.Empty;

    // “记录人：….”整行
    public string Recorder { get; set; } = string.Empty;

    // 当事人及代理人声明整段（多行）
    public string PartyLines { get; set; } = string.Empty;

    // 调解过程整段正文
    public string Body { get; set; } = string.Empty;

    // 同意请签名确认这一句
    public string ConfirmLine { get; set; } = "对以上调解笔录内容是否同意，同意请签名确认。";

    // 签名区引导语
    public string SignIntro { get; set; } = "当事人或代理人（签字或捺印）：";

    // 多方当事人/代理人签字盖章区整段
    public string SignatureBlock { get; set; } = string.Empty;

    // “其他见证人签名：”
    public string WitnessLine { get; set; } = "其他见证人签名：";
}
