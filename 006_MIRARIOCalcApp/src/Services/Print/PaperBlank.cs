/*
 * Pads blank form fields with no-break and half-width spaces up to a width counted in full-width
 * cells, so an underlined blank keeps its length through HTML or PDF whitespace handling.
 * DisplayWidth counts characters below U+2E80 as half a cell and the rest as a full cell.
 */
using System;
using System.Text;

namespace MIRARIO.Calc.App.Services.Print;

/// <summary>
/// 模板空白域占位：用不间断空格撑出下划线。
/// 普通半角空格会被 HTML/PDF 的空白折叠合并掉。
/// </summary>
internal static class PaperBlank
{
    /// <summary>不间断空格：和普通空格一样有宽度，但不会被折叠。</summary>
    private const char Filler = '\u00A0';

    /// <summary>半格空白字符。</summary>
    private const char HalfFiller = '\u2002';

    /// <summary>按合计显示宽度补足到 <paramref name="minFullWidthChars"/> 个全角格。
    /// 小数余量在 [0.25, 0.75) 之间 → <see cref="Filler"/>×⌊n⌋ + <see cref="HalfFiller"/>；
    /// 否则按四舍五入只补 <see cref="Filler"/>。</summary>
    public static string Pad(string? value, double minFullWidthChars)
    {
        string text = (value ?? string.Empty).Trim();
        double deficit = minFullWidthChars - DisplayWidth(text);
        if (deficit <= 0.01)
        {
            return text;
        }

        // Flooring after adding 0.25 lets the fraction pick the tail: a deficit of 3.5 gives 3
        // fillers plus a half filler, 3.8 gives 4 fillers, and 3.2 gives 3.
        int full = (int)Math.Floor(deficit + 0.25);
        bool half = (deficit - full) >= 0.25;

        var sb = new StringBuilder(text.Length + full + 1);
        sb.Append(text).Append(Filler, full);
        if (half)
        {
            sb.Append(HalfFiller);
        }
        return sb.ToString();
    }

    /// <summary>占位用的调解组织名：传入空缺省。</summary>
    public static string FallbackUnit(string? unit) => string.IsNullOrWhiteSpace(unit) ? "人民调解委员会" : unit.Trim();

    private static double DisplayWidth(string text)
    {
        double width = 0;
        foreach (char ch in text)
        {
            // Example: "ab中" measures 0.5 + 0.5 + 1 = 2, so padding it to 4 cells appends two
            // fillers.
            width += ch switch
            {
                Filler => 1.0,
                HalfFiller => 0.5,
                var c => c < 0x2E80 ? 0.5 : 1.0, // ASCII 半格，CJK 全格
            };
        }
        return width;
    }
}
