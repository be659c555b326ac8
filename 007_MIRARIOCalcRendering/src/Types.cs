using System.Buffers;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using SkiaSharp;

namespace MIRARIO.Calc.Rendering;

public sealed record RectItem(double X,double Y,double Width,double Height,double StrokeWidthPt):LayoutItem;

public sealed class LayoutPage
{
    public double ContentTop{get;internal set;}
    public double ContentLimit{get;internal set;}
    public double UsedBottom{get;internal set;}
    /// <summary>
    /// Share of the usable height consumed, clamped to 0..1, and 0 when the limit does not lie
    /// below the top. For example, top 100, limit 700 and used bottom 400 give 300/600 = 0.5.
    /// </summary>
    public double FillRatio=>!(ContentLimit<=ContentTop)?Math.Clamp((UsedBottom-ContentTop)/(ContentLimit-ContentTop),0,1):0;
    public List<LayoutItem>Items{get;}=[];
    internal double GridTop{get;set;}
    internal int GridBands{get;set;}
    internal List<(int Start,int End)>MergedBands{get;}=[];
    /// <summary>
    /// Starts as NaN, so code reading it can tell that it has not yet been assigned.
    /// </summary>
    internal double FrameTop{get;set;}=double.NaN;
}
public sealed class LaidOutDocument
{
    public required double PageWidthPt{get;init;}
    public required double PageHeightPt{get;init;}
    public required List<LayoutPage>Pages{get;init;}
    public required List<string>Warnings{get;init;}
    public required DocumentLayout Template{get;init;}
}
public sealed class LayoutException(string message):Exception(message);
