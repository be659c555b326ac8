/*
 * Turns the engine's double-valued response numbers into the local insurance and settlement
 * results, converting amounts to decimal along the way. ToInsurance walks the allocation entries
 * once to build a flat list and a per-category grouping of the same entry objects, then sums each
 * party's payer entries by category. ToSettlement maps each party's totals one-to-one. Neither
 * method depends on the other, and both accept null lists inside the numbers.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using MIRARIO.Calc.Core.Model;
using MIRARIO.Calc.Core.Rules;

namespace MIRARIO.Calc.Contracts.Engine;

/// <summary>
/// 云端引擎回传的数字（<see cref="EngineCalcNumbers"/>）→ 本机计算结论。
/// 纯规则层：不触库、不碰报告正文。
/// </summary>
public static class EngineCalcMapping
{
    /// <summary>引擎数字 → 本机交强险分项赔偿结果（<see cref="CaseInsuranceResult"/>）。</summary>
    public static CaseInsuranceResult ToInsurance(EngineCalcNumbers numbers)
    {
        if (numbers is null)
        {
            throw new ArgumentNullException(nameof(numbers));
        }

        // A null party list or entry list counts as empty, so a payload without entries yields
        // empty outcomes rather than an exception.
        var parties = numbers.Dsrs ?? new List<EnginePartyNumbers>();
        var entries = numbers.Jqpc ?? new List<EngineInsuranceEntry>();

        var allEntries = new List<AllocationEntry>(entries.Count);
        var byCategory = new Dictionary<CompensationCategory, List<AllocationEntry>>();

        foreach (var entry in entries)
        {
            // Names come from NameOf, which treats Payer and Payee as positions in the party list;
            // the same Amount is kept both as the raw double and as a decimal.
            var allocation = new AllocationEntry(
                entry.Payer,
                entry.Payee,
                NameOf(parties, entry.Payer),
                NameOf(parties, entry.Payee),
                entry.Amount,
                (decimal)entry.Amount);

            allEntries.Add(allocation);

            // The integer category is cast straight to the enum, so bucket keys follow whatever
            // numbers the engine sends.
            var category = (CompensationCategory)entry.Category;
            if (!byCategory.TryGetValue(category, out var bucket))
            {
                bucket = new List<AllocationEntry>();
                byCategory[category] = bucket;
            }

            bucket.Add(allocation);
        }

        // Each party's per-category totals are summed in double before the cast to decimal, and
        // only entries where that party is the payer count.
        var outcomes = parties
            .Select(party => new PartyInsuranceOutcome(
                party.Index,
                party.Xm ?? string.Empty,
                (decimal)party.Jqpcje,
                party.Jqpcje,
                entries
                    .Where(e => e.Payer == party.Index)
                    .GroupBy(e => (CompensationCategory)e.Category)
                    .ToDictionary(g => g.Key, g => (decimal)g.Sum(e => e.Amount))))
            .ToList();

        // The explicit double-to-decimal casts here throw OverflowException for NaN, infinity or
        // out-of-range values.
        return new CaseInsuranceResult(outcomes, allEntries, byCategory.ToDictionary(kv => kv.Key, kv => (IReadOnlyList<AllocationEntry>)kv.Value), (decimal)numbers.Jqpczj, false);
    }

    /// <summary>引擎数字 → 本机结算结果（<see cref="CaseSettlementResult"/>）。</summary>
    public static CaseSettlementResult ToSettlement(EngineCalcNumbers numbers)
    {
        if (numbers is null)
        {
            throw new ArgumentNullException(nameof(numbers));
        }

        var parties = numbers.Dsrs ?? new List<EnginePartyNumbers>();

        // Each party becomes one PartySettlement: Selfpcje plus Zrpcje is passed as a single
        // combined figure, and Czje is passed negated.
        var settlements = parties
            .Select(party => new PartySettlement(
                party.Index,
                party.Xm ?? string.Empty,
                (decimal)party.Pcxmje,
                (decimal)party.Jqpcje,
                (decimal)(party.Selfpcje + party.Zrpcje),
                (decimal)party.Hjcd,
                (decimal)(-party.Czje),
                (decimal)party.Selfpcje,
                (decimal)party.Sufferjqpcje))
            .ToList();

        // The final flag is true when any party's Selfpcje plus Zrpcje is above zero.
        return new CaseSettlementResult(
            settlements,
            (decimal)numbers.Pczj,
            (decimal)numbers.Jqpczj,
            (decimal)numbers.Sypcje,
            parties.Any(p => p.Selfpcje + p.Zrpcje > 0));
    }

    /// <summary>
    /// Out-of-range indexes, negative ones included, give an empty name instead of throwing.
    /// </summary>
    private static string NameOf(IReadOnlyList<EnginePartyNumbers> parties, int index) =>
        index >= 0 && index < parties.Count ? parties[index].Xm ?? string.Empty : string.Empty;
}
