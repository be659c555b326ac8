/*
 * Edits a people's mediation acceptance registration form for one case or for an unsaved draft,
 * with a live A4 paper preview. Initialize fills the controls from stored or default receipt
 * settings and from the case record. Field, date, conclusion, party and facts edits each restart a
 * 200 ms debounce timer, whose tick calls RefreshPreview. RefreshPreview copies the controls into
 * _settings, renders a document, draws its first page as a PNG and enables the print and save
 * buttons only when no required field is missing. The facts text is either regenerated from the
 * effective record or kept as a manual edit, tracked by _factsTouched; SetFactsTextSilently raises
 * _suppressFactsEvent so that writes made by code are not counted as edits.
 */
namespace MIRARIO.Calc.App;

using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using MIRARIO.Calc.App.Features.Documents;
using MIRARIO.Calc.App.Services;
using MIRARIO.Calc.App.Services.Documents;
using MIRARIO.Calc.App.Services.Print;
using MIRARIO.Calc.App.ViewModels;
using MIRARIO.Calc.Core.Documents;
using MIRARIO.Calc.Core.Model;
using MIRARIO.Calc.Core.Rules;
using MIRARIO.Calc.Rendering;

/// <summary>
/// 人民调解委员会《受理登记表》（格式本，p41 编制/p99 格式本）：案件详情「要素采集 ▾」的「受理登记表」
/// 选项打开本窗口。要素优先取自当前案件页（含未入库草稿），本窗口连同案件事件/争议金额的隐藏要素
/// 落到案件 settings.json（外部文书存储）；眼前右侧是与打印站/PDF 同源（PeopleMediationReceiptHtml
/// 正文 + zh-receipt-form.html 纸张）的浏览器纸面预览；编号登记簿政策性留空——开单时登记、开具后
/// 冻结；「保存并打印」按模板流程落盘、自动登记并送打印站。
/// </summary>
public partial class ReceiptWindow : Window
{
    /// <summary>
    /// Empty means a draft with no case id: Initialize then uses fresh defaults, and
    /// PersistPartySettings skips saving.
    /// </summary>
    private string _caseId = string.Empty;
    /// <summary>
    /// Stays null until Initialize runs; RefreshPreview, OnElementChanged and OnCopyText return
    /// early while it is null.
    /// </summary>
    private CaseRecord? _record;
    private ReceiptCaseSettings _settings = new();
    private PartyCaseSettings _partySettings = new();
    private PartyEditorViewModel? _partyModel;
    /// <summary>
    /// True when the facts box is treated as hand-written: it is then neither regenerated nor left
    /// out of FactsText.
    /// </summary>
    private bool _factsTouched;
    /// <summary>
    /// True only while SetFactsTextSilently assigns the facts box, so OnFactsChanged and the party
    /// Changed handler ignore that write.
    /// </summary>
    private bool _suppressFactsEvent;
    private readonly DispatcherTimer _debounce;
    private LocalTemplatePreview? _paperPreview; // 只加载一次本地模板
    /// <summary>
    /// Holds the last PNG array by reference; a new Bitmap is decoded only when the renderer
    /// returns a different array instance.
    /// </summary>
    private byte[]? _paperPngRef;
    private Bitmap? _paperBitmap;
    /// <summary>
    /// Set by BuildPrintableHtml when the template build fails, and appended to status text by
    /// WithHtmlNote.
    /// </summary>
    private string? _htmlFallbackNote;

