/*
 * Lays out a document template and JSON form data into pages of positioned text, stroke and
 * rectangle items, measured in points from the top-left corner. Layout works in two passes. First,
 * blocks are placed in order with a vertical cursor on the current page, and a new page opens
 * whenever content will not fit. Then FinishPages adds headers, footers, page numbers, frames and
 * ruled lines once the page total is known. All per-run state lives in fields that Layout resets,
 * so one instance cannot run two layouts at once. Recoverable problems become warnings; the rest
 * throw LayoutException.
 */
using System.Text.Json;
using SkiaSharp;

namespace MIRARIO.Calc.Rendering;

/// <summary>
/// 排版引擎：把 <see cref="DocumentLayout"/>（layout.json）与表单数据排成页。
/// 纸张与页边距来自 <see cref="PageSpec"/>；正文区块逐个排下去，放不下就换页；
/// 文本经 <see cref="TemplateBinder"/> 展开 {{…}} 与 **粗体** / __下划线__，经 <see cref="TextFlow"/> 折行；
/// 页眉页脚（含页码）、边框、行格线在全部分页确定后补上。坐标单位为 PDF point，原点左上。
/// </summary>
public sealed class LayoutEngine
{
    /// <summary>
    /// 72 points per inch over 25.4 mm per inch gives about 2.835 pt per mm, so a 210 mm A4 width
    /// becomes about 595.3 pt.
    /// </summary>
    private const double PtPerMm = 72.0 / 25.4;

    /// <summary>
    /// Fonts are required. Options fall back to defaults when null.
    /// </summary>
    private readonly PrintFontSet _fonts;
    private readonly LayoutOptions _options;

    /// <summary>
    /// The fields from here to _pitch hold the state of one Layout call. Layout, SetUpPage and
    /// NewPage assign them, so the null-forgiven ones are valid only while Layout runs.
    /// </summary>
    private DocumentLayout _template = null!;
    private JsonElement _data;
    private TextStyleSpec _text = null!;
    private List<LayoutPage> _pages = null!;
    private List<string> _warnings = null!;
    private LayoutPage _page = null!;
    /// <summary>
    /// Vertical cursor on the current page: the top of the next thing to place.
    /// </summary>
    private double _y;
    private double _pageWidth;
    private double _pageHeight;
    /// <summary>
    /// _left, _right, _top and _bottom are coordinates of the content box, not widths. They are
    /// already narrowed by margins, frame padding and header or footer bands.
    /// </summary>
    private double _left;
    private double _right;
    private double _top;
    private double _bottom;
    /// <summary>
    /// Distance of the frame rectangle from the sheet edge, in points.
    /// </summary>
    private double _frameInset;
    /// <summary>
    /// Ruling pitch in points. Zero when ruled paper is off, which turns off both grid snapping and
    /// rulings.
    /// </summary>
    private double _pitch;

    public LayoutEngine(PrintFontSet fonts, LayoutOptions options)
    {
        _fonts = fonts ?? throw new ArgumentNullException(nameof(fonts));
        _options = options ?? new LayoutOptions();
    }

    public LaidOutDocument Layout(DocumentLayout template, JsonElement data)
    {
        ArgumentNullException.ThrowIfNull(template);
        _template = template;
        _data = data;
        // A template without default text uses a fresh TextStyleSpec.
        _text = template.DefaultText ?? new TextStyleSpec();
        _pages = [];
        _warnings = [];
        // Every line height is a multiple of these values, so zero or a negative value would make
        // lines take no room.
        if (_text.SizePt <= 0 || _text.LineHeight <= 0)
            throw new LayoutException("defaultText 的字号与行距必须大于 0。");

        // SetUpPage must run before NewPage, because NewPage copies the content box and grid
        // values it computes.
        SetUpPage(template);
        NewPage();

        // A template with no blocks still produces one empty page.
        var blocks = template.Blocks ?? [];
        for (var i = 0; i < blocks.Count; i++)
        {
            var block = blocks[i] ?? throw new LayoutException($"第 {i + 1} 个区块为空。");
            // A data source on a block is only reported. The block is still laid out from its own
            // content.
            if (!string.IsNullOrWhiteSpace(block.Source))
                _warnings.Add($"区块 {i + 1} 的数据源「{block.Source}」不受支持，已按区块自身内容排版。");
            // The whole list and the index are passed so keep-with-next and stretch rows can look
            // at later blocks.
            LayoutBlock(blocks, i);
        }

        // A page break at the very end leaves an empty page behind; it is not printed.
        if (_pages.Count > 1 && _pages[^1].Items.Count == 0)
            _pages.RemoveAt(_pages.Count - 1);

        // Runs after the trailing empty page is dropped, so the total used in page numbers counts
        // only printed pages.
        FinishPages();

        var last = _pages[^1];
        // The sparse-last-page warning is given only for documents of more than one page.
        if (_pages.Count > 1 && last.FillRatio < _options.MinimumLastPageFill)
            _warnings.Add($"最后一页只用了 {last.FillRatio:P0} 的版心，可调整版式或内容避免几乎空白的末页。");

        return new LaidOutDocument
        {
            PageWidthPt = _pageWidth,
            PageHeightPt = _pageHeight,
            Pages = _pages,
            Warnings = _warnings,
            Template = template,
        };
    }

    // ------------------------------------------------------------------ pages

