/*
 * Carries optional hand-entered replacements for a party's occupation, contact and address, which
 * callers look up by sequence number in a map that may itself be null.
 */
namespace MIRARIO.Calc.Core.Documents;

/// <summary>
/// 当事人的职业、联系方式、住址的手工覆盖值。
/// </summary>
public sealed record PartyFieldOverride(string? Occupation = null, string? Contact = null, string? Address = null)
{
    /// <summary>按序号取覆盖值；表为空或没有该序号时为 null。</summary>
    public static PartyFieldOverride? Read(IReadOnlyDictionary<int, PartyFieldOverride>? map, int seq)
    {
        if (map is null) return null;
        if (!map.TryGetValue(seq, out var value)) return null;
        return value;
    }
}
