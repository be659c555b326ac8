namespace MIRARIO.Calc.Core.Rules;

/// <summary>一方的结算：Net = 合计承担 − 本方损失（正数应付，负数应收）。</summary>
/// <param name="PartyIndex">当事人序号。</param>
/// <param name="PartyName">姓名。</param>
/// <param name="LossTotal">本方损失合计。</param>
/// <param name="InsuranceBorne">本方交强险负责赔偿的金额。</param>
/// <param name="LiabilityShare">按责任承担的金额（自身损失部分 + 分担部分）。</param>
/// <param name="TotalBorne">合计承担。</param>
/// <param name="Net">合计承担 − 本方损失。</param>
/// <param name="SelfBorne">按责任承担的自身损失部分。</param>
/// <param name="InsuranceReceived">本方从交强险获赔的金额。</param>
public sealed record PartySettlement(
    int PartyIndex,
    string PartyName,
    decimal LossTotal,
    decimal InsuranceBorne,
    decimal LiabilityShare,
    decimal TotalBorne,
    decimal Net,
    decimal SelfBorne,
    decimal InsuranceReceived)
{
    /// <summary>自身损失中超出交强险获赔的部分（按比例自担的基数）。</summary>
    public decimal SelfBorneBase => LossTotal - InsuranceReceived;

    /// <summary>超出交强险部分中按比例分担的金额。</summary>
    public decimal PoolShare => LiabilityShare - SelfBorne;

    /// <summary>应收（true）或应付（false）。</summary>
    public bool ShouldReceive => Net < 0m;

    /// <summary>应收 / 应付的金额（非负）。</summary>
    public decimal SettlementAmount => Math.Abs(Net);
}
