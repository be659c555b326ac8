/*
 * Renders the people's mediation application for a case that has at least one party and returns it
 * as UTF-8 HTML bytes named after the case id.
 */
using System;
using System.Text;
using MIRARIO.Calc.App.Services;
using MIRARIO.Calc.App.Services.Documents;
using MIRARIO.Calc.App.Services.Print;
using MIRARIO.Calc.Core.Documents;
using MIRARIO.Calc.Core.Model;

namespace MIRARIO.Calc.App.Features.Documents;

/// <summary>《人民调解申请书》模板。</summary>
public sealed class MediationApplicationTemplate : DocumentTemplateBase
{
    public override string Key => "mediationApplication";
    public override string Title => "调解申请书";
    public override DocumentCategory Category => DocumentCategory.PeopleMediation;
    public override bool IsAvailable => true;

    public override bool CanRender(CaseRecord caseRecord) =>
        caseRecord is not null && caseRecord.Parties.Count > 0;

    protected override DocumentResult Build(CaseRecord caseRecord)
    {
        // Both stores are keyed by CaseId, and the current time is passed to
        // ApplicationStore.Ensure.
        ApplicationCaseSettings settings = ApplicationStore.Ensure(caseRecord.CaseId, DateTime.Now);
        PeopleMediationApplicationDocument document =
            ApplicationStore.Render(settings, caseRecord, PartyStore.Ensure(caseRecord.CaseId));
        // The layout id equals the zh-application-form entry in PartyFieldCatalog's required-field
        // table. The region falls back to the app setting when the case has none, and the lambda
        // hands TryBuild the built-in printable HTML renderer for this document.
        DocumentPaperHtml.TryBuild(
            "zh-application-form",
            ApplicationPrintData.From(document, caseRecord.CaseId),
            document.Title,
            caseRecord.RegionCode ?? AppSettings.Load().RegionCode,
            () => PeopleMediationApplicationHtml.ToPrintableHtml(document),
            out string html, out _);
        return new DocumentResult(
            $"人民调解申请书-{caseRecord.CaseId}.html",
            "text/html",
            new UTF8Encoding(true).GetBytes(html));
    }
}
