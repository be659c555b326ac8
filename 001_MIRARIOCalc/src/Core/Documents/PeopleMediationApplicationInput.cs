/*
 * Defines the records that carry data into Render and out to the application document.
 * ApplicationInput holds the case together with optional choices and overrides, and
 * ApplicationPartyRow holds one party's seven display fields.
 */
using System.Collections.Generic;
using MIRARIO.Calc.Core.Model;

namespace MIRARIO.Calc.Core.Documents;

/// <summary>
/// 人民调解申请书的当事人行：姓名/性别/民族/年龄用于首行；
/// 职业或职务/联系方式/单位或住址分行展开。
/// </summary>
public sealed record ApplicationPartyRow(
    string Name,
    string Gender,
    string Nationality,
    string Age,
    string Occupation,
    string Contact,
    string Address)
{
    /// <summary>
    /// A row with all seven fields set to empty strings.
    /// </summary>
    public static ApplicationPartyRow Empty { get; } =
        new("", "", "", "", "", "", "");
}

/// <summary>
/// 人民调解申请书的输入记录。
/// </summary>
public sealed record ApplicationInput(
    CaseRecord Case,
    int? ApplicantSeq = null,
    string? ApplyDate = null,
    string? FactsOverride = null,
    string? Request1 = null,
    string? Request2 = null,
    string? Request3 = null,
    IReadOnlyDictionary<int, string>? Occupations = null,
    string? Unit = null,
    bool CoApplicant = false,
    IReadOnlyDictionary<int, PartyFieldOverride>? PartyOverrides = null);
