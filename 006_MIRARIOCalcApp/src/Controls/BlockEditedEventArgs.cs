/*
 * Immutable event payload whose four values are fixed once by the primary constructor; Text may be
 * null.
 */
using System;
using MIRARIO.Calc.Core.Documents;

namespace MIRARIO.Calc.App.Controls;

/// <summary>文本块编辑事件载荷：块键、文本、块类型及编辑前是否联动。</summary>
public sealed class BlockEditedEventArgs(string key, string? text, AgreementBlockKind kind, bool wasLinked) : EventArgs
{
    public string Key { get; } = key;
    public string? Text { get; } = text;
    public AgreementBlockKind Kind { get; } = kind;
    public bool WasLinked { get; } = wasLinked;
}
