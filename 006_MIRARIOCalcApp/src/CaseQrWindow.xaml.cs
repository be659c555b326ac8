/*
 * Shows a QR code for a URL in a dialog whose texts and buttons depend on the QrKind chosen at
 * construction. The constructor stores the URL, note and kind and lays out the texts through
 * ApplyKind, then waits for the Opened event before rendering. RenderQrAsync encodes the URL off
 * the UI thread and stores the PNG bytes in _png, and both saving and printing refuse to run until
 * those bytes exist. For PosterAuth, a revoke handler attached after construction enables
 * revoking: the result either swaps in a new URL and re-renders through ReplaceUrlAsync, or dims
 * the current image.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using MIRARIO.Calc.App.Features.Documents;
using MIRARIO.Calc.App.Services;
using MIRARIO.Calc.App.Services.Print;

namespace MIRARIO.Calc.App;

/// <summary>「扫码浏览」对话框：标题 + 大二维码 + 操作按钮。
/// 同一个窗口也用于损害赔偿核对码、扫码打印码和自助打印张贴码，按 <see cref="QrKind"/> 切换文字和按钮。</summary>
public partial class CaseQrWindow : Window
{
    /// <summary>
    /// Not readonly because ReplaceUrlAsync swaps in a reissued URL; an empty value makes
    /// RenderQrAsync show a no-link message instead of a code.
    /// </summary>
    private string _url;
    private string _note;
    private readonly QrKind _kind;
    /// <summary>
    /// The bool passed to the handler is true for "disable and reissue" and false for "disable
    /// only"; while it is null, OnRevokeClick does nothing.
    /// </summary>
    private Func<bool, Task<PartyPrintPosterRevokeResponse>>? _revokeHandler;
    /// <summary>
    /// Stays null until a render succeeds and is cleared when the URL is replaced, so it doubles as
    /// the "ready" gate for OnSavePng and OnPrintPoster.
    /// </summary>
    private byte[]? _png;

    public enum QrKind
    {
        /// <summary>案件查询码：用微信扫码浏览。</summary>
        CaseAccess,

        /// <summary>张贴码：对所有案件通用，用来打印贴墙上。</summary>
        Poster,

        /// <summary>扫码打印码：当事人扫码上传材料，本机自动出纸。</summary>
        PartyPrint,

        /// <summary>自助打印张贴码：当事人扫码后先请求放行，
        /// 承办人须先点「允许」才会出纸。</summary>
        PosterAuth,
    }

    /// <summary>
    /// With an empty URL, opening this window only shows the "no link available" message.
    /// </summary>
    public CaseQrWindow()
        : this(string.Empty, string.Empty, QrKind.CaseAccess)
    {
    }

    public CaseQrWindow(string url, string note)
        : this(url, note, QrKind.CaseAccess)
    {
    }

    public CaseQrWindow(string url, string note, QrKind kind)
    {
        // Must run first, because ApplyKind and the later steps write to the named controls it
        // creates.
        InitializeComponent();
        _url = url ?? string.Empty;
        _note = note ?? string.Empty;
        _kind = kind;

        ApplyKind();

        // Rendering is started only once the window is shown, and the task is discarded;
        // RenderQrAsync catches its own exceptions and reports them in LoadingText.
        Opened += (_, _) => _ = RenderQrAsync();
    }

    /// <summary>自助打印张贴码可以「一键失效」：撤销当前任务、可选换发新 token 并刷新这张图。
    /// 返回响应里的 NewUrl 非空时由窗口自动换图重绘，否则只提示已停用。</summary>
    public void AttachRevokeHandler(Func<bool, Task<PartyPrintPosterRevokeResponse>> handler)
    {
        _revokeHandler = handler;
        // The button shows only when both conditions hold, so a handler attached to any other kind
        // is stored but cannot be triggered from the UI.
        RevokeButton.IsVisible = _kind == QrKind.PosterAuth && handler is not null;
    }

    /// <summary>当前码失效、换发新 token 后，把这张图换成新的（弹窗保持打开，承办人可直接重新打印）。</summary>
    private async Task ReplaceUrlAsync(string url, string note)
    {
        _url = url ?? string.Empty;
        _note = note ?? string.Empty;
        NoteText.Text = _note;
        NoteText.IsVisible = _note.Length > 0;
        // Put the window back into its loading state and drop the old bitmap and bytes, so a save
        // or print during re-rendering reports "not ready" instead of using the revoked code.
        LoadingText.IsVisible = true;
        LoadingText.Text = "正在生成二维码…";
        QrImage.Source = null;
        _png = null;
        await RenderQrAsync();
    }

    private void ApplyKind()
    {
        if (_kind == QrKind.PosterAuth)
        {
            Title = "自助打印张贴码";
            HeaderText.Text = "自助打印张贴码";
            HeadlineText.Text = "请张贴后由当事人扫码";
            // A caller-supplied note takes priority; the built-in hint is used only when the note
            // is empty.
            NoteText.Text = _note.Length > 0 ? _note : "当事人扫码后会先请求放行，你确认后他的手机才能上传";
            StepsPanel.IsVisible = true;
            SloganText.IsVisible = false;
            Step1Run.Text = "把这张码打印后贴在打印机旁、调解室门口等固定位置。";
            Step2Run.Text = "当事人用微信扫码，点「请求打印」——本机会立刻弹出授权确认。";
            Step3Run.Text = "你点「允许」后，他的手机才能拍身份证或选保单，提交后本机自动出纸。";
            SavePngButton.IsVisible = true;
            PrintButton.IsVisible = true;
            CloseButton.IsVisible = false;
            return;
        }

        if (_kind == QrKind.PartyPrint)
        {
            Title = "扫码打印";
            HeaderText.Text = "扫码打印";
            HeadlineText.Text = "请当事人用微信扫码上传材料";
            NoteText.Text = _note.Length > 0 ? _note : "扫完马上选证件或保单，本机自动出纸";
            StepsPanel.IsVisible = true;
            SloganText.IsVisible = false;
            Step1Run.Text = "让当事人在自己的手机上用微信扫这张码。";
            Step2Run.Text = "扫码后在「ZG122 小程序」里拍身份证正反面，或选一份电子保单。";
            Step3Run.Text = "选好点提交，本机立刻打印，当事人到打印机取走即可。";
            StepFootText.Text = "一码一用，10 分钟内有效；打印完这张码就作废，需要再印请重新出码。";
            // This layout hides saving, printing and the close button, leaving whatever else the
            // markup provides.
            SavePngButton.IsVisible = false;
            PrintButton.IsVisible = false;
            CloseButton.IsVisible = false;
            return;
        }

        if (_kind == QrKind.Poster)
        {
            Title = "损害赔偿核对码";
            HeaderText.Text = "损害赔偿核对码";
            HeadlineText.Text = "请张贴后由当事人扫码";
            NoteText.Text = _note.Length > 0 ? _note : "这张码长期有效，对所有案件通用";
            StepsPanel.IsVisible = true;
            SloganText.IsVisible = true;
            SavePngButton.IsVisible = true;
            PrintButton.IsVisible = true;
            CloseButton.IsVisible = false;
            return;
        }

        // Fallback for CaseAccess and any other value; it leaves StepsPanel and the buttons as the
        // markup defines them, and it is the only branch that hides NoteText when the note is
        // empty.
        Title = "扫码浏览";
        HeaderText.Text = "扫码浏览";
        HeadlineText.Text = "请用微信扫码浏览";
        NoteText.Text = _note;
        NoteText.IsVisible = _note.Length > 0;
        SloganText.IsVisible = false;
    }

    private async Task RenderQrAsync()
    {
        // LoadingText stays visible with this message and _png stays null, so save and print keep
        // refusing.
        if (_url.Length == 0)
        {
            LoadingText.Text = "没有可用的扫码链接。";
            return;
        }

        try
        {
            // Encoding runs on a pool thread; after the await, execution resumes on the UI
            // context, so the control updates below are allowed.
            var png = await Task.Run(() => MiniProgramQrService.CreateUrlPng(_url, 6));
            _png = png;

            // The Bitmap is decoded from the stream inside its constructor, so disposing the
            // stream at the end of this block leaves the image intact.
            using var ms = new MemoryStream(png);
            QrImage.Source = new Bitmap(ms);
            LoadingText.IsVisible = false;
        }
        catch (Exception ex)
        {
            // If encoding throws, _png keeps its previous value, which is null after
            // ReplaceUrlAsync or on first render.
            LoadingText.IsVisible = true;
            LoadingText.Text = "二维码生成失败：" + ex.Message;
        }
    }

    private async void OnSavePng(object? sender, RoutedEventArgs e)
    {
        if (_png is null)
        {
            NoteText.Text = "二维码还没生成好，请稍候再试。";
            return;
        }

        // Without a storage provider the save silently does nothing.
        var provider = GetTopLevel(this)?.StorageProvider;
        if (provider is null)
        {
            return;
        }

        try
        {
            // The suggested name is a fixed prefix plus the local date as eight digits (year,
            // month, day) with a .png extension.
            var file = await provider.SaveFilePickerAsync(new FilePickerSaveOptions
            {
                Title = "保存二维码图片",
                SuggestedFileName = "ZG122-损害赔偿核对码-" + DateTime.Now.ToString("yyyyMMdd") + ".png",
                DefaultExtension = "png",
                FileTypeChoices = new[]
                {
                    new FilePickerFileType("PNG 图片") { Patterns = new[] { "*.png" } },
                },
            });
            // A null result means the user cancelled the picker.
            if (file is null)
            {
                return;
            }

            // The write stream is flushed explicitly and then disposed asynchronously at the end
            // of the try block.
            await using var stream = await file.OpenWriteAsync();
            await stream.WriteAsync(_png);
            await stream.FlushAsync();
            NoteText.Text = "二维码已保存，可直接插进张贴通知或文档";
        }
        catch (Exception ex)
        {
            NoteText.Text = "保存失败：" + ex.Message;
        }
    }

    private void OnPrintPoster(object? sender, RoutedEventArgs e)
    {
        if (_png is null)
        {
            NoteText.Text = "二维码还没生成好，请稍候再试。";
            return;
        }

        try
        {
            // The page is written to a file first; if TryPrint cannot send it to the printer, the
            // same file is opened in the browser so it can be printed by hand, and the note is
            // left unchanged in that case.
            var path = PrintService.WriteHtml(BuildPosterHtml(), "ZG122-损害赔偿核对码");
            if (PrintService.TryPrint(path, out _))
            {
                NoteText.Text = "已发送到默认打印机";
                return;
            }

            PrintService.OpenInBrowser(path, out _);
        }
        catch (Exception ex)
        {
            NoteText.Text = "生成张贴页失败：" + ex.Message;
        }
    }

    private string BuildPosterHtml()
    {
        // The null-forgiving operator depends on OnPrintPoster having already checked _png.
        var base64 = Convert.ToBase64String(_png!);
        // Only PosterAuth gets the self-print wording; every other kind, including PartyPrint and
        // CaseAccess, prints with the damages-check title and slogan.
        var (title, slogan) = _kind switch
        {
            QrKind.PosterAuth => ("自助打印码", "微信扫一扫 打印材料"),
            _ => ("损害赔偿核对码", "微信扫一扫看赔偿"),
        };
        var sb = new System.Text.StringBuilder();
        sb.Append("<!DOCTYPE html><html lang=\"zh-CN\"><head><meta charset=\"utf-8\" />");
        sb.Append("<title>").Append(title).Append("</title>");
        sb.Append("<style>");
        sb.Append("@page{size:A4;margin:16mm;}");
        // The body is fixed at 240mm, within the 265mm left by A4's 297mm height minus two 16mm
        // margins, so the flex centring keeps title, code and slogan on one page.
        sb.Append("body{margin:0;height:240mm;font-family:'Microsoft YaHei','PingFang SC',sans-serif;color:#111827;");
        sb.Append("display:flex;flex-direction:column;align-items:center;justify-content:center;}");
        sb.Append("h1{font-size:34pt;margin:0 0 14mm;letter-spacing:5px;}");
        sb.Append(".frame{border:2px solid #06ae56;border-radius:6px;padding:8px;background:#fff;}");
        sb.Append(".frame img{display:block;width:120mm;height:120mm;}");
        sb.Append(".slogan{margin:14mm 0 0;font-size:24pt;font-weight:700;color:#1d4ed8;letter-spacing:5px;}");
        sb.Append("</style></head><body>");
        sb.Append("<h1>").Append(title).Append("</h1>");
        // The PNG is embedded as a base64 data URI, so the HTML file prints without any separate
        // image file.
        sb.Append("<div class=\"frame\"><img src=\"data:image/png;base64,")
            .Append(base64)
            .Append("\" /></div>");
        sb.Append("<p class=\"slogan\">").Append(slogan).Append("</p>");
        sb.Append("</body></html>");
        return sb.ToString();
    }

    /// <summary>先弹窗让承办人选择「只停用」或「停用并换新码」；
    /// 换新码时当场刷新这张图，窗口不关。</summary>
    private async void OnRevokeClick(object? sender, RoutedEventArgs e)
    {
        if (_revokeHandler is null)
        {
            return;
        }

        var dialog = new Window
        {
            Title = "确认失效",
            Width = 420,
            SizeToContent = SizeToContent.Height,
            CanResize = false,
            ShowInTaskbar = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Background = Brushes.White,
        };

        // Null means cancelled; closing the dialog through its title bar also leaves it null.
        var reissue = default(bool?);
        var panel = new StackPanel { Margin = new Avalonia.Thickness(22, 20, 22, 18), Spacing = 14 };
        panel.Children.Add(new TextBlock
        {
            Text = "让这张张贴码立刻失效？",
            FontSize = 16,
            FontWeight = FontWeight.Bold,
            TextWrapping = TextWrapping.Wrap,
        });
        panel.Children.Add(new TextBlock
        {
            Text = "已经贴在墙上的码扫了会提示失效。正在等待放行的当事人会被一起作废。",
            FontSize = 13,
            LineHeight = 20,
            TextWrapping = TextWrapping.Wrap,
            Foreground = Brushes.DimGray,
        });
        var actionRow = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 10, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right };
        var cancelButton = new Button { Content = "取消", MinWidth = 84, HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Center };
        var disableButton = new Button { Content = "只停用", MinWidth = 96, HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Center };
        var reissueButton = new Button { Content = "停用并换新码", MinWidth = 130, HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Center };
        cancelButton.Click += (_, _) => { reissue = null; dialog.Close(); };
        disableButton.Click += (_, _) => { reissue = false; dialog.Close(); };
        reissueButton.Click += (_, _) => { reissue = true; dialog.Close(); };
        actionRow.Children.Add(cancelButton);
        actionRow.Children.Add(disableButton);
        actionRow.Children.Add(reissueButton);
        panel.Children.Add(actionRow);
        dialog.Content = panel;
        // Waits, modal to this window, until one of the three buttons (or the window frame) closes
        // the dialog.
        await dialog.ShowDialog(this);

        if (reissue is null)
        {
            return;
        }

        // Disabled while the handler runs so it cannot be triggered twice; the finally block
        // re-enables it.
        RevokeButton.IsEnabled = false;
        NoteText.IsVisible = true;
        NoteText.Text = "正在失效…";
        try
        {
            var response = await _revokeHandler(reissue.Value);
            // A null response ends the call silently and leaves "正在失效…" in the note.
            if (response is null)
            {
                return;
            }

            // A non-blank NewUrl means a token was reissued; for example, RevokedRequests = 2
            // produces the note saying two waiting requests were voided, while 0 produces the
            // reprint reminder.
            if (!string.IsNullOrWhiteSpace(response.NewUrl))
            {
                await ReplaceUrlAsync(
                    response.NewUrl,
                    response.RevokedRequests > 0
                        ? $"已换发新码；同时作废了 {response.RevokedRequests} 条正在等待的请求"
                        : "已换发新码，旧码永久作废，请重新打印张贴");
                return;
            }

            // With no new URL, the image is dimmed to 25% opacity and the revoke button is hidden;
            // _png is left as it is.
            HeadlineText.Text = "此码已停用";
            NoteText.IsVisible = true;
            NoteText.Text = response.RevokedRequests > 0
                ? $"已停用；同时作废了 {response.RevokedRequests} 条正在等待的请求"
                : "已停用。需要重新启用请回主界面点「生成张贴码」。";
            QrImage.Opacity = 0.25;
            RevokeButton.IsVisible = false;
        }
        catch (Exception ex)
        {
            NoteText.IsVisible = true;
            NoteText.Text = "取消失败：" + ex.Message;
        }
        finally
        {
            RevokeButton.IsEnabled = true;
        }
    }

    private void OnTitleBarPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // 无边框窗口由应用自己画标题栏，按下左键就把整个窗口交给系统拖走。
        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
        {
            // The left button is checked first because BeginMoveDrag hands the drag over to the
            // system for the duration of the press.
            BeginMoveDrag(e);
        }
    }

    private void OnWindowKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            // Marked handled so other key handlers do not also act on the Escape that closes the
            // window.
            e.Handled = true;
            Close();
        }
    }

    private void OnCloseWindow(object? sender, RoutedEventArgs e)
    {
        Close();
    }
}
