/*
 * Shows a case's saved simple-calculation result as Markdown and lets the user edit it, restore
 * it, save it back to the case snapshot, or print it. Initialize must run first, because it sets
 * the case id and the saved baseline that the other handlers use. The _saved text is the baseline
 * that UpdateState compares against to decide whether the badge reads modified. The editor and the
 * rendered preview swap visibility, and the preview is only re-rendered when it is loaded or when
 * edit mode ends. Printing goes either through the print-station flow or through a local HTML
 * file, which falls back to a browser if direct printing fails.
 */
using System;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using MIRARIO.Calc.App.Features.Documents;
using MIRARIO.Calc.App.Licensing;
using MIRARIO.Calc.App.Services;
using MIRARIO.Calc.App.Services.Print;

namespace MIRARIO.Calc.App;

public partial class SavedResultWindow : Window
{
    private string _caseId = string.Empty;
    private string _partyNames = string.Empty;
    /// <summary>
    /// Last saved Markdown; the modified badge and Restore both use it as the reference.
    /// </summary>
    private string _saved = string.Empty;
    /// <summary>
    /// True only while LoadContent sets the editor text, so OnEditorTextChanged ignores that
    /// change.
    /// </summary>
    private bool _loading;
    private bool _editing;

    public SavedResultWindow()
    {
        InitializeComponent();
    }

    /// <summary>载入一份已保存的简单计算结果。</summary>
    public void Initialize(SavedResult saved, string partyNames)
    {
        _caseId = saved.CaseId;
        _partyNames = partyNames;
        _saved = saved.Markdown;

        Title = "计算结果 · " + saved.CaseId;
        CaseChipText.Text = "案件 " + saved.CaseId + " · " + partyNames;
        SavedAtText.Text = $"保存于 {saved.SavedAt:yyyy-MM-dd HH:mm}";

        LoadContent(saved.Markdown);
        FooterText.Text = "这是上次「简单计算」保存下来的结果；可直接编辑后保存，或按 A4 版式打印。";
    }

    // ------- 编辑状态 -------

    private string CurrentText => Editor.Text ?? string.Empty;

    /// <summary>
    /// Fills the editor and the preview together. The finally block clears _loading even if setting
    /// the text throws, and the counters and state are then refreshed once.
    /// </summary>
    private void LoadContent(string markdown)
    {
        _loading = true;
        try
        {
            Editor.Text = markdown;
            Preview.SetMarkdown(markdown);
        }
        finally
        {
            _loading = false;
        }
        UpdateCounters();
        UpdateState();
    }

    private void UpdateCounters()
    {
        var text = CurrentText;
        // Counts only non-whitespace characters, so "ab c\nd" gives 4 characters.
        var chars = text.Where(c => !char.IsWhiteSpace(c)).Count();
        // Empty text gives 0 lines instead of the 1 that Split would return. "ab c\nd" gives 2
        // lines, and a trailing newline adds one more.
        var lines = text.Length == 0 ? 0 : text.Split('\n').Length;
        CountText.Text = $"共 {chars} 字 · {lines} 行";
    }

    private void UpdateState()
    {
        // The comparison is exact and ordinal, so even a whitespace-only change marks the text as
        // modified.
        var modified = !string.Equals(CurrentText, _saved, StringComparison.Ordinal);
        StateBadgeText.Text = modified ? "已修改 · 未保存" : "已保存的结果";
        StateBadgeText.Foreground = Avalonia.Media.Brush.Parse(modified ? "#B45309" : "#4B5563");
    }

    private void OnToggleEdit(object? sender, RoutedEventArgs e)
    {
        _editing = !_editing;
        Editor.IsVisible = _editing;
        Preview.IsVisible = !_editing;
        ToggleEditButton.Content = _editing ? "预览正文" : "编辑正文";

        if (_editing)
        {
            Editor.Focus();
            // 把光标放到末尾，便于在末尾追加/修改
            Editor.CaretIndex = CurrentText.Length;
        }
        else
        {
            // The preview is not updated while typing, so leaving edit mode re-renders the latest
            // text.
            Preview.SetMarkdown(CurrentText);
        }

        FooterText.Text = _editing
            ? "正在编辑 Markdown：改完点「保存修改」写回快照；点「预览正文」先看排版。"
            : "预览模式：正文由 Markdown 实时排版，打印与预览一致。";
    }