    private void SetUpPage(DocumentLayout template)
    {
        // A null size means A4, and an empty size after trimming also matches A4. Sizes are
        // portrait width and height in mm.
        var page = template.Page ?? new PageSpec();
        var (w, h) = (page.Size ?? "A4").Trim().ToUpperInvariant() switch
        {
            "A4" or "" => (210.0, 297.0),
            "A3" => (297.0, 420.0),
            "A5" => (148.0, 210.0),
            "LETTER" => (215.9, 279.4),
            "LEGAL" => (215.9, 355.6),
            _ => throw new LayoutException("不支持的纸张规格：" + page.Size),
        };
        // Landscape only swaps the two sides; any other orientation text keeps portrait.
        if (string.Equals(page.Orientation?.Trim(), "landscape", StringComparison.OrdinalIgnoreCase))
            (w, h) = (h, w);

        _pageWidth = w * PtPerMm;
        _pageHeight = h * PtPerMm;
        // Right and bottom come from subtracting margins from the sheet size. For example, A4 with
        // a 20 mm right margin gives _right = 595.28 − 56.69 ≈ 538.6 pt.
        _left = page.MarginLeftMm * PtPerMm;
        _right = _pageWidth - page.MarginRightMm * PtPerMm;
        _top = page.MarginTopMm * PtPerMm;
        _bottom = _pageHeight - page.MarginBottomMm * PtPerMm;

        // The frame sits between the sheet edge and the text: text starts no closer to the edge
        // than inset + padding.
        if (template.Frame is { } frame)
        {
            _frameInset = frame.InsetMm * PtPerMm;
            var pad = frame.PaddingMm * PtPerMm;
            // A positive uniform padding overrides the per-side top and bottom values. Left and
            // right always use the uniform padding.
            var padTop = frame.PaddingMm > 0 ? pad : (frame.PaddingTopMm ?? 0) * PtPerMm;
            var padBottom = frame.PaddingMm > 0 ? pad : (frame.PaddingBottomMm ?? 0) * PtPerMm;
            // Max and Min keep whichever limit lies further inside, so a margin wider than inset
            // plus padding still wins.
            _left = Math.Max(_left, _frameInset + pad);
            _right = Math.Min(_right, _pageWidth - _frameInset - pad);
            _top = Math.Max(_top, _frameInset + padTop);
            _bottom = Math.Min(_bottom, _pageHeight - _frameInset - padBottom);
        }

        // Header and footer bands keep the body out of their lines.
        if (template.Header is { } header)
            _top = Math.Max(_top, (header.GapMm + 2) * PtPerMm + header.SizePt * 1.2);
        if (template.Footer is { } footer)
            _bottom = Math.Min(_bottom, _pageHeight - (footer.GapMm + 2) * PtPerMm - footer.SizePt * 1.2);

        // The content box must be at least 36 pt wide and 36 pt tall after all the narrowing
        // above.
        if (_right - _left < 36 || _bottom - _top < 36)
            throw new LayoutException("页边距过大，版心不足以排版。");

        _pitch = template.RuledPaper is { Enabled: true } ruled ? ruled.PitchMm * PtPerMm : 0;
        // A pitch under 4 pt is rejected when ruled paper is enabled.
        if (template.RuledPaper is { Enabled: true } && _pitch < 4)
            throw new LayoutException("ruledPaper.pitchMm 过小。");
    }

    private void NewPage()
    {
        // Even a MaxPages of zero or less allows one page. The limit is checked before a page is
        // added.
        if (_pages.Count >= Math.Max(1, _options.MaxPages))
            throw new LayoutException($"文书超过 {_options.MaxPages} 页上限，请检查模板或数据。");

        // UsedBottom starts at the content top, so a page with nothing placed reports no used
        // height.
        _page = new LayoutPage { ContentTop = _top, ContentLimit = _bottom, UsedBottom = _top };
        // FinishPages draws the frame only on pages whose FrameTop is a number, and only when the
        // template has a frame.
        if (_template.Frame is not null)
            _page.FrameTop = _frameInset;
        if (_pitch > 0)
        {
            // The first ruling sits FirstOffsetMm below the content top. A negative offset is
            // treated as zero, so the grid never starts above the content.
            _page.GridTop = _top + Math.Max(0, _template.RuledPaper!.FirstOffsetMm * PtPerMm);
            // Counts the whole bands that fit. The 0.001 tolerance keeps rounding from losing the
            // last band: 700 pt of height at a 28 pt pitch gives 25 bands.
            _page.GridBands = (int)Math.Floor((_bottom - _page.GridTop) / _pitch + 0.001);
        }
        _pages.Add(_page);
        _y = _top;
    }

    /// <summary>
    /// The page is fresh while the cursor is still at the content top, within 0.01 pt. Callers use
    /// this to skip leading spacing and to avoid breaking an empty page again, which would loop
    /// forever.
    /// </summary>
    private bool PageIsFresh => _y <= _page.ContentTop + 0.01;

    private bool SnapToGrid => _pitch > 0 && _template.RuledPaper!.SnapToGrid;

    /// <summary>在行格纸上把纵向位置对齐到下一条格线。</summary>
    private void SnapY()
    {
        if (!SnapToGrid) return;
        // Ceiling with a small tolerance leaves a cursor already on a ruling in place. With
        // GridTop 100 and pitch 20, a cursor at 125 moves to 140, one at 140 stays, and one above
        // GridTop moves down to GridTop.
        var bands = Math.Ceiling((_y - _page.GridTop) / _pitch - 0.001);
        _y = _page.GridTop + Math.Max(0, bands) * _pitch;
    }

    /// <summary>在行格纸上，一行占整数条格。</summary>
    private double Advance(double lineHeight)
        => SnapToGrid ? Math.Max(1, Math.Ceiling(lineHeight / _pitch - 0.001)) * _pitch : lineHeight;

    /// <summary>
    /// UsedBottom only grows. Spacing after a block is added to the cursor but never marked as
    /// used.
    /// </summary>
    private void MarkUsed(double bottom) => _page.UsedBottom = Math.Max(_page.UsedBottom, bottom);

    // ------------------------------------------------------------------ blocks

    private void LayoutBlock(List<BlockSpec> blocks, int index)
    {
        var block = blocks[index];
        // Kind is matched without regard to case. An unknown kind throws instead of being skipped.
        switch (block.Kind.ToLowerInvariant())
        {
            case "paragraph":
            case "title":
            case "heading":
                var text = PrepareText(block);
                if (text is null) return;
                // Breaks the page early only when three things hold: the page has content, this
                // block plus the next block's first line would overflow, and the pair fits on an
                // empty page. Otherwise a break would not keep them together.
                if (KeepsWithNext(block) && index + 1 < blocks.Count)
                {
                    var need = text.Height + EstimateFirstLine(blocks[index + 1]);
                    if (!PageIsFresh && _y + need > _page.ContentLimit && need <= _page.ContentLimit - _page.ContentTop)
                        NewPage();
                }
                PlaceText(text);
                break;
            case "rule":
                PlaceRule(block);
                break;
            case "spacer":
                // The height is HeightMm, else SpacingBeforeMm, else 5 mm. It is ignored at the
                // top of a page and capped at the content limit, so a spacer never opens a page by
                // itself.
                var height = (block.HeightMm ?? block.SpacingBeforeMm ?? 5) * PtPerMm;
                if (!PageIsFresh) _y = Math.Min(_y + height, _page.ContentLimit);
                break;
            case "pagebreak":
                // A page break on a fresh page does nothing, so consecutive breaks leave no blank
                // pages.
                if (!PageIsFresh) NewPage();
                break;
            case "table":
                LayoutTable(block, blocks, index);
                break;
            default:
                throw new LayoutException($"第 {index + 1} 个区块的类型「{block.Kind}」无法识别。");
        }
    }

