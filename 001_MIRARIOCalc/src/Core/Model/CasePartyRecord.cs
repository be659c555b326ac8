/*
 * Describes one case party with identity details, liability settings, per-item amounts and
 * optional per-item formula strings, both keyed by item id; ToPartyLoss passes only name,
 * transport mode, liability degree, ratio and items, converting item amounts from decimal to
 * double, which can lose precision.
 */
using MIRARIO.Calc.Core.Rules;

namespace MIRARIO.Calc.Core.Model;

/// <summary>案件当事人明细。</summary>
public sealed record CasePartyRecord(
    int Seq,
    string Name,
    int TransportMode,
    int LiabilityDegree,
    decimal? LiabilityRatio,
    int? InjuryStatus,
    IReadOnlyDictionary<int, decimal> Items,
    // 当事人身份信息
    string? Gender = null,
    string? BirthDate = null,
    string? Nation = null,
    string? IdCard = null,
    string? Phone = null,
    string? Address = null,
    string? PlateNo = null,
    string? VehicleModel = null,
    string? InsuranceNo = null,
    string? Age = null,
    string? Agent = null,
    string? Other = null,
    bool RatioSelfOnly = false,
    // 赔偿公式：键 = 赔偿类目 ItemId；值 = 算式字符串。
    IReadOnlyDictionary<int, string>? Formulas = null)
{
    /// <summary>
    /// 取指定赔偿类目（ItemId）的算式字符串（已 trim）；无则返回 string.Empty。
    /// </summary>
    public string FormulaOf(int itemId)
    {
        var formulas = this.Formulas;
        // A null or empty formula map returns an empty string without a lookup.
        if (formulas is null || formulas.Count == 0) return string.Empty;
        // A missing key or a null value also gives an empty string; a found formula is trimmed, so
        // " a*b " becomes "a*b".
        return formulas.TryGetValue(itemId, out var formula) && formula is not null ? formula.Trim() : string.Empty;
    }

    /// <summary>转换为计算模型 PartyLoss。</summary>
    public PartyLoss ToPartyLoss()
        => new(
            new TrafficParty(Name, TransportMode),
            LiabilityDegree,
            Items.ToDictionary(kv => kv.Key, kv => (double)kv.Value),
            LiabilityRatio);
}
