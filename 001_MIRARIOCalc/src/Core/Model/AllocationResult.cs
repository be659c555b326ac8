/*
 * Wraps a fixed list of allocation entries and recomputes totals from it on every access; entries
 * whose Amount is null are left out of both sums, and HasInvalidEntries reports whether any such
 * entry exists.
 */
namespace MIRARIO.Calc.Core.Model;

/// <summary>
/// 分摊计算结果
/// </summary>
public sealed class AllocationResult
{
    public AllocationResult(IReadOnlyList<AllocationEntry> entries) => Entries = entries;

    public IReadOnlyList<AllocationEntry> Entries { get; }

    /// <summary>分摊总金额</summary>
    public decimal TotalAmount => Entries
        .Where(e => e.Amount.HasValue)
        .Sum(e => e.Amount!.Value);

    /// <summary>是否存在无效条目</summary>
    public bool HasInvalidEntries => Entries.Any(e => !e.IsValid);

    /// <summary>按支付方汇总金额</summary>
    public IReadOnlyDictionary<int, decimal> SumByPayer()
    {
        var dict = new Dictionary<int, decimal>();
        // A payer whose entries all lack an amount gets no key in the result, not a zero value.
        foreach (var group in Entries.Where(e => e.Amount.HasValue).GroupBy(e => e.PayerIndex))
        {
            dict[group.Key] = group.Sum(e => e.Amount!.Value);
        }
        return dict;
    }
}
