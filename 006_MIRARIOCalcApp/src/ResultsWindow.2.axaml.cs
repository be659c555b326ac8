/*
 * Shows the case report from the view model as editable Markdown, with a source editor and a
 * rendered preview, and lets the user reset, save, copy, send to the print station or print
 * through the browser. `_defaultContent` holds the last report loaded from the view model.
 * `EditedBadge` visibility serves as the flag for whether the editor text differs from it.
 * `LoadDefaultContent` raises `_loading` so the text-change handler ignores its own writes.
 * `BuildChecks` turns view-model state into pass/pending rows and runs on open, on activation and
 * after each reload. Sending to print regenerates or refuses a stale body first.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using System;
using System.IO;
using System.Linq;
using System.Text;
using MIRARIO.Calc.App.Licensing;
using MIRARIO.Calc.App.Controls;
using MIRARIO.Calc.App.Features.Documents;
using MIRARIO.Calc.App.Services;
using MIRARIO.Calc.App.Services.Print;
using MIRARIO.Calc.App.ViewModels;
using MIRARIO.Calc.Core;

namespace MIRARIO.Calc.App;

public partial class ResultsWindow : Window
{
    /// <summary>
    /// Snapshot of `Vm.SimpleReport` taken at the last load; edits are measured against it, and
    /// `BuildChecks` compares it with the current report to detect a stale body.
    /// </summary>
    private string _defaultContent = string.Empty;
    /// <summary>
    /// True only while `LoadDefaultContent` writes the editor and preview, so `OnContentChanged`
    /// does not mistake that write for a user edit.
    /// </summary>
    private bool _loading;

    public ResultsWindow()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Null when `DataContext` is not a `CaseEditorViewModel`; callers either return early or fall
    /// back to defaults.
    /// </summary>
    private CaseEditorViewModel? Vm => DataContext as CaseEditorViewModel;

    protected override void OnOpened(EventArgs e)
    {
        base.OnOpened(e);
        // Content is loaded before `BuildChecks` so that the body-freshness row compares against
        // the fresh snapshot.
        LoadDefaultContent("已载入系统计算生成的内容。");
        BuildChecks();
        UpdateStationStatus();
    }

    private void OnWindowActivated(object? sender, EventArgs e)
    {
        // Skips rebuilding during a load or while `CheckList` is unset. Otherwise each activation
        // rebuilds the checks and re-reads the print station setting, so changes made while the
        // window was in the background appear.
        if (_loading || CheckList == null)
        {
            return;
        }

        BuildChecks();
        UpdateStationStatus();
    }

    /// <summary>
    /// Manual edits are kept: the body is reloaded only when no edit badge is shown. The checks are
    /// rebuilt either way, so a kept edit shows up as a stale-body row.
    /// </summary>
    public void ReloadAfterCalculate()
    {
        if (!EditedBadge.IsVisible)
        {
            LoadDefaultContent("已按最新数据重新计算。");
        }

        BuildChecks();
    }

    /// <summary>
    /// Follows the same rule as `ReloadAfterCalculate`: the body is regenerated only when it has
    /// not been edited.
    /// </summary>
    public void ReloadTemplate()
    {
        if (!EditedBadge.IsVisible)
        {
            LoadDefaultContent("已按新模板重新生成。");
        }

        BuildChecks();
    }

    private void LoadDefaultContent(string footer)
    {
        // With no view model, this loads an empty body.
        _defaultContent = Vm?.SimpleReport ?? string.Empty;
        // The flag covers both assignments, and `finally` clears it even if rendering throws, so
        // later user edits are not ignored.
        _loading = true;
        try
        {
            ContentEditor.Text = _defaultContent;
            MarkdownPreview.SetMarkdown(_defaultContent);
        }
        finally
        {
            _loading = false;
        }

        // Cleared after the write because the editor now matches `_defaultContent` exactly.
        EditedBadge.IsVisible = false;
        FooterStatusText.Text = footer;
        UpdateCounters();
    }

    /// <summary>
    /// Counts non-whitespace characters and newline-separated lines. For "ab c\nd" it gives 4
    /// characters and 2 lines. A trailing newline adds an empty last line, and empty text gives 0
    /// lines.
    /// </summary>
    private void UpdateCounters()
    {
        var content = ContentEditor.Text ?? string.Empty;
        var charCount = 0;
        foreach (var ch in content)
        {
            if (!char.IsWhiteSpace(ch))
            {
                charCount++;
            }
        }

        var lineCount = content.Length == 0 ? 0 : content.Split('\n').Length;
        WordCountText.Text = $"共 {charCount} 字 · {lineCount} 行";
    }

    private void OnContentChanged(object? sender, TextChangedEventArgs e)
    {
        if (_loading)
        {
            return;
        }

        UpdateCounters();
        MarkdownPreview.SetMarkdown(ContentEditor.Text);
        // Ordinal comparison, so editing the text back to exactly the default clears the badge
        // again.
        var edited = !string.Equals(ContentEditor.Text, _defaultContent, StringComparison.Ordinal);
        EditedBadge.IsVisible = edited;
        FooterStatusText.Text = edited
            ? "正文已修改：本次打印/导出使用修改后的 Markdown，案件数据不受影响。"
            : "正文与模板渲染结果一致。";
    }

    private void OnToggleSource(object? sender, RoutedEventArgs e)
    {
        // Editor and preview are switched as a pair, so exactly one of them is visible.
        var showSource = !ContentEditor.IsVisible;
        ContentEditor.IsVisible = showSource;
        MarkdownPreview.IsVisible = !showSource;
        SourceToggle.Content = showSource ? "返回预览" : "编辑源码";
        FooterStatusText.Text = showSource
            ? "正在编辑 Markdown 源码：支持 # 标题、**加粗**、- 列表、--- 分隔线。"
            : "已切回排版预览（打印效果以导出的 HTML 为准）。";
    }

    private void OnResetContent(object? sender, RoutedEventArgs e)
    {
        // Read before `LoadDefaultContent` hides the badge, so the footer can say whether edits
        // were discarded.
        var edited = EditedBadge.IsVisible;
        LoadDefaultContent(edited ? "已按当前模板重新生成（刚才的手工修改已丢弃）。" : "内容本来就是模板生成的结果。");
    }

    private async void OnSaveAsMarkdown(object? sender, RoutedEventArgs e)
    {
        var content = ContentEditor.Text ?? string.Empty;
        if (string.IsNullOrWhiteSpace(content))
        {
            FooterStatusText.Text = "没有可保存的内容。";
            return;
        }

        var provider = GetTopLevel(this)?.StorageProvider;
        if (provider == null)
        {
            FooterStatusText.Text = "文件选择器不可用。";
            return;
        }

        // Falls back to a fixed label when there is no view model or no case id.
        var caseId = Vm?.CurrentCaseId ?? "计算结果";
        var file = await provider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = "保存计算结果（Markdown）",
            SuggestedFileName = $"计算结果-{caseId}.md",
            DefaultExtension = "md",
            FileTypeChoices =
            [
                new FilePickerFileType("Markdown (*.md)") { Patterns = ["*.md"] },
                new FilePickerFileType("文本文件 (*.txt)") { Patterns = ["*.txt"] }
            ]
        });

        // A null result means the picker was cancelled; nothing is written and the footer is left
        // as it was.
        if (file == null)
        {
            return;
        }

        try
        {
            // Disposal runs in reverse order: the writer flushes first, then the stream closes.
            await using var stream = await file.OpenWriteAsync();
            // `UTF8Encoding(false)` writes no byte-order mark.
            await using var writer = new StreamWriter(stream, new UTF8Encoding(false));
            await writer.WriteAsync(content);
            FooterStatusText.Text = $"已另存为：{file.Path.LocalPath}";
        }
        catch (Exception ex)
        {
            FooterStatusText.Text = $"保存失败：{ex.Message}";
        }
    }

    private async void OnCopyContent(object? sender, RoutedEventArgs e)
    {
        var content = ContentEditor.Text ?? string.Empty;
        if (string.IsNullOrWhiteSpace(content))
        {
            FooterStatusText.Text = "没有可复制的内容。";
            return;
        }

        var clipboard = GetTopLevel(this)?.Clipboard;
        if (clipboard == null)
        {
            FooterStatusText.Text = "剪贴板不可用。";
            return;
        }

        await clipboard.SetTextAsync(content);
        FooterStatusText.Text = $"已复制 Markdown（{content.Length} 字符），可直接贴进 Typora / 公众号 / Word。";
    }

    // ---- 数据发送核对清单（员工发送前的肉眼门禁）----

    private void BuildChecks()
    {
        // Without a view model, the previous rows stay in place.
        var vm = Vm;
        if (vm == null)
        {
            return;
        }

        var rows = new System.Collections.Generic.List<ResultCheckRow>();

        if (vm.IsResultStale)
        {
            rows.Add(new ResultCheckRow(false, "结果需要更新", "请重算", "录入数据已修改，请回前页点「简单计算」"));
        }

        // 1. 当事人要素是否填齐（空姓名 / 未填交通方式 / 未填事故责任 都会让结算失真）
        var unfilled = vm.Parties.Count(p => string.IsNullOrWhiteSpace(p.Name) || p.Transport.Value == 0 || p.Liability.Value == 0);
        rows.Add(new ResultCheckRow(unfilled == 0,
            "当事人要素",
            $"{vm.Parties.Count} 方",
            unfilled == 0 ? "姓名 / 交通方式 / 事故责任均已填写" : $"有 {unfilled} 方要素未填全，请回当事人页补齐"));

        // 2. 赔偿比例合计（新文档的先决条件「合计 100%」，且直接决定超出部分的分担结果）
        var ratioSum = vm.LiabilityRatioSum;
        // Exact decimal comparison, so 99.99 fails the check.
        var ratioOk = ratioSum == 100m;
        rows.Add(new ResultCheckRow(ratioOk,
            "赔偿比例合计",
            $"{ratioSum:0.##}%",
            ratioOk ? "各方比例之和正好 100%" : "应为 100%（不含仅针对自身的比例），否则超出交强险部分的分担结果不可用"));

        // 3. 适用的交强险限额标准
        var standard = vm.SelectedStandard.Text;
        // Splits at the first space: "A B C" gives name "A" and detail "B C". With no space, or a
        // space at index 0, the whole text becomes the name.
        var standardDelimiter = standard.IndexOf(' ');
        var standardName = standardDelimiter > 0 ? standard[..standardDelimiter] : standard;
        var standardSub = standardDelimiter > 0 ? standard[(standardDelimiter + 1)..] : string.Empty;
        // This row is informational and always passes.
        rows.Add(new ResultCheckRow(true,
            "交强险限额标准",
            standardName,
            standardSub.Length > 0 ? $"{standardSub}｜死亡伤残 / 医疗 / 财产" : "有责 / 无责分别取对应分项上限"));

        var settlement = vm.LastSettlement;
        if (settlement == null)
        {
            rows.Add(new ResultCheckRow(false, "计算结果", "—", "尚未重算，请先在当事人页录入损失金额"));
            // `hasResult: false` leaves the footer text unchanged.
            ApplyCheckRows(rows, hasResult: false);
            return;
        }

        rows.Add(new ResultCheckRow(true, "各方损失总计", Money.FormatGrouped(settlement.TotalLoss), "含「交强险项目外费用」"));
        rows.Add(new ResultCheckRow(true, "交强险赔付合计", Money.FormatGrouped(settlement.TotalInsurance), "限额内足额赔付，不按责任比例打折"));
        rows.Add(new ResultCheckRow(true, "超出交强险按责任分担", Money.FormatGrouped(settlement.RemainingPool),
            settlement.HasLiabilityShare ? "已按各方赔偿比例二次分担" : "全部损失已被交强险覆盖，无需再分担"));

        // 4. 收付抵平校验（各方 Net 之和应为 0），异常就是台账/录入数据问题
        var netSum = settlement.Parties.Sum(p => p.Net);
        rows.Add(new ResultCheckRow(netSum == 0m,
            "收付抵平核对",
            Money.Format(netSum),
            netSum == 0m ? "各方应收应付互相抵消，结算闭合" : "存在尾差，请复核分项金额"));

        rows.Add(new ResultCheckRow(!vm.HasUnsavedChanges,
            "案件保存状态",
            vm.HasUnsavedChanges ? "未保存" : "已保存",
            vm.HasUnsavedChanges ? "当前改动还没落库，发送前建议先保存" : "案件数据与库内一致"));

        // Differs once the case is recalculated while an edited body was kept.
        var defaultStale = !string.Equals(_defaultContent, vm.SimpleReport, StringComparison.Ordinal);
        rows.Add(new ResultCheckRow(!defaultStale,
            "正文时效",
            defaultStale ? "已变化" : "最新",
            defaultStale ? "案件重算过了，点「恢复默认内容」载入最新结果（会丢弃当前修改）" : "与当前计算结果一致"));

        ApplyCheckRows(rows, hasResult: true);
    }

    private void ApplyCheckRows(System.Collections.Generic.IReadOnlyList<ResultCheckRow> rows, bool hasResult)
    {
        // The failure count includes the stale-result and missing-result rows.
        CheckList.ItemsSource = rows;
        var failed = rows.Count(r => !r.Ok);
        CheckSummaryText.Text = failed == 0 ? "核对通过" : $"{failed} 项待确认";
        CheckSummaryText.Foreground = Brush.Parse(failed == 0 ? "#15803D" : "#B45309");
        CheckSummaryBadge.Background = Brush.Parse(failed == 0 ? "#DCFCE7" : "#FEF3C7");

        // When a result exists, this footer replaces any message set just before by
        // `LoadDefaultContent`.
        if (hasResult)
        {
            FooterStatusText.Text = failed == 0
                ? "核对通过，可以发送打印。"
                : $"有 {failed} 项待确认，建议逐项核对后再发送。";
        }
    }

    // ---- 发送打印（新流程：预览站 → 确认 → 公司印表机 → 审计留痕）----

    private async void OnSendPrint(object? sender, RoutedEventArgs e)
    {
        if (Vm is not { } vm)
        {
            return;
        }

        // When the result is stale, an edited body blocks printing. An unedited body is
        // regenerated and printing continues with the new text.
        if (vm.IsResultStale)
        {
            if (EditedBadge.IsVisible)
            {
                FooterStatusText.Text = "正文可能已过期，未打印。";
                await MessageDialog.ShowAsync(this, "发送打印", "录入数据已修改，当前正文可能已过期。\n请先「恢复默认内容」载入最新结果，确认无误后再打印。");
                return;
            }

            LoadDefaultContent("已按最新数据重新生成。");
        }

        var content = ContentEditor.Text ?? string.Empty;
        // The callback shows progress in the footer during the flow, and the string returned at
        // the end replaces it.
        FooterStatusText.Text = await SimpleResultPrintFlow.RunAsync(
            this,
            vm,
            content,
            text => FooterStatusText.Text = text,
            OpenPrintStationSettingsInMainWindow);
    }

    private void OpenPrintStationSettingsInMainWindow()
    {
        // The settings page opens only when the owner is a `MainWindow`; otherwise nothing
        // happens.
        if (Owner is MainWindow main)
        {
            main.ShowPrintStationSettingsPage();
        }
    }

    private void UpdateStationStatus()
    {
        if (StationStatusText == null)
        {
            return;
        }

        // Settings are reloaded on each call, so a URL changed elsewhere shows up on the next
        // activation.
        var settings = AppSettings.Load();
        StationStatusText.Text = string.IsNullOrWhiteSpace(settings.PrintStationUrl)
            ? "打印站：未配置（到「配置信息」中设置）"
            : $"打印站：{settings.PrintStationUrl}";
    }

    private async void OnWebPrint(object? sender, RoutedEventArgs e)
    {
        // The license is checked before any file is written.
        if (!LicenseGuard.Ensure(LicenseCapability.Print, out var licenseReason))
        {
            await MessageDialog.ShowAsync(this, "Web 打印", licenseReason);
            return;
        }

        var htmlPath = WriteHtmlOrReport();
        if (htmlPath == null)
        {
            return;
        }

        // If direct printing fails, the HTML is opened in the browser and both messages are shown
        // together.
        if (PrintService.TryPrint(htmlPath, out var message))
        {
            FooterStatusText.Text = message;
            return;
        }

        PrintService.OpenInBrowser(htmlPath, out var openMessage);
        FooterStatusText.Text = $"{message} {openMessage}";
    }

    /// <summary>
    /// Returns the written HTML path, or null after putting the reason in the footer.
    /// </summary>
    private string? WriteHtmlOrReport()
    {
        var content = ContentEditor.Text ?? string.Empty;
        if (string.IsNullOrWhiteSpace(content))
        {
            FooterStatusText.Text = "没有可打印的内容。";
            return null;
        }

        try
        {
            var caseId = Vm?.CurrentCaseId ?? "计算结果";
            return PrintService.WritePrintableHtml(content,
                $"交通事故损害赔偿计算结果-{caseId}",
                $"计算结果-{caseId}");
        }
        catch (Exception ex)
        {
            FooterStatusText.Text = $"生成打印文件失败：{ex.Message}";
            return null;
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

    private void OnWindowKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            // Escape is marked handled, then the window closes.
            e.Handled = true;
            Close();
        }
    }

    private void OnClose(object? sender, RoutedEventArgs e)
    {
        Close();
    }
}
