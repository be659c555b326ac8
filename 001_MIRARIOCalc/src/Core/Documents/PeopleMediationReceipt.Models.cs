/*
 * Holds the caller's input for a mediation acceptance register and the finished document built
 * from it. The constructor turns every null string or list argument into an empty value. It then
 * derives a paper table of exactly four party rows from the party list. The conclusion decides
 * which of the two outcome lines is filled in: the `*Text` properties print a blank template for
 * the outcome that does not apply, while `PlainText` includes only a line that actually applies.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MIRARIO.Calc.Core.Documents;

/// <summary>受理登记纸面表中的当事人行。</summary>
public sealed record ReceiptPaperRow(
    string Name,
    string Gender,
    string Birth,
    string Address,
    string Phone);

/// <summary>受理登记用户输入。</summary>
public sealed record ReceiptInput(
    Model.CaseRecord Case,
    /// <summary>受理编号，为空则不印。</summary>
    string? Number = null,
    /// <summary>类型行「交通事故」。</summary>
    string? Category = null,
    /// <summary>接待时间（日期文本）。</summary>
    string? AcceptDate = null,
    /// <summary>调解单位。</summary>
    string? Unit = null,
    string? Handler = null,
    /// <summary>承办人意见，为空则用默认「同意受理。」。</summary>
    string? Opinion = null,
    ReceiptConclusion Conclusion = ReceiptConclusion.Accept,
    /// <summary>决定不受理的原因。</summary>
    string? Reason = null,
    /// <summary>调解不成时的告知日期。</summary>
    string? NotifyDate = null,
    /// <summary>不受理告知对象或调解不成告知对象。</summary>
    string? NotifyText = null,
    /// <summary>可选覆盖纠纷简要情况。</summary>
    string? FactsOverride = null,
    /// <summary>按当事人 Seq 覆盖地址/电话。</summary>
    IReadOnlyDictionary<int, PartyFieldOverride>? PartyOverrides = null);

/// <summary>整理好的受理登记文本。</summary>
public sealed class PeopleMediationReceiptDocument
{
    /// <summary>
    /// Built once in the constructor from the already-coalesced `Parties`; it is never rebuilt.
    /// </summary>
    private readonly IReadOnlyList<ReceiptPaperRow> _paperRows;

    public PeopleMediationReceiptDocument(
        string title,
        string number,
        string category,
        IReadOnlyList<ReceiptPartyRow> parties,
        string acceptDate,
        string facts,
        string unit,
        string opinion,
        string handler,
        ReceiptConclusion conclusion,
        string reason,
        string notifyDate,
        string notifyText)
    {
        // Coalescing here lets `PlainText` and the line properties call `.Length` or concatenate
        // the document's own strings without null checks.
        Title = title ?? string.Empty;
        Number = number ?? string.Empty;
        Category = category ?? string.Empty;
        Parties = parties ?? Array.Empty<ReceiptPartyRow>();
        AcceptDate = acceptDate ?? string.Empty;
        Facts = facts ?? string.Empty;
        Unit = unit ?? string.Empty;
        Opinion = opinion ?? string.Empty;
        Handler = handler ?? string.Empty;
        Conclusion = conclusion;
        Reason = reason ?? string.Empty;
        NotifyDate = notifyDate ?? string.Empty;
        NotifyText = notifyText ?? string.Empty;
        // This must run after `Parties` is assigned, because it reads the coalesced list; a null
        // `parties` argument would otherwise make `Take` throw.
        _paperRows = BuildPaperRows(Parties);
    }

    private static IReadOnlyList<ReceiptPaperRow> BuildPaperRows(IReadOnlyList<ReceiptPartyRow> parties)
    {
        // `Take` truncates the list to the paper's fixed row count, so with six parties only the
        // first four are printed and the other two appear only in `Parties` and `PlainText`.
        var rows = new List<ReceiptPaperRow>(PeopleMediationReceipt.PaperPartyRowCount);
        foreach (var p in parties.Take(PeopleMediationReceipt.PaperPartyRowCount))
        {
            rows.Add(new ReceiptPaperRow(
                p.Name ?? string.Empty,
                p.Gender ?? string.Empty,
                p.Birth ?? string.Empty,
                p.Address ?? string.Empty,
                p.Phone ?? string.Empty));
        }
        // Pads the table with empty rows so that `PaperRows.Count` is always four; for example,
        // one party gets three blank rows appended.
        while (rows.Count < PeopleMediationReceipt.PaperPartyRowCount)
            rows.Add(new ReceiptPaperRow(string.Empty, string.Empty, string.Empty, string.Empty, string.Empty));
        return rows;
    }

    public string Title { get; }
    public string Number { get; }
    public string Category { get; }
    public IReadOnlyList<ReceiptPartyRow> Parties { get; }
    /// <summary>固定四行当事人，不足补空行。</summary>
    public IReadOnlyList<ReceiptPaperRow> PaperRows => _paperRows;
    public string AcceptDate { get; }
    public string Facts { get; }
    public string Unit { get; }
    public string Opinion { get; }
    public string Handler { get; }
    public ReceiptConclusion Conclusion { get; }
    public string Reason { get; }
    public string NotifyDate { get; }
    public string NotifyText { get; }

    /// <summary>
    /// This is empty unless the conclusion is Refuse. With a Reason of "X" and a NotifyText of "Y",
    /// it yields "1、因X决定不受理该纠纷，告知当事人Y。". An empty Reason still produces the line, with nothing
    /// between 因 and 决定.
    /// </summary>
    public string RefuseLine =>
        Conclusion == ReceiptConclusion.Refuse
            ? "1、因" + Reason + "决定不受理该纠纷，告知当事人" + NotifyText + "。"
            : string.Empty;

    /// <summary>
    /// This is empty unless the conclusion is Failed; `NotifyDate` arrives already converted to
    /// Chinese date text by the renderer.
    /// </summary>
    public string FailedLine =>
        Conclusion == ReceiptConclusion.Failed
            ? "2、因调解不成，于" + NotifyDate + "告知当事人" + NotifyText + "。"
            : string.Empty;

    /// <summary>不受理项（非该结论时印空白版式）。</summary>
    public string RefuseLineText =>
        Conclusion == ReceiptConclusion.Refuse
            ? RefuseLine
            : "1、因\u3000\u3000\u3000\u3000\u3000\u3000\u3000\u3000\u3000\u3000决定不受理该纠纷，告知当事人\u3000\u3000\u3000\u3000\u3000\u3000\u3000\u3000\u3000\u3000\u3000\u3000。";

    /// <summary>调解不成项空白版式。</summary>
    public string FailedLineText =>
        Conclusion == ReceiptConclusion.Failed
            ? FailedLine
            : "2、因调解不成，于\u3000\u3000\u3000\u3000年\u3000\u3000\u3000月\u3000\u3000\u3000日告知当事人\u3000\u3000\u3000\u3000\u3000\u3000\u3000\u3000\u3000\u3000。";

    /// <summary>
    /// Builds a flat text version of the document. The number line is skipped when empty, and each
    /// party's optional fields are added only when non-empty, although the name is always written.
    /// Because `Conclusion` holds a single value, at most one of the two outcome lines can appear.
    /// </summary>
    public string PlainText
    {
        get
        {
            var sb = new System.Text.StringBuilder();
            sb.AppendLine(Title);
            if (Number.Length > 0) sb.AppendLine(Number);
            sb.AppendLine();
            // This walks every entry in `Parties` rather than `PaperRows`, so the plain text has
            // no four-row cap and no blank padding.
            foreach (var p in Parties)
            {
                sb.Append(p.Name);
                if (p.Gender.Length > 0) sb.Append("\u3000性别：").Append(p.Gender);
                if (p.Birth.Length > 0) sb.Append("\u3000出生年月：").Append(p.Birth);
                if (p.Address.Length > 0) sb.Append("\u3000单位或住址：").Append(p.Address);
                if (p.Phone.Length > 0) sb.Append("\u3000联系电话：").Append(p.Phone);
                sb.AppendLine();
            }
            sb.AppendLine();
            sb.Append("接待时间：").AppendLine(AcceptDate);
            sb.Append("纠纷简要情况：").AppendLine(Facts);
            sb.Append("调解单位：").AppendLine(Unit);
            sb.Append("承办人意见：").AppendLine(Opinion);
            if (Handler.Length > 0) sb.Append("承办人：").AppendLine(Handler);
            if (RefuseLine.Length > 0) sb.AppendLine(RefuseLine);
            if (FailedLine.Length > 0) sb.AppendLine(FailedLine);
            // `TrimEnd` removes the newline left by the final `AppendLine`, along with any
            // trailing blank lines.
            return sb.ToString().TrimEnd();
        }
    }
}
