/*
 * Edits the people's mediation application form for one case and keeps a live paper preview of it.
 * Initialize loads the stored settings, or draft defaults, and fills the controls while
 * _suppressEvents is set. After that, each edit restarts a 200 ms debounce timer that ends in
 * RefreshPreview. RefreshPreview writes the control values back into _settings, renders the
 * document, draws the first page from the local template, and enables saving and printing only
 * when nothing required is missing. The facts text is regenerated from the case elements until the
 * user edits it; _factsTouched tracks that state. Every handler does nothing until Initialize has
 * set _record.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using MIRARIO.Calc.App.Features.Documents;
using MIRARIO.Calc.App.Services;
using MIRARIO.Calc.App.Services.Documents;
using MIRARIO.Calc.App.Services.Print;
using MIRARIO.Calc.App.ViewModels;
using MIRARIO.Calc.Core.Documents;
using MIRARIO.Calc.Core.Model;

namespace MIRARIO.Calc.App;

public partial class ApplicationWindow : Window
{
    /// <summary>
    /// Stays null until Initialize runs, so every handler and refresh returns early before then.
    /// </summary>
    private CaseRecord? _record;
    private PartyEditorViewModel? _partyModel;
    /// <summary>
    /// An empty id marks a draft: settings are built in memory and neither ApplicationStore nor
    /// PartyStore is written.
    /// </summary>
    private string _caseId = string.Empty;
    private ApplicationCaseSettings _settings = new();
    private PartyCaseSettings _partySettings = new();
    private List<ApplicationPartyEditRow> _rows = [];
    /// <summary>
    /// True once the facts box holds user text; only then does CollectSettings keep FactsText
    /// instead of null.
    /// </summary>
    private bool _factsTouched;
    /// <summary>
    /// Set while code writes to controls, so their change events are not taken as user edits.
    /// </summary>
    private bool _suppressEvents;
    private readonly DispatcherTimer _debounce;

    // 纸面渲染：本机模板预览出的首页 PNG + 解码位图（PNG 字节变了才重新解码）。
    // 预览器不可用（没有模板/渲染失败）时 PaperImage 无源，由 PaperHint 说明本机打不开纸面。
    private LocalTemplatePreview? _paperPreview;
    /// <summary>
    /// Compared by reference, so the PNG is decoded again only when the renderer returns a
    /// different array instance.
    /// </summary>
    private byte[]? _paperPngRef;
    private Bitmap? _paperBitmap;
    /// <summary>
    /// Holds the reason the template HTML could not be built; WithHtmlNote appends it to status
    /// messages.
    /// </summary>
    private string? _htmlFallbackNote;

    public ApplicationWindow()
    {
        InitializeComponent();
        // Changes in the party editor go through the same path as the other fields: recompute the
        // facts, then a debounced refresh.
        PartyEditor.Changed += (_, _) => { if (!_suppressEvents) OnElementChanged(); };

        // Each change restarts this timer, so a burst of typing causes one refresh 200 ms after
        // the last keystroke.
        _debounce = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(200) };
        _debounce.Tick += (_, _) =>
        {
            // Stopped before refreshing so each burst causes exactly one tick.
            _debounce.Stop();
            RefreshPreview();
        };
        // PropertyChanged fires for every property of the picker; OnDatePickerChanged filters it
        // to SelectedDate.
        ApplyDatePicker.PropertyChanged += OnDatePickerChanged;
    }

    /// <summary>窗口首次打开时按当前屏幕工作区约束尺寸，避免纸面预览被截断导致整体横向滚动。</summary>
    protected override void OnOpened(EventArgs e)
    {
        base.OnOpened(e);
        var screen = Screens.ScreenFromWindow(this) ?? Screens.Primary;
        if (screen is null) return;
        const double margin = 24;
        // WorkingArea is in physical pixels; dividing by Scaling gives device-independent units.
        // For example 1920 / 1.5 − 24 = 1256.
        var maxWidth = screen.WorkingArea.Width / screen.Scaling - margin;
        var maxHeight = screen.WorkingArea.Height / screen.Scaling - margin;
        // Math.Min only ever shrinks the window, and Math.Max keeps it at least MinWidth even on a
        // smaller screen.
        Width = Math.Min(Width, Math.Max(MinWidth, maxWidth));
        Height = Math.Min(Height, Math.Max(MinHeight, maxHeight));
    }

    /// <summary>外部入口：用案件编辑器的当前编辑状态打开本窗口。</summary>
    public void Initialize(CaseEditorViewModel caseViewModel)
    {
        ArgumentNullException.ThrowIfNull(caseViewModel);
        // A null CurrentCaseId becomes an empty string, which opens the window as a draft.
        Initialize(caseViewModel.CurrentCaseId ?? string.Empty, caseViewModel.BuildCurrentRecord());
    }

    /// <summary>打开指定案件的申请书编辑器。案件编号为空时按草稿处理（设置不落盘）。</summary>
    public void Initialize(string caseId, CaseRecord record)
    {
        _record = record;
        _caseId = caseId ?? string.Empty;
        CaseBadge.Text = _caseId.Length > 0 ? $"案件 {_caseId}" : "草稿（未入库）";

        // A stored case gets its settings from ApplicationStore.Ensure. A draft starts with
        // today's date, co-application on, the unit from the mediation settings and a default
        // request.
        _settings = _caseId.Length > 0
            ? ApplicationStore.Ensure(_caseId, DateTime.Now)
            : new ApplicationCaseSettings
            {
                ApplyDate = DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                CoApplicant = true,
                Unit = MediationStore.LoadSettings().Unit,
                Request1 = "请求人民调解委员会主持调解，就本次交通事故的损害赔偿事宜达成调解协议。",
            };

        // Stays set until the party model is loaded, so filling these controls triggers no
        // regeneration and no debounce.
        _suppressEvents = true;
        // Falls back to today when ParseDate yields null.
        ApplyDatePicker.SelectedDate = ParseDate(_settings.ApplyDate) ?? DateTime.Today;
        UnitBox.Text = _settings.Unit ?? string.Empty;
        // A missing CoApplicant value is treated as a joint application, the same as the draft
        // default.
        CoApplicantBox.IsChecked = _settings.CoApplicant ?? true;
        Request1Box.Text = _settings.Request1 ?? "请求人民调解委员会主持调解，就本次交通事故的损害赔偿事宜达成调解协议。";
        Request2Box.Text = _settings.Request2 ?? string.Empty;
        Request3Box.Text = _settings.Request3 ?? string.Empty;
        BuildPartyRows(record, _settings);
        _partySettings = _caseId.Length > 0
            ? PartyStore.Ensure(_caseId)
            : new PartyCaseSettings();
        _partyModel = new PartyEditorViewModel();
        // The layout path may be null when no template resolves; the party model is loaded either
        // way.
        _partyModel.Load(record, "zh-application-form", _partySettings, ResolvePartyLayoutPath());
        // The party model calls back here to save its overrides; for drafts that callback does
        // nothing.
        _partyModel.PersistRequested = PersistPartySettings;
        PartyEditor.DataContext = _partyModel;
        _suppressEvents = false;

        // Non-blank stored facts text counts as an earlier manual edit and is restored as is.
        // Otherwise the text is generated from the record.
        _factsTouched = !string.IsNullOrWhiteSpace(_settings.FactsText);
        if (_factsTouched)
        {
            SetFactsTextSilently(_settings.FactsText!);
        }
        else
        {
            // 未人工修改过时按要素自动生成纠纷情况
            SetFactsTextSilently(PeopleMediationApplication.BuildFactsText(record));
        }

        FooterText.Text = "要素已带入；「保存并打印」先落盘再送打印站（未配置打印站时可用「Web打印」本机出纸）。";

        // Called directly rather than through the timer, so the preview appears as soon as the
        // window opens.
        RefreshPreview();
    }

    /// <summary>解析当事人编辑区所用的模板版式路径；模板不可用时返回 null。</summary>
    private string? ResolvePartyLayoutPath()
    {
        // Any failure while resolving roots or loading the template results in null instead of an
        // exception.
        try
        {
            var roots = TemplateLocations.ResolveRoots("zh-application-form");
            if (roots.Count == 0) return null;
            // The region comes from the record, then from the app settings, then falls back to
            // empty.
            var region = _record?.RegionCode ?? AppSettings.Load().RegionCode ?? string.Empty;
            var store = new Rendering.TemplateStore(roots);
            return store.Load("zh-application-form", null, region).LayoutPath;
        }
        catch
        {
            return null;
        }
    }

    private void PersistPartySettings()
    {
        // Drafts and a missing party model are skipped, so nothing is written without a case id.
        if (_partyModel is null || _caseId.Length == 0) return;
        PartyStore.Save(_caseId, _partyModel.Settings);
    }

    // ---------------- 区块 1：申请书要素 ----------------

    private void BuildPartyRows(CaseRecord record, ApplicationCaseSettings settings)
    {
        // 职业取自设置中同一序号的最后一次非空填写。
        var occupations = settings.Parties
            .Where(p => !string.IsNullOrWhiteSpace(p.Occupation))
            .GroupBy(p => p.Seq)
            .ToDictionary(g => g.Key, g => g.Last().Occupation!.Trim());
        // Rows are sorted by Seq, but Alias comes from the position: the first row gets
        // ShortOrdinal(0) whatever its Seq. Ages are computed against today.
        _rows = record.Parties
            .OrderBy(p => p.Seq)
            .Select((party, index) =>
            {
                var row = PeopleMediationApplication.ToRow(party, occupations, DateTime.Today);
                return new ApplicationPartyEditRow
                {
                    Seq = party.Seq,
                    Alias = PeopleMediationAgreement.ShortOrdinal(index),
                    Name = row.Name,
                    Gender = row.Gender,
                    Nationality = row.Nationality,
                    Age = row.Age,
                    Contact = row.Contact,
                    Address = row.Address,
                    Occupation = row.Occupation,
                };
            })
            .ToList();

        // Falls back to the first row when ApplicantSeq is null or matches no row; with no rows
        // the selection is null.
        var applicant = _rows.FirstOrDefault(r => r.Seq == settings.ApplicantSeq) ?? _rows.FirstOrDefault();
        ApplicantBox.ItemsSource = _rows;
        ApplicantBox.SelectedItem = applicant;
        UpdateApplicantPickerState();
        UpdateRoleBadge();
    }

    /// <summary>
    /// An indeterminate (null) check state counts as co-application.
    /// </summary>
    private bool IsCoApplicant() => CoApplicantBox.IsChecked != false;

    /// <summary>共同申请时不需要选定申请人——选择框置灰。</summary>
    private void OnCoApplicantChanged(object? sender, RoutedEventArgs e)
    {
        // Picker and badge are updated even while events are suppressed, so they match the
        // checkbox during Initialize.
        UpdateApplicantPickerState();
        UpdateRoleBadge();
        if (_suppressEvents) return;
        OnElementChanged();
    }

    private void UpdateApplicantPickerState()
    {
        var coApplicant = IsCoApplicant();
        ApplicantBox.IsEnabled = !coApplicant;
        ApplicantBox.Opacity = coApplicant ? 0.55 : 1;
    }

    private void OnApplicantChanged(object? sender, SelectionChangedEventArgs e)
    {
        UpdateRoleBadge();
        if (_suppressEvents) return;
        OnElementChanged();
    }

    private void UpdateRoleBadge()
    {
        if (_rows.Count == 0)
        {
            RoleBadge.Text = string.Empty;
            return;
        }

        if (IsCoApplicant())
        {
            RoleBadge.Text = $"共同申请 · {_rows.Count} 位申请人";
            return;
        }

        // With single application and no row selected, the badge stays empty instead of naming
        // someone.
        if (ApplicantBox.SelectedItem is not ApplicationPartyEditRow self)
        {
            RoleBadge.Text = string.Empty;
            return;
        }

        // For example 3 rows give "被申请人 2 人" and 1 row gives "无被申请人". An empty name shows the
        // Alias instead.
        var others = Math.Max(0, _rows.Count - 1);
        RoleBadge.Text = $"申请人 {(self.Name.Length > 0 ? self.Name : self.Alias)}"
            + (others > 0 ? $" · 被申请人 {others} 人" : " · 无被申请人");
    }

    // ---------------- 设置 ⇄ 界面 ----------------

    private ApplicationCaseSettings CollectSettings()
    {
        // Mutates and returns the shared _settings instance. No selected date stores ApplyDate as
        // null.
        _settings.ApplyDate = ApplyDatePicker.SelectedDate?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        _settings.ApplicantSeq = (ApplicantBox.SelectedItem as ApplicationPartyEditRow)?.Seq;
        _settings.CoApplicant = IsCoApplicant();
        _settings.Unit = (UnitBox.Text ?? string.Empty).Trim();
        _settings.Request1 = (Request1Box.Text ?? string.Empty).Trim();
        _settings.Request2 = (Request2Box.Text ?? string.Empty).Trim();
        _settings.Request3 = (Request3Box.Text ?? string.Empty).Trim();
        // 职业以当事人编辑区的覆盖值为准。
        _settings.Parties = _partyModel?.RenderOverrides()
            .Where(kv => !string.IsNullOrWhiteSpace(kv.Value.Occupation))
            .Select(kv => new ApplicationPartySetting { Seq = kv.Key, Occupation = kv.Value.Occupation!.Trim() })
            .ToList() ?? [];
        // Side effect: every preview refresh and copy also saves the party settings of a stored
        // case.
        PersistPartySettings();
        // 纠纷情况：未被人工改过就不写进设置，保持「随要素自动更新」
        _settings.FactsText = _factsTouched ? (FactsBox.Text ?? string.Empty).Trim() : null;
        return _settings;
    }

    private void RefreshPreview()
    {
        if (_record is null) return;
        // The document is rendered from freshly collected settings, so what is shown always
        // matches the controls.
        var document = ApplicationStore.Render(CollectSettings(), _record);

        // Text that equals the generated facts after normalization counts as automatic again, even
        // if it was typed; clearing _factsTouched makes the next collect store null.
        var auto = IsFactsAuto();
        if (auto) _factsTouched = false;
        SetFactsBadge(auto);

        RenderPaper(document);

        UpdateRoleBadge();
        // Shows the character count of the rendered facts, while the hint below counts the raw box
        // text.
        PaperCountText.Text = $"{document.Facts.Length} 字";
        FactsCountHint.Text = $"{(FactsBox.Text ?? string.Empty).Length} 字";
        FooterNumberText.Text = document.ApplyDate.Length > 0 ? $"申请日期 {document.ApplyDate}" : "申请日期未填";

        var missing = CollectMissing(document);
        var pass = missing.Count == 0;
        MissingText.IsVisible = !pass;
        MissingText.Text = pass ? string.Empty : "待补：" + string.Join("、", missing);
        // Both output buttons follow the missing-fields check, so incomplete documents cannot be
        // saved or printed here.
        WebPrintButton.IsEnabled = pass;
        SaveButton.IsEnabled = pass;
        StateText.Text = pass ? "要素齐备，可直接出纸" : $"还差 {missing.Count} 项必填";
        StateText.Foreground = pass ? Brush.Parse("#4B5563") : Brush.Parse("#BE123C");
    }

    /// <summary>纸面预览：用 zh-application-form 模板把当前文书渲染成首页图像。</summary>
    private void RenderPaper(PeopleMediationApplicationDocument document)
    {
        // A null result is tried again on every refresh, because ??= assigns whenever the field is
        // still null.
        _paperPreview ??= LocalTemplatePreview.TryCreate("zh-application-form");
        if (_paperPreview is null)
        {
            PaperImage.Source = null;
            PaperHint.IsVisible = true;
            PaperHint.Text = "本机缺少文书模板（安装目录下 templates\\zh-application-form\\），无法显示纸面预览；不影响「保存并打印」——出纸由打印站按现场模板排版。";
            return;
        }

        var data = ApplicationPrintData.From(document, _caseId);
        var region = _record?.RegionCode ?? AppSettings.Load().RegionCode;
        // Renders at the print DPI; reason explains a null or empty result.
        var png = _paperPreview.RenderFirstPage("zh-application-form", data, region, out var reason, DocumentPaperHtml.PrintDpi);
        if (png is null || png.Length == 0)
        {
            PaperImage.Source = null;
            PaperHint.IsVisible = true;
            PaperHint.Text = "纸面渲染失败：" + (reason ?? "模板不可用") + "（「保存并打印」仍会走打印站）";
            return;
        }
        if (!ReferenceEquals(png, _paperPngRef))
        {
            _paperPngRef = png;
            // The old bitmap is disposed before it is replaced, so only one decoded page is held
            // at a time.
            _paperBitmap?.Dispose();
            _paperBitmap = new Bitmap(new MemoryStream(png));
        }
        PaperImage.Source = _paperBitmap;
        // On success the style note replaces any earlier failure text in PaperHint, or hides the
        // hint.
        ShowPaperStyleHint(region);
    }

    /// <summary>显示纸面是否命中地区式样的说明；没有说明时隐藏提示。</summary>
    private void ShowPaperStyleHint(string? regionCode)
    {
        // The template description for the region is passed to PaperStyleNote, which decides the
        // text; a null or empty note hides the hint.
        var note = PaperStyleNote.Build(regionCode, _paperPreview?.Describe("zh-application-form", regionCode), "申请书");
        PaperHint.IsVisible = !string.IsNullOrEmpty(note);
        PaperHint.Text = note ?? string.Empty;
    }

    private void ShowRegionHint(string? regionCode, string? note)
    {
        var normalized = Rendering.TemplateStore.NormalizeRegion(regionCode);
        // 没有地区式样、按公共式样显示时必须说清，不静默。
        var hit = normalized.Length == 0 || (note?.Contains("命中地区式样", StringComparison.Ordinal) ?? false);
        PaperHint.IsVisible = !hit;
        PaperHint.Text = hit ? string.Empty : $"本机没有 {normalized} 的申请书地区式样，当前按公共式样显示；在「配置信息 › 文书式样」里导入式样包或点「检查式样更新」后自动切换。";
    }

    private List<string> CollectMissing(PeopleMediationApplicationDocument document)
    {
        var missing = new List<string>();
        if (ApplyDatePicker.SelectedDate is null) missing.Add("申请日期");
        // Missing when there are no applicants or every applicant has an empty name.
        if (document.Applicants.Count == 0 || document.Applicants.All(a => a.Name.Length == 0)) missing.Add("申请人姓名");
        // The party editor adds its own missing items to the list.
        if (_partyModel is not null) missing.AddRange(_partyModel.Missing());
        if (document.Facts.Trim().Length == 0) missing.Add("纠纷简要情况");
        // Only the ASCII '?' is checked; a full-width question mark is not matched.
        if (document.Facts.Contains('?')) missing.Add("纠纷情况不得含「?」");
        return missing;
    }

    // ---------------- 事件 ----------------

    private void OnFieldChanged(object? sender, TextChangedEventArgs e) => OnElementChanged();

    private void OnDatePickerChanged(object? sender, Avalonia.AvaloniaPropertyChangedEventArgs e)
    {
        // Ignores every picker property except SelectedDate.
        if (e.Property != CalendarDatePicker.SelectedDateProperty) return;
        OnElementChanged();
    }

    /// <summary>要素变化：未被人工改过的纠纷情况随之重算。</summary>
    private void OnElementChanged()
    {
        if (_record is null || _suppressEvents) return;
        // The regenerated facts are written at once, silently, so the box updates before the
        // debounced refresh.
        if (!_factsTouched)
        {
            SetFactsTextSilently(PeopleMediationApplication.BuildFactsText(_record));
        }
        // Stop then Start restarts the 200 ms interval.
        _debounce.Stop();
        _debounce.Start();
    }

    /// <summary>纠纷情况区是独立可编辑区：人工修改后不再随要素覆盖。</summary>
    private void OnFactsChanged(object? sender, TextChangedEventArgs e)
    {
        if (_suppressEvents) return;
        // A user edit locks the facts against regeneration until OnRegenerateFacts or an exact
        // match with the generated text.
        _factsTouched = true;
        SetFactsBadge(false);
        _debounce.Stop();
        _debounce.Start();
    }

    private void OnRegenerateFacts(object? sender, RoutedEventArgs e)
    {
        if (_record is null) return;
        // Clears both the flag and the stored text, then refreshes at once without waiting for the
        // timer.
        _factsTouched = false;
        _settings.FactsText = null;
        SetFactsTextSilently(PeopleMediationApplication.BuildFactsText(_record));
        RefreshPreview();
        FooterText.Text = "已按当前要素重新生成纠纷简要情况。";
    }

    private bool IsFactsAuto()
    {
        if (_record is null) return false;
        return string.Equals(
            NormalizeForCompare(FactsBox.Text),
            NormalizeForCompare(PeopleMediationApplication.BuildFactsText(_record)),
            StringComparison.Ordinal);
    }

    /// <summary>
    /// Converts CRLF to LF and trims, so line endings and outer whitespace alone never make the
    /// text look edited.
    /// </summary>
    private static string NormalizeForCompare(string? text)
        => (text ?? string.Empty).Replace("\r\n", "\n", StringComparison.Ordinal).Trim();

    private void SetFactsBadge(bool isAuto)
    {
        FactsStateBadge.Text = isAuto ? "自动生成" : "已人工修改";
        FactsStateBadge.Foreground = Brush.Parse(isAuto ? "#15803D" : "#B45309");
        FactsStateChip.Background = Brush.Parse(isAuto ? "#DCFCE7" : "#FEF3C7");
    }

    private void SetFactsTextSilently(string text)
    {
        // Restores the previous value instead of false, so a call made while events are already
        // suppressed keeps them suppressed.
        var previous = _suppressEvents;
        _suppressEvents = true;
        FactsBox.Text = text;
        _suppressEvents = previous;
    }

    private string BuildPrintableHtml(PeopleMediationApplicationDocument document)
    {
        // Builds the HTML from the template for the region; the lambda supplies the built-in
        // printable HTML as the fallback builder.
        var ok = DocumentPaperHtml.TryBuild(
            "zh-application-form",
            ApplicationPrintData.From(document, _caseId),
            document.Title,
            _record?.RegionCode ?? AppSettings.Load().RegionCode,
            () => PeopleMediationApplicationHtml.ToPrintableHtml(document),
            out var html, out var reason);
        // On failure the reason is kept for WithHtmlNote; success clears any earlier note.
        _htmlFallbackNote = ok ? null : reason;
        return html;
    }

    /// <summary>
    /// For example "已保存" with a note "模板缺失" becomes "已保存（模板缺失）".
    /// </summary>
    private string WithHtmlNote(string text)
        => string.IsNullOrWhiteSpace(_htmlFallbackNote) ? text : $"{text}（{_htmlFallbackNote}）";

    private async void OnCopyText(object? sender, RoutedEventArgs e)
    {
        if (_record is null) return;
        // Collecting settings here also saves the party settings, as during a refresh.
        var document = ApplicationStore.Render(CollectSettings(), _record);
        // Gets the clipboard from the window's top level; without one the copy is abandoned with a
        // message.
        var clipboard = GetTopLevel(this)?.Clipboard;
        if (clipboard is null)
        {
            FooterText.Text = "当前环境不支持剪贴板。";
            return;
        }
        await clipboard.SetTextAsync(document.PlainText);
        FooterText.Text = "调解申请书（纯文本）已复制，可直接粘贴到 Word/WPS。";
    }
}
