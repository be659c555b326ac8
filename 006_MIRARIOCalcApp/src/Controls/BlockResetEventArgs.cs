/*
 * Immutable reset payload; Key is fixed once at construction.
 */
using System;

namespace MIRARIO.Calc.App.Controls;

/// <summary>文本块「复原」事件载荷：块键。</summary>
public sealed class BlockResetEventArgs(string key) : EventArgs
{
    public string Key { get; } = key;
}
