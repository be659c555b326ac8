/*
 * Runs the editor for a case's payment vouchers: it keeps a list of voucher entries, shows the
 * fields of one entry, renders a paper preview and prints or saves the selected voucher.
 * Initialize loads the entries from VoucherStore for a stored case, or builds a single draft
 * entry, and then fills the list and the fields. Edits start a debounced refresh. The refresh
 * copies the controls into the current entry, renders it, persists the settings and updates the
 * missing-field state. The _suppressEvents flag is raised while code writes to controls, so those
 * writes do not trigger the change handlers again. Both print paths validate the entry and check
 * the licence first, then build HTML from the template and record a fallback reason when the
 * template path fails.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Threading;
using MIRARIO.Calc.App.Features.Documents;
using MIRARIO.Calc.App.Licensing;
using MIRARIO.Calc.App.Services;
using MIRARIO.Calc.App.Services.Documents;
using MIRARIO.Calc.App.Services.Print;
using MIRARIO.Calc.App.ViewModels;
using MIRARIO.Calc.Core.Documents;
using MIRARIO.Calc.Core.Model;
using MIRARIO.Calc.Core.Rules;

namespace MIRARIO.Calc.App;

public partial class VoucherWindow : Window
{
    /// <summary>
    /// An empty id marks an unsaved draft. Saving, renumbering and persisting are all skipped when
    /// its length is zero.
    /// </summary>
    private string _caseId = string.Empty;
    /// <summary>
    /// Stays null until Initialize runs. The preview, copy and print handlers return early while it
    /// is null.
    /// </summary>
    private CaseRecord? _record;
    private VoucherCaseSettings _settings = new();
    /// <summary>
    /// Index into _settings.Entries for the entry shown in the fields. RefreshList and
    /// OnRemoveEntry clamp it, and CollectCurrent and LoadEntry ignore any value out of range.
    /// </summary>
    private int _current;
    /// <summary>
    /// True while code itself writes to controls. Each guarded block saves the old value and
    /// restores it instead of setting false, so an inner block cannot end an outer one early.
    /// </summary>
    private bool _suppressEvents;
    private CaseSettlementResult? _settlement;
    private readonly DispatcherTimer _debounce;
    private LocalTemplatePreview? _paperPreview;
    /// <summary>
    /// Holds the reference to the last PNG array. The bitmap is decoded again only when the
    /// renderer returns a different array instance.
    /// </summary>
    private byte[]? _paperPngRef;
    /// <summary>
    /// This window owns the bitmap and disposes it before replacing it.
    /// </summary>
    private Avalonia.Media.Imaging.Bitmap? _paperBitmap;

    // 模板排版不成、退回凭证自带 HTML 时的原因，挂到底部状态文字上；
    // 生成路径每次都会重置它，避免上一次的原因压到这一次的结果上。
    private string? _htmlFallbackNote;

    public VoucherWindow()
    {
        InitializeComponent();
        // ScheduleRefresh stops and restarts this timer on each edit, so the preview runs once,
        // 200 ms after the last change.
        _debounce = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(200) };
        _debounce.Tick += (_, _) =>
        {
            // Stopping inside Tick makes the timer fire once per burst of edits.
            _debounce.Stop();
            RefreshPreview();
        };
    }

    protected override void OnOpened(EventArgs e)
    {
        base.OnOpened(e);
        WindowSizing.FitToOwner(this);
    }

    public void Initialize(CaseEditorViewModel caseViewModel)
    {
        ArgumentNullException.ThrowIfNull(caseViewModel);
        // The last settlement is passed through, so the payer and payee lists and the amount
        // suggestion can use its payable and receivable sides.
        Initialize(caseViewModel.CurrentCaseId ?? string.Empty, caseViewModel.BuildCurrentRecord(), caseViewModel.LastSettlement);
    }

    public void Initialize(string caseId, CaseRecord record)
    {
        // Without a settlement, the party lists fall back to all parties and no amount is
        // suggested.
        Initialize(caseId, record, null);
    }

    private void Initialize(string caseId, CaseRecord record, CaseSettlementResult? settlement)
    {
        _record = record;
        _settlement = settlement;
        _caseId = caseId ?? string.Empty;
        CaseBadge.Text = _caseId.Length > 0 ? $"案件 {_caseId}" : "草稿（未入库）";
        if (_caseId.Length > 0)
        {
            // For a stored case, loads or creates the saved settings and then renumbers the
            // entries for this case id.
            _settings = VoucherStore.Ensure(_caseId, DateTime.Now);
            VoucherStore.Renumber(_settings, _caseId);
        }
        else
        {
            // A draft gets one entry with a number from ComposeNumber(null, null, 0) and today's
            // date in invariant yyyy-MM-dd format.
            _settings = new VoucherCaseSettings();
            _settings.Entries.Add(new VoucherEntrySettings
            {
                Number = PaymentVoucher.ComposeNumber(null, null, 0),
                PayDate = DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            });
        }
        _current = 0;
        FooterText.Text = _settlement is null
            ? "要素已带入；没有结算结果，付款人/收款人从全部当事人里选，金额请照调解结果填写。"
            : "要素已带入；付款人/收款人按结算结果的应付/应收方列出，金额默认取两者较小者。";
        // The list is built and _current clamped before LoadEntry fills the fields and refreshes
        // the preview.
        RefreshList();
        LoadEntry();
    }

    private void RefreshList()
    {
        // Suppressed so that setting SelectedIndex below does not run OnVoucherSelected.
        var previous = _suppressEvents;
        _suppressEvents = true;
        VoucherList.Items.Clear();
        for (var i = 0; i < _settings.Entries.Count; i++)
        {
            // The Tag carries the entry index that OnVoucherSelected reads back.
            VoucherList.Items.Add(new ListBoxItem { Content = EntryLabel(i), Tag = i });
        }
        if (VoucherList.ItemCount > 0)
        {
            // Keeps the selection in range, for example _current 5 with 3 items gives 2.
            var pick = Math.Clamp(_current, 0, VoucherList.ItemCount - 1);
            VoucherList.SelectedIndex = pick;
            _current = pick;
        }
        _suppressEvents = previous;
        // Add stays enabled below PaymentVoucher.MaxEntries, and Remove stays enabled only while
        // more than one entry exists.
        AddButton.IsEnabled = _settings.Entries.Count < PaymentVoucher.MaxEntries;
        RemoveButton.IsEnabled = _settings.Entries.Count > 1;
        EntryTitleText.Text = EntryLabel(_current);
    }

    private static string EntryLabel(int index)
    {
        return "凭证" + ChineseNumber(index);
    }

    private static string ChineseNumber(int index)
    {
        string[] numerals = ["一", "二", "三", "四", "五", "六", "七", "八", "九", "十"];
        // Indexes 0 to 9 map to 一 to 十. Any other index falls back to index + 1 in digits, so
        // index 10 gives "凭证11".
        return index >= 0 && index < numerals.Length ? numerals[index] : (index + 1).ToString(CultureInfo.InvariantCulture);
    }

    private void CollectCurrent()
    {
        if (_current < 0 || _current >= _settings.Entries.Count)
        {
            return;
        }
        var entry = _settings.Entries[_current];
        // Text fields are trimmed. Payer and payee come only from the selected combo item, so they
        // are null when nothing is selected.
        entry.Number = (NumberBox.Text ?? string.Empty).Trim();
        entry.PayDate = (PayDateBox.Text ?? string.Empty).Trim();
        entry.Payer = SelectedPartyName(PayerBox);
        entry.Payee = SelectedPartyName(PayeeBox);
        entry.Amount = (AmountBox.Text ?? string.Empty).Trim();
    }

    /// <summary>落盘凭证设置，让日期/编号在重开窗口后保持不变。</summary>
    private void PersistSettings()
    {
        if (_caseId.Length == 0)
        {
            return;
        }
        // Runs on every preview refresh, so a failed write is swallowed to keep editing going.
        try
        {
            VoucherStore.Save(_caseId, _settings);
        }
        catch (Exception)
        {
            // 落盘失败不影响本次出纸。
        }
    }

    private void LoadEntry()
    {
        if (_current < 0 || _current >= _settings.Entries.Count)
        {
            return;
        }
        var entry = _settings.Entries[_current];
        var previous = _suppressEvents;
        _suppressEvents = true;
        // These writes happen under suppression so they do not schedule a refresh; the explicit
        // RefreshPreview at the end covers them.
        NumberBox.Text = entry.Number ?? string.Empty;
        PayDateBox.Text = PaymentVoucher.FormatPayDate(entry.PayDate);
        // The saved names are passed in so a stored choice stays listed and selected even when it
        // is not a current candidate.
        FillPartyBox(PayerBox, CandidateNames(entry.Payer, payable: true), entry.Payer);
        FillPartyBox(PayeeBox, CandidateNames(entry.Payee, payable: false), entry.Payee);
        AmountBox.Text = entry.Amount ?? string.Empty;
        _suppressEvents = previous;
        EntryTitleText.Text = EntryLabel(_current);
        RefreshPreview();
    }

    /// <summary>付款人/收款人下拉：有结算结果时只列应付方/应收方，否则全部当事人；已存的名字也补进去。</summary>
    private List<string> CandidateNames(string? saved, bool payable)
    {
        var names = new List<string>();
        if (_settlement is not null)
        {
            // With a settlement, only the settlement's payers or payees are candidates.
            var from = payable ? PaymentVoucher.CandidatePayers(_settlement) : PaymentVoucher.CandidatePayees(_settlement);
            foreach (var party in from)
            {
                AddUnique(names, party.PartyName);
            }
        }
        if (_record is not null)
        {
            foreach (var party in _record.Parties.OrderBy(p => p.Seq))
            {
                // Parties are added in Seq order only when there is no settlement. With a
                // settlement this loop adds nothing.
                if (_settlement is null)
                {
                    AddUnique(names, party.Name);
                }
            }
        }
        // The saved name goes last and only if it is missing, so an earlier stored choice stays
        // selectable.
        AddUnique(names, saved);
        return names;
    }

    private static void AddUnique(List<string> names, string? value)
    {
        // Trims the value and drops empty ones. Duplicates are found by exact ordinal comparison,
        // so names that differ in case are both kept.
        var text = (value ?? string.Empty).Trim();
        if (text.Length == 0)
        {
            return;
        }
        if (!names.Any(n => string.Equals(n, text, StringComparison.Ordinal)))
        {
            names.Add(text);
        }
    }

    private static void FillPartyBox(ComboBox box, IReadOnlyList<string> names, string? selected)
    {
        box.Items.Clear();
        foreach (var name in names)
        {
            box.Items.Add(name);
        }
        var pick = (selected ?? string.Empty).Trim();
        // Selects the trimmed name only if it is in the list. Otherwise the box is left with no
        // selection.
        box.SelectedItem = pick.Length > 0 && names.Contains(pick) ? pick : null;
    }

    private static string? SelectedPartyName(ComboBox box)
    {
        return box.SelectedItem as string;
    }

    /// <summary>刷新纸样、金额与缺项提示；「齐备」只看付款人、收款人、金额这三项。</summary>
    private void RefreshPreview()
    {
        if (_record is null)
        {
            return;
        }
        // Collecting first makes the rendered document match what is in the controls now.
        CollectCurrent();
        var document = VoucherStore.Render(_settings.Entries[_current]);
        RenderPaper(document);
        PaperCountText.Text = document.NumberLine;
        FooterNumberText.Text = document.AmountText.Length > 0 ? $"金额 {document.AmountText}" : "金额未填";
        AmountUpperText.Text = document.AmountUpper.Length > 0 ? $"大写 {document.AmountUpper}" : string.Empty;
        // Persists on every refresh, which is once per debounce tick and once per entry load.
        PersistSettings();
        var missing = CollectMissing(document);
        // Completeness depends only on payer, payee and amount. For example, with payer and amount
        // empty the hint reads "待补：付款人、付款金额" and the state reads "还差 2 项必填".
        var complete = missing.Count == 0;
        MissingText.IsVisible = !complete;
        MissingText.Text = complete ? string.Empty : "待补：" + string.Join("、", missing);
        // Both output buttons stay disabled until complete. Their handlers still validate again
        // before output.
        WebPrintButton.IsEnabled = complete;
        SaveButton.IsEnabled = complete;
        StateText.Text = complete ? "要素齐备，可直接出纸" : $"还差 {missing.Count} 项必填";
        // Gray means ready and red means fields are missing.
        StateText.Foreground = Avalonia.Media.Brush.Parse(complete ? "#4B5563" : "#BE123C");
    }

    /// <summary>把模板渲染成一张纸样贴在输入框右边；模板缺失/渲染失败时留一句说明，保存不受影响。</summary>
    private void RenderPaper(PaymentVoucherDocument document)
    {
        // The template preview is created lazily. If TryCreate returns null, the field stays null
        // and creation is retried on the next refresh.
        _paperPreview ??= LocalTemplatePreview.TryCreate("zh-payment-voucher");
        if (_paperPreview is null)
        {
            PaperImage.Source = null;
            PaperHint.IsVisible = true;
            PaperHint.Text = "本机缺少文书模板（安装目录下 templates\\zh-payment-voucher\\），无法显示纸面预览；不影响「保存并打印」——出纸由打印站按现场模板排版。";
            return;
        }
        var data = PaymentVoucherPrintData.From(document, _caseId);
        // Uses the record's region code and falls back to the region in the app settings.
        var regionCode = _record?.RegionCode ?? AppSettings.Load().RegionCode;
        var png = _paperPreview.RenderFirstPage("zh-payment-voucher", data, regionCode, out var error, DocumentPaperHtml.PrintDpi);
        if (png is null || png.Length == 0)
        {
            PaperImage.Source = null;
            PaperHint.IsVisible = true;
            PaperHint.Text = "纸面渲染失败：" + (error ?? "模板不可用") + "（「保存并打印」仍会走打印站）";
            return;
        }
        // Compares references, not contents, so the same returned array is not decoded twice.
        if (!ReferenceEquals(png, _paperPngRef))
        {
            _paperPngRef = png;
            _paperBitmap?.Dispose();
            _paperBitmap = new Avalonia.Media.Imaging.Bitmap(new MemoryStream(png));
        }
        PaperImage.Source = _paperBitmap;
        // An empty or null style note hides the hint below the paper.
        var note = PaperStyleNote.Build(regionCode, _paperPreview.Describe("zh-payment-voucher", regionCode), "凭证");
        PaperHint.IsVisible = !string.IsNullOrEmpty(note);
        PaperHint.Text = note ?? string.Empty;
    }

    private List<string> CollectMissing(PaymentVoucherDocument document)
    {
        var missing = new List<string>();
        // Fields are checked in the fixed order payer, payee, amount, and that order sets the
        // order of the hint text.
        if (document.Payer.Length == 0)
        {
            missing.Add("付款人");
        }
        if (document.Payee.Length == 0)
        {
            missing.Add("收款人");
        }
        if (document.AmountText.Length == 0)
        {
            missing.Add("付款金额");
        }
        return missing;
    }

    /// <summary>打印前的强制校验：缺项就不让出纸。</summary>
    private string? ValidateForPrint()
    {
        // Applies the same three checks as CollectMissing but returns only the first failure, for
        // example "凭证二付款人不能为空！".
        CollectCurrent();
        var document = VoucherStore.Render(_settings.Entries[_current]);
        var label = EntryLabel(_current);
        if (document.Payer.Length == 0)
        {
            return label + "付款人不能为空！";
        }
        if (document.Payee.Length == 0)
        {
            return label + "收款人不能为空！";
        }
        if (document.AmountText.Length == 0)
        {
            return label + "付款金额不能为空！";
        }
        return null;
    }

    private void OnFieldChanged(object? sender, TextChangedEventArgs e)
    {
        ScheduleRefresh();
    }

    private void OnAmountChanged(object? sender, TextChangedEventArgs e)
    {
        ScheduleRefresh();
    }

    private void ScheduleRefresh()
    {
        // Ignores changes before Initialize and changes made by code.
        if (_record is null || _suppressEvents)
        {
            return;
        }
        _debounce.Stop();
        _debounce.Start();
    }

    /// <summary>金额栏逐字校验输入，不合规的字符整段吞掉。</summary>
    private void OnAmountTextInput(object? sender, TextInputEventArgs e)
    {
        if (string.IsNullOrEmpty(e.Text))
        {
            return;
        }
        // Each character is checked against the text built so far. The text is built by appending
        // at the end, regardless of where the caret is.
        var text = AmountBox.Text ?? string.Empty;
        foreach (var ch in e.Text)
        {
            if (!PaymentVoucher.IsAmountKeystroke(ch, text))
            {
                // One bad character rejects the whole input, so a multi-character input such as
                // "12a" is dropped entirely.
                e.Handled = true;
                return;
            }
            text += ch;
        }
    }

    private void OnPayerChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (_suppressEvents)
        {
            return;
        }
        // The suggestion runs before the refresh is scheduled, so the refresh sees the suggested
        // amount.
        AutoSuggestAmount();
        ScheduleRefresh();
    }

    private void OnPayeeChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (_suppressEvents)
        {
            return;
        }
        AutoSuggestAmount();
        ScheduleRefresh();
    }

    /// <summary>金额栏还空着时，按结算结果自动带一个建议值；
    /// 没有结算结果或没有建议值时一律不填。</summary>
    private void AutoSuggestAmount()
    {
        if (_settlement is null)
        {
            return;
        }
        // Never overwrites an amount that is already there; a suggestion is made only into an
        // empty box.
        if (!string.IsNullOrWhiteSpace(AmountBox.Text))
        {
            return;
        }
        var suggest = PaymentVoucher.SuggestAmount(SelectedPartyName(PayerBox), SelectedPartyName(PayeeBox), _settlement);
        if (suggest is null)
        {
            return;
        }
        var previous = _suppressEvents;
        _suppressEvents = true;
        // Written under suppression so that OnAmountChanged does not schedule a second refresh. It
        // is formatted invariantly with two decimals, so 1500 gives "1500.00".
        AmountBox.Text = suggest.Value.ToString("0.00", CultureInfo.InvariantCulture);
        _suppressEvents = previous;
    }

    private void OnVoucherSelected(object? sender, SelectionChangedEventArgs e)
    {
        if (_suppressEvents)
        {
            return;
        }
        // Ignores anything that is not a tagged item, and ignores re-selecting the entry already
        // shown.
        if (VoucherList.SelectedItem is not ListBoxItem item || item.Tag is not int index || index == _current)
        {
            return;
        }
        // Saves the outgoing entry's edits into _settings before switching the index.
        CollectCurrent();
        _current = index;
        LoadEntry();
    }

    private async void OnAddEntry(object? sender, RoutedEventArgs e)
    {
        CollectCurrent();
        // When TryAdd refuses, nothing changes except the message shown.
        if (!VoucherStore.TryAdd(_settings, _caseId, DateTime.Now))
        {
            await MessageDialog.ShowAsync(this, "新增凭证", "不能继续添加了！");
            return;
        }
        // Moves to the new entry, which is last in the list.
        _current = _settings.Entries.Count - 1;
        RefreshList();
        LoadEntry();
        FooterText.Text = $"已新增{EntryLabel(_current)}（共 {_settings.Entries.Count} 张）。";
    }

    private async void OnRemoveEntry(object? sender, RoutedEventArgs e)
    {
        CollectCurrent();
        if (!VoucherStore.TryRemove(_settings, _current))
        {
            await MessageDialog.ShowAsync(this, "删除凭证", "仅剩一份凭证，无法继续删除！");
            return;
        }
        // Keeps the index valid after removal. For example, removing index 2 of three leaves two
        // entries and index 1.
        _current = Math.Clamp(_current, 0, _settings.Entries.Count - 1);
        if (_caseId.Length > 0)
        {
            // Renumbering applies only to a stored case, as in Initialize.
            VoucherStore.Renumber(_settings, _caseId);
        }
        RefreshList();
        LoadEntry();
        FooterText.Text = $"已删除，剩余 {_settings.Entries.Count} 张凭证。";
    }

    /// <summary>生成打印用 HTML：优先按文书模板排版，不成则退回凭证自带的 HTML，并记下原因。</summary>
    private string BuildPrintableHtml(PaymentVoucherDocument document)
    {
        // Tries the template first and passes the voucher's own HTML builder as the fallback.
        var ok = DocumentPaperHtml.TryBuild(
            "zh-payment-voucher",
            PaymentVoucherPrintData.From(document, _caseId),
            document.Title,
            _record?.RegionCode ?? AppSettings.Load().RegionCode,
            () => PaymentVoucherHtml.ToPrintableHtml(document),
            out var html,
            out var reason);
        // Reset on each build, so a reason from an earlier build never shows up later.
        _htmlFallbackNote = ok ? null : reason;
        return html;
    }

    /// <summary>有退回原因时拼到状态文字后面，让用户/客服知道这份是怎么排的版。
    /// 空白原因原样返回，不多出「（…）」。</summary>
    private string WithHtmlNote(string text)
    {
        // For example, "已保存：x" with a reason r becomes "已保存：x（r）".
        return string.IsNullOrWhiteSpace(_htmlFallbackNote) ? text : text + "（" + _htmlFallbackNote + "）";
    }

    /// <summary>复制纯文本版本（兜底方案：用户自己另存为 Word/WPS）。</summary>
    private async void OnCopyText(object? sender, RoutedEventArgs e)
    {
        if (_record is null)
        {
            return;
        }
        CollectCurrent();
        var document = VoucherStore.Render(_settings.Entries[_current]);
        // No clipboard is available when the top level cannot be found.
        var clipboard = GetTopLevel(this)?.Clipboard;
        if (clipboard is null)
        {
            FooterText.Text = "当前环境不支持剪贴板。";
            return;
        }
        await clipboard.SetTextAsync(document.PlainText);
        FooterText.Text = "交通事故经济赔偿凭证（纯文本）已复制，可直接粘贴到 Word/WPS。";
    }

    /// <summary>Web打印：写出 HTML 交本机打印；没有打印动作时改在浏览器中打开。</summary>
    private async void OnWebPrint(object? sender, RoutedEventArgs e)
    {
        if (_record is null)
        {
            return;
        }
        // Web print validates before the licence check, while save and print checks the licence
        // first.
        var validation = ValidateForPrint();
        if (validation is not null)
        {
            await MessageDialog.ShowAsync(this, "Web打印", validation);
            return;
        }
        if (!LicenseGuard.Ensure(LicenseCapability.Print, out var reason))
        {
            await MessageDialog.ShowAsync(this, "Web打印", reason);
            return;
        }
        // ValidateForPrint has already collected the controls, so this document reflects them.
        var document = VoucherStore.Render(_settings.Entries[_current]);
        try
        {
            var path = PrintService.WriteHtml(BuildPrintableHtml(document), $"交通事故经济赔偿凭证-{CaseLabel()}");
            // Tries the system print action first. If that fails, it opens the file in a browser,
            // and if that fails too, it points the user to the other output paths.
            if (PrintService.TryPrint(path, out var note))
            {
                FooterText.Text = WithHtmlNote(note);
                return;
            }
            if (PrintService.OpenInBrowser(path, out var openNote))
            {
                FooterText.Text = "本机未注册 HTML 打印动作，已在浏览器中打开，请用浏览器的「打印」出纸。";
            }
            else
            {
                FooterText.Text = "本机打印不可用，请改用「保存并打印」（打印站），或到文书目录手动打开。";
            }
        }
        catch (Exception ex)
        {
            FooterText.Text = "生成打印文件失败：" + ex.Message;
        }
    }

    /// <summary>保存 HTML 文件到文书目录，再交打印站出纸。</summary>
    private async void OnSaveAndPrint(object? sender, RoutedEventArgs e)
    {
        if (_record is null)
        {
            return;
        }
        if (!LicenseGuard.Ensure(LicenseCapability.GenerateDocument, out var reason))
        {
            await MessageDialog.ShowAsync(this, "保存并打印", reason);
            return;
        }
        var validation = ValidateForPrint();
        if (validation is not null)
        {
            await MessageDialog.ShowAsync(this, "保存并打印", validation);
            return;
        }
        CollectCurrent();
        var document = VoucherStore.Render(_settings.Entries[_current]);
        string filePath;
        try
        {
            // Unlike PersistSettings, a failed save here is reported and stops the output.
            if (_caseId.Length > 0)
            {
                VoucherStore.Save(_caseId, _settings);
            }
            Directory.CreateDirectory(DocumentService.OutputFolder);
            filePath = Path.Combine(DocumentService.OutputFolder, $"交通事故经济赔偿凭证-{CaseLabel()}-{EntryLabel(_current)}.html");
            // Written as UTF-8 with a byte order mark.
            File.WriteAllText(filePath, BuildPrintableHtml(document), new UTF8Encoding(true));
        }
        catch (Exception ex)
        {
            await MessageDialog.ShowAsync(this, "保存并打印", $"保存失败：{ex.Message}");
            return;
        }
        var savedMessage = $"已保存：{filePath}";
        FooterText.Text = WithHtmlNote(savedMessage);
        // The callback shows interim status in the footer while printing runs. The final note
        // replaces it afterwards.
        var printNote = await SimpleResultPrintFlow.PrintVoucherAsync(
            this,
            PaymentVoucherPrintData.From(document, _caseId),
            AppSettings.Load(),
            text => FooterText.Text = text,
            regionCode: _record?.RegionCode);
        FooterText.Text = WithHtmlNote($"{savedMessage}　{printNote}");
    }

    private string CaseLabel()
    {
        if (_caseId.Length > 0)
        {
            return _caseId;
        }
        if (_record is not null)
        {
            // For a draft, the label is the first named party in Seq order, or "未编号" if there is
            // none.
            var claimant = _record.Parties.OrderBy(p => p.Seq).FirstOrDefault(p => !string.IsNullOrWhiteSpace(p.Name));
            if (claimant is not null)
            {
                return claimant.Name.Trim();
            }
        }
        return "未编号";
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
        // Escape closes the window. Marking the event handled stops it from reaching other
        // handlers.
        if (e.Key == Key.Escape)
        {
            e.Handled = true;
            Close();
        }
    }

    private void OnClose(object? sender, RoutedEventArgs e) => Close();
}
