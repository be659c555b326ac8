/*
 * Copies a payment voucher document into a flat, mutable object that the print layer binds to, so
 * print templates do not depend on the domain document type. From is the only factory shown. The
 * property defaults apply only when an instance is built directly, because From overwrites every
 * field with the document's values.
 */
using MIRARIO.Calc.Core.Documents;

namespace MIRARIO.Calc.App.Services.Print;

/// <summary>
/// 支付凭证打印数据：打印层自己的纯数据对象。
/// 只摊平支付凭证真正用到的字段，不为后续文书引入通用模板引擎。
/// </summary>
public sealed class PaymentVoucherPrintData
{
    /// <summary>把领域层的支付凭证文书摊平成打印数据；文书为空就 fail fast。</summary>
    public static PaymentVoucherPrintData From(PaymentVoucherDocument document, string caseNo)
    {
        // Only the document is checked. caseNo is stored as given, even when it is null or empty.
        ArgumentNullException.ThrowIfNull(document);

        // Every field is copied as-is, so a null value in the document replaces the property's
        // default text.
        return new PaymentVoucherPrintData
        {
            CaseNo = caseNo,
            Title = document.Title,
            Number = document.Number,
            NumberLine = document.NumberLine,
            PayDate = document.PayDate,
            Payer = document.Payer,
            PayerUnit = document.PayerUnit,
            PayerName = document.PayerName,
            Payee = document.Payee,
            AmountText = document.AmountText,
            AmountUpper = document.AmountUpper,
            AmountLine = document.AmountLine,
        };
    }

    // 标题
    public string Title { get; set; } = "交通事故经济赔偿凭证";

    // 案件标识
    public string CaseNo { get; set; } = string.Empty;

    // 右上角编号（如 0222601）
    public string Number { get; set; } = string.Empty;

    // 编号详细行（如「编号：0222601（第 2 号）」）
    public string NumberLine { get; set; } = string.Empty;

    // 付款日期
    public string PayDate { get; set; } = string.Empty;

    // 付款单位
    public string Payer { get; set; } = string.Empty;

    // 付款单位（类型）——填在「付款单位（填空）」下的补充行
    public string PayerUnit { get; set; } = string.Empty;

    // 付款人姓名
    public string PayerName { get; set; } = string.Empty;

    // 收款人
    public string Payee { get; set; } = string.Empty;

    // 金额原始显示文本（无单位）
    public string AmountText { get; set; } = string.Empty;

    // 人民币大写文本
    public string AmountUpper { get; set; } = string.Empty;

    // 付款金额整行（如「付款金额：人民币￥ 3000.00元（大写：叁仟元整）」）
    public string AmountLine { get; set; } = string.Empty;
}
