using System.Drawing;
using System.Drawing.Printing;
using MIRARIO.Printing;

namespace MIRARIO.PrintStation;

/// <summary>
/// Windows GDI 后端（仅 Windows 版构建）：InstalledPrinters 列打印机，状态先经 WinSpool 查一遍
/// （脱机/缺纸不会让打印 API 失败），PrintDocument 逐页画 PNG，带校准偏移（mm）与缩放。
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class WindowsGdiPrintBackend : IPrintBackend
{
    public string Name => "windows-gdi";

    public IReadOnlyList<PrinterInfo> ListPrinters(string? defaultPrinter)
    {
        var systemDefault = new PrinterSettings().PrinterName;
        var wanted = string.IsNullOrWhiteSpace(defaultPrinter) ? systemDefault : defaultPrinter.Trim();
        var list = new List<PrinterInfo>();
        foreach (string name in PrinterSettings.InstalledPrinters)
        {
            var (status, error) = WindowsPrinterStatus.Query(name);
            list.Add(new PrinterInfo
            {
                Name = name,
                IsDefault = string.Equals(name, wanted, StringComparison.OrdinalIgnoreCase),
                Ready = error is null && !WindowsPrinterStatus.IsBlocking(status),
                Status = error is null ? WindowsPrinterStatus.Describe(status) : "unknown",
                Detail = error,
            });
        }

        return list;
    }

    public PrintSubmitResult Submit(PrintSubmission submission, CalibrationRecord? calibration, CancellationToken ct)
    {
        if (submission.PageCount <= 0)
        {
            return PrintSubmitResult.Fail("没有可打印的页面。");
        }

        try
        {
            using var document = new PrintDocument { DocumentName = submission.JobId };
            document.PrintController = new StandardPrintController();
            document.PrinterSettings.PrinterName = submission.Printer;
            if (!document.PrinterSettings.IsValid)
            {
                return PrintSubmitResult.Fail($"打印机「{submission.Printer}」不可用。");
            }

            document.PrinterSettings.Copies = (short)Math.Clamp(submission.Copies, 1, 99);
            var options = submission.Options;
            var duplex = options.Duplex?.Trim().ToLowerInvariant();
            if (!string.IsNullOrEmpty(duplex) && document.PrinterSettings.CanDuplex)
            {
                document.PrinterSettings.Duplex = duplex is "none" or "off" or "simplex" ? Duplex.Simplex
                    : duplex.Contains("short") ? Duplex.Horizontal : Duplex.Vertical;
            }

            var paper = string.IsNullOrWhiteSpace(options.Paper) ? "A4" : options.Paper.Trim();
            var paperSize = document.PrinterSettings.PaperSizes.Cast<PaperSize>()
                .FirstOrDefault(p => string.Equals(p.PaperName, paper, StringComparison.OrdinalIgnoreCase)
                                     || p.PaperName.StartsWith(paper + " ", StringComparison.OrdinalIgnoreCase));
            if (paperSize is not null)
            {
                document.DefaultPageSettings.PaperSize = paperSize;
            }

            if (!string.IsNullOrWhiteSpace(options.Tray) && !string.Equals(options.Tray.Trim(), "auto", StringComparison.OrdinalIgnoreCase))
            {
                var source = document.PrinterSettings.PaperSources.Cast<PaperSource>()
                    .FirstOrDefault(s => string.Equals(s.SourceName, options.Tray.Trim(), StringComparison.OrdinalIgnoreCase));
                if (source is not null)
                {
                    document.DefaultPageSettings.PaperSource = source;
                }
            }

            document.OriginAtMargins = false;
            // Page units are hundredths of an inch; the calibration offsets are millimetres.
            var offsetX = (float)((calibration?.OffsetXMm ?? 0) / 25.4 * 100);
            var offsetY = (float)((calibration?.OffsetYMm ?? 0) / 25.4 * 100);
            var scale = (float)(calibration is { Scale: > 0 } ? calibration.Scale : 1.0);
            var page = 0;
            document.PrintPage += (_, e) =>
            {
                ct.ThrowIfCancellationRequested();
                using (var stream = new MemoryStream(submission.LoadPage(page)))
                using (var image = Image.FromStream(stream))
                {
                    var graphics = e.Graphics!;
                    // The hard margins of the device are removed so the page image lands on paper
                    // coordinates.
                    graphics.TranslateTransform(offsetX - e.PageSettings.HardMarginX, offsetY - e.PageSettings.HardMarginY);
                    graphics.ScaleTransform(scale, scale);
                    graphics.DrawImage(image, new RectangleF(0, 0, e.PageBounds.Width, e.PageBounds.Height));
                }

                page++;
                e.HasMorePages = page < submission.PageCount;
            };
            document.Print();
            return PrintSubmitResult.Ok();
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            return PrintSubmitResult.Fail("GDI 打印失败：" + ex.Message);
        }
    }
}
