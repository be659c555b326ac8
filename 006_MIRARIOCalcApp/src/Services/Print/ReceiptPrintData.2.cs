/*
 * Flattens a PeopleMediationReceiptDocument into template data made of strings plus party rows.
 * From copies the document's scalar fields and rebuilds Parties in the order of PaperRows. It then
 * derives PartyNames from those rows. Every property has a non-null default, so an instance built
 * without From still serializes without nulls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MIRARIO.Calc.Core.Documents;

namespace MIRARIO.Calc.App.Services.Print;

/// <summary>
/// 受理登记表 → 模板数据的薄投影：只装已核定的 PeopleMediationReceiptDocument。
/// </summary>
public sealed class ReceiptPrintData
{
    /// <summary>
    /// From overwrites this default with document.Title, so the literal applies only to instances
    /// built directly.
    /// </summary>
    public string Title { get; set; } = "人民调解受理登记表";
    public string CaseNo { get; set; } = string.Empty;
    public string Number { get; set; } = string.Empty;
    public string AcceptDate { get; set; } = string.Empty;
    public string Facts { get; set; } = string.Empty;
    public string Unit { get; set; } = string.Empty;
    public string Opinion { get; set; } = string.Empty;
    public string Handler { get; set; } = string.Empty;
    /// <summary>不受理态标记行。</summary>
    public string RefuseLine { get; set; } = string.Empty;
    /// <summary>未达成调解态标记行。</summary>
    public string FailedLine { get; set; } = string.Empty;
    /// <summary>当事人姓名（以「、」联名，跳过空名）。</summary>
    public string PartyNames { get; set; } = string.Empty;
    /// <summary>打印用当事人行：每方一行，从 PaperRows 重组。</summary>
    public List<ReceiptPartyPrintRow> Parties { get; set; } = [];

    /// <summary>
    /// caseNo is not null-checked; it is copied as given.
    /// </summary>
    public static ReceiptPrintData From(PeopleMediationReceiptDocument document, string caseNo)
    {
        ArgumentNullException.ThrowIfNull(document);
        var data = new ReceiptPrintData
        {
            Title = document.Title,
            CaseNo = caseNo,
            Number = document.Number,
            AcceptDate = document.AcceptDate,
            Facts = document.Facts,
            Unit = document.Unit,
            Opinion = document.Opinion,
            Handler = document.Handler,
            RefuseLine = document.RefuseLineText,
            FailedLine = document.FailedLineText,
        };
        // 当事人顺序 = 文书 PaperRows 顺序
        foreach (var row in document.PaperRows)
        {
            // Parties starts as a fresh empty list for each instance, so the rows here are the
            // only ones in it.
            data.Parties.Add(new ReceiptPartyPrintRow
            {
                Name = row.Name,
                Gender = row.Gender,
                Birth = row.Birth,
                Address = row.Address,
                Phone = row.Phone,
            });
        }
        // Names are taken after the rows are built, so their order follows PaperRows. Example:
        // "A", "", "B" gives "A、B". A row with a blank name is still kept in Parties.
        data.PartyNames = string.Join("、", data.Parties.Select(p => p.Name).Where(n => !string.IsNullOrWhiteSpace(n)));
        return data;
    }
}

/// <summary>
/// 受理登记表当事人一行 = 姓名/性别/出生年月/住址/电话。
/// </summary>
public sealed class ReceiptPartyPrintRow
{
    public string Name { get; set; } = string.Empty;
    public string Gender { get; set; } = string.Empty;
    public string Birth { get; set; } = string.Empty;
    public string Address { get; set; } = string.Empty;
    public string Phone { get; set; } = string.Empty;
}
