using MIRARIO.Calc.Contracts.Engine;
using MIRARIO.Calc.Core.Model;
using MIRARIO.Calc.Core.Rules;

namespace MIRARIO.Calc.Core.Documents;

/// <summary>
/// 调解文书的传入契约：案件、保险结果、赔偿结果与文书设置，
/// 以及可选的协议编号、调解日期、决定书编号、事实正文覆盖、补充文本与引擎数字。
/// </summary>
public sealed record MediationDocumentInput(
    CaseRecord Case,
    CaseInsuranceResult Insurance,
    CaseSettlementResult Settlement,
    MediationSettings Settings,
    string? AgreementNumber = null,
    string? MediationDate = null,
    string? DecisionNumber = null,
    string? FactOverride = null,
    string? SupplementText = null,
    EngineCalcNumbers? Numbers = null);
