/*
 * Drives an editing window for a rights-and-obligations notice tied to one case record: text boxes
 * feed a settings object, which RightsNoticeStore renders into a notice document shown as a
 * template-drawn paper preview. Every edit restarts a 200 ms debounce timer, so RefreshPreview
 * runs once typing pauses; it also recomputes the required-field list that enables the print and
 * save buttons. Initialize must run before anything else, because each handler returns early while
 * _record is null. Copy, Web print and save-and-print each re-render from the current box contents
 * rather than reusing the preview. Printable HTML falls back to a plain writer, and the fallback
 * reason is appended to footer messages.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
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

namespace MIRARIO.Calc.App;

/// <summary>
/// 权利义务告知书（人民调解）——页面内窗口。纸面与保存/Web 打印已接入真文书模板，
/// 模板不可用时回退 HTML；仅复制纯文本不依赖模板，始终可用。
/// </summary>
public partial class RightsNoticeWindow : Window
{
    /// <summary>
    /// Empty means an unsaved draft; settings are then neither loaded from nor written to the
    /// store, and CaseLabel falls back to a party name.
    /// </summary>
    private string _caseId = string.Empty;
    private CaseRecord? _record;
    private RightsNoticeCaseSettings _settings = new();
    /// <summary>
    /// Set while code writes into the text boxes, so those writes do not count as user edits or
    /// restart the debounce timer.
    /// </summary>
    private bool _suppressEvents;
    private readonly DispatcherTimer _debounce;
    private LocalTemplatePreview? _paperPreview;
    /// <summary>
    /// Last PNG array decoded into _paperBitmap, compared by reference so an unchanged array is not
    /// decoded again.
    /// </summary>
    private byte[]? _paperPngRef;
    private Bitmap? _paperBitmap;
    /// <summary>
    /// Reason the last printable HTML used the fallback writer, or null when the template built it;
    /// read by WithHtmlNote.
    /// </summary>
    private string? _htmlFallbackNote;

    /// <summary>
    /// Each Tick stops the timer before refreshing, so one pause in typing gives exactly one
    /// RefreshPreview until the next edit restarts it.
    /// </summary>
    public RightsNoticeWindow()
    {
        InitializeComponent();
        _debounce = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(200) };
        _debounce.Tick += (_, _) =>
        {
            _debounce.Stop();
            RefreshPreview();
        };
    }

    /// <summary>
    /// Shrinks the window to fit the current (or primary) screen's working area in
    /// device-independent units, never below MinWidth/MinHeight. Example: a 1920 px working width
    /// at scaling 1.5 gives 1280 − 24 = 1256, so a 1400 wide window becomes 1256.
    /// </summary>
    protected override void OnOpened(EventArgs e)
    {
        base.OnOpened(e);
        var screen = Screens.ScreenFromWindow(this) ?? Screens.Primary;
        if (screen is null)
        {
            return;
        }
        const double margin = 24;
        var maxWidth = screen.WorkingArea.Width / screen.Scaling - margin;
        var maxHeight = screen.WorkingArea.Height / screen.Scaling - margin;
        Width = Math.Min(Width, Math.Max(MinWidth, maxWidth));
        Height = Math.Min(Height, Math.Max(MinHeight, maxHeight));
    }

    /// <summary>
    /// Uses the editor's current case id (empty for a new draft) and a record built from its
    /// present state.
    /// </summary>
    public void Initialize(CaseEditorViewModel caseViewModel)
    {
        ArgumentNullException.ThrowIfNull(caseViewModel);
        Initialize(caseViewModel.CurrentCaseId ?? string.Empty, caseViewModel.BuildCurrentRecord());
    }

    public void Initialize(string caseId, CaseRecord record)
    {
        _record = record;
        _caseId = caseId ?? string.Empty;
        CaseBadge.Text = _caseId.Length > 0 ? "案件 " + _caseId : "草稿（未入库）";

        // A stored case gets its persisted settings, created if absent; a draft gets a formatted
        // default notice date and the unit from the mediation settings.
        _settings = _caseId.Length > 0
            ? RightsNoticeStore.Ensure(_caseId, DateTime.Now)
            : new RightsNoticeCaseSettings
            {
                NoticeDate = PeopleMediationRightsNotice.FormatNoticeDate(null),
                Unit = MediationStore.LoadSettings().Unit
            };

        _suppressEvents = true;
        NoticeDateBox.Text = _settings.NoticeDate ?? string.Empty;
        UnitBox.Text = _settings.Unit ?? string.Empty;
        _suppressEvents = false;

        // Whitespace-only saved content counts as no override, so the built-in default text is
        // shown instead.
        var useOverride = !string.IsNullOrWhiteSpace(_settings.ContentText);
        SetContentTextSilently(
            useOverride ? _settings.ContentText! : "根据有关法律、规章要求，现将人民调解委员会的性质、调解原则和法律效果，以及在调解中各方当事人享有的权利和应当承担的义务告知如下：\n"
                + "一、人民调解委员会是调解民间纠纷的群众性组织。人民调解委员会调解民间纠纷不收费。经人民调解委员会调解达成的、有民事权利义务内容，并由各方当事人签字或盖章的调解协议，具有民事合同性质。其调解结果受到法律保护，当事人应当按照约定履行自己的义务，不得擅自变更或者解除调解协议。\n"
                + "二、人民调解委员会调解民间纠纷，应当遵守下列原则：\n"
                + "（一）依据法律、法规、规章和政策进行调解，法律、法规、规章和政策没有明确规定的，依据社会主义道德进行调解；\n"
                + "（二）在各方当事人自愿平等的基础上进行调解；\n"
                + "（三）尊重当事人的诉讼权利，不得因未经调解或者调解不成而阻止当事人向人民法院起诉。\n"
                + "三、在人民调解活动中，纠纷当事人享有下列权利：\n"
                + "（一）自主决定接受、不接受或者终止调解；\n"
                + "（二）要求有关调解人员回避；\n"
                + "（三）不受压制强迫，表达真实意愿，提出合理要求；\n"
                + "（四）自愿达成调解协议。\n"
                + "四、在人民调解活动中，纠纷当事人承担下列义务：\n"
                + "（一）如实陈述纠纷事实，不得提供虚假证明材料；\n"
                + "（二）遵守调解原则；\n"
                + "（三）不得加剧纠纷、激化矛盾；\n"
                + "（四）自觉履行人民调解协议。");
        FooterText.Text = "要素已带入；「保存并打印」先落盘再送打印站"
            + "（未配置打印站时可用「Web打印」本机出纸）。";

        RefreshPreview();
    }

    /// <summary>
    /// Writes the box values back into the shared _settings instance. Content equal to the default
    /// is stored as null, so a saved case keeps no copy of the built-in text.
    /// </summary>
    private RightsNoticeCaseSettings CollectSettings()
    {
        _settings.NoticeDate = (NoticeDateBox.Text ?? string.Empty).Trim();
        _settings.Unit = (UnitBox.Text ?? string.Empty).Trim();
        _settings.ContentText = IsContentDefault()
            ? null
            : (ContentBox.Text ?? string.Empty).Trim();
        return _settings;
    }

    /// <summary>
    /// Full refresh: render, badge, paper image, character counts, then the required-field check
    /// that gates both print buttons.
    /// </summary>
    private void RefreshPreview()
    {
        if (_record is null)
        {
            return;
        }

        var document = RightsNoticeStore.Render(CollectSettings(), _record);
        bool isDefault = IsContentDefault();
        SetContentBadge(isDefault);
        RenderPaper(document);

        // The first count is the rendered document's content; the second is the raw box text,
        // untrimmed, so the two can differ.
        PaperCountText.Text = $"{document.Content.Length} 字";
        ContentCountHint.Text = $"{(ContentBox.Text ?? string.Empty).Length} 字";
        FooterNumberText.Text = document.NoticeDate.Length > 0
            ? $"告知时间 {document.NoticeDate}"
            : "告知时间未填";

        var missing = CollectMissing(document);
        bool ready = missing.Count == 0;
        MissingText.IsVisible = !ready;
        MissingText.Text = ready ? string.Empty : "待补：" + string.Join("、", missing);
        WebPrintButton.IsEnabled = ready;
        SaveButton.IsEnabled = ready;
        StateText.Text = ready ? "要素齐备，可直接出纸" : $"还差 {missing.Count} 项必填";
        StateText.Foreground = ready
            ? global::Avalonia.Media.Brush.Parse("#4B5563")
            : global::Avalonia.Media.Brush.Parse("#BE123C");
    }

    /// <summary>
    /// Creates the template previewer lazily; while creation keeps failing, ??= retries it on every
    /// refresh.
    /// </summary>
    private void RenderPaper(PeopleMediationRightsNoticeDocument document)
    {
        _paperPreview ??= LocalTemplatePreview.TryCreate("zh-rights-notice");
        if (_paperPreview is null)
        {
            PaperImage.Source = null;
            PaperHint.IsVisible = true;
            PaperHint.Text = "本机缺少文书模板（安装目录下 templates\\zh-rights-notice\\），"
                + "无法显示纸面预览；不影响「保存并打印」——出纸由打印站按现场模板排版。";
            return;
        }

        var payload = RightsNoticePrintData.From(document, _caseId);
        // Region comes from the record, or from app settings when the record has none; the same
        // rule is used for the printable HTML.
        var region = _record?.RegionCode ?? AppSettings.Load().RegionCode;
        var png = _paperPreview.RenderFirstPage(
            "zh-rights-notice", payload, region, out var error, DocumentPaperHtml.PrintDpi);
        if (png is null || png.Length == 0)
        {
            PaperImage.Source = null;
            PaperHint.IsVisible = true;
            PaperHint.Text = "纸面渲染失败：" + (error ?? "模板不可用")
                + "（「保存并打印」仍会走打印站）";
            return;
        }

        // The previous bitmap is disposed before it is replaced, so only one decoded page is held
        // at a time.
        if (!ReferenceEquals(png, _paperPngRef))
        {
            _paperPngRef = png;
            _paperBitmap?.Dispose();
            _paperBitmap = new Bitmap(new MemoryStream(png));
        }

        PaperImage.Source = _paperBitmap;
        // A non-empty style note keeps the hint visible even after a successful render.
        var note = PaperStyleNote.Build(
            region, _paperPreview.Describe("zh-rights-notice", region), "告知书");
        PaperHint.IsVisible = !string.IsNullOrEmpty(note);
        PaperHint.Text = note ?? string.Empty;
    }

    /// <summary>
    /// Lists missing required fields in a fixed order (date, unit, content). Content is trimmed
    /// first, so whitespace-only content counts as missing.
    /// </summary>
    private List<string> CollectMissing(PeopleMediationRightsNoticeDocument document)
    {
        var missing = new List<string>();
        if (document.NoticeDate.Length == 0)
        {
            missing.Add("告知时间");
        }

        if (document.Unit.Length == 0)
        {
            missing.Add("承办单位");
        }

        if (document.Content.Trim().Length == 0)
        {
            missing.Add("告知内容");
        }

        return missing;
    }

    private void OnFieldChanged(object? sender, TextChangedEventArgs e)
    {
        OnElementChanged();
    }

    /// <summary>
    /// Ignored until a record is loaded and during silent writes; Stop then Start pushes the
    /// refresh 200 ms past the latest keystroke.
    /// </summary>
    private void OnElementChanged()
    {
        if (_record is null || _suppressEvents)
        {
            return;
        }

        _debounce.Stop();
        _debounce.Start();
    }

    /// <summary>
    /// Unlike the other fields, this does not check _record; RefreshPreview itself returns when no
    /// record is loaded.
    /// </summary>
    private void OnContentChanged(object? sender, TextChangedEventArgs e)
    {
        if (_suppressEvents)
        {
            return;
        }

        // 先切徽标立刻跟手，再异步重算其余预览。
        SetContentBadge(false);
        _debounce.Stop();
        _debounce.Start();
    }

    /// <summary>
    /// Clears the override, refills the default text silently, then refreshes at once rather than
    /// waiting for the debounce.
    /// </summary>
    private void OnRestoreContent(object? sender, RoutedEventArgs e)
    {
        _settings.ContentText = null;
        SetContentTextSilently("根据有关法律、规章要求，现将人民调解委员会的性质、调解原则和法律效果，以及在调解中各方当事人享有的权利和应当承担的义务告知如下：\n"
                + "一、人民调解委员会是调解民间纠纷的群众性组织。人民调解委员会调解民间纠纷不收费。经人民调解委员会调解达成的、有民事权利义务内容，并由各方当事人签字或盖章的调解协议，具有民事合同性质。其调解结果受到法律保护，当事人应当按照约定履行自己的义务，不得擅自变更或者解除调解协议。\n"
                + "二、人民调解委员会调解民间纠纷，应当遵守下列原则：\n"
                + "（一）依据法律、法规、规章和政策进行调解，法律、法规、规章和政策没有明确规定的，依据社会主义道德进行调解；\n"
                + "（二）在各方当事人自愿平等的基础上进行调解；\n"
                + "（三）尊重当事人的诉讼权利，不得因未经调解或者调解不成而阻止当事人向人民法院起诉。\n"
                + "三、在人民调解活动中，纠纷当事人享有下列权利：\n"
                + "（一）自主决定接受、不接受或者终止调解；\n"
                + "（二）要求有关调解人员回避；\n"
                + "（三）不受压制强迫，表达真实意愿，提出合理要求；\n"
                + "（四）自愿达成调解协议。\n"
                + "四、在人民调解活动中，纠纷当事人承担下列义务：\n"
                + "（一）如实陈述纠纷事实，不得提供虚假证明材料；\n"
                + "（二）遵守调解原则；\n"
                + "（三）不得加剧纠纷、激化矛盾；\n"
                + "（四）自觉履行人民调解协议。");
        RefreshPreview();
        FooterText.Text = "已恢复出厂告知内容（旧版默认告知稿）。";
    }

    /// <summary>
    /// Ordinal comparison after normalizing, so text that differs from the default only in CRLF
    /// line endings or surrounding whitespace still counts as unmodified.
    /// </summary>
    private bool IsContentDefault()
    {
        return string.Equals(
            NormalizeForCompare(ContentBox.Text),
            NormalizeForCompare("根据有关法律、规章要求，现将人民调解委员会的性质、调解原则和法律效果，以及在调解中各方当事人享有的权利和应当承担的义务告知如下：\n"
                + "一、人民调解委员会是调解民间纠纷的群众性组织。人民调解委员会调解民间纠纷不收费。经人民调解委员会调解达成的、有民事权利义务内容，并由各方当事人签字或盖章的调解协议，具有民事合同性质。其调解结果受到法律保护，当事人应当按照约定履行自己的义务，不得擅自变更或者解除调解协议。\n"
                + "二、人民调解委员会调解民间纠纷，应当遵守下列原则：\n"
                + "（一）依据法律、法规、规章和政策进行调解，法律、法规、规章和政策没有明确规定的，依据社会主义道德进行调解；\n"
                + "（二）在各方当事人自愿平等的基础上进行调解；\n"
                + "（三）尊重当事人的诉讼权利，不得因未经调解或者调解不成而阻止当事人向人民法院起诉。\n"
                + "三、在人民调解活动中，纠纷当事人享有下列权利：\n"
                + "（一）自主决定接受、不接受或者终止调解；\n"
                + "（二）要求有关调解人员回避；\n"
                + "（三）不受压制强迫，表达真实意愿，提出合理要求；\n"
                + "（四）自愿达成调解协议。\n"
                + "四、在人民调解活动中，纠纷当事人承担下列义务：\n"
                + "（一）如实陈述纠纷事实，不得提供虚假证明材料；\n"
                + "（二）遵守调解原则；\n"
                + "（三）不得加剧纠纷、激化矛盾；\n"
                + "（四）自觉履行人民调解协议。"),
            StringComparison.Ordinal);
    }

    private static string NormalizeForCompare(string? text)
    {
        return (text ?? string.Empty).Replace("\r\n", "\n", StringComparison.Ordinal).Trim();
    }

    /// <summary>
    /// 告知段状态徽标：出厂（绿）⇄ 已人工修改（琥珀）。
    /// </summary>
    private void SetContentBadge(bool isDefault)
    {
        ContentStateBadge.Text = isDefault ? "出厂内容" : "已人工修改";
        ContentStateBadge.Foreground = global::Avalonia.Media.Brush.Parse(isDefault ? "#15803D" : "#B45309");
        ContentStateChip.Background = global::Avalonia.Media.Brush.Parse(isDefault ? "#DCFCE7" : "#FEF3C7");
    }

    /// <summary>
    /// Restores the previous flag value instead of clearing it, so a call made while suppression is
    /// already on leaves it on.
    /// </summary>
    private void SetContentTextSilently(string text)
    {
        var previous = _suppressEvents;
        _suppressEvents = true;
        ContentBox.Text = text;
        _suppressEvents = previous;
    }

    /// <summary>
    /// Has a side effect on _htmlFallbackNote: true from TryBuild clears it, false stores the
    /// error. Callers must build the HTML before calling WithHtmlNote.
    /// </summary>
    private string BuildPrintableHtml(PeopleMediationRightsNoticeDocument document)
    {
        // 模板缺失/渲染失败时回退书写器 ToPrintableHtml。
        var built = DocumentPaperHtml.TryBuild(
            "zh-rights-notice",
            RightsNoticePrintData.From(document, _caseId),
            document.Title,
            _record?.RegionCode ?? AppSettings.Load().RegionCode,
            () => PeopleMediationRightsNoticeHtml.ToPrintableHtml(document),
            out var html,
            out var fallbackError);
        _htmlFallbackNote = built ? null : fallbackError;
        return html;
    }

    private string WithHtmlNote(string text)
    {
        return string.IsNullOrWhiteSpace(_htmlFallbackNote)
            ? text
            : text + "（" + _htmlFallbackNote + "）";
    }

    /// <summary>
    /// Copies the plain-text form without a license check and without consulting the missing-field
    /// list.
    /// </summary>
    private async void OnCopyText(object? sender, RoutedEventArgs e)
    {
        if (_record is null)
        {
            return;
        }

        var document = RightsNoticeStore.Render(CollectSettings(), _record);
        var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
        if (clipboard is null)
        {
            FooterText.Text = "当前环境不支持剪贴板。";
            return;
        }

        await clipboard.SetTextAsync(document.PlainText);
        FooterText.Text = "权利义务告知书（纯文本）已复制，可直接粘贴到 Word/WPS。";
    }

    /// <summary>
    /// Needs the Print capability. It writes the HTML, tries a local print action, and otherwise
    /// opens the file in a browser. Errors from writing or printing are shown in the footer rather
    /// than in a dialog.
    /// </summary>
    private async void OnWebPrint(object? sender, RoutedEventArgs e)
    {
        if (_record is null)
        {
            return;
        }

        if (!MIRARIO.Calc.App.Licensing.LicenseGuard.Ensure(MIRARIO.Calc.App.Licensing.LicenseCapability.Print, out var message))
        {
            await MessageDialog.ShowAsync(this, "Web打印", message);
            return;
        }

        var document = RightsNoticeStore.Render(CollectSettings(), _record);
        try
        {
            var path = PrintService.WriteHtml(
                BuildPrintableHtml(document), "权利义务告知书-" + CaseLabel());
            if (PrintService.TryPrint(path, out var result))
            {
                FooterText.Text = WithHtmlNote(result);
                return;
            }

            // The browser error text is not shown; only success or failure picks the footer
            // message.
            var opened = PrintService.OpenInBrowser(path, out var browserError);
            FooterText.Text = opened
                ? "本机未注册 HTML 打印动作，已在浏览器中打开，请用浏览器的「打印」出纸。"
                : "本机打印不可用，请改用「保存并打印」（打印站），或到文书目录手动打开。";
        }
        catch (Exception error)
        {
            FooterText.Text = "生成打印文件失败：" + error.Message;
        }
    }

    /// <summary>
    /// Order matters: license check, then a refusal when required fields are missing, then
    /// persistence, and only after saving succeeds the print-station flow. A save failure shows a
    /// dialog and stops before any printing.
    /// </summary>
    private async void OnSaveAndPrint(object? sender, RoutedEventArgs e)
    {
        if (_record is null)
        {
            return;
        }

        if (!MIRARIO.Calc.App.Licensing.LicenseGuard.Ensure(MIRARIO.Calc.App.Licensing.LicenseCapability.GenerateDocument, out var message))
        {
            await MessageDialog.ShowAsync(this, "保存并打印", message);
            return;
        }

        var settings = CollectSettings();
        var document = RightsNoticeStore.Render(settings, _record);

        // 必填缺失时明确拒绝生成（时间/承办单位/内容），
        // 不静默填个兜底值就出文。
        var missing = CollectMissing(document);
        if (missing.Count > 0)
        {
            await MessageDialog.ShowAsync(
                this,
                "保存并打印",
                "以下必填项还没填，不能出文：\n\n· " + string.Join("\n· ", missing)
                + "\n\n补齐后再点，避免把空白字段送进打印机。");
            return;
        }

        // 保存先落盘（要素 + 文书 HTML）。
        string path;
        try
        {
            // Drafts skip settings persistence but still get the HTML file written.
            if (_caseId.Length > 0)
            {
                RightsNoticeStore.Save(_caseId, settings);
            }

            Directory.CreateDirectory(DocumentService.OutputFolder);
            path = Path.Combine(
                DocumentService.OutputFolder, "权利义务告知书-" + CaseLabel() + ".html");
            // UTF8Encoding(true) writes a byte-order mark, so programs opening the file detect
            // UTF-8.
            File.WriteAllText(path, BuildPrintableHtml(document), new UTF8Encoding(true));
        }
        catch (Exception error)
        {
            await MessageDialog.ShowAsync(this, "保存并打印", "保存失败：" + error.Message);
            return;
        }

        var savedMessage = "已保存：" + path;
        FooterText.Text = WithHtmlNote(savedMessage);

        var printPage = RightsNoticePrintData.From(document, _caseId);
        // The callback lets the print flow post progress into the footer; the final line then
        // replaces it with the saved path plus the result.
        var printResult = await SimpleResultPrintFlow.PrintNoticeAsync(
            this, printPage, AppSettings.Load(),
            text => FooterText.Text = text, null, _record?.RegionCode);
        FooterText.Text = WithHtmlNote(savedMessage + "\u3000" + printResult);
    }

    /// <summary>
    /// File-name label: the case id if present, else the trimmed name of the lowest-Seq party, else
    /// a fixed placeholder. Example: no id and parties with Seq 2 "B" and Seq 1 " A " gives "A".
    /// </summary>
    private string CaseLabel()
    {
        if (_caseId.Length > 0)
        {
            return _caseId;
        }

        var first = _record?.Parties
            .OrderBy(p => p.Seq)
            .FirstOrDefault()
            ?.Name;
        if (!string.IsNullOrWhiteSpace(first))
        {
            return first.Trim();
        }

        return "未编号";
    }

    /// <summary>
    /// Lets the custom title bar move the window, but only on a left-button press.
    /// </summary>
    private void OnTitleBarPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
        {
            BeginMoveDrag(e);
        }
    }

    /// <summary>
    /// Escape closes the window and is marked handled so it does not propagate further.
    /// </summary>
    private void OnWindowKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            e.Handled = true;
            Close();
        }
    }

    private void OnClose(object? sender, RoutedEventArgs e)
    {
        Close();
    }
}
