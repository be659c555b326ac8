/*
 * Breaks rich-text segments into lines of bounded width and measures text width. BuildUnits turns
 * every code point into a unit with its chosen font, its measured width and a flag for whether a
 * line may break before it. Wrap then walks these units greedily and cuts each line at the last
 * allowed break that still fits. BuildLine merges each line's units back into runs and measures
 * them again.
 */
using SkiaSharp;

namespace MIRARIO.Calc.Rendering;

/// <summary>
/// 文本排版流水线：把「(文本, 粗体, 下划线)」片段序列排成定长行。
///
/// 换行规则对齐主流排版软件的习惯：
///  - 中英文同号：CJK 与 Latin 按各自原字号排版；
///  - 换行：允许在连续 CJK 之间断开（中日韩排版习惯）；
///  - 标点避行头：行首禁则（、。，．；：？！）］｝》」』】〉等）不出现在行首，
///    随上一字符留在上一行（即「避头尾」）；
///  - Latin 词内不断、空格可断；
///  - 超宽 token 兜底：单 token 超过行宽时按字符强制断。
/// </summary>
internal static class TextFlow
{
    // 行首禁则：这些字符不允许出现在一行的开头
    private const string NoBreakBefore = "、。，．；：？！）］｝》」』】〉·%‰℃,.;:?!)]}";
    // 行末禁则：这些起首括号不允许出现在行尾
    private const string NoBreakAfter = "（［｛《「『【〈([{“‘";

    /// <summary>
    /// 把带富文本范围的片段排成行。firstLineWidth 与 otherLineWidth 允许不同。
    /// </summary>
    public static List<TextLine> Wrap(
        PrintFontSet fonts,
        IReadOnlyList<(string Text, bool Bold, bool Underline)> runs,
        double sizePt,
        string family,
        double firstLineWidth,
        double otherLineWidth)
    {
        // Units carry the break flags, so wrapping only has to compare widths and check those
        // flags.
        var units = BuildUnits(fonts, runs, sizePt, family);
        var lines = new List<TextLine>();
        if (units.Count == 0) return lines;

        int index = 0;
        bool firstLine = true;
        while (index < units.Count)
        {
            // The first line can have its own width. A width below 1 is raised to 1, so every line
            // still takes at least one unit.
            double limit = Math.Max(1, firstLine ? firstLineWidth : otherLineWidth);
            double acc = 0;
            int breakAt = index;
            int lastPermitted = -1;
            while (breakAt < units.Count)
            {
                Unit unit = units[breakAt];
                // The 0.01 tolerance absorbs floating-point error in the summed widths. The
                // breakAt > index check forces the first unit onto the line even when that unit
                // alone is wider than the limit.
                if (acc + unit.Width > limit + 0.01 && breakAt > index)
                    break;
                acc += unit.Width;
                // lastPermitted records the end position after the last unit at which a break may
                // follow. For example, with limit 10 and units a, b, space, c, d each 3 wide, only
                // c allows a break before it. lastPermitted becomes 3, and c overflows at 12, so
                // the line is "ab ".
                bool permitsBreak = breakAt + 1 < units.Count && units[breakAt + 1].BreakBefore;
                if (permitsBreak || breakAt + 1 == units.Count)
                {
                    if (acc <= limit + 0.01)
                        lastPermitted = breakAt + 1;
                }
                breakAt++;
                if (breakAt == index) break;
            }
            // Reaching the end means every remaining unit fits, so they all become the final line.
            if (breakAt >= units.Count)
            {
                lines.Add(BuildLine(units, index, units.Count));
                break;
            }
            // Without an earlier allowed break, the line is cut at the overflowing character. This
            // splits an over-long token by character.
            int cut = lastPermitted > index ? lastPermitted : breakAt;
            if (cut <= index) cut = index + 1;
            lines.Add(BuildLine(units, index, cut));
            index = cut;
            // 折行后跳过视觉空白
            while (index < units.Count && IsSpace(units[index].Text)) index++;
            firstLine = false;
        }
        return lines;
    }

    /// <summary>
    /// 测量片段总宽度（不换行）。
    /// </summary>
    public static double Measure(PrintFontSet fonts, string text, double sizePt, bool bold, string family)
    {
        if (string.IsNullOrEmpty(text)) return 0;
        var units = BuildUnits(fonts, [(text, bold, false)], sizePt, family);
        double width = 0;
        foreach (var u in units) width += u.Width;
        return width;
    }

