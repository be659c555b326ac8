/*
 * Renders the people's mediation record for a case with at least one party and returns it as UTF-8
 * HTML bytes named after the case id.
 */
using System;
using System.Text;
using MIRARIO.Calc.App.Services;
using MIRARIO.Calc.App.Services.Documents;
using MIRARIO.Calc.App.Services.Print;
using MIRARIO.Calc.Core.Documents;
using MIRARIO.Calc.Core.Model;

namespace MIRARIO.Calc.App.Features.Documents;

/// <summary>《人民调解笔录》模板。</summary>
public sealed class MediationRecordTemplate : DocumentTemplateBase
{
    public override string Key => "mediationRecord";
    public override string Title => "调解笔录";
    public override DocumentCategory Category => DocumentCategory.PeopleMediation;
    public override bool IsAvailable => true;

    public override bool CanRender(CaseRecord caseRecord) =>
        caseRecord is not null && caseRecord.Parties.Count > 0;

    protected override DocumentResult Build(CaseRecord caseRecord)
    {
        // Record settings and party data are both looked up by CaseId, and the current time is
        // passed to RecordStore.Ensure.
        MediationRecordCaseSettings settings = RecordStore.Ensure(caseRecord.CaseId, DateTime.Now);
        PeopleMediationRecordDocument document =
            RecordStore.Render(settings, caseRecord, PartyStore.Ensure(caseRecord.CaseId));
        // The case region is used when set, otherwise the app-wide region. The lambda gives
        // TryBuild the built-in printable HTML renderer for the record.
        DocumentPaperHtml.TryBuild(
            "zh-mediation-record",
            RecordPrintData.From(document, caseRecord.CaseId),
            document.Title,
            caseRecord.RegionCode ?? AppSettings.Load().RegionCode,
            () => PeopleMediationRecordHtml.ToPrintableHtml(document),
            out string html, out _);
        return new DocumentResult(
            $"人民调解笔录-{caseRecord.CaseId}.html",
            "text/html",
            new UTF8Encoding(true).GetBytes(html));
    }
}
