/*
 * Shows one case's saved people's mediation agreement by rereading its HTML file and parsing it
 * for the preview. Initialize must run first, because it fills the case id, path, record and
 * parsed document that every handler reads. The case-file menu lists the catalog and opens one of
 * five form windows built from the case record. Station print sends the parsed document's markdown
 * through the print-station flow. Web print writes HTML, tries the default printer, then falls
 * back to a browser. The remaining handlers open the file's folder, drag, maximize and close the
 * window.
 */
using System;
using System.Diagnostics;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using MIRARIO.Calc.App.Features.Documents;
using MIRARIO.Calc.App.Licensing;
using MIRARIO.Calc.App.Services;
using MIRARIO.Calc.App.Services.Print;
using MIRARIO.Calc.Core.Documents;
using MIRARIO.Calc.Core.Model;

namespace MIRARIO.Calc.App;

/// <summary>
/// 案卷里已经保存的那份人民调解协议书，看的时候从文件重读出来显示。
///
/// 打开时重读存盘的 HTML，解析出正文交给预览控件渲染；读不出正文就显示空状态，
/// HTML 文件本身仍在文书目录里，可以直接打开查看。
/// </summary>
public partial class SavedMediationWindow : Window
{
    /// <summary>
    /// These stay empty or null until Initialize runs, and every handler below reads them.
    /// </summary>
    private string _caseId = string.Empty;
    private string _path = string.Empty;
    private CaseRecord? _record;
    /// <summary>
    /// Null when parsing failed: station print then refuses, and web print falls back to the raw
    /// file HTML.
    /// </summary>
    private PeopleMediationDocument? _document;

    public SavedMediationWindow()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Without a record the window still shows the agreement, but none of the case-file forms can
    /// be opened.
    /// </summary>
    public void Initialize(string caseId, string partyNames, string path, CaseRecord? record = null)
    {
        _caseId = caseId;
        _path = path;
        _record = record;
        Title = "人民调解协议书 · " + caseId;
        CaseChipText.Text = "案件 " + caseId + " · " + partyNames;
        PathText.Text = path;

        // ReadAllText throws if the file is missing or unreadable, and nothing here catches it, so
        // the caller sees the exception before the window is filled.
        var html = System.IO.File.ReadAllText(path);
        _document = PeopleMediationHtmlReader.Read(html);
        if (_document is null)
        {
            Preview.SetEmptyState("这份协议书读不出正文", "文件可能已损坏或被其他程序改过，可到文书目录直接打开查看。");
        }
        else
        {
            Preview.SetDocument(_document);
        }

        // This is the file's last write time in local time, so a file changed after generation
        // shows the later time.
        var writtenAt = System.IO.File.GetLastWriteTime(path);
        SavedAtText.Text = $"生成于 {writtenAt:yyyy-MM-dd HH:mm}";
        FooterText.Text =
            "这是该案件已经生成并保存的协议书，仅供查看与打印；如需重新出具，请回当事人模块重新生成。";
    }

    /// <summary>
    /// 案卷文书入口：列出案卷文书目录，还没有制作界面的文书灰掉并注明，不假装能用。
    /// </summary>
    private void OnOpenCaseFileDocuments(object? sender, RoutedEventArgs e)
    {
        // The flyout needs a control to anchor to, so a sender that is not a Control shows
        // nothing.
        if (sender is not Control anchor) return;

        var menu = new MenuFlyout();
        foreach (var template in DocumentService.CaseFileCatalog)
        {
            // Unavailable templates stay listed but disabled, with a note in the header. The Tag
            // carries the key that the click handler reads back.
            var item = new MenuItem
            {
                Header = template.IsAvailable ? template.Title : $"{template.Title}（制作界面待实现）",
                Tag = template.Key,
                IsEnabled = template.IsAvailable,
                FontSize = 12.5
            };
            item.Click += OnCaseFileDocumentSelected;
            menu.Items.Add(item);
        }

        menu.ShowAt(anchor);
    }

    private async void OnCaseFileDocumentSelected(object? sender, RoutedEventArgs e)
    {
        // Only items whose Tag is a string key are handled.
        if (sender is not MenuItem { Tag: string key })
        {
            return;
        }

        // Only these five keys have a window below. A new form needs its key added here and its
        // own branch; otherwise it gets the not-yet-built message.
        if (key != "acceptanceForm" && key != "mediationApplication" && key != "mediationRecord" && key != "rightsNotice"
            && key != "paymentVoucher")
        {
            // If the catalog has no entry for the key, the raw key is shown as the title.
            var templateTitle = DocumentService.CaseFileCatalog.FirstOrDefault(t => t.Key == key)?.Title ?? key;
            await MessageDialog.ShowAsync(this, "案卷文书",
                $"「{templateTitle}」的制作界面还没落地。\n\n目前已完成受理登记表、调解申请书、调解笔录、权利义务告知书与赔偿凭证，其余文书按同一套做法逐个补齐。");
            return;
        }

        // All five forms are built from the case record. Without one, none of them can open.
        if (_record is null)
        {
            // Each form's Initialize takes the record, so the check must come before any window is
            // built.
            var documentTitle = DocumentService.CaseFileCatalog.FirstOrDefault(t => t.Key == key)?.Title ?? key;
            await MessageDialog.ShowAsync(this, "案卷文书", $"读不到案件 {_caseId} 的当事人与事故要素，无法制作{documentTitle}。\n" + "请回当事人模块载入该案件后再试。");
            return;
        }

        // 调解申请书：用本次案件的要素直接制作。
        if (key == "mediationApplication")
        {
            // Each form opens as a modal dialog over this window, and the handler waits until it
            // closes.
            var window = new ApplicationWindow();
            window.Initialize(_caseId, _record);
            await window.ShowDialog(this);
            return;
        }

        // 受理登记表。
        if (key == "acceptanceForm")
        {
            var window = new ReceiptWindow();
            window.Initialize(_caseId, _record);
            await window.ShowDialog(this);
            return;
        }

        // 调解笔录：同样用本次案件要素制作。
        if (key == "mediationRecord")
        {
            var window = new RecordWindow();
            window.Initialize(_caseId, _record);
            await window.ShowDialog(this);
            return;
        }

        // 权利义务告知书。
        if (key == "rightsNotice")
        {
            var window = new RightsNoticeWindow();
            window.Initialize(_caseId, _record);
            await window.ShowDialog(this);
            return;
        }

        // 赔偿凭证（没有结算结果时付款人/收款人从全部当事人里选）。
        if (key == "paymentVoucher")
        {
            var window = new VoucherWindow();
            window.Initialize(_caseId, _record);
            await window.ShowDialog(this);
        }
    }

