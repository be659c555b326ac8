/*
 * A mutable holder for one voucher column's form values. All fields, Amount and PayDate included,
 * are kept as nullable strings and are not parsed here.
 */
namespace MIRARIO.Calc.App.Features.Documents;

/// <summary>一栏付款凭证的界面取值（对应 Core.Documents.PaymentVoucherEntry）。</summary>
public sealed class VoucherEntrySettings
{
    public string? Number { get; set; }
    public string? PayDate { get; set; }
    public string? Payer { get; set; }
    public string? Payee { get; set; }
    public string? Amount { get; set; }
}
