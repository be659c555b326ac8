/*
 * Builds the people's mediation record for a case. It loads the case's record settings and party
 * data from their stores, renders them into a document, and turns that into HTML. The HTML is
 * returned as UTF-8 bytes in a file named after the case id.
 */
using System;
using System.Text;

using MIRARIO.Calc.App.Services;
using MIRARIO.Calc.App.Services.Documents;
using MIRARIO.Calc.App.Services.Print;
using MIRARIO.Calc.Core.Documents;
using MIRARIO.Calc.Core.Model;

namespace MIRARIO.Calc.App.Features.Documents;

public sealed class MediationRecordTemplate : DocumentTemplateBase
{
    public override string Key => "mediationRecord";

    public override string Title => "调解笔录";

    public override DocumentCategory Category => DocumentCategory.Mediation;

    public override bool IsAvailable => true;

    /// <summary>
    /// Rendering needs a non-null case with at least one party.
    /// </summary>
    public override bool CanRender(CaseRecord? caseRecord)
        => caseRecord != null && caseRecord.Parties.Count > 0;

    protected override DocumentResult Build(CaseRecord caseRecord)
    {
        var settings = RecordStore.Ensure(caseRecord.CaseId, DateTime.Now);
        var document = RecordStore.Render(settings, caseRecord, PartyStore.Ensure(caseRecord.CaseId));

        // The case's region code is used when present, otherwise the one from application
        // settings. Only the html output of TryBuild is used; its return value and second output
        // are ignored.
        DocumentPaperHtml.TryBuild(
            "zh-mediation-record", RecordPrintData.From(document, caseRecord.CaseId),
            document.Title, caseRecord.RegionCode ?? AppSettings.Load().RegionCode,
            () => PeopleMediationRecordHtml.ToPrintableHtml(document), out var html, out _);
        return new DocumentResult(
            $"人民调解笔录-{caseRecord.CaseId}.html", "text/html", new UTF8Encoding(true).GetBytes(html));
    }
}
