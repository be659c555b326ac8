/*
 * Holds one layout block of an agreement: its kind, its text and indent, an optional contributing
 * source, and the text with leading ASCII and full-width spaces stripped.
 */
namespace MIRARIO.Calc.Core.Documents;

/// <summary>
/// 协议书的一个排版块。
/// </summary>
public sealed record AgreementBlock(AgreementBlockKind Kind, string Text, int Indent)
{
    public string TrimmedText => Text.TrimStart(' ', '　');

    /// <summary>可选内容的贡献方（一般内容为 null）。</summary>
    public AgreementBlockSource? Source { get; init; }
}
