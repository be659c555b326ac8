using MIRARIO.Calc.Contracts.Engine;
using MIRARIO.Calc.Core.Rules;

namespace MIRARIO.Calc.Core.Engine;

/// <summary>引擎计算得到的保险/结算结果、原始数值与算法版本。</summary>
public sealed record EngineCalcOutcome(
    CaseInsuranceResult Insurance,
    CaseSettlementResult Settlement,
    EngineCalcNumbers Numbers,
    string AlgoVersion);
