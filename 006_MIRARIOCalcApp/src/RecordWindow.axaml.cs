/*
 * Edits the mediation record for one case (time, place, mediator, recorder, the party editor and
 * the body text) and keeps a rendered paper preview in step with it. Initialize loads settings
 * from RecordStore and PartyStore for a stored case, or from in-memory defaults for a draft, and
 * fills the controls while _suppressEvents is up so those writes are not taken as user edits.
 * Field and party edits rewrite the body unless the user has changed it, and every edit restarts a
 * 200 ms timer whose tick calls RefreshPreview. Copy, web print and save-and-print each render
 * again from CollectSettings, so they use the current control values. Until Initialize runs,
 * _record is null and every handler returns early.
 */
using System;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Threading;
using MIRARIO.Calc.App.Controls;
using MIRARIO.Calc.App.Features.Documents;
using MIRARIO.Calc.Core.Model;
using MIRARIO.Calc.Core.Documents;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using MIRARIO.Calc.App.Services;
using MIRARIO.Calc.App.Services.Documents;
using MIRARIO.Calc.App.ViewModels;
using MIRARIO.Calc.App.Services.Print;
using MIRARIO.Calc.Rendering;

namespace MIRARIO.Calc.App;

public partial class RecordWindow : Window
{
    /// <summary>
    /// Stays null until Initialize; the handlers and RefreshPreview test it before doing anything.
    /// </summary>
    private CaseRecord? _record;
    /// <summary>
    /// An empty id marks a draft. Drafts never reach RecordStore.Ensure/Save or
    /// PartyStore.Ensure/Save, so they live only in this window.
    /// </summary>
    private string _caseId = string.Empty;
    private MIRARIO.Calc.App.ViewModels.PartyEditorViewModel? _partyModel;
    private MediationRecordCaseSettings _settings = new();
    private PartyCaseSettings _partySettings = new();
    /// <summary>
    /// Also set at load when stored body text is non-blank, and cleared again by RefreshPreview
    /// once the box matches the generated text.
    /// </summary>
    private bool _bodyTouched; // 笔录内容是否被人工编辑过
    /// <summary>
    /// While true, PartyEditor.Changed and the TextChanged handlers do nothing, so text set by code
    /// neither marks the body as touched nor restarts the timer.
    /// </summary>
    private bool _suppressEvents;
    private readonly DispatcherTimer _debounce;

    // 纸面预览状态
    private LocalTemplatePreview? _paperPreview;
    private byte[]? _paperPngRef; // 只在内容变化时重建位图，避免反复解码
    private Avalonia.Media.Imaging.Bitmap? _paperBitmap;
    /// <summary>
    /// Set by BuildPrintableHtml when it falls back to plain HTML and cleared when template HTML
    /// builds; WithHtmlNote appends it to footer messages.
    /// </summary>
    private string? _htmlFallbackNote; // HTML 套打降级时的提示文案