    private void OnEditorTextChanged(object? sender, TextChangedEventArgs e)
    {
        if (_loading)
        {
            return;
        }
        UpdateCounters();
        UpdateState();
    }

    private void OnRestore(object? sender, RoutedEventArgs e)
    {
        // Discards edits by reloading the baseline, which also resets the badge to saved.
        LoadContent(_saved);
        FooterText.Text = "已恢复为上次保存的内容。";
    }

    private async void OnSave(object? sender, RoutedEventArgs e)
    {
        var text = CurrentText;
        // Whitespace-only text is rejected the same way as empty text.
        if (string.IsNullOrWhiteSpace(text))
        {
            await MessageDialog.ShowAsync(this, "保存修改", "正文是空的，无法保存。");
            return;
        }

        SavedResultStore.Save(_caseId, text);
        // The baseline moves to the saved text only after the store call, so the badge then reads
        // saved.
        _saved = text;
        UpdateState();
        // The label uses the local clock at save time and is not read back from the store.
        SavedAtText.Text = $"保存于 {System.DateTime.Now:yyyy-MM-dd HH:mm}";
        FooterText.Text = "已把当前正文写回该案件的计算结果快照（首页「计算结果」下次打开即为这份内容）。";
    }

    // ------- 打印 -------

    private async void OnStationPrint(object? sender, RoutedEventArgs e)
    {
        var content = CurrentText;
        if (string.IsNullOrWhiteSpace(content))
        {
            await MessageDialog.ShowAsync(this, "打印站", "没有可打印的正文。");
            return;
        }

        // The flow gets a callback that writes progress into the footer and one that opens the
        // print-station settings. Its final message replaces the footer.
        var message = await SimpleResultPrintFlow.PrintContentAsync(
            this,
            _caseId,
            content,
            AppSettings.Load(),
            text => FooterText.Text = text,
            OpenPrintStationSettings,
            "zh-results-markdown");
        FooterText.Text = message;
    }

    private void OpenPrintStationSettings()
    {
        // Does nothing unless the window's owner is the main window.
        if (Owner is MainWindow mainWindow)
        {
            mainWindow.ShowPrintStationSettingsPage();
        }
    }

    private async void OnWebPrint(object? sender, RoutedEventArgs e)
    {
        // The licence check runs before the content check, so an unlicensed user sees the licence
        // message even when the text is empty.
        if (!LicenseGuard.Ensure(LicenseCapability.Print, out var licenseMessage))
        {
            await MessageDialog.ShowAsync(this, "本机打印", licenseMessage);
            return;
        }

        var content = CurrentText;
        if (string.IsNullOrWhiteSpace(content))
        {
            await MessageDialog.ShowAsync(this, "本机打印", "没有可打印的正文。");
            return;
        }

        try
        {
            var path = PrintService.WritePrintableHtml(
                content,
                "交通事故损害赔偿计算结果-" + _caseId,
                "计算结果-" + _caseId);
            if (PrintService.TryPrint(path, out var message))
            {
                FooterText.Text = message;
            }
            else
            {
                // When direct printing fails, the HTML opens in a browser and the footer shows
                // both messages.
                PrintService.OpenInBrowser(path, out var fallbackMessage);
                FooterText.Text = $"{message} {fallbackMessage}";
            }
        }
        catch (Exception ex)
        {
            await MessageDialog.ShowAsync(this, "本机打印", "打印失败：" + ex.Message);
        }
    }

    private void OnTitleBarPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Only the left button starts a window drag.
        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
        {
            BeginMoveDrag(e);
        }
    }

    private void OnTitleBarDoubleTapped(object? sender, TappedEventArgs e)
    {
        WindowState = WindowState == WindowState.Maximized
            ? WindowState.Normal
            : WindowState.Maximized;
    }

    private void OnClose(object? sender, RoutedEventArgs e) => Close();

    private void OnWindowKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            Close();
        }
    }
}
