/*
 * Evaluates an arithmetic expression string to a decimal through DataTable.Compute under the
 * invariant culture, then rounds the result with Money.TryRound. Failures come back as false plus
 * an error message rather than as exceptions, and IsValid simply runs the full evaluation.
 */
using System.Data;
using System.Globalization;
using MIRARIO.Calc.Core.Formula;

namespace MIRARIO.Calc.Core.Formula;

/// <summary>
/// 表达式字符串 → 数值；只做解析+计算，不产生证据轨迹。
///
/// 表达式交给 <c>System.Data.DataTable.Compute</c> 求值。
/// Compute 是区域敏感的，所以此处强制使用不变区域，避免小数分隔符被中文区域劫持。
/// </summary>
public static class AmountExpression
{
    /// <summary>表达式最大长度。</summary>
    public const int MaxLength = 1024;

    /// <summary>
    /// 计算表达式，结果经 Money.TryRound 舍入；表达式非法/类型不匹配/溢出时返回 false。
    /// </summary>
    public static bool TryEvaluate(string expression, out decimal amount, out string? error)
    {
        amount = default;
        error = null;
        if (string.IsNullOrWhiteSpace(expression))
        {
            error = "表达式为空";
            return false;
        }

        var text = expression.Trim();
        // The length is measured after trimming, so surrounding whitespace does not count; 1024
        // characters pass and 1025 fail.
        if (text.Length > MaxLength)
        {
            error = $"表达式超长（>{MaxLength} 字符）";
            return false;
        }

        try
        {
            // A fresh table is created and disposed on every call. The empty second argument to
            // Compute means no row filter.
            using var table = new DataTable { Locale = CultureInfo.InvariantCulture };
            var raw = table.Compute(text, string.Empty);
            // Compute may return any object type. TryRound does the conversion, and a null result
            // from it is treated as failure instead of zero.
            var rounded = Money.TryRound(raw);
            if (rounded is null)
            {
                error = "计算结果非法（非数值或溢出）";
                return false;
            }
            amount = rounded.Value;
            return true;
        }
        catch (Exception ex)
        {
            // Compute 在类型不匹配 / 语法错误时抛出；这类错计入"表达式无法求值"，而不是当成结果 0。
            error = ex.Message;
            return false;
        }
    }

    /// <summary>是否可被 DataTable.Compute 直接求值（即表达式语法合法且无类型错误）。</summary>
    public static bool IsValid(string expression)
        => TryEvaluate(expression, out _, out _);
}