    public RecordWindow()
    {
        InitializeComponent();
        // Party edits go through the same path as field edits, so they can rewrite an untouched
        // body and schedule a refresh.
        PartyEditor.Changed += (_, _) =>
        {
            if (!_suppressEvents)
                OnElementChanged();
        };

        // Every edit calls Stop then Start, so a burst of keystrokes yields one refresh 200 ms
        // after the last one.
        _debounce = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(200) };
        _debounce.Tick += (_, _) =>
        {
            // Stopping first makes each burst fire once rather than every 200 ms.
            _debounce.Stop();
            RefreshPreview();
        };
    }

    // 弹出时按 WorkingArea.Scaling 限制窗口尺寸，避免 100% 显示器把底部 FooterBar 推溢出
    protected override void OnOpened(EventArgs e)
    {
        base.OnOpened(e);
        // Falls back to the primary screen when the window's screen is unknown and gives up if
        // neither exists.
        var screen = Screens.ScreenFromWindow(this) ?? Screens.Primary;
        if (screen is null)
            return;

        const double margin = 24; // 上下各留 12 DIP 给任务栏/标题栏
        // WorkingArea is in physical pixels; dividing by Scaling gives DIPs, the unit of Width and
        // Height.
        var maxWidth = screen.WorkingArea.Width / screen.Scaling - margin;
        var maxHeight = screen.WorkingArea.Height / screen.Scaling - margin;
        // The result is clamped so it never drops below MinWidth and MinHeight, even on a small
        // screen. For example, a 1920x1080 working area at scaling 1.5 is 1280x720 DIP, which
        // gives at most 1256x696.
        Width = Math.Min(Width, Math.Max(MinWidth, maxWidth));
        Height = Math.Min(Height, Math.Max(MinHeight, maxHeight));
    }

    public void Initialize(CaseEditorViewModel caseViewModel)
    {
        ArgumentNullException.ThrowIfNull(caseViewModel);
        // A view model with no current case id opens the window as a draft.
        Initialize(caseViewModel.CurrentCaseId ?? string.Empty, caseViewModel.BuildCurrentRecord());
    }

    public void Initialize(string caseId, CaseRecord record)
    {
        _record = record;
        _caseId = caseId ?? string.Empty;
        CaseBadge.Text = _caseId.Length > 0 ? $"案件 {_caseId}" : "草稿（未入库）";

        // 已入库案件从 RecordStore 读取/创建；草稿案件留在内存里，
        // 避免只看一眼笔录就生成占位案件
        _settings = _caseId.Length > 0
            ? RecordStore.Ensure(_caseId, DateTime.Now)
            : new MediationRecordCaseSettings
            {
                Time = PeopleMediationRecord.FormatRecordTime(null),
                Place = string.Empty,
                Mediator = string.Empty,
                Recorder = string.Empty,
            };

        // Events stay suppressed through the text boxes, party model load and DataContext change,
        // so none of them triggers body regeneration or the timer.
        _suppressEvents = true;
        TimeBox.Text = _settings.Time ?? string.Empty;
        PlaceBox.Text = _settings.Place ?? string.Empty;
        MediatorBox.Text = _settings.Mediator ?? string.Empty;
        RecorderBox.Text = _settings.Recorder ?? string.Empty;

        // 当事人要素走 PartyStore（谁签字/放一方/布局）；草稿案件用内置默认
        _partySettings = _caseId.Length > 0 ? PartyStore.Ensure(_caseId) : new PartyCaseSettings();
        _partyModel = new MIRARIO.Calc.App.ViewModels.PartyEditorViewModel();
        // The layout path may be null when no template can be resolved.
        _partyModel.Load(record, "zh-mediation-record", _partySettings, ResolvePartyLayoutPath());
        // The party model calls back here to save; PersistPartySettings ignores drafts.
        _partyModel.PersistRequested = PersistPartySettings;
        PartyEditor.DataContext = _partyModel;
        _suppressEvents = false;

        UpdateRoleBadge();

        // A non-blank stored body counts as a manual edit and is shown as is; otherwise the body
        // is generated from the record. Suppression is already off here, hence the silent setter.
        _bodyTouched = !string.IsNullOrWhiteSpace(_settings.BodyText);
        SetBodyTextSilently(_bodyTouched
            ? _settings.BodyText
            : PeopleMediationRecord.BuildBodyText(record));

        FooterText.Text = "要素已带入；「保存并打印」先落盘再送打印站（未配置打印站时可用「Web打印」本机出纸）。";
        // The first refresh runs at once rather than through the timer.
        RefreshPreview();
    }

    private void UpdateRoleBadge()
    {
        var count = _record?.Parties.Count ?? 0;
        // A null record and an empty party list both show "no parties".
        RoleBadge.Text = count == 0 ? "尚无当事人" : $"{count} 位当事人";
    }

    /// <summary>
    /// Returns null when there are no template roots or when anything throws. The region comes from
    /// the record, then app settings, then an empty string.
    /// </summary>
    private string? ResolvePartyLayoutPath()
    {
        try
        {
            var roots = TemplateLocations.ResolveRoots("zh-mediation-record");
            if (roots.Count == 0)
                return null;
            var regionCode = _record?.RegionCode ?? AppSettings.Load().RegionCode ?? "";
            var store = new TemplateStore(roots);
            return store.Load("zh-mediation-record", null, regionCode).LayoutPath;
        }
        catch
        {
            return null;
        }
    }

    private void PersistPartySettings()
    {
        if (_partyModel is null || _caseId.Length == 0)
            return;
        PartyStore.Save(_caseId, _partyModel.Settings);
    }

    /// <summary>
    /// Writes the trimmed box values into _settings itself, not a copy, and saves party settings as
    /// a side effect, so each refresh of a stored case saves them. An untouched body is stored as
    /// null and is regenerated from the elements on the next load.
    /// </summary>
    private MediationRecordCaseSettings CollectSettings()
    {
        _settings.Time = (TimeBox.Text ?? string.Empty).Trim();
        _settings.Place = (PlaceBox.Text ?? string.Empty).Trim();
        _settings.Mediator = (MediatorBox.Text ?? string.Empty).Trim();
        _settings.Recorder = (RecorderBox.Text ?? string.Empty).Trim();
        PersistPartySettings();
        _settings.BodyText = _bodyTouched ? (BodyBox.Text ?? string.Empty).Trim() : null;
        return _settings;
    }

    private void RefreshPreview()
    {
        if (_record is null)
            return;

        // Renders from the current control values each time, so the counts and the missing list
        // reflect what would print now.
        var document = RecordStore.Render(CollectSettings(), _record);

        // 笔录状态：内容框等于系统生成 → 还是"自动生成"；被改过 → "已人工修改"
        var isAuto = IsBodyAuto();
        // When an edited body comes back to the generated text, the touched flag clears and later
        // element edits rewrite it again.
        if (isAuto)
            _bodyTouched = false;
        SetBodyBadge(isAuto);

        RenderPaper(document);
        PaperCountText.Text = $"{document.Body.Length} 字";
        BodyCountHint.Text = $"{(BodyBox.Text ?? string.Empty).Length} 字";
        FooterNumberText.Text = document.Time.Length > 0
            ? $"调解时间 {document.Time}"
            : "调解时间未填";

        // 缺什么
        var missing = CollectMissing(document);
        // Both output buttons are enabled only when nothing required is missing.
        var ready = missing.Count == 0;
        MissingText.IsVisible = !ready;
        MissingText.Text = ready ? string.Empty : $"待补：{string.Join("、", missing)}";
        WebPrintButton.IsEnabled = ready;
        SaveButton.IsEnabled = ready;
        StateText.Text = ready ? "要素齐备，可直接出纸" : $"还差 {missing.Count} 项必填";
        StateText.Foreground = ready
            ? Avalonia.Media.Brush.Parse("#4B5563")
            : Avalonia.Media.Brush.Parse("#BE123C");
    }

    /// <summary>
    /// 用本机模板排出纸面第一页作为预览；模板缺失或渲染失败时给出提示，不影响「保存并打印」。
    /// </summary>
    private void RenderPaper(PeopleMediationRecordDocument document)
    {
        // Only a successful creation is cached; a null result is retried on the next refresh.
        _paperPreview ??= LocalTemplatePreview.TryCreate("zh-mediation-record");
        if (_paperPreview is null)
        {
            PaperImage.Source = null;
            PaperHint.IsVisible = true;
            PaperHint.Text = "本机缺少文书模板（安装目录下 templates\\"
                             + "zh-mediation-record"
                             + "\\），无法显示纸面预览；不影响「保存并打印」——出纸由打印站按现场模板排版。";
            return;
        }

        var data = RecordPrintData.From(document, _caseId);
        var regionCode = _record?.RegionCode ?? AppSettings.Load().RegionCode;
        // A null or empty image counts as failure, and error supplies the reason when given.
        var png = _paperPreview.RenderFirstPage(
            "zh-mediation-record", data, regionCode, out var error);
        if (png is null || png.Length == 0)
        {
            PaperImage.Source = null;
            PaperHint.IsVisible = true;
            PaperHint.Text = "纸面渲染失败：" + (error ?? "模板不可用") + "（「保存并打印」仍会走打印站）";
            return;
        }

        // The check is by reference, so only the same array instance skips decoding; a new array
        // with equal bytes still builds a new bitmap.
        if (!ReferenceEquals(png, _paperPngRef))
        {
            _paperPngRef = png;
            // The old bitmap is disposed before it is replaced, so only one decoded bitmap is
            // held.
            _paperBitmap?.Dispose();
            _paperBitmap = new Avalonia.Media.Imaging.Bitmap(new MemoryStream(png));
        }
        PaperImage.Source = _paperBitmap;

        // 按区域说明版式由哪个渲染器出
        var styleNote = PaperStyleNote.Build(
            regionCode,
            _paperPreview.Describe("zh-mediation-record", regionCode),
            "笔录");
        // A null or empty style note hides the hint.
        PaperHint.IsVisible = !string.IsNullOrEmpty(styleNote);
        PaperHint.Text = styleNote ?? string.Empty;
    }

    /// <summary>
    /// Checks the rendered document, not the raw boxes. Labels follow this order: time, place,
    /// parties, items from the party model, body. A body of only whitespace counts as missing.
    /// </summary>
    private List<string> CollectMissing(PeopleMediationRecordDocument document)
    {
        var missing = new List<string>();
        if (document.Time.Length == 0)
            missing.Add("调解时间");
        if (document.Place.Length == 0)
            missing.Add("调解地点");
        if (_record is null || _record.Parties.Count == 0)
            missing.Add("当事人");
        if (_partyModel is not null)
            missing.AddRange(_partyModel.Missing());
        if (document.Body.Trim().Length == 0)
            missing.Add("笔录内容");
        return missing;
    }

    private void OnFieldChanged(object? sender, TextChangedEventArgs e) => OnElementChanged();

    private void OnElementChanged()
    {
        // Ignored before Initialize and while code is setting text.
        if (_record is null || _suppressEvents)
            return;

        // 没人动过笔录内容时，跟着要素自动重写；被动过就先不覆盖
        if (!_bodyTouched)
            SetBodyTextSilently(PeopleMediationRecord.BuildBodyText(_record));

        // Restarting the timer postpones the refresh until 200 ms after the last change.
        _debounce.Stop();
        _debounce.Start();
    }

    private void OnBodyChanged(object? sender, TextChangedEventArgs e)
    {
        if (_suppressEvents)
            return;
        // Any typing marks the body as changed and shows the modified badge at once; the next
        // refresh may switch it back if the text matches the generated body.
        _bodyTouched = true;
        SetBodyBadge(false);
        _debounce.Stop();
        _debounce.Start();
    }

    private void OnRegenerateBody(object? sender, RoutedEventArgs e)
    {
        if (_record is null)
            return;

        // The stored body is cleared as well, so a later save keeps no manual text; the refresh
        // runs at once, outside the timer.
        _bodyTouched = false;
        _settings.BodyText = null;
        SetBodyTextSilently(PeopleMediationRecord.BuildBodyText(_record));
        RefreshPreview();
        FooterText.Text = "已按当前要素重新生成笔录内容。";
    }

    private bool IsBodyAuto()
    {
        if (_record is null)
            return false;
        // Line endings are unified and ends trimmed before an ordinal compare, so "a\r\nb " and
        // "a\nb" count as equal.
        return string.Equals(
            NormalizeForCompare(BodyBox.Text),
            NormalizeForCompare(PeopleMediationRecord.BuildBodyText(_record)),
            StringComparison.Ordinal);
    }

    private static string NormalizeForCompare(string? text) =>
        (text ?? string.Empty).Replace("\r\n", "\n", StringComparison.Ordinal).Trim();

    private void SetBodyBadge(bool isAuto)
    {
        BodyStateBadge.Text = isAuto ? "自动生成" : "已人工修改";
        BodyStateBadge.Foreground = Avalonia.Media.Brush.Parse(isAuto ? "#15803D" : "#B45309");
        BodyStateChip.Background = Avalonia.Media.Brush.Parse(isAuto ? "#DCFCE7" : "#FEF3C7");
    }

    private void SetBodyTextSilently(string text)
    {
        // Restores the previous value rather than false, so it can run while suppression is
        // already on without ending it early.
        var previous = _suppressEvents;
        _suppressEvents = true;
        BodyBox.Text = text;
        _suppressEvents = previous;
    }

    private string BuildPrintableHtml(PeopleMediationRecordDocument document)
    {
        // Tries template-based paper HTML first; the lambda gives the plain record HTML as
        // fallback. Either way html is returned, and on fallback the note explains why.
        var built = DocumentPaperHtml.TryBuild(
            "zh-mediation-record",
            RecordPrintData.From(document, _caseId),
            document.Title,
            _record?.RegionCode ?? AppSettings.Load().RegionCode,
            () => PeopleMediationRecordHtml.ToPrintableHtml(document),
            out var html,
            out var note);
        _htmlFallbackNote = built ? null : note;
        return html;
    }

    private string WithHtmlNote(string text)
    {
        // Adds the fallback note in brackets only when one was recorded by the last
        // BuildPrintableHtml call.
        return string.IsNullOrWhiteSpace(_htmlFallbackNote) ? text : text + "（" + _htmlFallbackNote + "）";
    }

    private async void OnCopyText(object? sender, RoutedEventArgs e)
    {
        if (_record is null)
            return;
        var document = RecordStore.Render(CollectSettings(), _record);
        // The clipboard is null when the window has no top level or the platform offers none.
        var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
        if (clipboard is null)
        {
            FooterText.Text = "当前环境不支持剪贴板。";
            return;
        }

        await clipboard.SetTextAsync(document.PlainText);
        FooterText.Text = "调解笔录（纯文本）已复制，可直接粘贴到 Word/WPS。";
    }

    private async void OnWebPrint(object? sender, RoutedEventArgs e)
    {
        if (_record is null)
            return;
        // The licence check comes before any rendering or file writing.
        if (!MIRARIO.Calc.App.Licensing.LicenseGuard.Ensure(MIRARIO.Calc.App.Licensing.LicenseCapability.Print, out var licenseMessage))
        {
            await MessageDialog.ShowAsync(this, "Web打印", licenseMessage);
            return;
        }

        var document = RecordStore.Render(CollectSettings(), _record);
        // Output falls back in order: the system print action, then the browser, then a message;
        // any exception while building or writing is shown in the footer.
        try
        {
            var html = BuildPrintableHtml(document);
            var path = PrintService.WriteHtml(html, $"人民调解笔录-{CaseLabel()}");
            if (PrintService.TryPrint(path, out var feedback))
            {
                FooterText.Text = WithHtmlNote(feedback);
            }
            else if (PrintService.OpenInBrowser(path, out var browserMessage))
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

    private async void OnSaveAndPrint(object? sender, RoutedEventArgs e)
    {
        if (_record is null)
            return;
        // Saving needs the GenerateDocument capability, which is not the one web printing checks.
        if (!MIRARIO.Calc.App.Licensing.LicenseGuard.Ensure(MIRARIO.Calc.App.Licensing.LicenseCapability.GenerateDocument, out var licenseMessage))
        {
            await MessageDialog.ShowAsync(this, "保存并打印", licenseMessage);
            return;
        }

        var settings = CollectSettings();
        var document = RecordStore.Render(settings, _record);
        // Checked again because the buttons are updated only on the debounced refresh and may lag
        // behind recent edits.
        var missing = CollectMissing(document);
        if (missing.Count > 0)
        {
            await MessageDialog.ShowAsync(this, "保存并打印",
                "以下必填项还没填，不能出文：\n\n· " + string.Join("\n· ", missing)
                + "\n\n补齐后再点，避免把空白字段送进打印机。");
            return;
        }

        // 先落盘（笔录要素 + 本地 HTML）再送打印站
        string htmlPath;
        string? savedMessage = null;
        try
        {
            // Drafts skip RecordStore but still get a local HTML file.
            if (_caseId.Length > 0)
                RecordStore.Save(_caseId, settings);

            Directory.CreateDirectory(DocumentService.OutputFolder);
            htmlPath = Path.Combine(DocumentService.OutputFolder, $"人民调解笔录-{CaseLabel()}.html");
            // The encoding writes a byte order mark before the UTF-8 text.
            File.WriteAllText(htmlPath, BuildPrintableHtml(document), new UTF8Encoding(true));
            savedMessage = "已保存：" + htmlPath;
            FooterText.Text = WithHtmlNote(savedMessage);
        }
        catch (Exception ex)
        {
            await MessageDialog.ShowAsync(this, "保存并打印", "保存失败：" + ex.Message);
            return;
        }

        // Runs only after the save succeeded; the callback lets the print flow show progress in
        // the footer, which is then replaced by the combined message.
        var feedback = await SimpleResultPrintFlow.PrintRecordAsync(
            this,
            RecordPrintData.From(document, _caseId),
            AppSettings.Load(),
            text => FooterText.Text = text,
            regionCode: _record?.RegionCode);
        FooterText.Text = WithHtmlNote($"{savedMessage}　{feedback}");
    }

    /// <summary>
    /// Used in output file names: the case id, else the trimmed name of the party with the lowest
    /// Seq, else "未编号"; a draft whose first party is "张三" gives "人民调解笔录-张三".
    /// </summary>
    private string CaseLabel()
    {
        if (_caseId.Length > 0)
            return _caseId;
        var name = _record?.Parties.OrderBy(p => p.Seq).FirstOrDefault()?.Name;
        return string.IsNullOrWhiteSpace(name) ? "未编号" : name.Trim();
    }

    private void OnTitleBarPointerPressed(object? sender, Avalonia.Input.PointerPressedEventArgs e)
    {
        // Only a left-button press on the title bar starts a window drag.
        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
            BeginMoveDrag(e);
    }

    private void OnWindowKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            // Marked handled so Escape only closes the window and goes no further.
            e.Handled = true;
            Close();
        }
    }

    private void OnClose(object? sender, RoutedEventArgs e) => Close();
}
