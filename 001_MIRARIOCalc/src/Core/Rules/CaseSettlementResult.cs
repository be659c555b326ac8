namespace MIRARIO.Calc.Core.Rules;

/// <summary>案件结算结果：各方结算、损失总计、交强险赔付总计、超出交强险部分（按比例分担）。</summary>
public sealed record CaseSettlementResult(
    IReadOnlyList<PartySettlement> Parties,
    decimal TotalLoss,
    decimal TotalInsurance,
    decimal RemainingPool,
    bool HasLiabilityShare);
