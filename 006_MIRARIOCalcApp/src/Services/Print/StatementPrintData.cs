/*
 * Plain data for the itemised damages statement: header fields, totals, and four row lists for
 * parties, compensation items, category subtotals and settlement lines. Every value, amounts
 * included, is a preformatted string, so any number formatting must happen before this object is
 * filled.
 */
using System.Collections.Generic;

namespace MIRARIO.Calc.App.Services.Print;

/// <summary>
/// 损害赔偿清单的打印数据：抬头信息、当事人、赔偿项目、类别汇总与分摊结算。
/// </summary>
public sealed class StatementPrintData
{
    public string Title { get; set; } = "交通事故损害赔偿清单";
    public string CaseNo { get; set; } = string.Empty;
    public string CalcDate { get; set; } = string.Empty;
    public string AccidentTime { get; set; } = string.Empty;
    public string StandardText { get; set; } = string.Empty;
    /// <summary>标题行的单行摘要。</summary>
    public string PartySummary { get; set; } = string.Empty;
    /// <summary>
    /// Money fields default to "0.00" rather than empty, so an unfilled total still reads as zero.
    /// </summary>
    public string Total { get; set; } = "0.00";
    public string TotalCn { get; set; } = string.Empty;
    public string InsuranceTotal { get; set; } = "0.00";

    public string RemainingPool { get; set; } = "0.00";

    public string Statement { get; set; } = string.Empty;
    public string Operator { get; set; } = string.Empty;

    /// <summary>
    /// The row lists start empty rather than null.
    /// </summary>
    public List<StatementPartyRow> Parties { get; set; } = [];
    public List<StatementItemRow> Items { get; set; } = [];
    public List<StatementCategoryRow> Categories { get; set; } = [];

    /// <summary>责任分摊 / 保险 / 支付各行。</summary>
    public List<StatementSettlementRow> Settlements { get; set; } = [];
}

/// <summary>清单里的一位当事人。</summary>
public sealed class StatementPartyRow
{
    public string Caption { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Transport { get; set; } = string.Empty;
    public string Liability { get; set; } = string.Empty;
    /// <summary>责任比例。</summary>
    public string Ratio { get; set; } = string.Empty;
    public string Injury { get; set; } = string.Empty;
    public string LossTotal { get; set; } = string.Empty;
}

/// <summary>清单里的一行赔偿项目。</summary>
public sealed class StatementItemRow
{
    public string Party { get; set; } = string.Empty;

    /// <summary>项目名称。</summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>计算过程。</summary>
    public string Formula { get; set; } = string.Empty;

    /// <summary>
    /// Amount is text already formatted by the caller; no arithmetic is done on it here.
    /// </summary>
    public string Amount { get; set; } = string.Empty;
}

/// <summary>"赔偿项目类别"汇总里的一项。</summary>
public sealed class StatementCategoryRow
{
    public string Title { get; set; } = string.Empty;
    public string Amount { get; set; } = string.Empty;
}

/// <summary>
/// 分摊结算表里的一行：当事人、比例、保险、承担合计与支付。
/// </summary>
public sealed class StatementSettlementRow
{
    public string Party { get; set; } = string.Empty;
    /// <summary>
    /// Share is a string, like Ratio on the party row, so no numeric checking happens here.
    /// </summary>
    public string Share { get; set; } = string.Empty;
    /// <summary>保险公司名称。</summary>
    public string Insurance { get; set; } = string.Empty;
    public string TotalBorne { get; set; } = string.Empty;
    public string Settlement { get; set; } = string.Empty;
}