    /// <summary>
    /// An explicit KeepWithNext wins. Without one, only headings keep with the next block.
    /// </summary>
    private static bool KeepsWithNext(BlockSpec block)
        => block.KeepWithNext ?? string.Equals(block.Kind, "heading", StringComparison.OrdinalIgnoreCase);

    /// <summary>下一区块首行大约占多高（供「与下段同页」判断）。</summary>
    private double EstimateFirstLine(BlockSpec next)
    {
        // Breaks, spacers and rules add nothing to the estimate.
        var kind = next.Kind.ToLowerInvariant();
        if (kind is "pagebreak" or "spacer" or "rule") return 0;
        var size = kind == "table" ? next.FontSizePt ?? next.SizePt ?? _text.SizePt : next.SizePt ?? _text.SizePt;
        // A table is estimated as two lines of its own size and spacing; 12 pt at 1.35 gives 32.4
        // pt before grid snapping. Text uses one line of its own height.
        var lineHeight = kind == "table" ? 2 * size * (next.LineHeight ?? 1.35) : size * (next.LineHeight ?? _text.LineHeight);
        return Advance(lineHeight) + (next.SpacingBeforeMm ?? 0) * PtPerMm;
    }

    /// <summary>
    /// One output line of a text block. Advance is the vertical room it takes, and Rule marks a
    /// "---" line drawn as a stroke.
    /// </summary>
    private sealed record PreparedLine(TextLine Line, double Indent, double SizePt, double Advance, string Align, bool Rule = false);

    /// <summary>
    /// Before and After are in points. Height is the sum of all advances plus both spacings,
    /// without any grid snapping applied before placement.
    /// </summary>
    private sealed record PreparedText(
        List<PreparedLine> Lines, double Left, double Width, double Before, double After)
    {
        public double Height { get; init; }
    }

    /// <summary>
    /// Expands and wraps a text block. Returns null when the block is to be left out
    /// (<see cref="BlockSpec.OmitIfEmpty"/>).
    /// </summary>
    private PreparedText? PrepareText(BlockSpec block)
    {
        var kind = block.Kind.ToLowerInvariant();
        // Expansion happens before the omit check, so an omitIfEmpty of "true" tests the expanded
        // text.
        var expanded = TemplateBinder.Expand(block.Text, _data);
        if (!string.IsNullOrWhiteSpace(block.OmitIfEmpty) && IsOmitted(block.OmitIfEmpty!, expanded))
            return null;

        // A title defaults to 1.5 times the body size but never under 20 pt: a 12 pt body gives
        // 20, a 16 pt body gives 24. A heading defaults to the body size plus 2.
        var size = kind switch
        {
            "title" => block.TitleSizePt ?? block.SizePt ?? Math.Max(_text.SizePt * 1.5, 20),
            "heading" => block.HeadingSizePt ?? block.SizePt ?? _text.SizePt + 2,
            _ => block.SizePt ?? _text.SizePt,
        };
        // Line height is a multiple of the block's size. Titles default to 1.5; other kinds use
        // the default text's factor.
        var lineHeight = size * (block.LineHeight ?? (kind == "title" ? 1.5 : _text.LineHeight));
        var bold = block.Bold ?? (kind is "title" or "heading" || _text.Bold);
        var align = block.Align ?? (kind == "title" ? "center" : kind == "heading" ? "left" : _text.Align);
        var indentEm = block.FirstLineIndentEm ?? (kind == "paragraph" ? _text.FirstLineIndentEm : 0);
        var before = kind switch
        {
            "title" => block.TitleSpacingBeforeMm ?? block.SpacingBeforeMm ?? 0,
            "heading" => block.HeadingSpacingBeforeMm ?? block.SpacingBeforeMm ?? 3,
            _ => block.SpacingBeforeMm ?? _text.SpacingBeforeMm,
        };
        var after = kind switch
        {
            "title" => (block.TitleSpacingAfterMm ?? block.SpacingAfterMm ?? 4) + (block.ParagraphSpacingMm ?? 0),
            "heading" => block.HeadingSpacingAfterMm ?? block.SpacingAfterMm ?? 2,
            _ => block.SpacingAfterMm ?? _text.SpacingAfterMm,
        };
        if (size <= 0 || lineHeight <= 0)
            throw new LayoutException("区块字号与行距必须大于 0。");

        // Left and right indents narrow the column. A column narrower than one em of the block's
        // size is rejected.
        var left = _left + (block.IndentLeftMm ?? 0) * PtPerMm;
        var width = _right - (block.IndentRightMm ?? 0) * PtPerMm - left;
        if (width < size)
            throw new LayoutException("区块缩进过大，容不下一个字。");

        // The first-line indent is capped so at least one em of width stays for text. For example,
        // 2 em at 12 pt indents 24 pt.
        var indent = Math.Min(indentEm * size, width - size);
        var lines = new List<PreparedLine>();
        // Each source line is marked up and wrapped on its own, so markup applies line by line.
        foreach (var piece in expanded.Replace("\r\n", "\n").Split('\n'))
        {
            var (body, lineAlign, scale, lineBold, rule) = Markup(piece, align, bold);
            var lineSize = size * scale;
            // The advance keeps the block's line-height ratio at the marked-up size. With a line
            // height of 18 at 12 pt, a "# " line is 16.8 pt with a 25.2 pt advance, before grid
            // rounding.
            var advance = Advance(lineSize * lineHeight / size);
            if (rule)
            {
                lines.Add(new PreparedLine(new TextLine([], 0), 0, lineSize, advance, lineAlign, Rule: true));
                continue;
            }
            // Markup returns the very same string for an unmarked line. Reference equality
            // therefore gives the first-line indent only to plain lines, never to titles, headings
            // or aligned lines.
            var lineIndent = ReferenceEquals(body, piece) ? indent : 0;
            // The first wrapped line gets the width minus the indent; the lines after it get the
            // full width.
            var wrapped = Wrap(body, lineSize, lineBold, _text.FontFamily, width - lineIndent, width);
            // An empty source line still takes one advance, so blank lines in the text show as
            // vertical space.
            if (wrapped.Count == 0)
            {
                lines.Add(new PreparedLine(new TextLine([], 0), 0, lineSize, advance, lineAlign));
                continue;
            }
            for (var i = 0; i < wrapped.Count; i++)
                lines.Add(new PreparedLine(wrapped[i], i == 0 ? lineIndent : 0, lineSize, advance, lineAlign));
        }

        // Spacing is stored in points. Height is what keep-with-next and FollowingHeight use to
        // measure the block.
        return new PreparedText(lines, left, width, before * PtPerMm, after * PtPerMm)
        {
            Height = lines.Sum(l => l.Advance) + (before + after) * PtPerMm,
        };
    }

