namespace MIRARIO.Calc.Core.Documents;

/// <summary>同一交通参与人多事故复用身份：单事故原始字段覆盖值。</summary>
public sealed record PartyFieldOverride(
    string? Occupation = null,
    string? Contact    = null,
    string? Address    = null)
{
    /// <summary>按序号取单方覆盖值；无映射或无此序号时返回 null。</summary>
    public static PartyFieldOverride? Read(
        IReadOnlyDictionary<int, PartyFieldOverride>? map, int seq)
        => map?.TryGetValue(seq, out var o) == true ? o : null;
}
