/*
 * Models allocation results: each entry pairs payer and payee indices and names with a raw double
 * amount and an optional decimal amount, and the result totals and groups those entries.
 */
namespace MIRARIO.Calc.Core.Model;

/// <summary>
/// 分配指令的单条结果（带原始值与金额）。
/// </summary>
public sealed partial record AllocationEntry(
    int PayerIndex,
    int PayeeIndex,
    string PayerName,
    string PayeeName,
    double RawAmount,
    decimal? Amount)
{
    /// <summary>
    /// Builds a copy with the new amount; the original entry is left unchanged.
    /// </summary>
    public AllocationEntry WithAmount(decimal? amount) => this with { Amount = amount };
}

/// <summary>
/// 分配指令组（完整计算结果）。
/// </summary>
public sealed class AllocationResult
{
    public AllocationResult(IReadOnlyList<AllocationEntry> entries) => Entries = entries;
    public IReadOnlyList<AllocationEntry> Entries { get; }
    /// <summary>
    /// Entries whose Amount is null are skipped, so an empty or all-null list totals 0.
    /// </summary>
    public decimal TotalAmount => Entries.Where(e => e.Amount.HasValue).Sum(e => e.Amount!.Value);
    public bool HasInvalidEntries => Entries.Any(e => !e.IsValid);
    /// <summary>
    /// Keyed by PayerIndex; a payer whose entries all have a null Amount gets no key at all.
    /// </summary>
    public IReadOnlyDictionary<int, decimal> SumByPayer()
        => Entries.Where(e => e.Amount.HasValue)
            .GroupBy(e => e.PayerIndex)
            .ToDictionary(g => g.Key, g => g.Sum(e => e.Amount!.Value));
}