    /// <summary>
    /// The line markup that 006 sends in its document text (zh-results-markdown and the agreement):
    /// "# " title, "## " / "### " heading, "---" rule, whole-line [center]…[/center] and
    /// [right]…[/right]. Any other line comes back as the same string.
    /// </summary>
    private static (string Text, string Align, double Scale, bool Bold, bool Rule) Markup(string line, string align, bool bold)
    {
        var trimmed = line.Trim();
        // A trimmed line of three or more dashes, and nothing else, becomes a rule.
        if (trimmed.Length >= 3 && trimmed.All(c => c == '-'))
            return (string.Empty, align, 1, bold, true);
        // "# " and "## " cannot be confused: a "## " line has '#' as its second character, so it
        // never starts with "# ". Titles scale by 1.4 and centre; "## " headings scale by 1.1.
        if (trimmed.StartsWith("# ", StringComparison.Ordinal))
            return (trimmed[2..].Trim(), "center", 1.4, true, false);
        if (trimmed.StartsWith("## ", StringComparison.Ordinal))
            return (trimmed[3..].Trim(), "left", 1.1, true, false);
        if (trimmed.StartsWith("### ", StringComparison.Ordinal))
            return (trimmed[4..].Trim(), "left", 1, true, false);
        foreach (var tag in new[] { "center", "right" })
        {
            // Needs both tags on the same trimmed line. Slicing drops tag length plus 2 characters
            // in front and plus 3 at the end, so "[right]Date[/right]" becomes "Date". The inner
            // text is not trimmed.
            if (trimmed.StartsWith("[" + tag + "]", StringComparison.OrdinalIgnoreCase)
                && trimmed.EndsWith("[/" + tag + "]", StringComparison.OrdinalIgnoreCase))
                return (trimmed[(tag.Length + 2)..^(tag.Length + 3)], tag, 1, bold, false);
        }
        // Returns the untrimmed original so PrepareText can recognise it by reference.
        return (line, align, 1, bold, false);
    }

    /// <summary>
    /// omitIfEmpty: "true" looks at the block's own text; a {{…}} expression or a data path is
    /// looked up in the data.
    /// </summary>
    private bool IsOmitted(string rule, string expandedText)
    {
        var value = rule.Trim();
        string probe;
        // "true" tests the block's own expanded text. A rule containing {{ is expanded as a
        // template. Anything else is read as a data path, and a path that does not resolve counts
        // as empty.
        if (value.Equals("true", StringComparison.OrdinalIgnoreCase))
            probe = expandedText;
        else if (value.Contains("{{", StringComparison.Ordinal))
            probe = TemplateBinder.Expand(value, _data);
        else
            probe = TemplateBinder.TryResolve(_data, value, out var resolved) ? resolved : string.Empty;
        // Bold and underline markers are stripped first, so text such as "**  **" counts as empty
        // and the block is left out.
        return string.IsNullOrWhiteSpace(probe.Replace("**", string.Empty).Replace("__", string.Empty));
    }

    private List<TextLine> Wrap(string text, double size, bool bold, string? family, double firstWidth, double otherWidth)
    {
        // A run is bold when the whole line is bold or the run's own markup is.
        var runs = TemplateBinder.SplitInline(text)
            .Select(r => (r.Text, bold || r.Bold, r.Underline))
            .ToList();
        return TextFlow.Wrap(_fonts, runs, size, family ?? string.Empty, firstWidth, otherWidth);
    }

    private void PlaceText(PreparedText text)
    {
        // Spacing before a block is skipped at the top of a page.
        if (!PageIsFresh) _y += text.Before;
        SnapY();
        foreach (var (line, indent, size, advance, align, rule) in text.Lines)
        {
            // A line that does not fit moves to a new page unless the page is fresh. On a fresh
            // page an oversized line is placed anyway, so the loop always moves on.
            if (_y + advance > _page.ContentLimit + 0.01 && !PageIsFresh)
            {
                NewPage();
                SnapY();
            }
            if (rule)
            {
                // A rule line is drawn across the full column at the middle of its advance. Its
                // empty line then emits nothing.
                var middle = _y + advance / 2;
                _page.Items.Add(new StrokeItem(text.Left, middle, text.Left + text.Width, middle, 0.75));
            }
            // The baseline sits 0.36 em below the middle of the advance. At _y 100, advance 18 and
            // size 12, it lands at 109 + 4.32 = 113.32.
            var baseline = _y + advance / 2 + size * 0.36;
            // Alignment works within the width left after the indent, offset from the indent.
            var x = text.Left + indent + AlignOffset(align, text.Width - indent, line.Width);
            EmitLine(line, x, baseline, size);
            // A line taller than one band keeps the rulings out of its glyphs.
            if (SnapToGrid && advance > _pitch + 0.01)
            {
                // Records the bands the tall line covers. FinishPages skips rulings strictly
                // inside the range and keeps its two ends.
                var band = (int)Math.Round((_y - _page.GridTop) / _pitch);
                _page.MergedBands.Add((band, band + (int)Math.Round(advance / _pitch)));
            }
            _y += advance;
            MarkUsed(_y);
        }
        // Spacing after is added to the cursor only and is not marked as used.
        _y += text.After;
    }

    private void EmitLine(TextLine line, double x, double baseline, double size)
    {
        foreach (var run in line.Runs)
        {
            // Runs are placed end to end, each starting where the last one's width ended.
            _page.Items.Add(new TextItem(x, baseline, run.Text, run.Font, SKColors.Black));
            if (run.Underline)
            {
                // The underline sits 0.15 em below the baseline and is at least 0.5 pt thick.
                var y = baseline + size * 0.15;
                _page.Items.Add(new StrokeItem(x, y, x + run.Width, y, Math.Max(0.5, size * 0.05)));
            }
            x += run.Width;
        }
    }

    /// <summary>
    /// The offset is never negative, so a line wider than the space starts at the left edge.
    /// Unknown or null alignment means left, and "centre" is accepted.
    /// </summary>
    private static double AlignOffset(string? align, double available, double used)
        => (align ?? "left").Trim().ToLowerInvariant() switch
        {
            "center" or "centre" => Math.Max(0, (available - used) / 2),
            "right" => Math.Max(0, available - used),
            _ => 0,
        };