    public ReceiptWindow()
    {
        InitializeComponent();
        // A party edit schedules a preview refresh unless it happens during a silent facts write.
        PartyEditor.Changed += (_, _) =>
        {
            if (!_suppressFactsEvent)
            {
                ScheduleRefresh();
            }
        };
        // Each restart pushes the tick back 200 ms, so a burst of keystrokes gives one render
        // after typing pauses.
        _debounce = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(200) };
        _debounce.Tick += (_, _) =>
        {
            // Stopping first makes the timer fire once per burst instead of repeating every 200
            // ms.
            _debounce.Stop();
            RefreshPreview();
        };
        // PropertyChanged fires for every picker property; OnDatePickerChanged lets through only
        // SelectedDate changes.
        AccidentDatePicker.PropertyChanged += OnDatePickerChanged;
        AcceptDatePicker.PropertyChanged += OnDatePickerChanged;
        NotifyDatePicker.PropertyChanged += OnDatePickerChanged;
    }

    protected override void OnOpened(EventArgs e)
    {
        base.OnOpened(e);
        // Shrinks the window to fit the working area. For example, 1920×1040 pixels at scaling 1.5
        // is 1280×693.3 units, minus the 24 margin gives 1256×669.3. A requested Height of 900
        // becomes 669.3 unless MinHeight is larger, and then MinHeight wins.
        var screen = Screens.ScreenFromWindow(this) ?? Screens.Primary;
        if (screen is null)
        {
            return;
        }
        const double margin = 24;
        var workingArea = screen.WorkingArea;
        var maxWidth = workingArea.Width / screen.Scaling - margin;
        var maxHeight = workingArea.Height / screen.Scaling - margin;
        Width = Math.Min(Width, Math.Max(MinWidth, maxWidth));
        Height = Math.Min(Height, Math.Max(MinHeight, maxHeight));
    }

    /// <summary>直开入口：从当前案件编辑器取草稿。</summary>
    public void Initialize(CaseEditorViewModel caseViewModel)
    {
        ArgumentNullException.ThrowIfNull(caseViewModel);
        // A null case id becomes an empty string, so the window is opened as a draft.
        Initialize(caseViewModel.CurrentCaseId ?? string.Empty, caseViewModel.BuildCurrentRecord());
    }

    public void Initialize(string caseId, CaseRecord record)
    {
        // _record must be set before the first refresh, because RefreshPreview does nothing while
        // it is null.
        _record = record;
        _caseId = caseId ?? string.Empty;
        CaseBadge.Text = _caseId.Length > 0 ? "案件 " + _caseId : "草稿（未入库）";

        // 没有 case 号（主页开单）时用全新默认值，不读本机残留——受理登记表重新开单：编号留空（登记簿
        // 制，开具时登记、开具后冻结）、纠纷类别默认「交通事故」、承办人意见默认「同意受理。」。
        _settings = _caseId.Length > 0
            ? ReceiptStore.Ensure(_caseId, DateTime.Now)
            : new ReceiptCaseSettings
            {
                Number = string.Empty,
                Category = "交通事故",
                AcceptDate = DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                Unit = MediationStore.LoadSettings().Unit,
                Opinion = "同意受理。",
                Conclusion = ReceiptStore.ConclusionKey(ReceiptConclusion.Accept),
            };
        // Built before the date pickers and the place box are filled, so it reflects whatever they
        // hold at this point and otherwise the record's own time and address.
        var effective = BuildEffectiveRecord();

        // The stored date and clock are used only when both are non-empty; otherwise the record's
        // AccidentTime string is parsed.
        var accidentDt = ParseAccidentTime(!string.IsNullOrEmpty(_settings.AccidentDate)
            && !string.IsNullOrEmpty(_settings.AccidentClock)
            ? _settings.AccidentDate + " " + _settings.AccidentClock
            : effective.AccidentTime);
        // Falls back to today and "00:00", so the date and time-of-day checks in CollectMissing
        // pass unless the user clears them.
        AccidentDatePicker.SelectedDate = accidentDt.Date ?? DateTime.Today;
        AccidentClockBox.Text = accidentDt.Clock.Length > 0 ? accidentDt.Clock : "00:00";
        AccidentPlaceBox.Text = !string.IsNullOrWhiteSpace(_settings.AccidentPlace)
            ? _settings.AccidentPlace!
            : (effective.AccidentAddress ?? string.Empty);
        CategoryBox.Text = _settings.Category ?? "交通事故";
        NumberBox.Text = _settings.Number ?? string.Empty;
        AcceptDatePicker.SelectedDate = ParseDate(_settings.AcceptDate) ?? DateTime.Today;
        UnitBox.Text = _settings.Unit ?? string.Empty;
        HandlerBox.Text = _settings.Handler ?? string.Empty;
        OpinionBox.Text = _settings.Opinion ?? "同意受理。";
        // The three radio buttons mirror the parsed conclusion, and the extra reason and notify
        // fields are shown only for a non-accept conclusion.
        var conclusion = ReceiptStore.ParseConclusion(_settings.Conclusion);
        ConclAccept.IsChecked = conclusion == ReceiptConclusion.Accept;
        ConclRefuse.IsChecked = conclusion == ReceiptConclusion.Refuse;
        ConclFailed.IsChecked = conclusion == ReceiptConclusion.Failed;
        ConclusionExtra.IsVisible = conclusion != ReceiptConclusion.Accept;
        ReasonBox.Text = _settings.Reason ?? string.Empty;
        NotifyDatePicker.SelectedDate = ParseDate(_settings.NotifyDate);
        NotifyTextBox.Text = _settings.NotifyText ?? string.Empty;

        // A non-blank stored facts text counts as a manual edit. Otherwise generated text is
        // written silently, so _factsTouched stays false.
        _factsTouched = !string.IsNullOrWhiteSpace(_settings.FactsText);
        if (_factsTouched)
        {
            FactsBox.Text = _settings.FactsText!;
        }
        else
        {
            // BuildEffectiveRecord is called again here, after the accident controls are filled,
            // so the generated facts use the form's time and place.
            SetFactsTextSilently(PeopleMediationReceipt.BuildFactsText(BuildEffectiveRecord()));
        }

        FooterText.Text = "要素已带入；「保存并打印」先落盘再送打印站（未配置打印站时可用「Web打印」本机出纸）。";

        // A draft gets empty party settings, and PersistPartySettings returns early for it, so
        // party edits on a draft are not stored.
        _partySettings = _caseId.Length > 0 ? PartyStore.Ensure(_caseId) : new PartyCaseSettings();
        _partyModel = new PartyEditorViewModel();
        _partyModel.Load(BuildEffectiveRecord(), "zh-receipt-form", _partySettings, ResolvePartyLayoutPath());
        // The party editor calls this callback to save; it writes under the case id only.
        _partyModel.PersistRequested = PersistPartySettings;
        PartyEditor.DataContext = _partyModel;

        // The first render runs at once rather than waiting for the debounce timer.
        RefreshPreview();
    }

    /// <summary>
    /// 当事人板块的版面档案路径：解析 zh-receipt-form 模板根下的 layout.json（本机缺模板时
    /// 退回 null，板块自身会提示「版面档案未配置」）。
    /// </summary>
    private string? ResolvePartyLayoutPath()
    {
        try
        {
            var roots = TemplateLocations.ResolveRoots("zh-receipt-form");
            if (roots.Count == 0)
            {
                return null;
            }

            // The region code comes from the record, then from app settings, then an empty string.
            // Any exception in resolving or loading the template gives null.
            return new TemplateStore(roots)
                .Load("zh-receipt-form", null, _record?.RegionCode ?? AppSettings.Load().RegionCode ?? string.Empty)
                .LayoutPath;
        }
        catch
        {
            return null;
        }
    }

    private void PersistPartySettings()
    {
        if (_partyModel is null || _caseId.Length == 0)
        {
            return;
        }
        PartyStore.Save(_caseId, _partyModel.Settings);
    }

    private void ScheduleRefresh()
    {
        // Stop followed by Start restarts the full 200 ms interval.
        _debounce.Stop();
        _debounce.Start();
    }

    private ReceiptCaseSettings CollectSettings()
    {
        // An empty picker stores a null date string rather than an empty one.
        _settings.AccidentDate = AccidentDatePicker.SelectedDate?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        _settings.AccidentClock = NormalizeClock(AccidentClockBox.Text);
        _settings.AccidentPlace = (AccidentPlaceBox.Text ?? string.Empty).Trim();
        _settings.Category = (CategoryBox.Text ?? string.Empty).Trim();
        _settings.Number = (NumberBox.Text ?? string.Empty).Trim();
        _settings.AcceptDate = AcceptDatePicker.SelectedDate?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        _settings.Unit = (UnitBox.Text ?? string.Empty).Trim();
        _settings.Handler = (HandlerBox.Text ?? string.Empty).Trim();
        _settings.Opinion = (OpinionBox.Text ?? string.Empty).Trim();
        _settings.Conclusion = ReceiptStore.ConclusionKey(CurrentConclusion());
        _settings.Reason = (ReasonBox.Text ?? string.Empty).Trim();
        _settings.NotifyDate = NotifyDatePicker.SelectedDate?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        _settings.NotifyText = (NotifyTextBox.Text ?? string.Empty).Trim();
        // 「纠纷简要情况」未被人手改过时不落盘自动文本：之后要素/当事人一改可自动跟着新。
        _settings.FactsText = _factsTouched ? (FactsBox.Text ?? string.Empty).Trim() : null;
        return _settings;
    }

    private ReceiptConclusion CurrentConclusion()
    {
        // Refuse is checked first, then Failed; Accept is returned when neither is checked, even
        // if no radio button is set.
        if (ConclRefuse.IsChecked == true)
        {
            return ReceiptConclusion.Refuse;
        }
        if (ConclFailed.IsChecked == true)
        {
            return ReceiptConclusion.Failed;
        }
        return ReceiptConclusion.Accept;
    }

    /// <summary>预览/生成用的 CaseRecord：案件事件时刻/地点用表单值覆盖（表单是这两项的真编辑位置）。</summary>
    private CaseRecord BuildEffectiveRecord()
    {
        // Without a record, a blank placeholder with no parties is used, so preview and facts
        // generation still have an input.
        var source = _record ?? new CaseRecord(string.Empty, null, null,
            TrafficInsuranceStandard.Current, Array.Empty<CasePartyRecord>());
        var date = AccidentDatePicker?.SelectedDate;
        string accidentTime = source.AccidentTime;
        if (date is not null)
        {
            var clock = NormalizeClock(AccidentClockBox?.Text);
            // Gives the date as yyyy-MM-dd, followed by a space and the normalized clock, or the
            // date alone when the clock normalizes to empty.
            accidentTime = date.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
                + (clock.Length > 0 ? " " + clock : string.Empty);
        }
        var place = (AccidentPlaceBox?.Text ?? string.Empty).Trim();
        // The `with` copy replaces only these two properties; a blank place box keeps the record's
        // address.
        return source with
        {
            AccidentTime = accidentTime,
            AccidentAddress = place.Length == 0 ? source.AccidentAddress : place,
        };
    }

    /// <summary>用当前要素渲染登记表并刷新真 A4 纸面预览 + 统计 + 待补必填提示。</summary>
    private void RefreshPreview()
    {
        if (_record is null)
        {
            return;
        }
        // CollectSettings writes the controls into _settings first, so the render reflects the
        // current form.
        var document = ReceiptStore.Render(CollectSettings(), BuildEffectiveRecord());
        // Compares the box with freshly generated text, so a manual edit that is typed back to
        // match the generated text returns to the auto state.
        var isAuto = IsFactsAuto();
        if (isAuto)
        {
            _factsTouched = false;
        }
        SetFactsBadge(isAuto);

        RenderPaper(document);

        NumberBadge.Text = document.Number.Length > 0 ? document.Number : "未占号";
        FooterNumberText.Text = document.Number.Length > 0
            ? "编号 " + document.Number
            : "编号留空 · 纸面不出编号行";
        // The paper count uses the rendered document's facts, while the hint counts raw box text,
        // so the two can differ.
        PaperCountText.Text = document.Facts.Length + " 字";
        FactsCountHint.Text = (FactsBox.Text ?? string.Empty).Length + " 字";

        var missing = CollectMissing(document);
        var complete = missing.Count == 0;
        MissingText.IsVisible = !complete;
        MissingText.Text = complete ? string.Empty : "待补：" + string.Join("、", missing);
        // Printing and saving stay disabled while any required item is missing.
        WebPrintButton.IsEnabled = complete;
        SaveButton.IsEnabled = complete;
        StateText.Text = complete ? "要素齐备，可直接出纸" : $"还差 {missing.Count} 项必填";
        StateText.Foreground = complete ? Brush.Parse("#4B5563") : Brush.Parse("#BE123C");
    }

    /// <summary>
    /// 右侧真 A4 纸面预览：与浏览器 Web 打印 / PDF 同源（PeopleMediationReceiptHtml 正文 +
    /// templates\zh-receipt-form.html 纸张，本地模板栈渲染 PNG）；改内容防抖后重渲、重新等比塞进 210:297 纸框。
    /// 无本地模板 → 如实提示（出纸真相在打印站侧）。
    /// </summary>
    private void RenderPaper(PeopleMediationReceiptDocument document)
    {
        // Created on first use; because ??= assigns only when the value is null, a failed creation
        // is tried again on every render.
        _paperPreview ??= LocalTemplatePreview.TryCreate("zh-receipt-form");
        if (_paperPreview is null)
        {
            PaperImage.Source = null;
            PaperHint.IsVisible = true;
            PaperHint.Text =
                "本机缺少文书模板（安装目录下 templates\\），无法显示纸面预览；不影响「保存并打印」——出纸由打印站按现场模板排版。";
            return;
        }

        var data = ReceiptPrintData.From(document, _caseId);
        var region = _record?.RegionCode ?? AppSettings.Load().RegionCode;
        var png = _paperPreview.RenderFirstPage("zh-receipt-form", data, region, out var note);
        if (png is null || png.Length == 0)
        {
            PaperImage.Source = null;
            PaperHint.IsVisible = true;
            PaperHint.Text = "纸面渲染失败：" + (note ?? "模板不可用") + "（「保存并打印」仍会走打印站）";
            return;
        }

        // Identical content in a new array instance still causes a new decode; only reference
        // equality is checked.
        if (!ReferenceEquals(png, _paperPngRef))
        {
            _paperPngRef = png;
            // The previous bitmap is disposed before it is replaced, so each successful render
            // keeps a single decoded image.
            _paperBitmap?.Dispose();
            _paperBitmap = new Bitmap(new MemoryStream(png));
        }

        PaperImage.Source = _paperBitmap;
        // After a successful render, the hint shows the regional style note and is hidden when
        // that note is empty.
        ShowRegionHint(region, note);
    }

    private void ShowRegionHint(string? regionCode, string? note)
    {
        var text = PaperStyleNote.Build(
            regionCode,
            _paperPreview?.Describe("zh-receipt-form", regionCode), "受理登记表");
        PaperHint.IsVisible = !string.IsNullOrEmpty(text);
        PaperHint.Text = text ?? string.Empty;
    }

    /// <summary>必填检查。</summary>
    private List<string> CollectMissing(PeopleMediationReceiptDocument document)
    {
        var missing = new List<string>();
        // Most checks read the controls directly; only the party names and the facts text come
        // from the rendered document.
        if (AccidentDatePicker.SelectedDate is null)
        {
            missing.Add("纠纷日期");
        }
        if (NormalizeClock(AccidentClockBox.Text).Length == 0)
        {
            missing.Add("时分");
        }
        if ((AccidentPlaceBox.Text ?? string.Empty).Trim().Length == 0)
        {
            missing.Add("纠纷地点");
        }
        if (AcceptDatePicker.SelectedDate is null)
        {
            missing.Add("受理时间");
        }
        if ((UnitBox.Text ?? string.Empty).Trim().Length == 0)
        {
            missing.Add("承办单位");
        }
        if ((OpinionBox.Text ?? string.Empty).Trim().Length == 0)
        {
            missing.Add("承办人意见");
        }
        // An empty party list and a list whose names are all blank count the same, as missing.
        if (document.Parties.Count == 0 || document.Parties.All(p => p.Name.Trim().Length == 0))
        {
            missing.Add("当事人姓名");
        }
        // A question mark anywhere in the facts text blocks printing until it is removed.
        if (document.Facts.Contains('?'))
        {
            missing.Add("纠纷情况不得含「?」");
        }
        // A reason is required only for Refuse, and a notify date only for Failed.
        if (CurrentConclusion() == ReceiptConclusion.Refuse
            && (ReasonBox.Text ?? string.Empty).Trim().Length == 0)
        {
            missing.Add("不予受理的原因");
        }
        if (CurrentConclusion() == ReceiptConclusion.Failed
            && NotifyDatePicker.SelectedDate is null)
        {
            missing.Add("告知日期");
        }
        return missing;
    }

    // ---------- 事件 ----------

    private void OnFieldChanged(object? sender, TextChangedEventArgs e) => OnElementChanged();

    private void OnDatePickerChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
    {
        if (e.Property != CalendarDatePicker.SelectedDateProperty)
        {
            return;
        }
        OnElementChanged();
    }

    /// <summary>
    /// 要素变化：未人工编辑的「纠纷简要情况」文本在这里就地重生成；
    /// 已手改的沿用，按钮可随时重生成。
    /// </summary>
    private void OnElementChanged()
    {
        if (_record is null)
        {
            return;
        }
        // Untouched facts are regenerated at once, before the debounced preview, so the box keeps
        // up with the other fields.
        if (!_factsTouched)
        {
            SetFactsTextSilently(PeopleMediationReceipt.BuildFactsText(BuildEffectiveRecord()));
        }
        _debounce.Stop();
        _debounce.Start();
    }

    private void OnConclusionChanged(object? sender, RoutedEventArgs e)
    {
        // Toggling the conclusion shows or hides the extra fields and then schedules a refresh.
        ConclusionExtra.IsVisible = CurrentConclusion() != ReceiptConclusion.Accept;
        _debounce.Stop();
        _debounce.Start();
    }

    private void OnFactsChanged(object? sender, TextChangedEventArgs e)
    {
        if (_suppressFactsEvent)
        {
            return; // 自动生成写框不算人工编辑
        }
        // Any edit not made by code marks the facts as manual; RefreshPreview may clear the flag
        // again if the text equals the generated version.
        _factsTouched = true;
        SetFactsBadge(false);
        _debounce.Stop();
        _debounce.Start();
    }

    private void OnRegenerateFacts(object? sender, RoutedEventArgs e)
    {
        // Clearing both the flag and the stored FactsText makes the regenerated text count as
        // automatic and keeps it out of the next CollectSettings.
        _factsTouched = false;
        _settings.FactsText = null;
        SetFactsTextSilently(PeopleMediationReceipt.BuildFactsText(BuildEffectiveRecord()));
        RefreshPreview();
        FooterText.Text = "已按当前要素重新生成纠纷简要情况。";
    }

    // ---------- 自动生成/人工修改 状态 ----------

    private bool IsFactsAuto()
    {
        return string.Equals(
            NormalizeForCompare(FactsBox.Text),
            NormalizeForCompare(PeopleMediationReceipt.BuildFactsText(BuildEffectiveRecord())),
            StringComparison.Ordinal);
    }

    private static string NormalizeForCompare(string? text)
    {
        // Line endings are unified and the text trimmed, so CRLF or edge whitespace alone does not
        // mark the facts as manual.
        return (text ?? string.Empty).Replace("\r\n", "\n", StringComparison.Ordinal).Trim();
    }

    private void SetFactsBadge(bool isAuto)
    {
        FactsStateBadge.Text = isAuto ? "自动生成" : "已人工修改";
        FactsStateBadge.Foreground = Brush.Parse(isAuto ? "#15803D" : "#B45309");
        FactsStateChip.Background = Brush.Parse(isAuto ? "#DCFCE7" : "#FEF3C7");
    }

    private void SetFactsTextSilently(string text)
    {
        // The flag is raised around the assignment so that handlers triggered by it see a write
        // made by code.
        _suppressFactsEvent = true;
        FactsBox.Text = text;
        _suppressFactsEvent = false;
    }

    // ---------- 打印可审计页面（与打印站/PDF 同源：本地模板 → 本地 HTML → 内嵌兜底） ----------

    private string BuildPrintableHtml(PeopleMediationReceiptDocument document)
    {
        // The lambda supplies a built-in HTML fallback; when TryBuild reports failure, its note is
        // kept for WithHtmlNote.
        var built = ReceiptPaperHtml.TryBuild(
            ReceiptPrintData.From(document, _caseId),
            document.Title,
            _record?.RegionCode ?? AppSettings.Load().RegionCode,
            () => PeopleMediationReceiptHtml.ToPrintableHtml(document),
            out var html,
            out var note);
        _htmlFallbackNote = built ? null : note;
        return html;
    }

    private string WithHtmlNote(string text)
    {
        return string.IsNullOrWhiteSpace(_htmlFallbackNote) ? text : text + "（" + _htmlFallbackNote + "）";
    }

    private async void OnCopyText(object? sender, RoutedEventArgs e)
    {
        if (_record is null)
        {
            return;
        }
        // Renders from the current form rather than reusing the last preview, so the copied text
        // matches what is on screen.
        var document = ReceiptStore.Render(CollectSettings(), BuildEffectiveRecord());
        var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
        if (clipboard is null)
        {
            FooterText.Text = "当前环境不支持剪贴板。";
            return;
        }
        // The text is taken from the document's PlainText, not from the HTML or the PNG preview.
        await clipboard.SetTextAsync(document.PlainText);
        FooterText.Text = "受理登记表（纯文本）已复制，可直接粘贴到 Word/WPS。";
    }
}
