using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MIRARIO.Calc.Rendering;

/// <summary>
/// Declarative A4 (or other size) document layout for PDF export via JSON IR.
/// Does not contain bidder business logic; the model/LLM decides text and block order.
/// </summary>
public sealed class DocumentLayout
{
    /// <summary>JSON IR schema version; 1 or 2. Recommended explicitly as 2.</summary>
    public int SchemaVersion { get; set; } = 1;

    /// <summary>
    /// When "page" is omitted this gives A4 portrait with the default margins below.
    /// </summary>
    public PageSpec Page { get; set; } = new();

    public string? Title { get; set; }

    /// <summary>
    /// Null when omitted in the JSON. No style object is created by default, unlike Page.
    /// </summary>
    public TextStyleSpec? DefaultText { get; set; }

    /// <summary>
    /// Starts empty when "blocks" is omitted. An explicit JSON null still goes through the setter
    /// and leaves this null.
    /// </summary>
    public List<BlockSpec> Blocks { get; set; } = new();

    /// <summary>Same header on every page (v2): optional page-number format and size/gap controls.</summary>
    public HeaderFooterSpec? Header { get; set; }

    /// <summary>Same footer on every page (v2): optional page-number format and size/gap controls.</summary>
    public HeaderFooterSpec? Footer { get; set; }

    /// <summary>Page border / inset frame (v2).</summary>
    public FrameSpec? Frame { get; set; }

    /// <summary>Horizontal guide lines in the text block (v2).</summary>
    public RuledPaperSpec? RuledPaper { get; set; }
}

/// <summary>
/// Border around the page: insetMm from the sheet edge plus inner padding before text.
/// </summary>
public sealed class FrameSpec
{
    /// <summary>Gap from each sheet edge to the frame rectangle (mm).</summary>
    public double InsetMm { get; set; }

    /// <summary>Inner padding inside the frame, applied after that inset (mm).</summary>
    public double PaddingMm { get; set; }

    /// <summary>Optional top padding override (mm). Used as fallback when paddingMm is 0.</summary>
    public double? PaddingTopMm { get; set; }

    /// <summary>Optional bottom padding override (mm). Used as fallback when paddingMm is 0.</summary>
    public double? PaddingBottomMm { get; set; }

    /// <summary>
    /// 1.2 pt is about 0.42 mm, at 25.4 / 72 mm per point.
    /// </summary>
    public double LineWidthPt { get; set; } = 1.2;
}

/// <summary>
/// Faint horizontal rulings behind the body text (e.g. 纸质投标文件保留行格).
/// </summary>
public sealed class RuledPaperSpec
{
    /// <summary>
    /// Defaults to false, so no rulings are requested unless the JSON sets this.
    /// </summary>
    public bool Enabled { get; set; }

    /// <summary>
    /// At 8 mm, the default 250 mm A4 portrait content height holds 250 / 8 = 31.25 pitches, so 31
    /// full rulings.
    /// </summary>
    public double PitchMm { get; set; } = 8;

    /// <summary>Offset appended to the first rule (mm). PDF text merge uses this; negative may clamp at top edge.</summary>
    public double FirstOffsetMm { get; set; }

    /// <summary>
    /// 0.5 pt is about 0.18 mm, thinner than the default frame stroke.
    /// </summary>
    public double LineWidthPt { get; set; } = 0.5;

    /// <summary>When true, lines align to the grid; block layout scale still uses content box height.</summary>
    public bool SnapToGrid { get; set; } = true;

    /// <summary>Draw the four edges of the text content box (between page margins) in addition to horizontal rulings.</summary>
    public bool Frame { get; set; } = true;
}

/// <summary>
/// With these default margins an A4 portrait content box is 210 - 25 - 20 = 165 mm wide and 297 -
/// 25 - 22 = 250 mm high. In landscape it is 297 - 45 = 252 mm by 210 - 47 = 163 mm.
/// </summary>
public sealed class PageSpec
{
    /// <summary>Named size: A4, A3, Letter, Legal.</summary>
    public string Size { get; set; } = "A4";

    /// <summary>portrait or landscape</summary>
    public string Orientation { get; set; } = "portrait";

    public double MarginTopMm { get; set; } = 25;

    public double MarginRightMm { get; set; } = 20;

    public double MarginBottomMm { get; set; } = 22;

    public double MarginLeftMm { get; set; } = 25;

    /// <summary>Page width in mm (A4 dimensions) after orientation is applied.</summary>
    public double WidthMm =>
        Orientation.Equals("landscape", StringComparison.OrdinalIgnoreCase) ? 297 : 210;

