// Left out of the build: the other version's part of ReceiptWindow.Layout.cs (a second constructor,
// OnLoaded over AccidentCaseContext and its helpers), moved here so no line is lost. See README.
using System.Globalization;
using System.Text.RegularExpressions;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
using MIRARIO.Calc.App.Controls;
using MIRARIO.Printing;
using MIRARIO.Calc.Contracts.Models;
using MIRARIO.Calc.Core.Models;
using MIRARIO.Calc.Core.Services;
using MIRARIO.Calc.App.Services;
using MIRARIO.Calc.Rendering;
using QRCoder;
using Ellipse = Avalonia.Controls.Shapes.Ellipse;

namespace MIRARIO.Calc.App;

public partial class ReceiptWindow : Window
{
    private particle.Avalonia.Launcher? _printLauncher;

    public ReceiptWindow()
    {
        InitializeComponent();
    }

    protected override void OnLoaded(RoutedEventArgs e)
    {
        base.OnLoaded(e);

        // 案件上下文：结果行 + 当事人 + 要素预填
        if (FindControl<TextBlock>("MissingText") is { } missing && AccidentCaseContext.Instance.Session is { } s)
        {
            missing.Text = s.ResultRows.Count > 0
                ? "📌 已识别：" + (s.ResultRows.Count <= 5
                    ? string.Join("；", s.ResultRows.Select(r => r.Name))
                    : string.Join("；", s.ResultRows.Take(5).Select(r => r.Name)) + $" 等 {s.ResultRows.Count} 项")
                : "📌 已识别案件";
            missing.IsVisible = true;
        }

        _party = FindControl<PartyEditorSection>("PartyEditor");
        if (_party is not null && AccidentCaseContext.Instance is { Session: { } cs, Profiles: { } p })
        {
            _party.Initialize(cs, p.PartyAContinueStatement,
                __ => { RecomputeFacts(); UpdateState(); });
        }

        var saved = AccidentReceiptStore.Load();
        if (saved is not null) ApplySavedFields(saved);

        RecomputeFacts();
        UpdateState();
        _ = RenderAsync();
    }

    private string? _lastFactsAuto;
    private Dictionary<(string SideKey, int PersonIndex), PartyEditorSection.PartyValueSet>? _savedPersonFields;
    private PartyEditorSection? _party;

    // ---------------- 表单 → 模型 ----------------

    private AccidentReceipt? ReadReceipt()
    {
        var s = AccidentCaseContext.Instance.Session; if (s is null) return null;
        string g(string n) => FindControl<TextBox>(n)?.Text?.Trim() ?? "";
        string opinion = g("OpinionBox");
        string handler = g("HandlerBox");
        if (opinion.Length == 0 || handler.Length == 0) return null;

        var facts = FindControl<TextBox>("FactsBox")?.Text ?? "";
        if (facts.Trim().Length == 0) return null;
        // "?" 防线
        if (Regex.IsMatch(facts, @"[?？]")
         || Regex.IsMatch(facts, @"第\s*二?\s*方") // "第二方"（段尾正文约定）
         || Regex.IsMatch(facts, @"[_＿]{4,}") || Regex.IsMatch(facts, @"\*")) return null;

        var conclusion = ReceiptConclusion.Accepted;
        string reason = "", notifyDate = "", notifyMatter = "";
        if (FindControl<RadioButton>("ConclFailed")?.IsChecked == true)
        {
            conclusion = ReceiptConclusion.MediationFailed;
            var notifyDay = FindControl<CalendarDatePicker>("NotifyDatePicker")?.SelectedDate ?? DateTime.Today;
            notifyDate = string.Format(CultureInfo.InvariantCulture,
                "{0:yyyy}年{0:%M}月{0:%d}日", notifyDay);
            notifyMatter = StringOrF(FindControl<TextBox>("NotifyTextBox")?.Text?.Trim());
            if (notifyMatter.Length == 0)
                notifyMatter = "可向人民法院提起诉讼";
        }
        if (FindControl<RadioButton>("ConclRefuse")?.IsChecked == true)
        {
            conclusion = ReceiptConclusion.Refused;
            reason = g("ReasonBox");
        }

        var d = FindControl<CalendarDatePicker>("AccidentDatePicker");
        DateTime? date = d?.SelectedDate?.Date;
        if (date is null) return null;
        var acceptDateRaw = FindControl<CalendarDatePicker>("AcceptDatePicker")?.SelectedDate;
        var acceptDate = (acceptDateRaw ?? DateTime.Today).Date;

        // 时分：可空；格式不对则不出纸面
        TimeOnly? accidentTime = null;
        var clockText = FindControl<TextBox>("AccidentClockBox")?.Text?.Trim();
        if (!string.IsNullOrWhiteSpace(clockText))
        {
            if (!TimeOnly.TryParseExact(clockText, "HH:mm", CultureInfo.InvariantCulture,
                    DateTimeStyles.None, out var tz))
                return null;
            accidentTime = tz;
        }

        string ptA = s.PartyA.DisplayName;
        string ptB = s.PartyB.DisplayName;

        // 承办单位 / 承办人
        var profiles = ReceiptGlobalSettings.Load();
        var unit = StringOrF(FindControl<TextBox>("UnitBox")?.Text, profiles.DefaultHandlingUnit.Trim());
        var handlerName = FindControl<TextBox>("HandlerBox")?.Text?.Trim() ?? "";
        var handlerWithUnit = (handlerName.Length == 0) ? unit : unit + handlerName;

        var number = StringOrF(FindControl<TextBox>("NumberBox")?.Text);

        return new AccidentReceipt
        {
            BatchId = AccidentCaseContext.Instance.CurrentBatchId,
            Number = number, HandlerName = handlerWithUnit,
            // 受理（接待）时间：只取日期、独立于纠纷日期
            AcceptDate = acceptDate,
            AccidentDate = date.Value, AccidentTime = accidentTime,
            AccidentPlace = g("AccidentPlaceBox"),
            Category = g("CategoryBox"),
            PartyA = ptA, PartyB = ptB,
            AddressA = "", PhoneA = "", AddressB = "", PhoneB = "",
            Facts = facts, HandlerOpinion = opinion,
            Conclusion = conclusion,
            RejectReason = reason, NotifyDate = notifyDate,
            NotifyMatter = notifyMatter,
            PersonFields = ReadPersonFields(),
        };
    }