    private void PlaceRule(BlockSpec block)
    {
        // A rule defaults to 2 mm of height and a 0.75 pt line, drawn through the middle of that
        // height.
        var height = (block.HeightMm ?? 2) * PtPerMm;
        var width = block.LineWidthPt ?? 0.75;
        if (!PageIsFresh) _y += (block.SpacingBeforeMm ?? 0) * PtPerMm;
        // A rule that would overflow starts a new page unless the page is already fresh.
        if (_y + height > _page.ContentLimit && !PageIsFresh) NewPage();
        var y = _y + height / 2;
        var left = _left + (block.IndentLeftMm ?? 0) * PtPerMm;
        var right = _right - (block.IndentRightMm ?? 0) * PtPerMm;
        _page.Items.Add(new StrokeItem(left, y, right, y, width));
        _y += height;
        MarkUsed(_y);
        _y += (block.SpacingAfterMm ?? 0) * PtPerMm;
    }

    // ------------------------------------------------------------------ tables

    private sealed class Cell
    {
        /// <summary>
        /// A Hidden cell is covered by a row span from above. It is neither drawn nor measured for
        /// row height.
        /// </summary>
        public List<TextLine> Lines = [];
        public string Align = "left";
        public string VAlign = "middle";
        public int RowSpan = 1;
        public bool Hidden;
    }

    private sealed class Row
    {
        public required Cell[] Cells;
        /// <summary>
        /// Index is the row's position among body rows; the header uses -1.
        /// </summary>
        public double Height;
        public int Index;
    }