    /// <summary>Page height in mm (A4 dimensions) after orientation is applied.</summary>
    public double HeightMm =>
        Orientation.Equals("landscape", StringComparison.OrdinalIgnoreCase) ? 210 : 297;
}

public sealed class TextStyleSpec
{
    /// <summary>
    /// At the default LineHeight of 1.6, lines sit 14 × 1.6 = 22.4 pt apart, about 7.9 mm. That is
    /// close to the default 8 mm ruling pitch.
    /// </summary>
    public double SizePt { get; set; } = 14;

    /// <summary>Line height multiplier vs font size.</summary>
    public double LineHeight { get; set; } = 1.6;

    public string Align { get; set; } = "left";

    /// <summary>
    /// Font family name for this content; falls back to default.
    /// </summary>
    public string? FontFamily { get; set; }

    /// <summary>Bold text flag (passed through; PDF engine may synthesize if needed).</summary>
    public bool Bold { get; set; }

    /// <summary>First-line indent in em units.</summary>
    public double FirstLineIndentEm { get; set; }

    /// <summary>Extra space before block (mm).</summary>
    public double SpacingBeforeMm { get; set; }

    /// <summary>Extra space after block (mm).</summary>
    public double SpacingAfterMm { get; set; }
}

/// <summary>
/// PageNumberFormat is a composite format string. Literal braces in custom templates must be
/// doubled as {{ and }}.
/// </summary>
public sealed class HeaderFooterSpec
{
    public string? Text { get; set; }

    /// <summary>Draw "第N页" / "共M页" inside text.</summary>
    public bool ShowPageNumber { get; set; }

    /// <summary>Token template for right part; {0} = page, {1} = total.</summary>
    public string PageNumberFormat { get; set; } = "第{0}页 共{1}页";

    /// <summary>Text alignment inside header/footer band: left, center, or right.</summary>
    public string Align { get; set; } = "center";

    /// <summary>Band font size in points (caps header/footer used height in layout).</summary>
    public double SizePt { get; set; } = 10.5;

    /// <summary>Offset from top edge toward first content block (header) or bottom edge toward content (footer), mm.</summary>
    public double GapMm { get; set; } = 8;
}

/// <summary>
/// A single block type carries the fields for every Kind. Fields that don't apply to a block's Kind
/// are simply left null.
/// </summary>
public sealed class BlockSpec
{
    /// <summary>
    /// paragraph (default), title, heading, rule, spacer, pageBreak, table.
    /// </summary>
    public string? Type { get; set; }

    public string? Text { get; set; }

    /// <summary>Business hook: expense-ledger, summary-table, ledger (DB).</summary>
    public string? Source { get; set; }

    /// <summary>Type=title: title size override (pt).</summary>
    public double? TitleSizePt { get; set; }

    /// <summary>Type=heading: heading size override (pt).</summary>
    public double? HeadingSizePt { get; set; }

    /// <summary>Type=title: extra gap after the centered line (mm).</summary>
    public double? ParagraphSpacingMm { get; set; }

    /// <summary>Type=title: space before centered title glyphs (mm).</summary>
    public double? TitleSpacingBeforeMm { get; set; }

    /// <summary>Type=title: space after centered title glyphs (mm).</summary>
    public double? TitleSpacingAfterMm { get; set; }

    /// <summary>Type=heading: space before heading area (mm).</summary>
    public double? HeadingSpacingBeforeMm { get; set; }

    /// <summary>Type=heading: space after heading area (mm).</summary>
    public double? HeadingSpacingAfterMm { get; set; }

    public string? Align { get; set; }

    /// <summary>Paragraph: left content inset (mm) including inside table cells.</summary>
    public double? IndentLeftMm { get; set; }

    /// <summary>Paragraph: right content inset (mm) including inside table cells.</summary>
    public double? IndentRightMm { get; set; }

    /// <summary>
    /// The nullable overrides below stay null when the key is omitted. This keeps "not given"
    /// distinct from an explicit false or 0.
    /// </summary>
    public bool? Bold { get; set; }

    public double? SizePt { get; set; }

    public double? LineHeight { get; set; }

    public double? FirstLineIndentEm { get; set; }

    public double? SpacingBeforeMm { get; set; }

    public double? SpacingAfterMm { get; set; }

    /// <summary>
    /// Null means the key was not given, which differs from an explicit false.
    /// </summary>
    public bool? KeepWithNext { get; set; }

    /// <summary>Skip this block when trimmed text is empty (coveringLetter optional paragraphs).</summary>
    public string? OmitIfEmpty { get; set; }

    /// <summary>Table: header cells.</summary>
    public List<TableColumnSpec>? Columns { get; set; }

