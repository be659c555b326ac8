/*
 * Shows a people's mediation agreement generated from a shared case model. Single paragraphs can
 * be edited by hand or reset to the generated text, and edits made in a party table are mirrored
 * back into the case's party rows. Initialize must run before the window opens: it builds the
 * MediationWindowViewModel, subscribes to its SourceChanged event and loads the party editor, and
 * OnOpened then starts watching and awaits initialization. Source changes and party edits both
 * restart one 220 ms timer whose tick calls ApplyPreview, so the text is rebuilt only after input
 * pauses. The copy, print, save and cloud-upload actions each check their own preconditions before
 * acting.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using MIRARIO.Calc.App.Controls;
using MIRARIO.Calc.App.Features.Documents;
using MIRARIO.Calc.App.Licensing;
using MIRARIO.Calc.App.Services;
using MIRARIO.Calc.App.Services.Print;
using MIRARIO.Calc.App.ViewModels;
using MIRARIO.Calc.Core.Documents;

namespace MIRARIO.Calc.App;

/// <summary>
/// 人民调解协议书窗口。
///
/// 重算链路复用 <see cref="MediationWindowViewModel"/>，正文按段落显示在预览面板里；
/// 单段可人工修改，也可恢复为自动生成。当事人表里的改动会写回案件行。
/// </summary>
public partial class PeopleMediationWindow : Window
{
    /// <summary>
    /// Stays null until Initialize runs, and nearly every handler returns early on null, so a
    /// window opened without Initialize shows and does nothing.
    /// </summary>
    private MediationWindowViewModel? _vm;
    /// <summary>
    /// One shared timer; calling Stop then Start restarts the full interval, so each new change
    /// pushes the recalculation back again.
    /// </summary>
    private readonly DispatcherTimer _debounce;
    /// <summary>
    /// Replaced in Initialize; a draft without a case id keeps a fresh instance that is never
    /// loaded from or saved to PartyStore.
    /// </summary>
    private PartyCaseSettings _partySettings = new();
    private PartyEditorViewModel? _partyModel;
    private bool _mirroring;  // 当事人表 → 案件行的同步期间不回推，避免抖动
    private bool _publishing;  // 文书云预览的上传期间不重复点击

    /// <summary>可回写案件行的当事人字段。</summary>
    private static readonly string[] IdentityKeys = ["name", "gender", "nationality", "birthDate", "identity", "agent", "other"];

    public PeopleMediationWindow()
    {
        InitializeComponent();
        _debounce = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(220) };
        // The tick stops the timer before refreshing, so ApplyPreview runs once per pause rather
        // than every 220 ms.
        _debounce.Tick += (_, _) => { _debounce.Stop(); ApplyPreview(); };
        PartyEditor.Changed += (_, _) => OnPartyEditorChanged();
        Preview.BlockEdited += OnBlockEdited;
        Preview.ResetRequested += OnBlockReset;
    }

    /// <summary>由制作界面调用：注入共享案件模型并启动联动。</summary>
    public void Initialize(CaseEditorViewModel caseViewModel)
    {
        ArgumentNullException.ThrowIfNull(caseViewModel);
        _vm = new MediationWindowViewModel(caseViewModel);
        DataContext = _vm;
        // Paired with the unsubscription in OnClosed, so a closed window no longer reacts to case
        // edits.
        _vm.SourceChanged += OnSourceChanged;

        // Provisional badge; OnOpened rewrites it after InitializeAsync, when a case id may have
        // been assigned.
        CaseBadge.Text = caseViewModel.CurrentCaseId is null
            ? "草稿（正在入库）"
            : "案件 " + caseViewModel.CurrentCaseId;

        // 当事人主体：按本次案件投影成一行行，改动直写案件行。
        var record = caseViewModel.BuildCurrentRecord();
        // Settings are only fetched from the store when a case id exists, matching
        // PersistPartySettings, which also skips saving without one.
        _partySettings = string.IsNullOrEmpty(caseViewModel.CurrentCaseId) ? new PartyCaseSettings() : PartyStore.Ensure(caseViewModel.CurrentCaseId!);
        _partyModel = new PartyEditorViewModel
        {
            // 仅这些字段可回写案件。
            CaseWritableKeys = new HashSet<string>(IdentityKeys, StringComparer.Ordinal),
            FooterHint = "这里改的会直接写回案件（主界面与导出清单同步生效）；年龄由出生日期自动推算。",
        };
        // The layout path may be null when no template is found; the party table still loads from
        // the record and settings.
        _partyModel.Load(record, "zh-mediation-agreement", _partySettings, ResolvePartyLayoutPath());
        _partyModel.PersistRequested = PersistPartySettings;
        PartyEditor.DataContext = _partyModel;
        // Renders once immediately so the panel is not blank while waiting for OnOpened.
        ApplyPreview();
    }

    /// <summary>
    /// 为当事人表取当前模板的版式路径。
    ///
    /// 按当前案件（或设置里）的地区从模板目录自取一份版式，单独喂给当事人表面板。
    /// 取不到版式时返回 null——不影响正文。
    /// </summary>
    private string? ResolvePartyLayoutPath()
    {
        try
        {
            // Any exception from locating roots or loading the template falls to the catch and
            // yields null.
            var roots = TemplateLocations.ResolveRoots("zh-mediation-agreement");
            if (roots.Count == 0) return null;
            // Region comes from the current case record, then from app settings, then an empty
            // string.
            var region = _vm?.Case.BuildCurrentRecord().RegionCode
                         ?? AppSettings.Load().RegionCode ?? string.Empty;
            return new Rendering.TemplateStore(roots)
                .Load("zh-mediation-agreement", null, region).LayoutPath;
        }
        catch { return null; }
    }

    private void PersistPartySettings()
    {
        if (_partyModel is null) return;
        var caseId = _vm?.Case.CurrentCaseId;
        if (string.IsNullOrEmpty(caseId)) return;
        PartyStore.Save(caseId, _partyModel.Settings);
    }

    // 当事人表 → 案件行：协议里改了当事人，主界面与导出清单同步生效。
    private void OnPartyEditorChanged()
    {
        // ReloadValues below can raise the editor's Changed event again; the flag makes that
        // nested call return at once instead of looping.
        if (_vm is null || _partyModel is null || _mirroring) return;
        _mirroring = true;
        try
        {
            foreach (var entry in _partyModel.Entries)
            {
                // Entries are matched to case rows by Seq; an entry with no matching row is
                // skipped.
                var row = _vm.Parties.FirstOrDefault(p => p.Seq == entry.Seq);
                if (row is null) continue;
                // A null incoming name is stored as an empty string; the other fields take the
                // value as passed.
                SetIfChanged(entry.Value("name"), row.Name, v => row.Name = v ?? string.Empty);
                SetIfChanged(entry.Value("gender"), row.Gender, v => row.Gender = v);
                SetIfChanged(entry.Value("nationality"), row.Nation, v => row.Nation = v);
                SetIfChanged(entry.Value("birthDate"), row.BirthDate, v => row.BirthDate = v);
                SetIfChanged(entry.Value("identity"), row.IdCard, v => row.IdCard = v);
                SetIfChanged(entry.Value("contact"), row.Phone, v => row.Phone = v);
                SetIfChanged(entry.Value("address"), row.Address, v => row.Address = v);
                SetIfChanged(entry.Value("age"), row.Age, v => row.Age = v);
                SetIfChanged(entry.Value("agent"), row.Agent, v => row.Agent = v);
                SetIfChanged(entry.Value("other"), row.Other, v => row.Other = v);
            }
            // 年龄可能由出生日期推算更新；把最终值灌回表格显示。
            _partyModel.ReloadValues(ValueFromRow);
        }
        finally
        {
            // Cleared in finally so one failed write does not leave mirroring blocked for good.
            _mirroring = false;
        }
        // 和正文重算错开：逐字打字时不每键都重算，停顿 220ms 再出。
        _debounce.Stop();
        // Restarting rather than refreshing directly means a burst of keystrokes in the table
        // causes one recalculation.
        _debounce.Start();
    }

    /// <summary>
    /// Ordinal comparison avoids redundant property writes: "男" against "男" does nothing, while ""
    /// against a null current value does call apply("") because string.Equals("", null) is false.
    /// </summary>
    private static void SetIfChanged(string incoming, string current, Action<string?> apply)
    {
        if (string.Equals(incoming, current, StringComparison.Ordinal)) return;
        apply(incoming);
    }

    /// <summary>
    /// Used by ReloadValues to read the final row values back; a missing row or unknown key gives
    /// an empty string.
    /// </summary>
    private string ValueFromRow(int seq, string key)
    {
        var row = _vm?.Parties.FirstOrDefault(p => p.Seq == seq);
        if (row is null) return string.Empty;
        return key switch
        {
            "name" => row.Name ?? string.Empty,
            "gender" => row.Gender ?? string.Empty,
            "nationality" => row.Nation ?? string.Empty,
            "birthDate" => row.BirthDate ?? string.Empty,
            "identity" => row.IdCard ?? string.Empty,
            "contact" => row.Phone ?? string.Empty,
            "address" => row.Address ?? string.Empty,
            "age" => row.Age ?? string.Empty,
            "agent" => row.Agent ?? string.Empty,
            "other" => row.Other ?? string.Empty,
            _ => string.Empty,
        };
    }

    /// <summary>
    /// The order matters: size to the owner, start watching, await initialization, then update the
    /// badge and preview with the initialized state.
    /// </summary>
    protected override async void OnOpened(EventArgs e)
    {
        base.OnOpened(e);
        WindowSizing.FitToOwner(this);
        _vm?.StartWatching();
        if (_vm is not null) await _vm.InitializeAsync();
        CaseBadge.Text = _vm?.Case.CurrentCaseId is { Length: > 0 } id ? "案件 " + id : "草稿（未入库）";
        ApplyPreview();
    }

    /// <summary>
    /// Stopping the timer keeps a pending tick from calling ApplyPreview after close.
    /// </summary>
    protected override void OnClosed(EventArgs e)
    {
        base.OnClosed(e);
        _debounce.Stop();
        if (_vm is not null) _vm.SourceChanged -= OnSourceChanged;
        _vm?.StopWatching();
    }

    // 要素变了就把定时器推后：连续输入期间不出预览，停下来 220ms 再算。
    private void OnSourceChanged(object? sender, EventArgs e)
    {
        _debounce.Stop();
        _debounce.Start();
    }

    private void ApplyPreview()
    {
        if (_vm is null) return;
        // Refresh runs first so Document, PreviewRows and StatusText are current before they are
        // read.
        _vm.Refresh();

        if (_vm.Document is null)
        {
            // While initializing, the subtitle shows a calculating hint; otherwise it shows the
            // view model's status text.
            Preview.SetEmptyState("尚未生成协议正文",
                _vm.IsInitializing ? "正在计算…" : _vm.StatusText);
        }
        else
        {
            Preview.SetRows(_vm.PreviewRows, true);
        }

        // Status text takes priority; the initialization summary is the fallback when status is
        // blank.
        FooterText.Text = string.IsNullOrWhiteSpace(_vm.StatusText)
            ? _vm.InitSummary : _vm.StatusText;
    }

    // ---- 单段修改（当场生效）----

    private void OnBlockEdited(object? sender, BlockEditedEventArgs e)
    {
        if (_vm is null) return;
        // The row is refreshed even when nothing changed, so the panel always shows what the view
        // model now holds.
        var changed = _vm.SetBlockText(e.Key, e.Text);
        RefreshPreviewRow(e.Key);

        if (!changed) return;
        // WasLinked picks the message: linked paragraphs are warned that they stop following the
        // case data.
        FooterText.Text = e.WasLinked
            ? "此段已改为人工文字，不再随要素联动（改了当事人/金额或重算都不会覆盖它）；点该段左边的 ↺ 可回到自动生成。"
            : "该段已修改（模板文字，不涉及要素联动）。";
    }

    /// <summary>只更新被改的那一行，不重建整个面板（重建会丢光标和选区）。</summary>
    private void RefreshPreviewRow(string key)
    {
        if (_vm is null) return;
        var row = _vm.PreviewRows.FirstOrDefault(r => r.Key == key);
        // Falls back to a full rebuild when the key has no row, the counts differ (say 12
        // view-model rows against 11 panel keys), or ReplaceRow reports failure.
        if (row is null || _vm.PreviewRows.Count != Preview.RowKeys.Count || !Preview.ReplaceRow(row))
        {
            // 仅在结构真变、无法原地替换（如行数变化）时才重建整个面板——重建会丢编辑容器与光标焦点。
            Preview.SetRows(_vm.PreviewRows, true);
        }
        FooterText.Text = string.IsNullOrWhiteSpace(_vm.StatusText)
            ? _vm.InitSummary : _vm.StatusText;
    }

    private void OnBlockReset(object? sender, BlockResetEventArgs e)
    {
        if (_vm is null) return;
        // A false result means there was nothing to reset, so the panel is left alone.
        if (!_vm.ResetBlock(e.Key)) return;
        RefreshPreviewRow(e.Key);
    }

    private async void OnResetAllEdits(object? sender, RoutedEventArgs e)
    {
        // Without manual edits no confirmation is shown at all.
        if (_vm is null || !_vm.HasManualEdits) return;
        var ok = await MessageDialog.ConfirmAsync(this, "恢复全部自动生成",
            $"将丢弃正文里的 {_vm.ManualEditCount} 处人工修改，正文回到完全由要素生成。\n（补充协议不受影响）\n继续吗？",
            "恢复", "取消");
        if (!ok) return;
        _vm.ResetAllEdits();
        // A full ApplyPreview is used here because many paragraphs may change at once.
        ApplyPreview();
        FooterText.Text = "已恢复为自动生成。";
    }

    private void OnRegenerateFacts(object? sender, RoutedEventArgs e)
    {
        // Both fact actions delegate to the view model and then rebuild the whole preview.
        _vm?.RegenerateFacts();
        ApplyPreview();
    }

    private void OnRestoreFacts(object? sender, RoutedEventArgs e)
    {
        _vm?.RestoreFacts();
        ApplyPreview();
    }

    /// <summary>案卷里的其它文书在这里跳出去做，本窗口只管「调解协议书」本身。</summary>
    private void OnOpenCaseFileDocuments(object? sender, RoutedEventArgs e)
    {
        // The sender is needed as the flyout's anchor; a non-Control sender shows no menu.
        if (_vm is null || sender is not Control anchor) return;
        var menu = new MenuFlyout();
        foreach (var doc in DocumentService.CaseFileCatalog)
        {
            var item = new MenuItem
            {
                Header = doc.IsAvailable ? doc.Title : doc.Title + "（制作界面待实现）",
                Tag = doc.Key,
                IsEnabled = doc.IsAvailable,
                FontSize = 12.5,
            };
            // All items share one handler, which dispatches on the Tag key.
            item.Click += OnCaseFileDocumentSelected;
            menu.Items.Add(item);
        }
        menu.ShowAt(anchor);
    }

    /// <summary>从案卷文书菜单挑一份打开对应的制作界面。</summary>
    private async void OnCaseFileDocumentSelected(object? sender, RoutedEventArgs e)
    {
        // 只处理能拿到文书标识的菜单项（非字符串 Tag 忽略）。
        if (_vm is null || sender is not MenuItem { Tag: string key }) return;
        // Each known key opens its own window modally over this one with the same case model and
        // returns when it closes; unknown keys fall through to the message below.
        if (key == "acceptanceForm")
        {
            var win = new ReceiptWindow();
            win.Initialize(_vm.Case);
            await win.ShowDialog(this);
            return;
        }
        if (key == "mediationApplication")
        {
            var win = new ApplicationWindow();
            win.Initialize(_vm.Case);
            await win.ShowDialog(this);
            return;
        }
        if (key == "mediationRecord")
        {
            var win = new RecordWindow();
            win.Initialize(_vm.Case);
            await win.ShowDialog(this);
            return;
        }
        if (key == "rightsNotice")
        {
            var win = new RightsNoticeWindow();
            win.Initialize(_vm.Case);
            await win.ShowDialog(this);
            return;
        }
        if (key == "paymentVoucher")
        {
            var win = new VoucherWindow();
            win.Initialize(_vm.Case);
            await win.ShowDialog(this);
            return;
        }
        // The title comes from the catalog when found, else the raw key.
        await MessageDialog.ShowAsync(this, "案卷文书",
            "「" + (DocumentService.CaseFileCatalog.FirstOrDefault(t => t.Key == key)?.Title ?? key) +
            "」的制作界面还没落地。\n\n" +
            "目前已完成受理登记表、调解申请书、调解笔录、权利义务告知书与赔偿凭证，其余文书按同一套做法逐个补齐。");
    }

    // ---- 操作 ----

    private async void OnRetryInitialize(object? sender, RoutedEventArgs e)
    {
        if (_vm is null) return;
        await _vm.InitializeAsync();
        // Same badge rule as OnOpened, since retrying may assign a case id.
        CaseBadge.Text = _vm.Case.CurrentCaseId is { Length: > 0 } id ? "案件 " + id : "草稿（未入库）";
        ApplyPreview();
    }

    private async void OnCopyText(object? sender, RoutedEventArgs e)
    {
        if (_vm?.Document is null)
        {
            FooterText.Text = "还没有可复制的正文。";
            return;
        }
        // The clipboard comes from the top-level and may be missing, which is reported in the
        // footer.
        var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
        if (clipboard is null)
        {
            FooterText.Text = "当前环境不支持剪贴板。";
            return;
        }
        await clipboard.SetTextAsync(_vm.Document.PlainText);
        FooterText.Text = "协议正文（纯文本）已复制，可直接粘贴到 Word/WPS。";
    }

    private async void OnWebPrint(object? sender, RoutedEventArgs e)
    {
        if (_vm is null) return;
        // On a denied licence, the reason returned in deny is shown.
        if (!LicenseGuard.Ensure(LicenseCapability.Print, out var deny))
        {
            await MessageDialog.ShowAsync(this, "Web打印", deny);
            return;
        }
        if (_vm.Document is null)
        {
            await MessageDialog.ShowAsync(this, "Web打印", "还没有可打印的正文，请先完成计算。");
            return;
        }
        if (_vm.HasMissingRequired)
        {
            await ShowMissingAsync("Web打印");
            return;
        }

        // Web 打印直接走 PrintService.TryPrint，失败时退回浏览器打开。
        try
        {
            // The HTML is written to a file named after the document number. On print failure the
            // file is opened in a browser and both messages are combined. Exceptions from writing
            // end up in the footer.
            var path = PrintService.WriteHtml(PeopleMediationHtml.ToPrintableHtml(_vm.Document), "人民调解协议书-" + _vm.Document.Number);
            if (PrintService.TryPrint(path, out var message))
            {
                FooterText.Text = message;
            }
            else
            {
                PrintService.OpenInBrowser(path, out var openMessage);
                FooterText.Text = message + " " + openMessage;
            }
        }
        catch (Exception ex)
        {
            FooterText.Text = "生成打印文件失败：" + ex.Message;
        }
    }

    private async void OnSaveAndPrint(object? sender, RoutedEventArgs e)
    {
        if (_vm is null) return;
        // Saving needs the document-generation capability, checked separately from printing.
        if (!LicenseGuard.Ensure(LicenseCapability.GenerateDocument, out var deny))
        {
            await MessageDialog.ShowAsync(this, "保存并打印", deny);
            return;
        }
        if (_vm.HasMissingRequired)
        {
            await ShowMissingAsync("保存并打印");
            return;
        }

        // Generate saves and returns null on failure. ApplyPreview follows because generation can
        // change the document and status.
        var saved = _vm.Generate(out var message);
        ApplyPreview();

        if (saved is null)
        {
            // 入库失败绝不悄悄放行打印：一份没有落地记录的协议书不能出现在纸面上。
            await MessageDialog.ShowAsync(this, "保存并打印", message);
            return;
        }

        FooterText.Text = message;

        // 先取出要打印的正文。
        var payload = _vm.Document?.ToPrintMarkdown() ?? string.Empty;
        var settings = AppSettings.Load();
        // The case id is used as the print key, falling back to the document number and then to an
        // empty string. The callback shows progress in the footer, and the final footer joins the
        // save and print messages.
        var messageResult = await SimpleResultPrintFlow.PrintContentAsync(
            this,
            _vm.Case.CurrentCaseId ?? _vm.Document?.Number ?? string.Empty,
            payload,
            settings,
            text => FooterText.Text = text,
            null,
            "zh-mediation-agreement");

        FooterText.Text = message + " " + messageResult;
    }

    private async Task ShowMissingAsync(string title)
    {
        if (_vm is null) return;
        // Each missing item becomes a bullet line, e.g. items A and B give "· A\n· B".
        var lines = "· " + string.Join("\n· ", _vm.MissingRequired);
        await MessageDialog.ShowAsync(this, title,
            "以下必填项还没填，不能出文：\n\n" + lines + "\n\n补齐后再点，避免把空白字段送进打印机。");
    }

    // ---- 文书云预览 ----

    /// <summary>
    /// 协议书 → 文书云预览：把生成后的协议正文上传，再显示可扫码查看的二维码。
    /// </summary>
    private async void OnCloudPreview(object? sender, RoutedEventArgs e)
    {
        // Guards against starting a second upload while one is in flight, including while the QR
        // window is open.
        if (_publishing) return;
        if (_vm is null) return;
        if (_vm.Document is null)
        {
            FooterText.Text = "还没有可上传的正文，请先完成计算。";
            await MessageDialog.ShowAsync(this, "文书云预览",
                "当前还没有生成协议正文，无法上传。\n请先补齐要素并完成计算，纸面出现正文后再点。");
            return;
        }
        // A saved case id is required because the upload and the QR address are keyed by it.
        if (string.IsNullOrWhiteSpace(_vm.Case.CurrentCaseId))
        {
            FooterText.Text = "案件尚未保存，未上传。";
            await MessageDialog.ShowAsync(this, "文书云预览",
                "当前案件还没有保存到本机数据库，无法生成二维码。\n" +
                "请先在当事人页点「简单计算」，完成入库后再回来。");
            return;
        }

        // 上传的是适合手机端阅读的正文形态。
        var content = PeopleMediationHtml.ToBodyHtml(_vm.Document);
        // An empty body stops here without showing a dialog.
        if (content.Length == 0)
        {
            FooterText.Text = "没有可上传的内容。";
            return;
        }

        // 上传前须确认扫码须知。
        if (!await QrScanNotice.EnsureAcceptedAsync(this))
        {
            FooterText.Text = "已取消文书云预览，未上传任何内容。";
            return;
        }

        var settings = AppSettings.Load();
        // Set just before the awaited upload and always cleared in finally.
        _publishing = true;
        FooterText.Text = "正在上传正文…";
        try
        {
            // The upload carries the machine code, case id, case type, body HTML and a type
            // derived from the current-standard setting.
            var result = await WinCasePublishService.PublishAsync(
                Licensing.LicenseService.Instance.Hardware.MachineCode,
                _vm.Case.CurrentCaseId, CaseType.MediationAgreement, content,
                WinCasePublishService.JqxTypeOf(settings.UseCurrentStandard));
            if (!result.Ok)
            {
                FooterText.Text = "上传失败。";
                await MessageDialog.ShowAsync(this, "文书云预览", result.Error);
                return;
            }
            FooterText.Text = "已上传：" + result.Note;

            // 二维码指向该案件的访问地址。
            var qrValue = WinCasePublishService.BuildCaseAccessUrl(result.CaseId!, result.CaseType);
            await new CaseQrWindow(qrValue, result.Note).ShowDialog(this);
        }
        catch (Exception ex)
        {
            FooterText.Text = "上传失败。";
            await MessageDialog.ShowAsync(this, "文书云预览", "上传失败：" + ex.Message);
        }
        finally
        {
            _publishing = false;
        }
    }

    private void OnTitleBarPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // 只在左键按下时拖动窗口。
        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) BeginMoveDrag(e);
    }

    /// <summary>Esc = 关闭。</summary>
    private void OnWindowKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key != Key.Escape) return;
        // Marked handled so the Escape key is not processed further before closing.
        e.Handled = true;
        Close();
    }

    private void OnClose(object? sender, RoutedEventArgs e) => Close();
}