    private void LayoutTable(BlockSpec block, List<BlockSpec> blocks, int index)
    {
        var columns = block.Columns;
        if (columns is null || columns.Count == 0)
            throw new LayoutException($"第 {index + 1} 个区块是表格，但没有 columns。");
        if (columns.Any(c => c is null || c.Width <= 0))
            throw new LayoutException($"第 {index + 1} 个区块的列宽必须大于 0。");
        // Tables have no text of their own, so the omit rule is tested against an empty string and
        // resolved from the data.
        if (!string.IsNullOrWhiteSpace(block.OmitIfEmpty) && IsOmitted(block.OmitIfEmpty!, string.Empty))
            return;

        var n = columns.Count;
        var size = block.FontSizePt ?? block.SizePt ?? _text.SizePt;
        var lineHeight = size * (block.LineHeight ?? 1.35);
        var pad = (block.CellPaddingMm ?? 1) * PtPerMm;
        var lineWidth = block.BorderLineWidthPt ?? 0.75;
        var borders = block.Borders ?? true;
        // Borders start at this column's left edge. The value is clamped into the column range.
        var borderFrom = Math.Clamp(block.BorderFromColumn ?? 0, 0, n - 1);

        var left = _left + (block.IndentLeftMm ?? 0) * PtPerMm;
        var width = _right - (block.IndentRightMm ?? 0) * PtPerMm - left;
        // Column widths are relative. Widths 1, 2, 1 over 400 pt starting at 50 give edges 50,
        // 150, 350, 450.
        var total = columns.Sum(c => c.Width);
        var edges = new double[n + 1];
        edges[0] = left;
        for (var c = 0; c < n; c++)
            edges[c + 1] = edges[c] + width * columns[c].Width / total;

        // Header row: the column titles, when any is given.
        Row? header = null;
        // A header row exists only if at least one column has a title. Header cells are always
        // centred.
        if (columns.Any(c => !string.IsNullOrWhiteSpace(c.Title)))
        {
            header = new Row { Cells = new Cell[n], Index = -1 };
            for (var c = 0; c < n; c++)
            {
                header.Cells[c] = MakeCell(TemplateBinder.Expand(columns[c].Title, _data), c, edges, pad, size,
                    block.HeaderBold ?? true, block.CellNoWrap == true);
                header.Cells[c].Align = "center";
            }
            // The header is as tall as its tallest cell, at least one line, plus padding above and
            // below.
            header.Height = Math.Max(lineHeight, header.Cells.Max(x => x.Lines.Count) * lineHeight) + 2 * pad;
        }

        // Every body row comes back with exactly n cell strings.
        var texts = BodyRows(block, n, index);
        var rows = new List<Row>(texts.Count);
        for (var r = 0; r < texts.Count; r++)
        {
            var row = new Row { Cells = new Cell[n], Index = r };
            for (var c = 0; c < n; c++)
            {
                var cell = MakeCell(texts[r][c], c, edges, pad, size, block.Bold ?? false, block.CellNoWrap == true);
                cell.Align = columns[c].Align;
                cell.VAlign = columns[c].VAlign ?? "middle";
                row.Cells[c] = cell;
            }
            rows.Add(row);
        }

        // Per-row alignment overrides the column alignment. Rows out of range and blank entries
        // are skipped.
        foreach (var align in block.RowAligns ?? [])
        {
            if (align is null || align.Row < 0 || align.Row >= rows.Count) continue;
            for (var c = 0; c < Math.Min(n, align.Cells.Count); c++)
            {
                if (!string.IsNullOrWhiteSpace(align.Cells[c]))
                    rows[align.Row].Cells[c].Align = align.Cells[c];
            }
        }

        // Row spans: RowSpans parallel to the rows, plus merge rectangles.
        var spans = new List<(int Row, int Col, int Span)>();
        // RowSpans is read row by row and column by column. Only spans greater than 1 are
        // recorded, and Merges add more.
        if (block.RowSpans is { } rowSpans)
        {
            for (var r = 0; r < Math.Min(rowSpans.Count, rows.Count); r++)
                for (var c = 0; c < Math.Min(n, rowSpans[r]?.Count ?? 0); c++)
                    if (rowSpans[r][c] > 1) spans.Add((r, c, rowSpans[r][c]));
        }
        foreach (var merge in block.Merges ?? [])
        {
            if (merge is not null && merge.RowSpan > 1) spans.Add((merge.Row, merge.Col, merge.RowSpan));
        }
        foreach (var (r, c, span) in spans)
        {
            if (r < 0 || r >= rows.Count || c < 0 || c >= n)
            {
                _warnings.Add($"表格合并单元格 ({r},{c}) 越界，已忽略。");
                continue;
            }
            // A span is clipped to the rows that remain: a span of 3 starting at the fourth of
            // five rows covers 2. A later span on the same cell overwrites the earlier one.
            var count = Math.Min(span, rows.Count - r);
            rows[r].Cells[c].RowSpan = count;
            for (var k = 1; k < count; k++)
                rows[r + k].Cells[c].Hidden = true;
        }

        // A cell past cellMaxLines spills its remaining lines into the empty cell below.
        if (block.CellMaxLines is > 0 and var maxLines)
        {
            for (var r = 0; r < rows.Count - 1; r++)
                for (var c = 0; c < n; c++)
                {
                    var cell = rows[r].Cells[c];
                    var below = rows[r + 1].Cells[c];
                    if (cell.RowSpan > 1 || cell.Lines.Count <= maxLines || below.Hidden || below.Lines.Count > 0) continue;
                    below.Lines = cell.Lines.Skip(maxLines).ToList();
                    cell.Lines = cell.Lines.Take(maxLines).ToList();
                }
        }

        foreach (var row in rows)
        {
            // Row height comes only from visible cells that do not span rows, with at least one
            // line, and is never below RowHeightPt.
            var content = row.Cells.Where(x => !x.Hidden && x.RowSpan == 1).Select(x => x.Lines.Count).DefaultIfEmpty(0).Max();
            row.Height = Math.Max(Math.Max(1, content) * lineHeight + 2 * pad, block.RowHeightPt ?? 0);
        }
        // A spanning cell that needs more room than its rows give adds the difference to the last
        // row of the span. For example, needing 60 pt over rows of 20 and 20 adds 20 pt to the
        // second row.
        foreach (var (r, c, _) in spans)
        {
            if (r < 0 || r >= rows.Count || c < 0 || c >= n) continue;
            var cell = rows[r].Cells[c];
            var need = cell.Lines.Count * lineHeight + 2 * pad;
            var have = rows.Skip(r).Take(cell.RowSpan).Sum(x => x.Height);
            if (need > have) rows[r + cell.RowSpan - 1].Height += need - have;
        }

        if (!PageIsFresh) _y += (block.SpacingBeforeMm ?? 0) * PtPerMm;
        SnapY();

        // stretchRow: on a table that fits the page, that row takes up the height left over
        // by the table and the blocks that follow it.
        if (block.StretchRow is { } stretch && stretch >= 0 && stretch < rows.Count)
        {
            var tableHeight = (header?.Height ?? 0) + rows.Sum(x => x.Height);
            var extra = _page.ContentLimit - _y - tableHeight - (block.SpacingAfterMm ?? 0) * PtPerMm
                        - FollowingHeight(blocks, index + 1) - _pitch;
            if (extra > 0 && _y + tableHeight <= _page.ContentLimit)
                rows[stretch].Height += extra;
        }

        // Indices of body rows whose bottom line is left out.
        var hidden = new HashSet<int>(block.HideRowLines ?? []);
        // Rows drawn on the current page, with their tops, collected for drawing borders when the
        // segment ends.
        var segment = new List<(Row Row, double Top)>();
        double segmentTop = _y;

        // Each page's segment begins with the header row when there is one, so the header repeats
        // on every page the table reaches.
        void StartSegment()
        {
            segment.Clear();
            segmentTop = _y;
            if (header is not null)
            {
                DrawRow(header, _y, [header], 0, edges, pad, lineHeight, size);
                segment.Add((header, _y));
                _y += header.Height;
            }
        }

        // Closes the current page's part of the table. It draws borders, marks the used height
        // and, on ruled paper, covers the table's bands so no rulings run through it.
        void EndSegment()
        {
            if (borders && segment.Count > 0)
                DrawBorders(segment, segmentTop, _y, edges, borderFrom, lineWidth, hidden);
            MarkUsed(_y);
            if (_pitch > 0 && segment.Count > 0)
            {
                var first = (int)Math.Round((segmentTop - _page.GridTop) / _pitch);
                var last = (int)Math.Ceiling((_y - _page.GridTop) / _pitch - 0.001);
                _page.MergedBands.Add((first, last));
            }
        }

        // Rows joined by a vertical span form one group and stay together on one page.
        var groups = new List<(int Start, int End)>();
        // Extends a group while any cell in it spans further down. If row 0 spans 2 rows and row 1
        // has a cell spanning 3, the group is rows 0 to 3.
        for (var start = 0; start < rows.Count;)
        {
            var end = start;
            for (var r = start; r <= end; r++)
                foreach (var cell in rows[r].Cells)
                    end = Math.Max(end, r + cell.RowSpan - 1);
            groups.Add((start, end));
            start = end + 1;
        }
        double GroupHeight((int Start, int End) g) => rows.Skip(g.Start).Take(g.End - g.Start + 1).Sum(x => x.Height);

        // The header does not stand alone at the foot of a page.
        var firstNeed = (header?.Height ?? 0) + (groups.Count > 0 ? GroupHeight(groups[0]) : 0);
        if (!PageIsFresh && _y + firstNeed > _page.ContentLimit + 0.01)
        {
            NewPage();
            SnapY();
        }

        StartSegment();
        var bodyOnPage = false;
        foreach (var group in groups)
        {
            var groupHeight = GroupHeight(group);
            // A group breaks to a new page only after at least one group is already on this page,
            // so a group taller than a page is still placed, with a warning.
            if (bodyOnPage && _y + groupHeight > _page.ContentLimit + 0.01)
            {
                EndSegment();
                NewPage();
                SnapY();
                StartSegment();
                bodyOnPage = false;
            }
            if (_y + groupHeight > _page.ContentLimit + 0.01)
                _warnings.Add($"表格第 {group.Start + 1} 行比一页还高，超出版心。");

            for (var r = group.Start; r <= group.End; r++)
            {
                // Passes the full row list so a spanning cell can add up the heights of the rows
                // it covers.
                DrawRow(rows[r], _y, rows, r, edges, pad, lineHeight, size);
                segment.Add((rows[r], _y));
                _y += rows[r].Height;
            }
            bodyOnPage = true;
        }
        EndSegment();
        _y += (block.SpacingAfterMm ?? 0) * PtPerMm;
    }

    private Cell MakeCell(string text, int column, double[] edges, double pad, double size, bool bold, bool noWrap)
    {
        // The text width is the column width minus padding on both sides.
        var width = edges[column + 1] - edges[column] - 2 * pad;
        var cell = new Cell();
        if (noWrap)
        {
            // No-wrap cells turn newlines into spaces and wrap at a width of one million points,
            // which keeps the text on one line.
            var line = Wrap(text.Replace("\r\n", " ").Replace('\n', ' '), size, bold, _text.FontFamily, 1e6, 1e6);
            cell.Lines.AddRange(line);
            return cell;
        }
        foreach (var piece in text.Replace("\r\n", "\n").Split('\n'))
        {
            var wrapped = Wrap(piece, size, bold, _text.FontFamily, width, width);
            // An empty source line still adds a blank line, unless it is at the end of the cell.
            if (wrapped.Count == 0) cell.Lines.Add(new TextLine([], 0));
            else cell.Lines.AddRange(wrapped);
        }
        // Trailing empty lines (e.g. a cell ending in a newline) take no room.
        while (cell.Lines.Count > 0 && cell.Lines[^1].Runs.Count == 0) cell.Lines.RemoveAt(cell.Lines.Count - 1);
        return cell;
    }

