using System.Collections.Generic;

namespace MIRARIO.Calc.Core.Rules;

/// <summary>某一方的交强险分项赔偿结果。</summary>
/// <param name="PartyIndex">当事人序号。</param>
/// <param name="PartyName">姓名。</param>
/// <param name="Payable">该方的赔偿金额。</param>
/// <param name="RawPayable">赔偿金额的原始值。</param>
/// <param name="ByCategory">按赔偿分类的金额（来自各条具体分配记录）。</param>
public sealed record PartyInsuranceOutcome(
    int PartyIndex,
    string PartyName,
    decimal Payable,
    double RawPayable,
    IReadOnlyDictionary<CompensationCategory, decimal> ByCategory);
