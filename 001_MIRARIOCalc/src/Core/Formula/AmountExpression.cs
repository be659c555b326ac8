/*
 * Evaluates a fee expression with DataTable.Compute under the invariant culture, so '.' is always
 * the decimal separator, then passes the raw result to Money.TryRound. Blank or over-long input, a
 * result TryRound rejects, and any exception thrown during evaluation all return false with a
 * message instead of throwing.
 */
namespace MIRARIO.Calc.Core.Formula;

using System;
using System.Data;
using System.Globalization;

/// <summary>
/// 费用项的数值求值：支持数值与运算符（+ - * / ( )），经 DataTable.Compute 求值，结果按分规则取整。
/// </summary>
public static class AmountExpression
{
    /// <summary>表达式最大长度（防滥用 / DataTable.Compute 异常）。</summary>
    public const int MaxLength = 1024;

    /// <summary>求值成功返回 <c>true</c> 并由 <paramref name="amount"/> 给出结果；失败返回 <c>false</c> 并由 <paramref name="error"/> 给出原因。</summary>
    public static bool TryEvaluate(string expression, out decimal amount, out string? error)
    {
        amount = 0m;
        error = null;

        if (string.IsNullOrWhiteSpace(expression)) { error = "表达式为空"; return false; }

        var text = expression.Trim();
        // Length is measured after trimming, so surrounding whitespace does not count toward
        // MaxLength.
        if (text.Length > MaxLength) { error = $"表达式超长（>{MaxLength} 字符）"; return false; }

        try
        {
            using var table = new DataTable { Locale = CultureInfo.InvariantCulture };
            var raw = table.Compute(text, string.Empty);
            var result = Money.TryRound(raw);
            if (result is null) { error = "计算结果非法（非数值或溢出）"; return false; }

            amount = result.Value;
            return true;
        }
        catch (Exception ex)
        {
            // The exception's own message becomes the error text.
            error = ex.Message;
            return false;
        }
    }

    /// <summary>仅判断表达式是否可求值（不返回结果）；供校验与 UI 门禁使用。</summary>
    public static bool IsValid(string expression) => TryEvaluate(expression, out _, out _);
}
