/*
 * Holds one party's case data and turns it into a PartyLoss, passing on only the name, transport
 * mode, liability degree, liability ratio and loss items.
 */
using System.Collections.Generic;
using System.Linq;
using MIRARIO.Calc.Core.Rules;

namespace MIRARIO.Calc.Core.Model;

public sealed record CasePartyRecord(
    int Seq,
    string Name,
    int TransportMode,
    int LiabilityDegree,
    decimal? LiabilityRatio,
    int? InjuryStatus,
    IReadOnlyDictionary<int, decimal> Items,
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
    bool RatioSelfOnly = false)
{
    /// <summary>
    /// Items is copied into a new dictionary with each decimal amount cast to double, so later
    /// changes to Items do not reach the PartyLoss, and very precise amounts can lose digits.
    /// </summary>
    public PartyLoss ToPartyLoss() => new(
        new TrafficParty(Name, TransportMode),
        LiabilityDegree,
        Items.ToDictionary(kv => kv.Key, kv => (double)kv.Value),
        LiabilityRatio);
}
