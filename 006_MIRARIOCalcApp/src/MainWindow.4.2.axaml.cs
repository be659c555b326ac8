/*
 * Shares status brushes for the main window and turns a URL into a displayable QR image by
 * decoding PNG bytes from MiniProgramQrService into a Bitmap.
 */
using System.IO;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using MIRARIO.Calc.App.Services;

namespace MIRARIO.Calc.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// The brushes are static, so they are parsed once and shared by every window instance.
    /// </summary>
    private static readonly IBrush PrintOkBrush = new SolidColorBrush(Color.Parse("#15803D"));
    private static readonly IBrush PrintErrorBrush = new SolidColorBrush(Color.Parse("#B91C1C"));
    private static readonly IBrush PrintNeutralBrush = new SolidColorBrush(Color.Parse("#4B5563"));
    private static readonly IBrush CfgOkBrushStatic = new SolidColorBrush(Color.Parse("#22C55E"));
    private static readonly IBrush CfgAmberBrushStatic = new SolidColorBrush(Color.Parse("#D97706"));

    /// <summary>
    /// Render a QR code for the given URL into an Avalonia <see cref="Bitmap"/>; returns null on failure.
    /// </summary>
    internal static Bitmap? LoadPng(string url)
    {
        try
        {
            var png = MiniProgramQrService.CreateUrlPng(url, 6);
            // The Bitmap constructor reads the PNG before the stream is disposed on return.
            using var ms = new MemoryStream(png);
            return new Bitmap(ms);
        }
        catch
        {
            // Any exception from encoding or decoding becomes null, so callers must handle a
            // missing image.
            return null;
        }
    }
}
