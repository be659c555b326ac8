/*
 * Declares the layout settings and the drawable records that make up each laid-out page, all in
 * points with a top-left origin.
 */
using System.Text.Json;
using SkiaSharp;

namespace MIRARIO.Calc.Rendering;

/// <summary>
/// 排版参数。
/// </summary>
public sealed class LayoutOptions
{
    public bool ShowPageNumbers { get; set; } = true;
    /// <summary>页数安全上限。</summary>
    public int MaxPages { get; set; } = 200;
    /// <summary>最后一页正文填充比例的下限。</summary>
    public double MinimumLastPageFill { get; set; } = 0.10;
}

/// <summary>一页上的可绘制项。所有坐标为 PDF point（1/72 英寸），原点左上。</summary>
public abstract record LayoutItem;

/// <summary>
/// One run of text, positioned by its left edge and baseline, carrying its font and colour.
/// </summary>
public sealed record TextItem(
    double X,
    double BaselineY,
    string Text,
    SKFont Font,
    SKColor Color) : LayoutItem;

public sealed record StrokeItem(double X1, double Y1, double X2, double Y2, double WidthPt) : LayoutItem;