    // ======================================================================

    private async void OnStationPrint(object? sender, RoutedEventArgs e)
    {
        // Station print needs the parsed document, because its markdown comes from
        // ToPrintMarkdown.
        if (_document is null)
        {
            await MessageDialog.ShowAsync(this, "打印站", "这份协议书读不出正文，无法发送打印。");
            return;
        }

        // 正文取自 ToPrintMarkdown，走打印站链路。
        var markdown = _document.ToPrintMarkdown();
        // A document can parse yet yield only whitespace, which is rejected here before any print
        // is sent.
        if (string.IsNullOrWhiteSpace(markdown))
        {
            await MessageDialog.ShowAsync(this, "打印站", "没有可打印的正文。");
            return;
        }

        // The lambda lets the flow write interim status into the footer, and the returned text
        // then replaces it. The settings callback and the template key are passed through as
        // given.
        var result = await SimpleResultPrintFlow.PrintContentAsync(
            this, _caseId, markdown, AppSettings.Load(),
            text => FooterText.Text = text,
            OpenPrintStationSettings,
            "zh-mediation-agreement");
        FooterText.Text = result;
    }

    /// <summary>
    /// Navigation only happens when the owner is the main shell window; otherwise the call does
    /// nothing.
    /// </summary>
    private void OpenPrintStationSettings()
    {
        if (Owner is MainWindow shell)
        {
            shell.ShowPrintStationSettingsPage();
        }
    }

    private async void OnWebPrint(object? sender, RoutedEventArgs e)
    {
        // Web print is gated by the print license, and the refusal text comes back through
        // blocked.
        if (!LicenseGuard.Ensure(LicenseCapability.Print, out var blocked))
        {
            await MessageDialog.ShowAsync(this, "本机打印", blocked);
            return;
        }
        try
        {
            // 有正文就按打印版式重新排版；读不出正文时直接用已经生成的那份 HTML。
            var html = _document is null
                ? System.IO.File.ReadAllText(_path)
                : PeopleMediationHtml.ToPrintableHtml(_document);
            // The written file is named from the document title plus the case id.
            var path = PrintService.WriteHtml(html, "人民调解协议书-" + _caseId);
            // 优先送本机默认打印机（不打扰用户弹出浏览器）；系统不支持 HTML 打印时才退回打开浏览器
            if (PrintService.TryPrint(path, out var printMessage))
            {
                FooterText.Text = printMessage;
                return;
            }
            PrintService.OpenInBrowser(path, out var fallbackMessage);
            // Both messages are joined so the footer shows why direct printing failed and what
            // happened in the browser.
            FooterText.Text = printMessage + " " + fallbackMessage;
        }
        catch (Exception ex)
        {
            // Any failure in reading, writing or printing ends up in this dialog, not in an
            // unhandled exception.
            await MessageDialog.ShowAsync(this, "本机打印", "打印失败：" + ex.Message);
        }
    }

    private void OnOpenFolder(object? sender, RoutedEventArgs e)
    {
        try
        {
            // A bare file name has no directory part, so nothing opens.
            var dir = System.IO.Path.GetDirectoryName(_path);
            if (string.IsNullOrEmpty(dir))
            {
                return;
            }
            // UseShellExecute lets the operating system open the folder in its file manager.
            Process.Start(new ProcessStartInfo(dir) { UseShellExecute = true });
        }
        catch
        {
        }
    }

    private void OnTitleBarPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Only a left-button press starts a window drag.
        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
        {
            BeginMoveDrag(e);
        }
    }

    private void OnTitleBarDoubleTapped(object? sender, TappedEventArgs e)
    {
        // A double tap toggles between maximized and normal size.
        WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
    }

    private void OnClose(object? sender, RoutedEventArgs e)
    {
        Close();
    }

    private void OnWindowKeyDown(object? sender, KeyEventArgs e)
    {
        // Escape closes the window the same way as the close button.
        if (e.Key == Key.Escape)
        {
            Close();
        }
    }
}
