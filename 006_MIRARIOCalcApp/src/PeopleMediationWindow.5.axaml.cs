/*
 * Runs the people's mediation agreement editor window. It builds a view model from the case
 * editor's model and redraws the agreement preview from it, with a short debounce when the source
 * data changes. It sends the preview's per-block edits and resets back to that model. Any focus or
 * click inside a party's area makes that party the active one. The footer and dialogs report
 * status for copying, web printing and save-and-print, which check the license and required fields
 * first. It also opens the other case-file document windows as modal dialogs.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using MIRARIO.Calc.App.Controls;
using MIRARIO.Calc.App;
using MIRARIO.Calc.App.Services;
using MIRARIO.Calc.App.Services.Print;
using MIRARIO.Calc.App.ViewModels;
using MIRARIO.Calc.Core.Documents;
using MIRARIO.Calc.App.Features.Documents;
using MIRARIO.Calc.App.Licensing;

namespace MIRARIO.Calc.App;

/// <summary>
/// 人民调解协议书制作窗口。
///
/// 左侧：案卷联动条、当事人、争议事实与补充协议；
/// 右侧：协议正文预览，底部「保存并打印」。
/// </summary>
public partial class PeopleMediationWindow : Window
{
    /// <summary>
    /// Null until Initialize runs, so every handler below returns early or does nothing when it is
    /// unset.
    /// </summary>
    private ViewModels.MediationWindowViewModel? _vm;
    private readonly DispatcherTimer _debounce;

    public PeopleMediationWindow()
    {
        InitializeComponent();

        // Debounces source changes so that a burst of edits causes one preview rebuild instead of
        // one per keystroke.
        _debounce = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(220) };
        // The timer stops itself before rebuilding, so it fires once per burst rather than every
        // 220 ms.
        _debounce.Tick += (_, _) => { _debounce.Stop(); ApplyPreview(); };

        // 统一捕获：任何控件获焦/按下 → 沿视觉树找到所属当事人并设为当前一方。
        AddHandler(InputElement.GotFocusEvent, OnAnyGotFocus,
            RoutingStrategies.Bubble, handledEventsToo: true);
        // Uses Tunnel with handledEventsToo so a press still reaches the handler when the child
        // control that was clicked marks the event handled.
        AddHandler(InputElement.PointerPressedEvent, OnAnyPointerPressed,
            RoutingStrategies.Tunnel, handledEventsToo: true);

        // 预览交互
        Preview.BlockEdited += OnBlockEdited;
        Preview.ResetRequested += OnBlockReset;
    }

    /// <summary>
    /// Must be called before the window opens. It draws a first preview right away, before OnOpened
    /// runs the async initialization.
    /// </summary>
    public void Initialize(CaseEditorViewModel caseViewModel)
    {
        _vm = new MediationWindowViewModel(caseViewModel);
        DataContext = _vm;

        _vm.SourceChanged += OnSourceChanged;
        CaseBadge.Text = caseViewModel.CurrentCaseId == null
            ? "草稿（正在入库）"
            : $"案件 {caseViewModel.CurrentCaseId}";

        ApplyPreview();
    }

    /// <summary>
    /// After async initialization the badge shows the case id only when it is non-empty; otherwise
    /// it shows the draft label.
    /// </summary>
    protected override async void OnOpened(EventArgs e)
    {
        base.OnOpened(e);
        if (_vm != null) await _vm.InitializeAsync();
        CaseBadge.Text = _vm?.Case.CurrentCaseId is { Length: > 0 } id
            ? $"案件 {id}"
            : "草稿（未入库）";
        ApplyPreview();
    }

    protected override void OnClosed(EventArgs e)
    {
        base.OnClosed(e);
        // Stopping the timer and unsubscribing keeps a pending tick or a late source change from
        // rebuilding the preview after the window has closed.
        _debounce.Stop();
        if (_vm != null)
        {
            _vm.SourceChanged -= OnSourceChanged;
        }
        _vm?.StopWatching();
    }

    // ----- 预览刷新 -----

    private void OnSourceChanged(object? sender, EventArgs e)
    {
        // Stop then Start restarts the 220 ms wait on every change. For changes at 0, 100 and 200
        // ms, a single rebuild happens at about 420 ms.
        _debounce.Stop();
        _debounce.Start();
    }

    private void ApplyPreview()
    {
        if (_vm == null) return;
        // The model is refreshed first so that Document, PreviewRows and StatusText all describe
        // the same state. With no document yet, the preview shows an empty state. The footer
        // prefers StatusText and falls back to InitSummary.
        _vm.Refresh();

        if (_vm.Document == null)
        {
            Preview.SetEmptyState("尚未生成协议正文",
                _vm.IsInitializing ? "正在计算…" : _vm.StatusText);
        }
        else
        {
            Preview.SetRows(_vm.PreviewRows, true);
        }
        FooterText.Text = string.IsNullOrWhiteSpace(_vm.StatusText)
            ? _vm.InitSummary
            : _vm.StatusText;
    }

    // ----- 预览交互 -----

    private void OnBlockEdited(object? sender, BlockEditedEventArgs e)
    {
        if (_vm == null) return;
        var changed = _vm.SetBlockText(e.Key, e.Text);
        // The row is redrawn even when SetBlockText reports no change, so the preview always shows
        // the model's text for that key. Only a real change updates the footer.
        RefreshPreviewRow(e.Key);
        if (!changed) return;

        FooterText.Text = e.WasLinked
            ? "此段已改为人工文字，不再随要素联动（改了当事人/金额或重算都不会覆盖它）；点该段左边的 ↺ 可回到自动生成。"
            : "该段已修改（模板文字，不涉及要素联动）。";
    }

    private void RefreshPreviewRow(string key)
    {
        if (_vm == null) return;

        var row = _vm.PreviewRows.FirstOrDefault(r => r.Key == key);
        // Replaces just the one row when possible. It rebuilds every row when the key is not
        // found, when the model and the view hold different row counts, or when ReplaceRow returns
        // false.
        if (row == null || _vm.PreviewRows.Count != Preview.RowKeys.Count || !Preview.ReplaceRow(row))
        {
            Preview.SetRows(_vm.PreviewRows, true);
        }

        FooterText.Text = string.IsNullOrWhiteSpace(_vm.StatusText)
            ? _vm.InitSummary
            : _vm.StatusText;
    }

    private void OnBlockReset(object? sender, BlockResetEventArgs e)
    {
        if (_vm == null) return;
        // The row is redrawn only when ResetBlock reports that something was actually reset.
        if (_vm.ResetBlock(e.Key))
        {
            RefreshPreviewRow(e.Key);
        }
    }

    private async void OnResetAllEdits(object? sender, RoutedEventArgs e)
    {
        // Does nothing when there are no manual edits. Otherwise it asks for confirmation and
        // states how many edits will be discarded.
        if (_vm == null || !_vm.HasManualEdits) return;
        if (!await MessageDialog.ConfirmAsync(this, "恢复全部自动生成",
                $"将丢弃正文里的 {_vm.ManualEditCount} 处人工修改，正文回到完全由要素生成。\n（补充协议不受影响）\n继续吗？",
                "恢复", "取消")) return;

        _vm.ResetAllEdits();
        ApplyPreview();
        FooterText.Text = "已恢复为自动生成。";
    }

    /// <summary>在当前窗口任何位置获焦/按下时，把当前当事人定位到对应一方。</summary>
    private void OnAnyGotFocus(object? sender, RoutedEventArgs e) =>
        ActivatePartyOf(e.Source);

    private void OnAnyPointerPressed(object? sender, PointerPressedEventArgs e) =>
        ActivatePartyOf(e.Source);

    /// <summary>沿视觉树向上找到带 DataContext=PartyRow 的容器并激活。</summary>
    private void ActivatePartyOf(object? source)
    {
        if (_vm == null) return;
        if (source is not Control start) return;
        // Walks up from the event source, and the nearest ancestor whose DataContext is a PartyRow
        // wins. If none is found before the root, the active party stays as it was.
        Visual? cur = start;
        while (cur != null)
        {
            if (cur is Control c && c.DataContext is PartyRow row)
            {
                _vm.SetActiveParty(row);
                return;
            }
            cur = cur.GetVisualParent();
        }
    }

    private void OnPartyTabPressed(object? sender, PointerPressedEventArgs e)
    {
        if (_vm == null) return;
        if (sender is Border { Tag: PartyRow row })
        {
            _vm.SetActiveParty(row);
            // 把焦点移到该方的第一个输入框。
            var firstInput = this.GetVisualDescendants()
                .OfType<TextBox>()
                .FirstOrDefault(t => ReferenceEquals(t.DataContext, row));
            firstInput?.Focus();
        }
    }

    private void OnToggleOptional(object? sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: PartyRow row })
        {
            row.ToggleOptional();
        }
    }

    /// <summary>一键展开/收起全部当事人的「选填」区。</summary>
    private void OnToggleAllOptional(object? sender, RoutedEventArgs e)
    {
        if (_vm == null) return;

        // If any party is collapsed, all are expanded; only when every party is expanded are all
        // collapsed. For example, with three parties and one collapsed, all three expand and the
        // button then offers to collapse.
        var anyCollapsed = _vm.Parties.Any(p => !p.OptionalExpanded);
        foreach (var p in _vm.Parties)
        {
            p.OptionalExpanded = anyCollapsed;
        }
        ExpandAllOptionalButton.Content = anyCollapsed ? "收起全部选填" : "展开全部选填";
    }

    private void OnRegenerateFacts(object? sender, RoutedEventArgs e)
    {
        _vm?.RegenerateFacts();
        ApplyPreview();
    }

    private void OnRestoreFacts(object? sender, RoutedEventArgs e)
    {
        _vm?.RestoreFacts();
        ApplyPreview();
    }

    /// <summary>制作案卷文书：列出案卷文书目录，尚未实现的条目置灰。</summary>
    private void OnOpenCaseFileDocuments(object? sender, RoutedEventArgs e)
    {
        if (_vm == null || sender is not Control anchor) return;

        // The menu is rebuilt on every click from the catalog. Unavailable entries are disabled
        // and labeled as not yet built.
        var menu = new MenuFlyout();
        foreach (var doc in DocumentService.CaseFileCatalog)
        {
            var item = new MenuItem
            {
                Header = doc.IsAvailable ? doc.Title : $"{doc.Title}（制作界面待实现）",
                Tag = doc.Key,
                IsEnabled = doc.IsAvailable,
                FontSize = 12.5
            };
            item.Click += OnCaseFileDocumentSelected;
            menu.Items.Add(item);
        }
        menu.ShowAt(anchor);
    }

    private async void OnCaseFileDocumentSelected(object? sender, RoutedEventArgs e)
    {
        if (_vm == null || sender is not MenuItem { Tag: string key }) return;

        // Four keys open a modal editor bound to the same case and return once it closes. Any
        // other key falls through to a message that names the catalog title, or the raw key if the
        // title is missing.
        if (key == "acceptanceForm")
        {
            var window = new ReceiptWindow();
            window.Initialize(_vm.Case);
            await window.ShowDialog(this);    // 模态打开回执编辑窗口
            return;
        }
        if (key == "mediationApplication")
        {
            var window = new ApplicationWindow();
            window.Initialize(_vm.Case);
            await window.ShowDialog(this);
            return;
        }
        if (key == "mediationRecord")
        {
            var window = new RecordWindow();
            window.Initialize(_vm.Case);
            await window.ShowDialog(this);
            return;
        }
        if (key == "rightsNotice")
        {
            var window = new RightsNoticeWindow();
            window.Initialize(_vm.Case);
            await window.ShowDialog(this);
            return;
        }

        var name = DocumentService.CaseFileCatalog
            .FirstOrDefault(t => t.Key == key)?.Title ?? key;
        await MessageDialog.ShowAsync(this, "案卷文书",
            $"「{name}」的制作界面还没落地。\n\n" +
            "目前已完成受理登记表、调解申请书、调解笔录与权利义务告知书，其余文书按同一套做法逐个补齐。");
    }

    private async void OnRetryInitialize(object? sender, RoutedEventArgs e)
    {
        if (_vm == null) return;
        // Re-runs initialization, for example after a failed first attempt, then refreshes the
        // badge and the preview in the same way as OnOpened.
        await _vm.InitializeAsync();
        CaseBadge.Text = _vm.Case.CurrentCaseId is { Length: > 0 } id
            ? $"案件 {id}"
            : "草稿（未入库）";
        ApplyPreview();
    }

    private async void OnCopyText(object? sender, RoutedEventArgs e)
    {
        if (_vm?.Document == null)
        {
            FooterText.Text = "还没有可复制的正文。";
            return;
        }

        // The clipboard can be unavailable when there is no top level or the platform has no
        // clipboard; that case is reported in the footer.
        var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
        if (clipboard == null)
        {
            FooterText.Text = "当前环境不支持剪贴板。";
            return;
        }

        await clipboard.SetTextAsync(_vm.Document.PlainText);
        FooterText.Text = "协议正文（纯文本）已复制，可直接粘贴到 Word/WPS。";
    }

    private async void OnWebPrint(object? sender, RoutedEventArgs e)
    {
        if (_vm == null) return;
        // Checks run in order: print license, then an existing document, then required fields.
        // Only the first failure is shown.
        if (!LicenseGuard.Ensure(LicenseCapability.Print, out var errorLicense))
        {
            await MessageDialog.ShowAsync(this, "Web打印", errorLicense);
            return;
        }
        if (_vm.Document == null)
        {
            await MessageDialog.ShowAsync(this, "Web打印", "还没有可打印的正文，请先完成计算。");
            return;
        }
        if (_vm.HasMissingRequired)
        {
            await ShowMissingAsync("Web打印");
            return;
        }

        try
        {
            var html = PeopleMediationHtml.ToPrintableHtml(_vm.Document);
            var path = PrintService.WriteHtml(html, $"人民调解协议书-{_vm.Document.Number}");

            // If direct printing fails, the HTML file is opened in a browser, and the footer
            // combines both messages.
            if (PrintService.TryPrint(path, out var message))
            {
                FooterText.Text = message;
            }
            else
            {
                PrintService.OpenInBrowser(path, out var fallback);
                FooterText.Text = $"{message} {fallback}";
            }
        }
        catch (Exception ex)
        {
            // Any exception thrown while building or writing the HTML ends up in the footer
            // instead of a dialog.
            FooterText.Text = $"生成打印文件失败：{ex.Message}";
        }
    }

    private async void OnSaveAndPrint(object? sender, RoutedEventArgs e)
    {
        if (_vm == null) return;

        // This path checks the document-generation capability rather than the print capability
        // used by OnWebPrint.
        if (!LicenseGuard.Ensure(LicenseCapability.GenerateDocument, out var errorLicense))
        {
            await MessageDialog.ShowAsync(this, "保存并打印", errorLicense);
            return;
        }

        if (_vm.HasMissingRequired)
        {
            await ShowMissingAsync("保存并打印");
            return;
        }

        // Generate returns null on failure, and its message is then shown in a dialog. The preview
        // is rebuilt either way so it reflects the state after generation.
        var path = _vm.Generate(out var message);
        ApplyPreview();

        if (path == null)
        {
            await MessageDialog.ShowAsync(this, "保存并打印", message);
            return;
        }
        FooterText.Text = message;

        var markdown = _vm.Document?.ToPrintMarkdown() ?? string.Empty;
        var settings = AppSettings.Load();
        // The print job id falls back from the case id to the document number, then to an empty
        // string. Progress callbacks update the footer until the final combined message replaces
        // it.
        var flowStatus = await SimpleResultPrintFlow.PrintContentAsync(
            this,
            _vm.Case.CurrentCaseId ?? _vm.Document?.Number ?? string.Empty,
            markdown,
            settings,
            status => FooterText.Text = status,
            templateId: "zh-mediation-agreement");
        FooterText.Text = $"{message} {flowStatus}";
    }

    private async Task ShowMissingAsync(string title)
    {
        if (_vm == null) return;
        // The join separator plus the leading bullet give one item per line. For two fields A and
        // B the text reads "· A\n· B".
        var owner = string.Join("\n· ", _vm.MissingRequired);
        await MessageDialog.ShowAsync(this, title,
            $"以下必填项还没填，不能出文：\n\n· {owner}\n\n补齐后再点，避免把空白字段送进打印机。");
    }

    private void OnTitleBarPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Only a left-button press starts a window drag.
        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
        {
            BeginMoveDrag(e);
        }
    }

    private void OnWindowKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            // Marked handled so Escape goes no further before the window closes.
            e.Handled = true;
            Close();
        }
    }

    private void OnClose(object? sender, RoutedEventArgs e) => Close();
}
