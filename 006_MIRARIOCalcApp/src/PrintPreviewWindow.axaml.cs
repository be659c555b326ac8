/*
 * Shows engine-rendered preview pages in a borderless window and reports the user's print choice
 * back to the caller. The constructor fills the header, decodes each page's base64 PNG into the
 * bitmap list, shows any warnings and then displays the first page. ShowPage is the one place that
 * updates the image, the page indicator and the paging buttons. Buttons and keys route through the
 * same confirm, cancel and paging handlers. After the window closes, the caller reads Confirmed,
 * Copies and PageRange.
 */
using System.Collections.Generic;
using System.IO;

using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;

using MIRARIO.Printing;

namespace MIRARIO.Calc.App;

/// <summary>
///     打印预览窗口。
///     无系统装饰，自绘标题栏（可拖动、带关闭按钮）。
///   引擎返回的每一页是 <c>PngBase64</c>，这里直接点成位图显示。
///     操作：
///       · Enter   打印
///       · Esc     关闭
///       · ← →     上一页 / 下一页
/// </summary>
public partial class PrintPreviewWindow : Window
{
    /// <summary>
    /// Holds only pages that decoded, so its count can be lower than the PageCount shown in the
    /// subtitle.
    /// </summary>
    private readonly List<Bitmap> _pages = new();
    private int _index;

    // 仅供设计器使用
    public PrintPreviewWindow() : this(new PreviewResponse(), "计算结果", 1) { }

    public PrintPreviewWindow(PreviewResponse preview, string caseNo, int copies)
    {
        InitializeComponent();

        TitleText.Text = string.IsNullOrWhiteSpace(caseNo) ? "—" : $"案件 {caseNo}";
        SubtitleText.Text =
            $"{preview.TemplateId}@{preview.TemplateVersion} · 共 {preview.PageCount} 页 · 哈希 {ShortHash(preview.ContentHash)}";
        CopiesBox.Value = System.Math.Clamp(copies, 1, 99);

        // A page whose data fails to decode is skipped, so later pages move up one position in the
        // list.
        foreach (var page in preview.Pages)
        {
            try
            {
                var bytes = System.Convert.FromBase64String(page.PngBase64);
                _pages.Add(new Bitmap(new MemoryStream(bytes)));
            }
            catch (System.FormatException) { /* 这一页点坏了就跳过，别让整个窗口起不来 */ }
            catch (System.ArgumentException) { }
        }

        if (preview.Warnings.Count > 0)
        {
            WarningBar.IsVisible = true;
            WarningText.Text = "版面提醒：" + string.Join("；", preview.Warnings);
        }

        ShowPage(0);
    }

    // ── 对外：窗口关闭后由调用方读取 ──
    public bool Confirmed { get; private set; }
    /// <summary>
    /// An empty box counts as 1, and any value is forced into 1–99; for example, 150 becomes 99.
    /// </summary>
    public int Copies => (int)System.Math.Clamp(CopiesBox.Value ?? 1, 1, 99);
    /// <summary>
    /// Blank input returns null; any other input is returned trimmed, with no further parsing here.
    /// </summary>
    public string? PageRange => string.IsNullOrWhiteSpace(PageRangeBox.Text) ? null : PageRangeBox.Text!.Trim();

    // ── 翻页 ──

    private void ShowPage(int index)
    {
        // With no decodable pages, both paging buttons stay disabled and _index keeps its old
        // value.
        if (_pages.Count == 0)
        {
            PageIndicator.Text = "没有可预览的页面";
            PrevButton.IsEnabled = false;
            NextButton.IsEnabled = false;
            return;
        }

        // Clamping makes paging past either end harmless: from page 0, ShowPage(-1) stays on 0.
        _index = System.Math.Clamp(index, 0, _pages.Count - 1);
        PageImage.Source = _pages[_index];
        PageIndicator.Text = $"第 {_index + 1} / {_pages.Count} 页";
        PrevButton.IsEnabled = _index > 0;
        NextButton.IsEnabled = _index < _pages.Count - 1;
    }

    private void OnPrevPage(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => ShowPage(_index - 1);
    private void OnNextPage(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => ShowPage(_index + 1);

    // ── 确认 / 取消 ──

    private void OnCancel(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        Confirmed = false;
        Close();
    }

    private void OnConfirm(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        Confirmed = true;
        Close();
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        switch (e.Key)
        {
            case Key.Enter:
                e.Handled = true;
                OnConfirm(this, new Avalonia.Interactivity.RoutedEventArgs());
                break;
            case Key.Escape:
                e.Handled = true;
                OnCancel(this, new Avalonia.Interactivity.RoutedEventArgs());
                break;
            case Key.Left:
            // Up and Down page just like Left and Right; unlisted keys go to the base handler.
            case Key.Up:
                e.Handled = true;
                ShowPage(_index - 1);
                break;
            case Key.Right:
            case Key.Down:
                e.Handled = true;
                ShowPage(_index + 1);
                break;
            default:
                base.OnKeyDown(e);
                break;
        }
    }

    private void OnTitleBarPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Only a left-button press starts dragging the window.
        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
            BeginMoveDrag(e);
    }

    private static string ShortHash(string hash)
    {
        var body = hash.StartsWith("sha256:", System.StringComparison.OrdinalIgnoreCase)
            ? hash[7..]
            : hash;
        // "sha256:" is 7 characters long, so it is cut off first; a 16-character body like
        // "abcdef0123456789" becomes "abcdef012345…".
        return body.Length <= 12 ? body : body[..12] + "…";
    }
}
