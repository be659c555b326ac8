/*
 * Shared money helpers based on decimal: rounding to cents with ties away from zero,
 * null-returning conversions from doubles or untyped values, fixed-format strings, and conversion
 * to Chinese uppercase amounts. ToChineseUpper builds its text backwards on a stack, pushing cents
 * first and then integer groups from the lowest up, so popping the stack gives the reading order.
 * PushInteger handles one group of four digits at a time and recurses on the higher part.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace MIRARIO.Calc.Core;

/// <summary>
/// 金额工具：全项目统一用 <see cref="decimal"/>，显示取两位小数。
/// </summary>
public static class Money
{
    /// <summary>金额显示小数位。</summary>
    public const int Decimals = 2;

    private const string DigitText = "零壹贰叁肆伍陆柒捌玖";
    private const string PositionText = "元拾佰仟万亿兆京垓秭穰";
    private const string OtherText = "分角整负";

    /// <summary>四舍五入到分。</summary>
    public static decimal Round(decimal value) =>
        Math.Round(value, Decimals, MidpointRounding.AwayFromZero);

    /// <summary>
    /// <see cref="double"/> 转 <see cref="decimal"/> 并四舍五入到分：NaN/无穷或溢出则返回
    /// <c>null</c>（不抛异常）。
    /// </summary>
    public static decimal? TryRound(double value)
    {
        // NaN and infinity are caught first; an out-of-range finite value is caught as
        // OverflowException instead.
        if (double.IsNaN(value) || double.IsInfinity(value))
        {
            return null;
        }

        try
        {
            return Round((decimal)value);
        }
        catch (OverflowException)
        {
            return null;
        }
    }

    /// <summary>
    /// 从原始值里取金额，不假设类型：<c>DBNull</c>/<c>null</c>/无法转换的值都返回 <c>null</c>。
    /// </summary>
    public static decimal? TryRound(object? raw)
    {
        if (raw is null or DBNull)
        {
            return null;
        }

        try
        {
            // The invariant culture means a string such as "1,234.5" is read with a comma group
            // separator and a dot decimal point on every machine.
            return Round(Convert.ToDecimal(raw, CultureInfo.InvariantCulture));
        }
        catch (Exception exception) when (exception is InvalidCastException or FormatException or OverflowException)
        {
            return null;
        }
    }

    /// <summary>紧凑格式 <c>0.00</c>。</summary>
    public static string Format(decimal value) => value.ToString("0.00", CultureInfo.InvariantCulture);

    /// <summary>千分位分隔 <c>#,##0.00</c>。</summary>
    public static string FormatGrouped(decimal value) => value.ToString("#,##0.00", CultureInfo.InvariantCulture);

    #region 人民币大写

    /// <summary>
    /// 金额 → 人民币大写（如 123.45 → "壹佰贰拾叁元肆角伍分"）；负数带"负"前缀。
    /// 算法：整数部分按"万"分节逐 4 位转换，小数固定两位（角/分，整额加"整"）。
    /// </summary>
    public static string ToChineseUpper(decimal value)
    {
        var stack = new Stack<char>(60);
        var isNegative = value < 0;
        value = isNegative ? value * -1 : value;
        // Adding half a cent before truncating rounds the absolute value half-up: 12.345 becomes
        // 12.350 and reads 拾贰元叁角伍分.
        value += 0.005M; // 四舍五入进位

        var integer = decimal.Truncate(value);
        // ToInt32 truncates, so 123.455 gives 45 hundredths.
        var fractionHundredths = decimal.ToInt32((value - integer) * 100);

        if (fractionHundredths == 0)
        {
            stack.Push(OtherText[2]); // 整
        }
        else
        {
            PushFraction(fractionHundredths, stack);
        }

        if (integer != 0)
        {
            stack.Push(PositionText[0]); // 元
            PushInteger(integer, 1, stack);
            // PushInteger leaves a zero digit on top when the highest place is zero (123 pushes 叁,
            // 拾贰, 佰壹 and then 零), so that zero is removed here.
            if (stack.Peek() == DigitText[0])
            {
                stack.Pop();
            }
        }
        else if (fractionHundredths == 0)
        {
            // Only a zero amount reaches this branch, which reads 零元整.
            stack.Push(PositionText[0]);
            stack.Push(DigitText[0]);
        }

        if (isNegative)
        {
            stack.Push(OtherText[3]); // 负
        }

        return new string(stack.ToArray());
    }

    private static void PushFraction(int num, Stack<char> stack)
    {
        // The quotient is the jiao digit and fenDigit is the fen digit: 45 gives 4 and 5, which
        // read 肆角伍分. A zero fen adds nothing, so 40 reads 肆角.
        var jiaoDigit = Math.DivRem(num, 10, out var fenDigit);
        if (fenDigit != 0)
        {
            stack.Push(OtherText[0]); // 分
            stack.Push(DigitText[fenDigit]);
        }

        if (jiaoDigit != 0)
        {
            stack.Push(OtherText[1]); // 角
            stack.Push(DigitText[jiaoDigit]);
        }
    }

    private static void PushInteger(decimal num, int position, Stack<char> stack)
    {
        if (num < 10000)
        {
            var intNum = decimal.ToInt32(num);
            var remainder = 0;
            for (var index = 0; index < 4; index++)
            {
                // For a run of zeros only the first zero digit is pushed and the rest are skipped,
                // and the loop stops once no higher digits are left: 1005 reads 壹仟零伍.
                var previousWasZero = remainder == 0;
                intNum = Math.DivRem(intNum, 10, out remainder);
                if (remainder == 0)
                {
                    if (previousWasZero)
                    {
                        if (intNum == 0)
                        {
                            break;
                        }

                        continue;
                    }
                }
                else if (index > 0)
                {
                    stack.Push(PositionText[index]);
                }

                stack.Push(DigitText[remainder]);
            }

            return;
        }

        // Any fraction left by the earlier decimal.Divide is dropped when ToInt32 truncates in the
        // four-digit branch.
        PushInteger(decimal.Remainder(num, 10000), position, stack);
        var unitExponent = -1;
        var unitMark = 4;

        // This picks the lowest set bit of position, which starts at 1: positions 1, 2, 3 and 4
        // give exponents 0, 1, 0 and 2, so after adding 4 they select PositionText[4], [5], [4]
        // and [6].
        for (; (position & (1 << ++unitExponent)) == 0;)
        {
            // 找出下一个单位
        }

        unitExponent += unitMark;
        // A unit pushed for a lower group that was all zeros is removed, so 100000000 reads 壹亿元整
        // and not 壹亿万元整.
        while (stack.Peek() == PositionText[unitMark++])
        {
            stack.Pop(); // 去掉重复的单位
        }

        stack.Push(PositionText[unitExponent]);
        PushInteger(decimal.Divide(num, 10000), position + 1, stack);
    }

    #endregion
}
