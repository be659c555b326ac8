namespace MIRARIO.Calc.Core.Model;

/// <summary>
/// 分摊条目：支付方 → 受偿方
/// </summary>
public sealed partial record AllocationEntry(
    int PayerIndex,
    int PayeeIndex,
    string PayerName,
    string PayeeName,
    double RawAmount,
    decimal? Amount)
{
    /// <summary>创建带金额的副本</summary>
    public AllocationEntry WithAmount(decimal? amount) =>
        this with { Amount = amount };

    /// <summary>有金额的条目为有效条目。</summary>
    public bool IsValid => Amount.HasValue;
}
