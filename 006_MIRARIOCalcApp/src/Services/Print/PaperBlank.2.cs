/*
 * Pads fill-in blanks on printed forms to a minimum display width. Characters below U+2E80 count
 * as half width and the rest as full width. Padding uses non-breaking spaces, plus one en space
 * for a half.
 */
using System;
using System.Text;

namespace MIRARIO.Calc.App.Services.Print;

/// <summary>
/// 纸面填空栏：按显示宽度（全角字 = 1，半角字 = 0.5）用不换行空格把值补足到最小宽度，
/// 不足一个全角但够半个时补一个半角空格。
/// </summary>
internal static class PaperBlank
{
    private const char Filler = '\u00A0';
    private const char HalfFiller = '\u2002';

    public static string Pad(string? value, double minFullWidthChars)
    {
        var text = (value ?? string.Empty).Trim();
        var gap = minFullWidthChars - DisplayWidth(text);
        // The 0.01 tolerance absorbs floating-point error, so text already wide enough is returned
        // trimmed and unpadded.
        if (gap <= 0.01)
        {
            return text;
        }
        // Example: minimum 3, text "AB1" (width 1.5) gives gap 1.5, floor(1.75) = 1 full filler,
        // and 0.5 ≥ 0.25 adds a half. A gap of 0.8 gives 1 full filler, so small gaps round up.
        var fullCount = (int)Math.Floor(gap + 0.25);
        var addHalf = gap - fullCount >= 0.25;
        var sb = new StringBuilder(text.Length + fullCount + 1);
        sb.Append(text).Append(Filler, fullCount);
        if (addHalf)
        {
            sb.Append(HalfFiller);
        }
        return sb.ToString();
    }

    /// <summary>调解委员会名称为空时回退为通用名称。</summary>
    public static string FallbackUnit(string? unit)
    {
        if (!string.IsNullOrWhiteSpace(unit))
        {
            return unit.Trim();
        }
        // Blank or whitespace-only input falls back to the generic committee name.
        return "人民调解委员会";
    }

    private static double DisplayWidth(string text)
    {
        var width = 0d;
        foreach (var ch in text)
        {
            width += ch switch
            {
                Filler => 1d,
                HalfFiller => 0.5,
                _ => ch < '\u2E80' ? 0.5 : 1d,
            };
        }
        return width;
    }
}