    // ---------------- 事件 ----------------

    public void OnFieldChanged(object? sender, TextChangedEventArgs e)
    {
        UpdateState();
    }

    public void OnConclusionChanged(object? sender, RoutedEventArgs e)
    {
        if (FindControl<Grid>("ConclusionExtra") is { } ce)
            ce.IsVisible = FindControl<RadioButton>("ConclAccept")?.IsChecked != true;
        UpdateState();
    }

    public void OnRegenerateFacts(object? sender, RoutedEventArgs e) => RecomputeFacts();

    // 任一当事人字段变更就重算要素
    private void OnPartyChanged(object? _) { RecomputeFacts(); UpdateState(); }

    public void OnFactsChanged(object? sender, TextChangedEventArgs e)
    {
        var box = FindControl<TextBox>("FactsBox");
        if (box is null) return;
        var text = box.Text ?? "";

        if (FindControl<TextBlock>("FactsCountHint") is { } hint)
            hint.Text = text.Length + " 字";

        var generated = ReceiptTextBuilder.GenerateFacts(BuildFactsInitial());
        SetState("FactsStateBadge", string.Equals(text.Trim(), generated.Trim(), StringComparison.Ordinal)
            ? ("自动生成", 0xFF8FA187)
            : ("已润色", 0xFFC46A25));
        UpdateState();
    }

    public async void OnSaveAndPrint(object? sender, RoutedEventArgs e)
    {
        var receipt = ReadReceipt(); if (receipt is null) return;
        if (FindControl<Button>("SaveButton") is { } b) b.IsEnabled = false;
        try
        {
            AccidentReceiptStore.Save(receipt);
            var writer = new ReceiptWriter(AccidentCaseContext.Instance.Session);
            var paths = await writer.WriteAsync(AccidentCaseContext.Instance.CurrentBatchId, receipt);
            System.Diagnostics.Process.Start(
                new System.Diagnostics.ProcessStartInfo(paths.HtmlPath) { UseShellExecute = true });
            SetText("StateText", paths.Changed ? "已生成（内容变化）" : "已生成");
            if (receipt.Conclusion is ReceiptConclusion.Refused or ReceiptConclusion.MediationFailed)
            {
                try
                {
                    string pdfPath;
#if WINDOWS
                    pdfPath = System.IO.Path.ChangeExtension(paths.HtmlPath, ".pdf");
#else
                    pdfPath = System.IO.Path.Combine(System.IO.Path.GetTempPath(),
                        System.IO.Path.GetFileNameWithoutExtension(paths.HtmlPath) + "_print.pdf");
#endif
                    Window? printParent = null;
                    Window? beforePrintWin = null;
                    try { 
                        beforePrintWin = this;
                        this.Hide(); 
                        printParent = App.MainWin;
                        printParent.ShowActivated = false;
                        printParent.Activate();
                    } catch {}
                    try { await AccidentPdfService.GeneratePdfViaChromeAsync(paths.HtmlPath, pdfPath); } catch {}
                    try { _printLauncher = new particle.Avalonia.Launcher(printParent?.TryGetPlatformHandle() ?? null!); } catch {}
                    try { await _printLauncher!.PrintFileAsync(new FileInfo(pdfPath), printParent?.TryGetPlatformHandle() ?? null!, new Especial(){ Bin = "1"} ); } catch {
                    };
                    if (printParent != null) {
                        printParent.ShowActivated = true;
                        try { printParent.Activate(); } catch {}
                    }
                    if (beforePrintWin != null) {
                        try { beforePrintWin.Show(); beforePrintWin.Activate(); } catch {}
                    }
                }
                catch
                {
                    System.Diagnostics.Process.Start(
                        new System.Diagnostics.ProcessStartInfo(paths.HtmlPath) { UseShellExecute = true });
                }
            }
            _ = RenderAsync();
        }
        catch { if (FindControl<Button>("SaveButton") is { } b2) b2.IsEnabled = true; UpdateState(); }
    }