    /// <summary>
    /// Trailing whitespace is dropped before merging, so hanging spaces never add to the line
    /// width.
    /// </summary>
    private static TextLine BuildLine(List<Unit> units, int start, int end)
    {
        // 行尾悬挂空白：末尾的空白不计入行宽
        while (end > start && IsSpace(units[end - 1].Text)) end--;
        var runs = new List<TextRun>(end - start);
        for (int i = start; i < end; i++)
        {
            var u = units[i];
            // Only consecutive units with the same font instance and the same underline flag are
            // merged into one run.
            if (runs.Count > 0
                && ReferenceEquals(runs[^1].Font, u.Font)
                && runs[^1].Underline == u.Underline)
            {
                var last = runs[^1];
                runs[^1] = last with { Text = last.Text + u.Text };
            }
            else
            {
                runs.Add(new TextRun(u.Text, u.Font, 0, u.Underline));
            }
        }
        // 校准每段宽度（合并后重新测量，规避字形边界的累积误差）
        for (int i = 0; i < runs.Count; i++)
        {
            // The width of the merged string can differ from the sum of its per-character widths.
            // The line width therefore comes from these new measurements, not from the unit widths
            // that Wrap used.
            runs[i] = runs[i] with { Width = runs[i].Font.MeasureText(runs[i].Text) };
        }
        return new TextLine(runs, runs.Sum(r => r.Width));
    }

    private readonly record struct Unit(string Text, SKFont Font, double Width, bool BreakBefore, bool Underline = false);

    /// <summary>
    /// 把带富文本范围的片段拆成换行单元。每个单元已按所选字体测量过宽度，
    /// BreakBefore 表示该单元前是否允许断行（避头尾）。
    /// </summary>
    private static List<Unit> BuildUnits(
        PrintFontSet fonts,
        IReadOnlyList<(string Text, bool Bold, bool Underline)> runs,
        double sizePt,
        string family)
    {
        var units = new List<Unit>(64);
        // The previous code point is kept across run boundaries, so the break rules also apply
        // where bold or underline changes. The first unit never allows a break before it.
        int previousRune = -1;
        foreach (var (text, bold, underline) in runs)
        {
            if (string.IsNullOrEmpty(text)) continue;
            foreach (var rune in text.EnumerateRunes())
            {
                var font = fonts.GetFontForRune(rune.Value, sizePt, bold, family);
                string ch = rune.ToString();
                double width = font.MeasureText(ch);
                bool breakAllowed = previousRune >= 0 && IsBreakAllowed(previousRune, rune.Value);
                units.Add(new Unit(ch, font, width, breakAllowed, underline));
                previousRune = rune.Value;
            }
        }
        return units;
    }

    /// <summary>
    /// CJK 禁则判断：
    ///  - 空白之后可断，空白之前不断；
    ///  - 允许在两个 CJK 之间断（中日韩体文字排版习惯）；
    ///  - 不允许在行首禁则字符之前、行末禁则字符之后断开（避头尾）；
    ///  - Latin 词内不断。
    /// </summary>
    private static bool IsBreakAllowed(int previous, int next)
    {
        // The whitespace checks run first, so a break is allowed after a space even when a closing
        // punctuation mark follows.
        if (previous == ' ' || previous == '\t' || previous == '\u3000') return true;
        if (next == ' ' || next == '\t' || next == '\u3000') return false;
        if (NoBreakBefore.Contains((char)next)) return false;
        if (NoBreakAfter.Contains((char)previous)) return false;
        // Two Latin letters return false, so words stay whole. Two CJK characters, such as 中 and
        // 文, allow a break.
        return IsCjk(previous) && IsCjk(next);
    }

    /// <summary>
    /// Every code point from U+2E80 upward counts here, including emoji and other
    /// supplementary-plane characters.
    /// </summary>
    private static bool IsCjk(int cp)
        => cp >= 0x2E80
           || (cp >= 0xFF00 && cp <= 0xFFEF)
           || (cp >= 0x3000 && cp <= 0x303F);

    /// <summary>
    /// Half-width space, tab and the ideographic space U+3000 are the only characters treated as
    /// whitespace.
    /// </summary>
    private static bool IsSpace(string text) => text == " " || text == "\t" || text == "\u3000";
}
