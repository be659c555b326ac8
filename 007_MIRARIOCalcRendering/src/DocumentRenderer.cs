/*
 * Turns a template plus JSON data into a laid-out document, then draws that one layout either as a
 * PDF, one PDF page per laid-out page in points, or as a PNG of a single page at a chosen DPI.
 * DrawPage is the shared drawing path for both outputs: a white background, then the optional
 * rotated watermark, then text, lines and rectangles in item order. Render chains layout, PDF
 * output and a "sha256:"-prefixed hash of the PDF bytes. ContentHash fingerprints the inputs
 * instead: a versioned header of print settings followed by a key-sorted canonical form of the
 * data. HtmlPaperWriter embeds PNG page bytes in one self-contained A4 HTML page.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace MIRARIO.Calc.Rendering;

/// <summary>
/// Per-call settings; Layout forwards only ShowPageNumbers to the layout engine, and DrawPage reads
/// DraftWatermark.
/// </summary>
public sealed class RenderOptions
{
    public bool ShowPageNumbers { get; set; } = true;

    /// <summary>打印底稿水印：预览也带水印，防止底稿流出单位。</summary>
    public bool DraftWatermark { get; set; }

    /// <summary>预览分辨率：200 DPI。</summary>
    public int PreviewDpi { get; set; } = 200;

    /// <summary>打印分辨率：600 DPI。</summary>
    public int PrintDpi { get; set; } = 600;
}

/// <summary>渲染结果：排版产物 + PDF 字节 + 供链图用的哈希。</summary>
public sealed class RenderedDocument
{
    public required LaidOutDocument Layout { get; init; }
    public required byte[] Pdf { get; init; }
    /// <summary>文档身份为 sha256（薄壳链图用）。</summary>
    public required string PdfSha256 { get; init; }
    /// <summary>
    /// ToPdf begins one PDF page per entry of Layout.Pages, so this count matches the page count of
    /// Pdf.
    /// </summary>
    public int PageCount => Layout.Pages.Count;
}

/// <summary>
/// 一份排好版的文档既可以渲染成预览分辨率的位图，也可以渲染成高分辨率 PDF。
/// 预览与打印底稿来自同一套排版结果，因此一定是同一份文档。
/// </summary>
public sealed class DocumentRenderer : IDisposable
{
    /// <param name="forGdiPlus">页图交给 GDI+ 打印时为 true：PNG 一律写 RGBA，不写 8 位灰度。</param>
    public DocumentRenderer(PrintFontSet fonts, RenderOptions? options = null, bool ownsFonts = true, bool forGdiPlus = false)
    {
        // A null font set is rejected here, so drawing and Dispose never meet a null _fonts.
        _fonts = fonts ?? throw new ArgumentNullException(nameof(fonts));
        // Decides whether Dispose also disposes the font set; pass false when something else
        // disposes it.
        _ownsFonts = ownsFonts;
        _forGdiPlus = forGdiPlus;
        // A null argument yields defaults: page numbers on, no watermark.
        Options = options ?? new RenderOptions();
    }

    private readonly PrintFontSet _fonts;
    private readonly bool _ownsFonts;
    private readonly bool _forGdiPlus;

    /// <summary>
    /// Used by every method whose own options argument is null.
    /// </summary>
    public RenderOptions Options { get; set; }

    public PrintFontSet Fonts => _fonts;

    /// <summary>排版：纯算法，确定性，无界面依赖。</summary>
    public LaidOutDocument Layout(DocumentLayout template, JsonElement data, RenderOptions? options = null)
    {
        // A fresh engine per call; only ShowPageNumbers is copied, so MaxPages and
        // MinimumLastPageFill keep their LayoutOptions defaults of 200 and 0.10.
        var engine = new LayoutEngine(_fonts, new LayoutOptions
        {
            ShowPageNumbers = (options ?? Options).ShowPageNumbers,
        });
        return engine.Layout(template, data);
    }

    public RenderedDocument Render(DocumentLayout template, JsonElement data, RenderOptions? options = null)
    {
        // Resolving the options once and passing the same object to Layout and ToPdf keeps page
        // numbering and watermark consistent within one render.
        var opts = options ?? Options;
        var laid = Layout(template, data, opts);
        var pdf = ToPdf(laid, opts);
        // The hash covers the exact PDF bytes, so any byte difference in the output gives a
        // different identity.
        return new RenderedDocument { Layout = laid, Pdf = pdf, PdfSha256 = Sha256(pdf) };
    }

    /// <summary>生成 PDF 字节（矢量文本，可检索、可搜索）。</summary>
    public byte[] ToPdf(LaidOutDocument document, RenderOptions? options = null)
    {
        var opts = options ?? Options;
        using var stream = new MemoryStream();
        // Disposing the SKDocument closes it and writes the rest of the PDF structure, so the
        // stream is read only after this block ends.
        using (var pdf = SkiaSharp.SKDocument.CreatePdf(stream))
        {
            foreach (var page in document.Pages)
            {
                // Pages are sized in points, the PDF unit, so laid-out coordinates are drawn at
                // scale 1.
                var canvas = pdf.BeginPage((float)document.PageWidthPt, (float)document.PageHeightPt);
                DrawPage(canvas, document, page, opts, scale: 1f);
                pdf.EndPage();
            }
        }
        return stream.ToArray();
    }

    /// <summary>生成第 pageIndex 页的 PNG 字节（优先灰度像素缓冲，失败时退回 RGBA8888，再编码为 PNG）。</summary>
    public byte[] PageToPng(LaidOutDocument document, int pageIndex, int dpi, RenderOptions? options = null)
    {
        if (pageIndex < 0 || pageIndex >= document.Pages.Count) throw new ArgumentOutOfRangeException(nameof(pageIndex));
        var opts = options ?? Options;
        // The DPI is clamped to at least 1, and scale is pixels per point; a 595.28 × 841.89 pt
        // page at 200 DPI gives scale ≈ 2.778 and 1654 × 2339 pixels after rounding.
        var scale = Math.Max(1, dpi) / 72f;
        var pxW = (int)Math.Round(document.PageWidthPt * scale);
        var pxH = (int)Math.Round(document.PageHeightPt * scale);

        // An 8-bit gray surface is tried first unless the image is meant for GDI+; if that fails,
        // RGBA is tried; if both fail, rendering stops with an exception.
        using var surface = (_forGdiPlus ? null : TryCreateSurface(pxW, pxH, SkiaSharp.SKColorType.Gray8))
                            ?? TryCreateSurface(pxW, pxH, SkiaSharp.SKColorType.Rgba8888)
                            ?? throw new InvalidOperationException("无法创建渲染画布。");
        var canvas = surface.Canvas;
        canvas.Clear(SkiaSharp.SKColors.White);
        // Scaling the canvas lets DrawPage keep using point coordinates while filling the pixel
        // surface.
        canvas.Scale(scale);
        DrawPage(canvas, document, document.Pages[pageIndex], opts, scale);

        using var image = surface.Snapshot();
        using var data = image.Encode(SkiaSharp.SKEncodedImageFormat.Png, 95);
        // Encode can return null, which is turned into an exception rather than an empty array.
        return data?.ToArray() ?? throw new InvalidOperationException("PNG 编码失败。");
    }

    private static SkiaSharp.SKSurface? TryCreateSurface(int width, int height, SkiaSharp.SKColorType colorType)
    {
        try
        {
            // Opaque alpha is declared because every page is cleared to white before drawing.
            return SkiaSharp.SKSurface.Create(new SkiaSharp.SKImageInfo(width, height,
                colorType, SkiaSharp.SKAlphaType.Opaque));
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException)
        {
            // Only these two exception kinds count as "cannot create"; any other exception
            // propagates to the caller.
            return null;
        }
    }

    /// <summary>水印、页脚、正文的位置顺序：此处顺序表达"先画水印再画文本"。</summary>
    private void DrawPage(SkiaSharp.SKCanvas canvas, LaidOutDocument document, LayoutPage page, RenderOptions options, float scale)
    {
        // Clearing first, then the watermark, then the items means text and rules are painted over
        // the watermark, never under it.
        canvas.Clear(SkiaSharp.SKColors.White);
        if (options.DraftWatermark)
        {
            DrawWatermark(canvas, document);
        }

        // One text paint and one stroke paint are reused for all items; each case sets colour or
        // width just before its draw call.
        using var textPaint = new SkiaSharp.SKPaint { Color = SkiaSharp.SKColors.Black, IsAntialias = true };
        using var strokePaint = new SkiaSharp.SKPaint
        {
            Color = new SkiaSharp.SKColor(70, 70, 70),
            IsAntialias = true,
            Style = SkiaSharp.SKPaintStyle.Stroke,
        };

        foreach (var item in page.Items)
        {
            switch (item)
            {
                case TextItem text:
                    textPaint.Color = text.Color;
                    // X is the left edge and BaselineY the text baseline, not the top of the
                    // glyphs.
                    canvas.DrawText(text.Text, (float)text.X, (float)text.BaselineY, text.Font, textPaint);
                    break;
                case StrokeItem line:
                    strokePaint.StrokeWidth = (float)line.WidthPt;
                    canvas.DrawLine((float)line.X1, (float)line.Y1, (float)line.X2, (float)line.Y2, strokePaint);
                    break;
                case RectItem rectItem:
                    strokePaint.StrokeWidth = (float)rectItem.StrokeWidthPt;
                    // Rectangles are only outlined, because strokePaint has the Stroke style; the
                    // second corner is X + Width, Y + Height.
                    canvas.DrawRect(new SkiaSharp.SKRect((float)rectItem.X, (float)rectItem.Y,
                        (float)(rectItem.X + rectItem.Width), (float)(rectItem.Y + rectItem.Height)), strokePaint);
                    break;
            }
        }
    }

    private void DrawWatermark(SkiaSharp.SKCanvas canvas, LaidOutDocument document)
    {
        // Save and Restore confine the rotation to the watermark, so page items are drawn upright.
        canvas.Save();
        // Rotates -30 degrees about the page centre in points.
        canvas.RotateDegrees(-30f, (float)(document.PageWidthPt / 2), (float)(document.PageHeightPt / 2));
        var font = _fonts.GetFont(72, true);
        using var paint = new SkiaSharp.SKPaint
        {
            Color = new SkiaSharp.SKColor(190, 190, 190, 90),
            IsAntialias = true,
        };
        var text = "草稿 · 仅供复核";
        var width = font.MeasureText(text);
        // Subtracting half the measured width centres the text horizontally; the page's vertical
        // centre is used as the baseline.
        canvas.DrawText(text, (float)(document.PageWidthPt / 2) - width / 2, (float)(document.PageHeightPt / 2), font, paint);
        canvas.Restore();
    }

    /// <summary>
    /// Lowercase hex after the prefix: always "sha256:" plus 64 characters.
    /// </summary>
    public static string Sha256(byte[] content)
        => "sha256:" + Convert.ToHexString(SHA256.HashData(content)).ToLowerInvariant();

    public void Dispose()
    {
        // A borrowed font set is left open for its owner.
        if (_ownsFonts) _fonts.Dispose();
    }
}

/// <summary>
/// 紧凑链图条目。
/// 对象键排序后 JSON 的 SHA-256，指纹另以 "sha256:" 前缀记录。
/// </summary>
public static class ContentHash
{
    /// <summary>
    /// Null paper and numbering hash the same as the explicit values "A4" and "x-of-y". The leading
    /// version tag and one field per line keep the settings apart from the data.
    /// </summary>
    public static string Compute(
        string templateId, string templateVersion, JsonElement data,
        string? paper = null, bool draftWatermark = false, string? pageNumbering = null,
        string? regionCode = null)
    {
        var sb = new StringBuilder(1024);
        sb.Append("zg-print-v1\n");
        sb.Append("template=").Append(templateId).Append('\n');
        sb.Append("version=").Append(templateVersion).Append('\n');
        sb.Append("paper=").Append(paper ?? "A4").Append('\n');
        sb.Append("draft=").Append(draftWatermark ? '1' : '0').Append('\n');
        sb.Append("numbering=").Append(pageNumbering ?? "x-of-y").Append('\n');
        // The region line is written only for a regional style, so public-style hashes stay as
        // they were.
        var region = TemplateStore.NormalizeRegion(regionCode);
        if (region.Length > 0)
            sb.Append("region=").Append(region).Append('\n');
        // The data comes last, after every setting line.
        sb.Append("data=");
        WriteCanonical(data, sb);
        // The text is hashed as UTF-8, in the same "sha256:" format as PDF identities.
        return DocumentRenderer.Sha256(Encoding.UTF8.GetBytes(sb.ToString()));
    }

    /// <summary>
    /// Writes JSON with no whitespace and object keys sorted, so key order in the input does not
    /// change the hash; for example {"b":1,"a":[true,null]} becomes {"a":[true,null],"b":1}. Arrays
    /// keep their order.
    /// </summary>
    public static void WriteCanonical(JsonElement element, StringBuilder sb)
    {
        switch (element.ValueKind)
        {
            case JsonValueKind.Object:
                sb.Append('{');
                var first = true;
                // An ordinal comparison makes the order independent of the current culture.
                foreach (var property in element.EnumerateObject().OrderBy(p => p.Name, StringComparer.Ordinal))
                {
                    if (!first) sb.Append(',');
                    first = false;
                    sb.Append('"').Append(property.Name).Append("\":");
                    WriteCanonical(property.Value, sb);
                }
                sb.Append('}');
                break;
            case JsonValueKind.Array:
                sb.Append('[');
                var i = 0;
                foreach (var item in element.EnumerateArray())
                {
                    if (i++ > 0) sb.Append(',');
                    WriteCanonical(item, sb);
                }
                sb.Append(']');
                break;
            case JsonValueKind.String:
                // GetString first decodes JSON escapes; only backslash and double quote are
                // re-escaped here.
                sb.Append('"').Append(element.GetString()?.Replace("\\", "\\\\").Replace("\"", "\\\"")).Append('"');
                break;
            case JsonValueKind.Number:
                // The raw number text is kept, so 1 and 1.0 produce different hashes.
                sb.Append(element.GetRawText());
                break;
            case JsonValueKind.True:
                sb.Append("true");
                break;
            case JsonValueKind.False:
                sb.Append("false");
                break;
            default:
                // Null and any other kind are written as the literal null.
                sb.Append("null");
                break;
        }
    }
}

/// <summary>
/// HTML 纸面：把打印字体自渲染的 PNG 页图包成自含 HTML，WebView 预览与系统打印使用同一份渲染。
/// </summary>
public static class HtmlPaperWriter
{
    /// <summary>页图的物理分辨率（打印级）。</summary>
    public const int PrintDpi = 300;

    /// <summary>
    /// 把 PNG 序列包成自含 HTML：每页一个 &lt;img&gt;（data: URI 内嵌），按 A4 铺页。
    /// </summary>
    public static string Wrap(string title, IReadOnlyList<byte[]> pages)
    {
        ArgumentNullException.ThrowIfNull(pages);
        // Pre-sizes the buffer at about 400,000 characters per page for the base64 image text.
        var sb = new StringBuilder(1024 + pages.Count * 400_000);
        sb.AppendLine("<!DOCTYPE html>");
        sb.AppendLine("<html lang=\"zh-CN\">");
        sb.AppendLine("<head>");
        sb.AppendLine("<meta charset=\"utf-8\" />");
        // The title is HTML-encoded, so markup characters in it show as text.
        sb.Append("<title>").Append(WebUtility.HtmlEncode(title)).AppendLine("</title>");
        sb.AppendLine("<style>");
        // Zero page margins let each A4 sheet image fill the printed page.
        sb.AppendLine("  @page { size: A4; margin: 0; }");
        sb.AppendLine("  html, body { margin: 0; padding: 0; background: #f0f0f0; }");
        sb.AppendLine("  .sheet { width: 210mm; height: 297mm; margin: 0 auto; background: #fff;");
        sb.AppendLine("           box-shadow: 0 0 6px rgba(0,0,0,.25); overflow: hidden; page-break-after: always; }");
        // The image is stretched to exactly A4, so its pixel size only sets sharpness, not printed
        // size.
        sb.AppendLine("  .sheet img { display: block; width: 210mm; height: 297mm; }");
        // The last sheet drops its page break, which avoids a blank trailing page when printing.
        sb.AppendLine("  .sheet:last-child { page-break-after: auto; }");
        sb.AppendLine("  @media print {");
        sb.AppendLine("    body { background: #fff; }");
        sb.AppendLine("    .sheet { margin: 0; box-shadow: none; }");
        sb.AppendLine("  }");
        sb.AppendLine("</style>");
        sb.AppendLine("</head>");
        sb.AppendLine("<body>");
        foreach (var page in pages)
        {
            // Each page is inlined as a base64 data URI, so the HTML needs no external files;
            // base64 makes it about 4/3 of the PNG size.
            sb.Append("<div class=\"sheet\"><img alt=\"\" src=\"data:image/png;base64,")
              .Append(Convert.ToBase64String(page))
              .AppendLine("\" /></div>");
        }
        sb.AppendLine("</body>");
        sb.AppendLine("</html>");
        return sb.ToString();
    }
}