    /// <summary>Table: JSON pointer path under params; value is array of arrays (row → cells).</summary>
    public string? RowsSource { get; set; }

    /// <summary>Table: each row must have one string per column.</summary>
    public List<List<string>>? Rows { get; set; }

    /// <summary>Table: flat row-major cells for one logical row (length = column count), e.g. bidding revision/costType/amount.</summary>
    public List<string>? Cells { get; set; }

    /// <summary>
    /// Table: per-row, per-column vertical row span (parallel to <see cref="Rows"/>). Value N&gt;1 draws one cell spanning N rows and skips hidden cells below.
    /// </summary>
    public List<List<int>>? RowSpans { get; set; }

    /// <summary>Table: merged span rectangles (row/col/rowSpan), used by budget-project layouts.</summary>
    public List<TableMergeSpec>? Merges { get; set; }

    /// <summary>Table: per-row/per-cell alignment override (left/center/right).</summary>
    public List<TableRowAlignSpec>? RowAligns { get; set; }

    /// <summary>Table: row indexes whose bottom grid line should be hidden (e.g. bidding subtotal).</summary>
    public List<int>? HideRowLines { get; set; }

    /// <summary>Table: fixed logical height for each body row in points.</summary>
    public double? RowHeightPt { get; set; }

    /// <summary>
    /// Table: when true, render each logical row as a single visual line (newline becomes space); keeps mn-style table layout stable.
    /// </summary>
    public bool? CellNoWrap { get; set; }

    /// <summary>
    /// Table: maximum lines per logical row. Text longer than this wraps and spills into following body rows (bidding title cell).
    /// </summary>
    public int? CellMaxLines { get; set; }

    /// <summary>Table: 0-based body row to absorb extra page height (bidding 单位 column). Borders follow allocated row heights.</summary>
    public int? StretchRow { get; set; }

    /// <summary>Table: header row uses bold text; body rows use regular from business code.</summary>
    public bool? HeaderBold { get; set; }

    /// <summary>Table: override body font size in points.</summary>
    public double? FontSizePt { get; set; }

    /// <summary>
    /// Table: detail-table text block intrinsic padding (mm each side of content); null uses default (~1 mm).
    /// Page margins still apply first.
    /// </summary>
    public double? CellPaddingMm { get; set; }

    /// <summary>Table: when false, no grid strokes. Default when omitted: stroke grid.</summary>
    public bool? Borders { get; set; }

    /// <summary>Table: when borders are on, first column index that gets vertical borders only to the right (for blank header cells). Omit = all columns bordered.</summary>
    public int? BorderFromColumn { get; set; }

    /// <summary>Borders only: stroke width in points (grid and row lines).</summary>
    public double? BorderLineWidthPt { get; set; }

    /// <summary>Type=rule: height in mm.</summary>
    public double? HeightMm { get; set; }

    /// <summary>Type=rule: stroke width in points.</summary>
    public double? LineWidthPt { get; set; }

    /// <summary>
    /// Computed and excluded from JSON by JsonIgnore, so a "kind" key in the input is never read
    /// into it. A null, empty or whitespace Type yields "paragraph". Other values are only trimmed,
    /// not lower-cased, so " Table " becomes "Table".
    /// </summary>
    [JsonIgnore]
    public string Kind =>
        string.IsNullOrWhiteSpace(Type) ? "paragraph" : Type.Trim();
}

/// <summary>One table column.</summary>
public sealed class TableColumnSpec
{
    /// <summary>
    /// Defaults to empty rather than null, so readers need no null check unless the JSON sends null
    /// explicitly.
    /// </summary>
    public string Title { get; set; } = string.Empty;

    /// <summary>Relative width (normalized). Example: [0.5,0.5].</summary>
    public double Width { get; set; } = 1;

    /// <summary>
    /// Uses the same alignment words as TextStyleSpec.Align.
    /// </summary>
    public string Align { get; set; } = "left";

    /// <summary>
    /// Null when omitted. No vertical alignment default is set here.
    /// </summary>
    public string? VAlign { get; set; }
}

public sealed class TableMergeSpec
{
    public int Row { get; set; }

    public int Col { get; set; }

    /// <summary>
    /// The default of 1 covers a single row, so a merge with RowSpan 1 spans nothing extra.
    /// </summary>
    public int RowSpan { get; set; } = 1;
}

public sealed class TableRowAlignSpec
{
    public int Row { get; set; }

    /// <summary>
    /// Starts empty when "cells" is omitted. Each entry is an alignment word, as in the Align
    /// properties.
    /// </summary>
    public List<string> Cells { get; set; } = new();
}