    public async void OnWebPrint(object? sender, RoutedEventArgs e)
    {
        var receipt = ReadReceipt(); if (receipt is null) return;
        if (FindControl<Button>("WebPrintButton") is { } b) b.IsEnabled = false;
        try
        {
            AccidentReceiptStore.Save(receipt);
            var writer = new ReceiptWriter(AccidentCaseContext.Instance.Session);
            var paths = await writer.WriteAsync(AccidentCaseContext.Instance.CurrentBatchId, receipt);
            var html = await File.ReadAllTextAsync(paths.HtmlPath);
            var doc = ExtractText(html, "doc-body");
            var fields = ExtractText(html, "field-table");
            var footer = ExtractText(html, "doc-footer");
            var content = $"<h1 style=\"text-align:center; font-size:22px; margin-bottom:20px;\">人民调解受理登记表</h1>{fields}{doc}{footer}";
            var archive = Path.Combine(Path.GetDirectoryName(paths.HtmlPath)!, $"{AccidentCaseContext.Instance.CurrentBatchId}-美化打印文档.html");
            await WebPrintHelper.WriteAndLaunchAsync(archive, content);
            SetText("StateText", "Web打印已送达");
        }
        catch { if (FindControl<Button>("WebPrintButton") is { } b2) b2.IsEnabled = true; }
        finally { if (FindControl<Button>("WebPrintButton") is { } b3) b3.IsEnabled = true; }
    }
    private static string ExtractText(string html, string classId)
    {
        var idx = html.IndexOf($"class=\"{classId}\"", StringComparison.Ordinal);
        if (idx < 0) return "";
        var start = html.LastIndexOf('<', idx);
        if (start < 0) return "";
        var closeDiv = html.IndexOf("</div>", idx, StringComparison.Ordinal);
        if (closeDiv < 0) return "";
        return html[start..(closeDiv + 6)];
    }

    public void OnTitleBarPointerPressed(object? sender, Avalonia.Input.PointerPressedEventArgs e)
    {
        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
            BeginMoveDrag(e);
    }

    public async void OnCopyText(object? sender, RoutedEventArgs e)
    {
        var receipt = ReadReceipt(); if (receipt is null) return;
        string plain = ReceiptPlainTextBuilder.Build(receipt);
        if (sender is Button cb) cb.IsEnabled = false;
        try
        {
#pragma warning disable CS0619
            var clip = Clipboard;
            if (clip is not null) await clip.SetTextAsync(plain);
#pragma warning restore CS0619
            SetText("StateText", "已复制");
        }
        catch { }
        finally { if (sender is Button cb2) cb2.IsEnabled = true; }
    }

    public void OnClose(object? sender, RoutedEventArgs e) => Close();
    public void OnWindowKeyDown(object? sender, KeyEventArgs e)
    { if (e.Key == Key.Escape) { e.Handled = true; Close(); } }

    // ---------------- 纸面渲染 ----------------

