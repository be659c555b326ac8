/*
 * Turns a case into the HTML payment voucher. It makes sure the case has stored voucher settings,
 * renders the first voucher entry and passes it to DocumentPaperHtml with a builder for the
 * voucher's own HTML. The resulting text is returned as UTF-8 bytes under a file name built from
 * the case id.
 */
using System;
using System.Text;
using MIRARIO.Calc.App.Services;
using MIRARIO.Calc.App.Services.Documents;
using MIRARIO.Calc.App.Services.Print;
using MIRARIO.Calc.Core.Documents;
using MIRARIO.Calc.Core.Model;

namespace MIRARIO.Calc.App.Features.Documents;

/// <summary>《交通事故经济赔偿凭证》模板：输出本案的第一栏凭证（其余栏在凭证窗口里逐栏出）。</summary>
public sealed class PaymentVoucherTemplate : DocumentTemplateBase
{
    public override string Key => "paymentVoucher";
    public override string Title => "赔偿款交付凭证";
    public override DocumentCategory Category => DocumentCategory.PeopleMediation;
    public override bool IsAvailable => true;

    public override bool CanRender(CaseRecord caseRecord) =>
        caseRecord is not null && !string.IsNullOrWhiteSpace(caseRecord.CaseId);

    protected override DocumentResult Build(CaseRecord caseRecord)
    {
        // Ensure writes default settings the first time a case is seen. Only the first entry is
        // rendered here.
        var settings = VoucherStore.Ensure(caseRecord.CaseId, DateTime.Now);
        var document = VoucherStore.Render(settings.Entries[0]);
        // The case's own region code takes precedence; AppSettings is loaded only when it is null.
        // The lambda is handed to TryBuild as the builder for the plain voucher HTML.
        DocumentPaperHtml.TryBuild(
            "zh-payment-voucher",
            PaymentVoucherPrintData.From(document, caseRecord.CaseId),
            document.Title,
            caseRecord.RegionCode ?? AppSettings.Load().RegionCode,
            () => PaymentVoucherHtml.ToPrintableHtml(document),
            out string html, out _);
        // UTF8Encoding(true) puts a byte-order mark at the start of the returned bytes.
        return new DocumentResult(
            $"交通事故经济赔偿凭证-{caseRecord.CaseId}-凭证一.html",
            "text/html",
            new UTF8Encoding(true).GetBytes(html));
    }
}
