/*
 * Builds the people's mediation acceptance form as a printable HTML page for one case. It loads or
 * creates the case's stored receipt settings and renders them with the case record. It then has
 * ReceiptPaperHtml wrap the result in paper layout for the case's region, and returns the page as
 * a UTF-8 file named after the case id.
 */
using System;
using System.Text;
using MIRARIO.Calc.App.Services;
using MIRARIO.Calc.App.Services.Documents;
using MIRARIO.Calc.App.Services.Print;
using MIRARIO.Calc.Core.Documents;
using MIRARIO.Calc.Core.Model;

namespace MIRARIO.Calc.App.Features.Documents;

/// <summary>受理登记表:渲染为可打印的 HTML 纸页。</summary>
public sealed class AcceptanceFormTemplate : DocumentTemplateBase
{
    public override string Key => "acceptanceForm";
    public override string Title => "受理登记表";
    public override DocumentCategory Category => DocumentCategory.PeopleMediation;
    public override bool IsAvailable => true;

    /// <summary>
    /// Rendering needs a record with at least one party, so a null record or an empty party list is
    /// rejected here before Build runs.
    /// </summary>
    public override bool CanRender(CaseRecord caseRecord) => caseRecord is not null && caseRecord.Parties.Count > 0;

    protected override DocumentResult Build(CaseRecord caseRecord)
    {
        // Ensure is called with the current time, so a case with no stored receipt settings gets
        // them created on its first render.
        var settings = ReceiptStore.Ensure(caseRecord.CaseId, DateTime.Now);
        var document = ReceiptStore.Render(settings, caseRecord);
        // The case's own region code wins, and the saved application-wide region code is used only
        // when the record has none.
        var regionCode = caseRecord.RegionCode ?? AppSettings.Load().RegionCode;
        string paperHtml;
        // The lambda builds the plain printable HTML and is handed over for TryBuild to call. The
        // boolean result and the second out value are discarded, so whatever TryBuild leaves in
        // paperHtml is what gets encoded.
        ReceiptPaperHtml.TryBuild(
            ReceiptPrintData.From(document, caseRecord.CaseId),
            document.Title,
            regionCode,
            () => PeopleMediationReceiptHtml.ToPrintableHtml(document),
            out paperHtml, out _);

        // The file name embeds the case id, so for case id "A12" the file is "人民调解受理登记表-A12.html".
        var name = $"人民调解受理登记表-{caseRecord.CaseId}.html";
        return new DocumentResult(name, "text/html", new UTF8Encoding(true).GetBytes(paperHtml));
    }
}