    private Task RenderAsync()
    {
        var r = ReadReceipt();
        var image = FindControl<Image>("PaperImage");
        var hint = FindControl<TextBlock>("PaperHint");
        if (r is null)
        {
            if (image is not null) image.Source = null;
            if (hint is not null) hint.IsVisible = true;
            return Task.CompletedTask;
        }
        var profiles = ReceiptGlobalSettings.Load();
        var data = new ReceiptFormData
        {
            Content        = ReceiptContentBuilder.Build(r.Facts, r.HandlerOpinion, r.Conclusion,
                                   r.RejectReason, r.NotifyDate, r.NotifyMatter),
            Footer         = ReceiptContentBuilder.FooterText(r.HandlerName, r.AcceptDate),
            NumberText     = ReceiptContentBuilder.NumberText(r.Number),
            PartiesTop     = ReceiptContentBuilder.PartiesTopText(r.PartyA, r.PartyB),
            Category       = ReceiptContentBuilder.FormatCategoryLine(r.Category),
            PersonIntro    = ReceiptContentBuilder.PersonIntro(r.PartyA, r.PartyB),
            Date           = ReceiptContentBuilder.FormatChineseDate(r.AccidentDate),
            Time           = ReceiptContentBuilder.FormatTime(r.AccidentTime),
            Place          = ReceiptContentBuilder.FormatPlace(r.AccidentPlace),
            SignerA        = ReceiptContentBuilder.OrFallback(r.PartyA),
            SignerB        = ReceiptContentBuilder.OrFallback(r.PartyB),
            FontAssetsPath = ReceiptFontLoader.FontRoot,
        };
        var svg = ReceiptSvgComposer.Build(data);
        int pages = ReceiptPaging.Compute(svg).Total;
        try
        {
            if (image is not null) image.Source = ReceiptBitmapProvider.Paper(svg);
            if (hint is not null) hint.IsVisible = false;
        }
        catch
        {
            if (image is not null) image.Source = null;
            if (hint is not null) hint.IsVisible = true;
        }
        SetText("PaperCountText", $"渲染规范 {ReceiptPaging.SpecVersion} · 共 {pages} 页");
        if (AccidentCaseContext.Instance.Session is { } s)
            SetText("FooterNumberText", (r.Number ?? "").Length == 0
                ? $"{s.Identifier.CaseNumber} · 号未填"
                : $"{s.Identifier.CaseNumber}号" + (pages > 1 ? $" / {pages}" : ""));
        return Task.CompletedTask;
    }

    private void UpdateState()
    {
        var col = FindControl<Grid>("ConclusionExtra");
        if (col is not null)
            col.IsVisible = !(FindControl<RadioButton>("ConclAccept")?.IsChecked ?? true);

        var opinion = FindControl<TextBox>("OpinionBox")?.Text?.Trim() ?? "";
        var handler = FindControl<TextBox>("HandlerBox")?.Text?.Trim() ?? "";
        var unit = FindControl<TextBox>("UnitBox")?.Text?.Trim() ?? "";
        var accDate = FindControl<CalendarDatePicker>("AccidentDatePicker")?.SelectedDate;
        var accPlace = FindControl<TextBox>("AccidentPlaceBox")?.Text?.Trim() ?? "";
        var category = FindControl<TextBox>("CategoryBox")?.Text?.Trim() ?? "";
        var facts = FindControl<TextBox>("FactsBox")?.Text?.Trim() ?? "";

        bool isRefuse = FindControl<RadioButton>("ConclRefuse")?.IsChecked == true;
        var reasonText = FindControl<TextBox>("ReasonBox")?.Text?.Trim() ?? "";
        bool infoOk = !isRefuse || reasonText.Length > 0;

        bool filled = handler.Length >= 2 && opinion.Length >= 2
                   && unit.Length >= 2 && facts.Length >= 5
                   && accDate is not null && accPlace.Length > 0
                   && category.Length > 0 && infoOk;
        // 填写满度
        int filledCells =
            (handler.Length >= 2 ? 1 : 0)
            + (opinion.Length >= 2 ? 1 : 0)
            + (unit.Length >= 2 ? 1 : 0)
            + (facts.Length >= 5 ? 1 : 0)
            + (accDate is not null ? 1 : 0)
            + (accPlace.Length > 0 ? 1 : 0)
            + (category.Length > 0 ? 1 : 0)
            + (infoOk ? 1 : 0);
        const int fillTotal = 8;
        var fillText = filled ? "" : $"  {filledCells}/{fillTotal}";

        if (FindControl<Button>("SaveButton") is { } b1) b1.IsEnabled = filled;
        if (FindControl<Button>("WebPrintButton") is { } b2) b2.IsEnabled = filled;

        var missing = new List<string>();
        if (handler.Length < 2) missing.Add("承办人");
        if (opinion.Length < 2) missing.Add("承办人意见");
        if (unit.Length < 2) missing.Add("承办单位");
        if (accDate is null) missing.Add("纠纷日期");
        if (accPlace.Length == 0) missing.Add("纠纷地点");
        if (category.Length == 0) missing.Add("纠纷类别");
        if (isRefuse && reasonText.Length == 0) missing.Add("原因");
        if (facts.Length < 5) missing.Add("纠纷简要情况");

        SetText("FooterText", missing.Count > 0
            ? "还差：" + string.Join("、", missing) + fillText
            : "必填项已齐全，可保存并打印");
    }

    private static string StringOrF(string? raw, string fallback = "")
        => string.IsNullOrWhiteSpace(raw) ? fallback : raw.Trim();
}
