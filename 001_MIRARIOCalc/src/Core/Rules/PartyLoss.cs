using MIRARIO.Calc.Core.Model;

namespace MIRARIO.Calc.Core.Rules;

/// <summary>当事人损失（结算输入）：赔偿项目键 = 赔偿类目 ItemId。</summary>
public sealed record PartyLoss(
    TrafficParty Party,
    int LiabilityDegree,
    IReadOnlyDictionary<int, double> Items,
    decimal? LiabilityRatio)
{
    /// <summary>损失合计：类目 1–19（含交强险项目外费用）。</summary>
    public decimal TotalLoss => Items.Where(kv => kv.Key is > 0 and < 20).Sum(kv => (decimal)kv.Value);

    /// <summary>某一赔偿分类的损失小计。</summary>
    public decimal LossOf(CompensationCategory category) =>
        Items.Where(kv => kv.Key is > 0 and < 20 && CompensationItems.CategoryOf(kv.Key) == category)
            .Sum(kv => (decimal)kv.Value);
}
