/*
 * Produces the rights-and-duties notice for a case. It makes sure the case's notice settings
 * exist, renders the document from them, and passes it to DocumentPaperHtml with a builder for the
 * notice's own HTML. The HTML is returned as UTF-8 bytes under a file name that includes the case
 * id.
 */
using System;
using System.Text;
using MIRARIO.Calc.App.Services;
using MIRARIO.Calc.App.Services.Documents;
using MIRARIO.Calc.App.Services.Print;
using MIRARIO.Calc.Core.Documents;
using MIRARIO.Calc.Core.Model;

namespace MIRARIO.Calc.App.Features.Documents;

/// <summary>《权利义务告知书》模板。</summary>
public sealed class RightsNoticeTemplate : DocumentTemplateBase
{
    public override string Key => "rightsNotice";
    public override string Title => "权利义务告知书";
    public override DocumentCategory Category => DocumentCategory.PeopleMediation;
    public override bool IsAvailable => true;

    public override bool CanRender(CaseRecord caseRecord) =>
        caseRecord is not null && !string.IsNullOrWhiteSpace(caseRecord.CaseId);

    protected override DocumentResult Build(CaseRecord caseRecord)
    {
        // On the first build for a case this also writes the default settings file.
        var settings = RightsNoticeStore.Ensure(caseRecord.CaseId, DateTime.Now);
        var document = RightsNoticeStore.Render(settings, caseRecord);
        // The case's region code is used when set; otherwise the app-wide setting is loaded. The
        // lambda gives TryBuild the plain notice HTML.
        DocumentPaperHtml.TryBuild(
            "zh-rights-notice",
            RightsNoticePrintData.From(document, caseRecord.CaseId),
            document.Title,
            caseRecord.RegionCode ?? AppSettings.Load().RegionCode,
            () => PeopleMediationRightsNoticeHtml.ToPrintableHtml(document),
            out string html, out _);
        // UTF8Encoding(true) adds a byte-order mark to the file bytes.
        return new DocumentResult(
            $"权利义务告知书-{caseRecord.CaseId}.html",
            "text/html",
            new UTF8Encoding(true).GetBytes(html));
    }
}
