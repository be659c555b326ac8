/*
 * Holds shared colour brushes for print-status and config-status indicators, plus a helper that
 * renders a URL as a QR code bitmap for display.
 */
using System.IO;
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using MIRARIO.Calc.App.Controls;
using MIRARIO.Calc.App.Services;

namespace MIRARIO.Calc.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Each brush is created once per type and shared across all windows rather than being rebuilt
    /// per update.
    /// </summary>
    static readonly IBrush PrintOkBrush = new SolidColorBrush(Color.Parse("#15803D"));
    static readonly IBrush PrintErrorBrush = new SolidColorBrush(Color.Parse("#B91C1C"));
    static readonly IBrush PrintNeutralBrush = new SolidColorBrush(Color.Parse("#4B5563"));
    static readonly IBrush PrintBusyBrush = new SolidColorBrush(Color.Parse("#1D4ED8"));
    static readonly IBrush CfgOkBrushStatic = new SolidColorBrush(Color.Parse("#22C55E"));
    static readonly IBrush CfgAmberBrushStatic = new SolidColorBrush(Color.Parse("#D97706"));

    /// <summary>
    /// Generates the QR as PNG bytes, then decodes them into an Avalonia bitmap.
    /// </summary>
    internal static Bitmap? RenderQrImage(string url)
    {
        try
        {
            byte[] png = MiniProgramQrService.CreateUrlPng(url, 6);
            using MemoryStream ms = new MemoryStream(png);
            return new Bitmap(ms);
        }
        catch
        {
            // Any failure in generating or decoding the image yields null, so callers must handle
            // a missing image.
            return null;
        }
    }
}
