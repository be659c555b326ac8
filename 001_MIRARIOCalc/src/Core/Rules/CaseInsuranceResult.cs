using MIRARIO.Calc.Core.Model;

namespace MIRARIO.Calc.Core.Rules;

/// <summary>案件交强险分项赔偿结果：各方结果、分配条目（全部 / 按分类）与赔付总额。</summary>
public sealed record CaseInsuranceResult(
    IReadOnlyList<PartyInsuranceOutcome> Parties,
    IReadOnlyList<AllocationEntry> Entries,
    IReadOnlyDictionary<CompensationCategory, IReadOnlyList<AllocationEntry>> EntriesByCategory,
    decimal TotalPayable,
    bool HasInvalidEntries);