    private void DrawRow(Row row, double top, List<Row> rows, int index, double[] edges, double pad, double lineHeight, double size)
    {
        for (var c = 0; c < row.Cells.Length; c++)
        {
            var cell = row.Cells[c];
            if (cell.Hidden || cell.Lines.Count == 0) continue;
            // Header cells use the header's own height. Body cells cover the heights of every row
            // in their span.
            var height = row.Index < 0 ? row.Height : rows.Skip(index).Take(cell.RowSpan).Sum(x => x.Height);
            var textHeight = cell.Lines.Count * lineHeight;
            // Top and bottom alignment keep the padding. Any other value centres the text block in
            // the cell height.
            var y = (cell.VAlign ?? "middle").Trim().ToLowerInvariant() switch
            {
                "top" => top + pad,
                "bottom" => top + height - pad - textHeight,
                _ => top + (height - textHeight) / 2,
            };
            var available = edges[c + 1] - edges[c] - 2 * pad;
            foreach (var line in cell.Lines)
            {
                // Same baseline rule as body text: the middle of the line plus 0.36 em.
                var baseline = y + lineHeight / 2 + size * 0.36;
                EmitLine(line, edges[c] + pad + AlignOffset(cell.Align, available, line.Width), baseline, size);
                y += lineHeight;
            }
        }
    }

    private void DrawBorders(List<(Row Row, double Top)> segment, double top, double bottom, double[] edges,
        int from, double width, HashSet<int> hiddenLines)
    {
        var n = edges.Length - 1;
        // A top line is drawn over each page's segment, from the first bordered column to the
        // right edge.
        _page.Items.Add(new StrokeItem(edges[from], top, edges[n], top, width));
        for (var i = 0; i < segment.Count; i++)
        {
            var (row, rowTop) = segment[i];
            var rowBottom = rowTop + row.Height;
            // Every row gets vertical lines at each edge from the first bordered column to the
            // right.
            for (var e = from; e <= n; e++)
                _page.Items.Add(new StrokeItem(edges[e], rowTop, edges[e], rowBottom, width));
            var lastOnPage = i == segment.Count - 1;
            // A hidden row line is still drawn when the row is the last on the page, so each
            // page's part of the table is closed.
            if (!lastOnPage && row.Index >= 0 && hiddenLines.Contains(row.Index)) continue;
            // The line under a row is left out where a vertical span carries on below.
            for (var c = from; c < n; c++)
            {
                if (!lastOnPage && CoveredBelow(segment, i, c)) continue;
                _page.Items.Add(new StrokeItem(edges[c], rowBottom, edges[c + 1], rowBottom, width));
            }
        }
    }

    /// <summary>
    /// True when the next row on this page hides its cell in this column. The last row on a page
    /// has no next row and is always closed.
    /// </summary>
    private static bool CoveredBelow(List<(Row Row, double Top)> segment, int i, int column)
        => i + 1 < segment.Count && segment[i + 1].Row.Cells[column].Hidden;

    private List<string[]> BodyRows(BlockSpec block, int n, int index)
    {
        var result = new List<string[]>();
        // Fit pads a row to n cells with empty strings and rejects longer rows. The scope lets
        // templates refer to the current data item.
        string[] Fit(IReadOnlyList<string> cells, JsonElement? scope)
        {
            if (cells.Count > n)
                throw new LayoutException($"第 {index + 1} 个区块的表格行有 {cells.Count} 格，多于 {n} 列。");
            var row = new string[n];
            for (var c = 0; c < n; c++)
                row[c] = c < cells.Count ? TemplateBinder.Expand(cells[c], _data, scope) : string.Empty;
            return row;
        }

        // A row template for object rows of rowsSource: cells, else a single row in rows.
        List<string>? rowTemplate = block.Cells ?? (block.Rows is { Count: 1 } ? block.Rows[0] : null);
        var source = string.IsNullOrWhiteSpace(block.RowsSource) ? (JsonElement?)null : ResolveElement(block.RowsSource!);
        // The template is used only when the source is an array holding at least one object.
        var usesTemplate = rowTemplate is not null && source is { ValueKind: JsonValueKind.Array } array
                           && array.EnumerateArray().Any(x => x.ValueKind == JsonValueKind.Object);

        if (!usesTemplate)
        {
            // Literal rows come first. Flat Cells are split into rows of n only when there is no
            // rowsSource: 7 cells over 3 columns give rows of 3, 3 and 1, with the last padded.
            foreach (var row in block.Rows ?? [])
                result.Add(Fit(row ?? [], null));
            // With a rowsSource the cells are its row template, never a literal row of their own.
            if (block.Cells is { Count: > 0 } flat && string.IsNullOrWhiteSpace(block.RowsSource))
                for (var i = 0; i < flat.Count; i += n)
                    result.Add(Fit(flat.Skip(i).Take(n).ToList(), null));
        }

        // Source rows are appended after any literal rows.
        if (!string.IsNullOrWhiteSpace(block.RowsSource))
        {
            if (source is not { ValueKind: JsonValueKind.Array } items)
            {
                // A path that does not resolve, or a JSON null, is skipped quietly. Any other
                // non-array value gets a warning.
                if (source is not null && source.Value.ValueKind is not JsonValueKind.Null)
                    _warnings.Add($"表格数据源「{block.RowsSource}」不是数组，已忽略。");
                return result;
            }
            foreach (var item in items.EnumerateArray())
            {
                // Objects use the template expanded in their own scope. Arrays give their values
                // in order. Objects without a template give their first n property values. Scalars
                // fill one cell. Values pass through Literal so Fit's expansion leaves their
                // braces alone.
                if (item.ValueKind == JsonValueKind.Object && rowTemplate is not null)
                    result.Add(Fit(rowTemplate, item));
                else if (item.ValueKind == JsonValueKind.Array)
                    result.Add(Fit(item.EnumerateArray().Select(TemplateBinder.ValueText).Select(Literal).ToList(), null));
                else if (item.ValueKind == JsonValueKind.Object)
                    result.Add(Fit(item.EnumerateObject().Take(n).Select(p => Literal(TemplateBinder.ValueText(p.Value))).ToList(), null));
                else
                    result.Add(Fit([Literal(TemplateBinder.ValueText(item))], null));
            }
        }
        return result;
    }

