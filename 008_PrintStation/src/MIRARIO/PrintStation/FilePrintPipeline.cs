/*
 * Turns image bytes into print pages with SkiaSharp. DecodeOriented decodes an image and applies
 * its EXIF orientation. ComposeA4Page scales the bitmap onto a white A4 raster at the given DPI
 * and returns PNG bytes. BuildPdf stretches each page PNG over a full A4 PDF page. ComputeHash
 * builds a "sha256:"-prefixed key from the page bytes and render parameters, the same prefix that
 * ArtifactStore.NormalizeHash strips. All methods are static and share no mutable state; the
 * caller owns any bitmap returned by DecodeOriented.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using SkiaSharp;

namespace MIRARIO.PrintStation;

/// <summary>
/// 图片打印的编排核心：解码(附带手机朝向修正)→按 A4 页面缩放定位(先扣安全边距)→
/// 封装 A4 PDF 和逐页 PNG。页面策略：等比、居中、不平铺；交出去的图片一律已经按 EXIF 转正。
/// </summary>
public static class FilePrintPipeline
{
    /// <summary>A4 页面尺寸(pt)。</summary>
    public const float A4WidthPt = 595.276f;
    /// <summary>
    /// A4 is 210×297 mm, which at 72 pt per inch gives 210/25.4×72 ≈ 595.276 and 297/25.4×72 ≈
    /// 841.89.
    /// </summary>
    public const float A4HeightPt = 841.89f;

    /// <summary>
    /// Shared by page composition and PDF drawing; linear filtering with linear mipmaps keeps
    /// strong downscales smooth.
    /// </summary>
    private static readonly SKSamplingOptions Sampling = new(SKFilterMode.Linear, SKMipmapMode.Linear);

    /// <summary>解码图片,按 EXIF 朝向转正；返回的是新建的转正位图,调用方负责释放。</summary>
    public static SKBitmap DecodeOriented(byte[] bytes)
    {
        ArgumentNullException.ThrowIfNull(bytes);
        // One copied buffer is read twice: by the codec for the orientation and by Decode for the
        // pixels.
        using var data = SKData.CreateCopy(bytes);
        var origin = SKEncodedOrigin.TopLeft;
        using (var codec = SKCodec.Create(data))
        {
            // An unrecognized format gives a null codec and leaves TopLeft; Decode then fails and
            // throws below.
            if (codec is not null) origin = codec.EncodedOrigin;
        }

        var source = SKBitmap.Decode(data)
            ?? throw new InvalidDataException("不是可识别的图片（支持 JPG / PNG）。");
        // An upright image is returned as decoded, with no extra copy.
        if (origin == SKEncodedOrigin.TopLeft) return source;

        try
        {
            return ApplyOrigin(source, origin);
        }
        finally
        {
            // The decoded original is released once its pixels are drawn into the new bitmap, or
            // if ApplyOrigin throws.
            if (origin != SKEncodedOrigin.TopLeft) source.Dispose();
        }
    }

    /// <summary>
    /// 把图片放进 A4 页面上的「打印安全区」：等比缩放、居中、不平铺；安全边距先减进去再算，
    /// 边距过大时退回整页。<paramref name="maxScale"/> 再在适配比例上打折(最多 1)。
    /// 返回这一页的 PNG。
    /// </summary>
    public static byte[] ComposeA4Page(SKBitmap source, int dpi, double maxScale, double safeMarginMm)
    {
        ArgumentNullException.ThrowIfNull(source);
        if (source.Width <= 0 || source.Height <= 0) throw new InvalidDataException("图片尺寸异常（宽或高为 0）。");

        // A DPI of zero or less falls back to 300.
        var renderDpi = dpi <= 0 ? 300 : dpi;
        // At 300 dpi the page is 2480×3508 px (595.276/72×300 ≈ 2480.3, 841.89/72×300 ≈ 3507.9).
        var pageW = (int)Math.Round(A4WidthPt / 72.0 * renderDpi);
        var pageH = (int)Math.Round(A4HeightPt / 72.0 * renderDpi);

        // Margins of 0.05 mm or less count as none, and larger ones are capped at 25 mm; 5 mm at
        // 300 dpi gives 59 px, leaving a 2362×3390 area.
        var marginPx = safeMarginMm > 0.05
            ? (int)Math.Round(Math.Min(safeMarginMm, 25) / 25.4 * renderDpi)
            : 0;
        var areaW = pageW - marginPx * 2;
        var areaH = pageH - marginPx * 2;
        // This triggers only at very low DPI: at 1 dpi the page is 8×12 px, a 25 mm margin rounds
        // to 1 px and leaves 6×10, so the whole page is used.
        if (areaW < 16 || areaH < 16)
        {
            marginPx = 0;
            areaW = pageW;
            areaH = pageH;
        }

        // The smaller ratio wins, and small images are enlarged; a 3000×4000 photo in 2362×3390
        // gets min(0.7873, 0.8475) = 0.7873.
        var fit = Math.Min(areaW / (double)source.Width, areaH / (double)source.Height);
        // NaN or values up to 0.05 mean no reduction, and values above 1 are clamped, so the image
        // never exceeds the safe area.
        var scaleCap = double.IsNaN(maxScale) || maxScale <= 0.05 ? 1.0 : Math.Min(maxScale, 1.0);
        var scale = fit * scaleCap;
        // The 3000×4000 example draws at 2362×3149; each side is at least 1 px.
        var drawW = Math.Max(1, (int)Math.Round(source.Width * scale));
        var drawH = Math.Max(1, (int)Math.Round(source.Height * scale));
        // The image is centered on the whole page, not on the area, which keeps the margin on the
        // limiting side; the example lands at left 59, top 179, and integer division puts an odd
        // pixel on the right or bottom.
        var left = (pageW - drawW) / 2;
        var top = (pageH - drawH) / 2;

        // The opaque white surface flattens any transparency in the source onto white.
        var info = new SKImageInfo(pageW, pageH, SKColorType.Rgba8888, SKAlphaType.Opaque);
        using var surface = SKSurface.Create(info)
            ?? throw new InvalidOperationException("无法创建页面画布。");
        var canvas = surface.Canvas;
        canvas.Clear(SKColors.White);
        using (var image = SKImage.FromBitmap(source))
        using (var paint = new SKPaint { IsAntialias = true })
        {
            canvas.DrawImage(image, new SKRect(left, top, left + drawW, top + drawH), Sampling, paint);
        }

        using var snapshot = surface.Snapshot();
        using var png = snapshot.Encode(SKEncodedImageFormat.Png, 100)
            ?? throw new InvalidOperationException("页面 PNG 编码失败。");
        return png.ToArray();
    }

    /// <summary>把逐页 PNG 装成 A4 PDF。</summary>
    public static byte[] BuildPdf(int pageCount, Func<int, byte[]> loadPage)
    {
        ArgumentNullException.ThrowIfNull(loadPage);
        // Zero or negative page counts throw instead of producing an empty PDF.
        if (pageCount <= 0) throw new ArgumentOutOfRangeException(nameof(pageCount));

        using var ms = new MemoryStream();
        using (var doc = SKDocument.CreatePdf(ms))
        {
            for (var i = 0; i < pageCount; i++)
            {
                // Each PNG is stretched over the full A4 point box, so a 2480 px wide page at 300
                // dpi covers 595 pt.
                var page = doc.BeginPage(A4WidthPt, A4HeightPt);
                page.Clear(SKColors.White);
                var pageBytes = loadPage(i);
                // Empty or undecodable page bytes leave a blank white page instead of failing the
                // whole document.
                if (pageBytes.Length != 0)
                {
                    using (var bmp = SKBitmap.Decode(pageBytes))
                    {
                        if (bmp is not null)
                        {
                            using var img = SKImage.FromBitmap(bmp);
                            using var paint = new SKPaint { IsAntialias = true };
                            page.DrawImage(img, new SKRect(0, 0, A4WidthPt, A4HeightPt), Sampling, paint);
                        }
                    }
                }
                doc.EndPage();
            }
        }
        return ms.ToArray();
    }

    /// <summary>
    /// 输入的字节内容、页面策略、渲染参数进哈希；文件名和操作人不进——同一张图反复打印不会重复
    /// 渲染落盘,也不会重复封装 PDF。前缀带了页面策略的版本：改页面规则时旧缓存自动失效。
    /// </summary>
    public static string ComputeHash(IReadOnlyList<byte[]> pageBytes, int dpi, double maxScale, double safeMarginMm, string? paper)
    {
        ArgumentNullException.ThrowIfNull(pageBytes);
        // The capacity estimate allows 64 hex characters plus a newline for each page line.
        var sb = new StringBuilder(256 + pageBytes.Count * 66);
        sb.Append("zg-print-file-v1\n");
        // A null paper hashes as "A4", sharing that key; the comparison is exact, so "a4" gives a
        // different key.
        sb.Append("paper=").Append(paper ?? "A4").Append('\n');
        sb.Append("dpi=").Append(dpi).Append('\n');
        // Invariant culture with "0.####" makes 0.9 and 0.90 hash alike and ignores the comma
        // locale; 0.90004 becomes "0.9".
        sb.Append("scale=").Append(maxScale.ToString("0.####", CultureInfo.InvariantCulture)).Append('\n');
        sb.Append("marginMm=").Append(safeMarginMm.ToString("0.####", CultureInfo.InvariantCulture)).Append('\n');
        foreach (var bytes in pageBytes)
        {
            // Each page adds its own digest in order, so reordering the same pages changes the
            // key.
            sb.Append(Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant()).Append('\n');
        }
        return "sha256:" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(sb.ToString()))).ToLowerInvariant();
    }

    /// <summary>把位图按 EXIF 朝向转正。SkiaSharp 只把方向记进 codec,自己不会去转像素。</summary>
    private static SKBitmap ApplyOrigin(SKBitmap source, SKEncodedOrigin origin)
    {
        var w = source.Width;
        var h = source.Height;
        // The four 90° and 270° origins swap the output width and height.
        var swapped = origin is SKEncodedOrigin.LeftTop or SKEncodedOrigin.RightTop
            or SKEncodedOrigin.RightBottom or SKEncodedOrigin.LeftBottom;
        var outW = swapped ? h : w;
        var outH = swapped ? w : h;

        var output = new SKBitmap(outW, outH, source.ColorType, source.AlphaType);
        using (var canvas = new SKCanvas(output))
        {
            canvas.Clear(SKColors.White);
            switch (origin)
            {
                case SKEncodedOrigin.TopRight:
                    canvas.Translate(w, 0); canvas.Scale(-1, 1);
                    break;
                case SKEncodedOrigin.BottomRight:
                    canvas.Translate(w, h); canvas.Scale(-1, -1);
                    break;
                case SKEncodedOrigin.BottomLeft:
                    canvas.Translate(0, h); canvas.Scale(1, -1);
                    break;
                // Each case maps the source box onto the output: LeftTop sends (x,y) to (y,x), and
                // RightTop sends (x,y) to (h−y, x), filling an h×w bitmap.
                case SKEncodedOrigin.LeftTop:
                    canvas.RotateDegrees(90); canvas.Scale(1, -1);
                    break;
                case SKEncodedOrigin.RightTop:
                    canvas.Translate(h, 0); canvas.RotateDegrees(90);
                    break;
                case SKEncodedOrigin.RightBottom:
                    canvas.Translate(h, w); canvas.Scale(-1, 1); canvas.RotateDegrees(270);
                    break;
                case SKEncodedOrigin.LeftBottom:
                    canvas.Translate(0, w); canvas.RotateDegrees(270);
                    break;
            }
            using var paint = new SKPaint { IsAntialias = true };
            // The bitmap is drawn at the origin through the transform chosen above.
            canvas.DrawBitmap(source, 0, 0, paint);
        }
        return output;
    }
}