    /// <summary>Data values are text, never templates: braces in them are kept as they are.</summary>
    private static string Literal(string value) => value.Replace("{{", "{\u200B{");

    /// <summary>rowsSource 路径：点分（parties.0）或 JSON Pointer（/parties）。</summary>
    private JsonElement? ResolveElement(string path)
    {
        // Lookup starts at the data root. "/parties/0" is rewritten to "parties.0". An empty path
        // returns the root itself.
        var element = _data;
        foreach (var raw in path.Trim().Trim('/').Replace('/', '.').Split('.', StringSplitOptions.RemoveEmptyEntries))
        {
            var name = raw.Trim();
            // A numeric segment indexes an array only when it is in range. Otherwise the segment
            // is looked up as a property, and any miss returns null.
            if (element.ValueKind == JsonValueKind.Array && int.TryParse(name, out var i) && i >= 0 && i < element.GetArrayLength())
            {
                element = element[i];
                continue;
            }
            if (element.ValueKind != JsonValueKind.Object || !TemplateBinder.TryGetProperty(element, name, out var next)) return null;
            element = next;
        }
        return element;
    }

    /// <summary>后续区块在本页大约还要多高（到分页符或下一张表为止）。</summary>
    private double FollowingHeight(List<BlockSpec> blocks, int from)
    {
        // Stops at the first table, page break or unknown kind. Omitted text blocks count as zero,
        // and grid rounding is not included.
        double sum = 0;
        for (var i = from; i < blocks.Count; i++)
        {
            var block = blocks[i];
            switch (block.Kind.ToLowerInvariant())
            {
                case "paragraph" or "title" or "heading":
                    sum += PrepareText(block)?.Height ?? 0;
                    break;
                case "rule":
                    sum += ((block.HeightMm ?? 2) + (block.SpacingBeforeMm ?? 0) + (block.SpacingAfterMm ?? 0)) * PtPerMm;
                    break;
                case "spacer":
                    sum += (block.HeightMm ?? block.SpacingBeforeMm ?? 5) * PtPerMm;
                    break;
                default:
                    return sum;
            }
        }
        return sum;
    }

    // ------------------------------------------------------------------ finishing

    /// <summary>第二遍：总页数已知，补页眉页脚、页码、边框与行格线。</summary>
    private void FinishPages()
    {
        // The total is known only here, after all pages exist, so page numbers can read as number
        // of total.
        var total = _pages.Count;
        for (var i = 0; i < total; i++)
        {
            var page = _pages[i];
            if (_template.Header is { } header)
            {
                // The header baseline sits 0.88 em below its gap from the sheet top. The footer
                // baseline sits 0.12 em above its gap from the bottom, leaving room for
                // descenders.
                var baseline = header.GapMm * PtPerMm + header.SizePt * 0.88;
                DrawBand(page, header, baseline, i + 1, total);
            }
            if (_template.Footer is { } footer)
            {
                var baseline = _pageHeight - footer.GapMm * PtPerMm - footer.SizePt * 0.12;
                DrawBand(page, footer, baseline, i + 1, total);
            }
            if (_template.Frame is { } frame && !double.IsNaN(page.FrameTop))
            {
                // The frame runs from the page's FrameTop to the inset above the bottom edge,
                // inset by the same amount on both sides.
                page.Items.Add(new RectItem(_frameInset, page.FrameTop, _pageWidth - 2 * _frameInset,
                    _pageHeight - _frameInset - page.FrameTop, frame.LineWidthPt));
            }
            if (_template.RuledPaper is { Enabled: true } ruled)
            {
                // GridBands + 1 rulings are drawn. Merged ranges skip only the rulings strictly
                // inside them and keep their boundaries.
                for (var k = 0; k <= page.GridBands; k++)
                {
                    if (page.MergedBands.Any(m => k > m.Start && k < m.End)) continue;
                    var y = page.GridTop + k * _pitch;
                    page.Items.Add(new StrokeItem(_left, y, _right, y, ruled.LineWidthPt));
                }
                // The optional ruled frame outlines the content box.
                if (ruled.Frame)
                    page.Items.Add(new RectItem(_left, _top, _right - _left, _bottom - _top, ruled.LineWidthPt));
            }
        }
    }

    private void DrawBand(LayoutPage page, HeaderFooterSpec band, double baseline, int number, int total)
    {
        var text = TemplateBinder.Expand(band.Text, _data);
        string? pageText = null;
        // A page number needs both the band's setting and the global option.
        if (band.ShowPageNumber && _options.ShowPageNumbers)
        {
            try
            {
                // {0} is the page number and {1} the total, so "{0}/{1}" on page 3 of 5 gives
                // "3/5". A bad format becomes a LayoutException.
                pageText = string.Format(band.PageNumberFormat ?? "{0}/{1}", number, total);
            }
            catch (FormatException)
            {
                throw new LayoutException("页码格式无效：" + band.PageNumberFormat);
            }
        }

        var width = _right - _left;
        if (!string.IsNullOrWhiteSpace(text))
        {
            var align = band.Align;
            // With a page number beside right-aligned text, both share the right part.
            if (pageText is not null && string.Equals(align?.Trim(), "right", StringComparison.OrdinalIgnoreCase))
            {
                // Right-aligned text and the page number are joined by a full-width space and
                // drawn as one line.
                text = text + "　" + pageText;
                pageText = null;
            }
            // Only the first wrapped line is kept; text past the band width is dropped.
            foreach (var line in Wrap(text, band.SizePt, false, _text.FontFamily, width, width).Take(1))
                EmitBandLine(page, line, _left + AlignOffset(align, width, line.Width), baseline, band.SizePt);
        }
        if (pageText is not null)
        {
            // Alone, the page number follows the band's alignment. Beside text that is not
            // right-aligned, it goes to the right.
            var align = string.IsNullOrWhiteSpace(text) ? band.Align : "right";
            foreach (var line in Wrap(pageText, band.SizePt, false, _text.FontFamily, width, width).Take(1))
                EmitBandLine(page, line, _left + AlignOffset(align, width, line.Width), baseline, band.SizePt);
        }
    }

    private void EmitBandLine(LayoutPage page, TextLine line, double x, double baseline, double size)
    {
        // EmitLine always writes to _page, so the target page is swapped in and the current one
        // restored afterwards.
        var current = _page;
        _page = page;
        EmitLine(line, x, baseline, size);
        _page = current;
    }
}
