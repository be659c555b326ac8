/*
 * Shows, for each document template the print station reports, whether the station holds the style
 * this machine would use for its configured region. When the window opens, LoadAsync queries the
 * station's capabilities. It then resolves each reported template locally with ResolveLocal, turns
 * each pair into a Verdict with Judge, and builds one row per template plus a summary and a hint.
 * OnPush sends all local style packs, stores the outcome in _pushNote and reloads, so the next
 * load shows that note once. The _loading flag is shared by loading and pushing and keeps them
 * from overlapping.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using MIRARIO.Calc.App.Services;
using MIRARIO.Calc.App.Services.Print;
using MIRARIO.Calc.Rendering;
using MIRARIO.Printing;

namespace MIRARIO.Calc.App;

/// <summary>「打印站→打印站文书式样」窗口 —— 把「打印站上有什么」和「本机会推什么」并排摊开。</summary>
/// <remarks>
/// 两边的清单都是打印站自己报的：打印站 <c>/capabilities</c> 的 <c>templates</c> / <c>regionStyles</c>
/// 说它磁盘上已经有的文书式样，本机侧是 <see cref="TemplateStore"/> 循「用户样式包 + 内置集合」解析出的结果
/// （同一份 <see cref="TemplateLocations.ResolveRoots"/>，推送也是推这两个根）。取不到清单（打印站升级前的旧版本）时只能核对
/// 当前版本号，那会如实写明而不是猜「一致」。「更新」沿用 <see cref="TemplatePushService.PushAllAsync"/> —— 一次推本机全部样式包，
/// 站上的 TS3001（只往可写目录落盘）由它自己处理并报出来。
/// </remarks>
public partial class PrintStationTemplatesWindow : Window
{
    /// <summary>
    /// Static brushes shared by every row; the status badge gets its colour from style classes
    /// named after the verdict level, not from these brushes.
    /// </summary>
    private static readonly IBrush TextPrimary = new SolidColorBrush(Color.Parse("#111827"));
    private static readonly IBrush TextSecondary = new SolidColorBrush(Color.Parse("#6B7280"));
    private static readonly IBrush TextTertiary = new SolidColorBrush(Color.Parse("#9CA3AF"));
    private static readonly IBrush BadText = new SolidColorBrush(Color.Parse("#B91C1C"));
    private static readonly IBrush RowBorder = new SolidColorBrush(Color.Parse("#E5E7EB"));
    /// <summary>
    /// Fallback list so template ids and style codes render in a fixed-width face where one is
    /// installed.
    /// </summary>
    private static readonly FontFamily Mono = new("Consolas, Cascadia Mono, Microsoft YaHei UI");

    /// <summary>
    /// Supplies the station URL and region code, which are read fresh on every load.
    /// </summary>
    private readonly AppSettings _settings;
    /// <summary>
    /// True while LoadAsync runs; LoadAsync and OnPush both return at once when it is set, so a
    /// refresh or push clicked mid-load is dropped rather than queued.
    /// </summary>
    private bool _loading;

    /// <summary>一次对账的结论：<c>level</c> 决定行内状态徽章的颜色（<c>ok</c> / <c>warn</c> / <c>bad</c> / <c>muted</c>）。</summary>
    internal sealed record Verdict(string Level, string Title, string Detail);

    /// <summary>本机这一侧：解析出的模板描述（拿到了）或解析不了的原因（A001 之类）。</summary>
    internal sealed record LocalSide(string TemplateId, TemplateDescriptor? Descriptor, string Source, string Problem);

    /// <summary>
    /// Set by OnPush and consumed by TakePushNote on the next load or error display.
    /// </summary>
    private string _pushNote = string.Empty;

    public PrintStationTemplatesWindow() : this(new AppSettings())
    {
    }

    public PrintStationTemplatesWindow(AppSettings settings)
    {
        InitializeComponent();
        _settings = settings;
        FitToPrimaryScreen();
        // Each Opened event starts a load, so the station is queried only once the window is
        // shown.
        Opened += async (_, _) => await LoadAsync();
    }

    /// <summary>
    /// Shrinks the window to the primary screen's working area in device-independent units, less a
    /// 32-unit margin. For example, a 1920×1040 px area at scaling 1.5 gives 1280×693, so 1248×661
    /// is available, and a 1400×800 window becomes 1248×661.
    /// </summary>
    private void FitToPrimaryScreen()
    {
        var screen = Screens.Primary;
        if (screen == null) return;
        var width = Width;
        var height = Height;
        // Width or Height is NaN when the window is sized to content; there is nothing to fit
        // then.
        if (double.IsNaN(width) || double.IsNaN(height)) return;
        var scale = screen.Scaling > 0 ? screen.Scaling : 1;
        var availableWidth = screen.WorkingArea.Width / scale - 32;
        var availableHeight = screen.WorkingArea.Height / scale - 32;
        var fitWidth = Math.Min(width, availableWidth);
        var fitHeight = Math.Min(height, availableHeight);
        // Gives up if the fitted size would fall below 320×240, and leaves the window alone if it
        // already fits.
        if (fitWidth < 320 || fitHeight < 240) return;
        if (fitWidth >= width && fitHeight >= height) return;
        // Lowers the minimums first so they cannot exceed the new size.
        MinWidth = Math.Min(MinWidth, fitWidth);
        MinHeight = Math.Min(MinHeight, fitHeight);
        Width = fitWidth;
        Height = fitHeight;
    }

    // -------------------------------------------------------------- 读取

    private async Task LoadAsync()
    {
        // Reentrancy guard: a second refresh while one is in flight is ignored.
        if (_loading) return;
        _loading = true;
        PushButton.IsEnabled = false;
        SummaryText.Text = "正在读取打印站…";
        StationInfoText.Text = string.IsNullOrEmpty(_settings.PrintStationUrl) ? "打印站：未配置" : "打印站：" + _settings.PrintStationUrl;
        LocalInfoText.Text = "—";
        ErrorText.IsVisible = false;
        EmptyPanel.IsVisible = false;
        ListScroller.IsVisible = false;
        ListPanel.Children.Clear();
        // Pushing needs a station address, so the button is hidden when none is configured.
        PushButton.IsVisible = !string.IsNullOrWhiteSpace(_settings.PrintStationUrl);
        SetPushEmphasis(false);

        // An empty normalized region means the machine uses the public style, not a regional one.
        var region = TemplateStore.NormalizeRegion(_settings.RegionCode);
        var regionLabel = region.Length == 0 ? "公共式样" : DescribeRegion(region);
        LocalInfoText.Text = "本机区划：" + regionLabel + "　·　模板根：" + DescribeRoots();

        try
        {
            // The service is disposed when the try block ends, including on the early return
            // below.
            using var service = StationPrintService.Create(_settings);
            var capabilities = await service.GetCapabilitiesAsync();
            StationInfoText.Text = "打印站：" + capabilities.StationId
                                   + "　·　v" + capabilities.Version
                                   + (capabilities.Paused ? "　·　已暂停" : string.Empty)
                                   + (string.IsNullOrWhiteSpace(capabilities.DefaultPrinter) ? string.Empty : "　·　默认打印机 " + capabilities.DefaultPrinter);

            var stationTemplates = capabilities.Templates;
            // With an empty template list, only the empty panel is shown; the finally block still
            // re-enables the push button.
            if (stationTemplates.Count == 0)
            {
                SummaryText.Text = "打印站上没有文书式样。";
                EmptyPanel.IsVisible = true;
                HintText.Text = TakePushNote()
                                + "打印站 templates 目录为空：点下方「推送式样」把本机的样式包送上去，或重新导入样式包后再刷新。";
                return;
            }

            // 先按本机当前区划 + 本机样式包把两边算出来，再摆行 —— 行内要排更可用的那一侧。
            var verdicts = new List<Verdict>(stationTemplates.Count);
            var rows = new List<Control>(stationTemplates.Count);
            // Older stations report no region styles for any template; this flag makes Judge say
            // "not reported" instead of "missing".
            var stationReportsStyles = stationTemplates.Any(t => t.RegionStyles.Count > 0);
            // Ordinal sort by id keeps row order stable between refreshes.
            foreach (var template in stationTemplates.OrderBy(t => t.TemplateId, StringComparer.Ordinal))
            {
                var local = ResolveLocal(template.TemplateId, region);
                var verdict = Judge(template, local, region, stationReportsStyles);
                verdicts.Add(verdict);
                rows.Add(BuildRow(template, local, verdict, region));
            }
            // Rows are attached only after every template has been judged, so a failure part-way
            // leaves the list empty rather than half-filled.
            foreach (var row in rows) ListPanel.Children.Add(row);
            ListScroller.IsVisible = true;

            // Judge only produces these four levels, so the counts add up to the template total.
            var agreed = verdicts.Count(v => v.Level == "ok");
            var outOfSync = verdicts.Count(v => v.Level == "warn");
            var broken = verdicts.Count(v => v.Level == "bad");
            var unknown = verdicts.Count(v => v.Level == "muted");
            SummaryText.Text = $"共 {stationTemplates.Count} 个文书式样：一致 {agreed}"
                               + (outOfSync > 0 ? $"，需处理 {outOfSync}" : string.Empty)
                               + (broken > 0 ? $"，有问题 {broken}" : string.Empty)
                               + (unknown > 0 ? $"，无法对比 {unknown}" : string.Empty)
                               + "。";
            HintText.Text = TakePushNote()
                            + (!stationReportsStyles
                                ? "打印站没有上报区划清单（站端可能还是旧版本）：只能核对生效版本，无法确认区划式样。升级打印站后再刷新。"
                                : outOfSync + broken == 0
                                    ? "全部一致：打印站已有本机区划「" + regionLabel + "」要用的每一套文书式样。"
                                    : "「需处理」多半是区划式样没推到打印站：点下方「推送式样」，本机已有的样式包会一次性推上去。");
            // The push button is emphasized only when the station reports styles and at least one
            // row needs action.
            SetPushEmphasis(stationReportsStyles && outOfSync + broken > 0);
        }
        catch (PrintStationException error)
        {
            ShowError("打印站拒绝了这次查询：[" + error.Code + "] " + error.Message);
        }
        catch (Exception error) when (error is HttpRequestException or TaskCanceledException or System.IO.IOException)
        {
            ShowError("连不上打印站：" + error.Message, hint: "先在上页「测试」确认地址与令牌，再回来刷新。");
        }
        catch (Exception error)
        {
            ShowError("读取打印站文书式样失败：" + error.Message);
        }
        finally
        {
            // Runs on success, error and the empty-list return, so the guard is always released.
            _loading = false;
            PushButton.IsEnabled = true;
        }
    }

    /// <summary>上次推送的结果说明，只说一次（刷新时顺带显示）。</summary>
    private string TakePushNote()
    {
        // Returns the note with a trailing newline and clears it, so a push result is shown
        // exactly once.
        if (_pushNote.Length == 0) return string.Empty;
        var note = _pushNote + "\n";
        _pushNote = string.Empty;
        return note;
    }

    private void SetPushEmphasis(bool emphasized)
    {
        // Removes both classes before adding one, so the button never carries both looks.
        PushButton.Classes.Remove("tsPrimary");
        PushButton.Classes.Remove("tsGhost");
        PushButton.Classes.Add(emphasized ? "tsPrimary" : "tsGhost");
    }

    /// <summary>用本机同一套样式包把这个模板解析出来（区划没有就退回公共式样；样式包损坏或者 A001 只冒进这一行）。</summary>
    private static LocalSide ResolveLocal(string templateId, string region)
    {
        // Roots are resolved per template; with none, the row can only say the template is absent
        // here.
        var roots = TemplateLocations.ResolveRoots(templateId);
        if (roots.Count == 0)
        {
            return new LocalSide(templateId, null, string.Empty, "本机没有这个模板目录");
        }
        try
        {
            var store = new TemplateStore(roots);
            var descriptor = store.Load(templateId, null, region);
            // Two roots mean user packs layered over the bundled set; with one, the label comes
            // from which root it is.
            var source = roots.Count > 1 ? "用户 + 随包" : DescribeRootName(roots[0]);
            // An unavailable descriptor's note becomes the row's problem text.
            return new LocalSide(templateId, descriptor, source, descriptor.Available ? string.Empty : (descriptor.Note ?? "不可用"));
        }
        catch (Exception error)
        {
            return new LocalSide(templateId, null, string.Empty, "读取失败：" + error.Message);
        }
    }

    /// <summary>
    /// 一条文书式样的对账结论。<paramref name="stylesReported"/> = 打印站的 capabilities 里带着区划式样清单。
    /// 判定顺序：站上此刻不可用 → 无法对比 → 站上已有「本机区划的那一套」（版本号公共目录与区划目录各算各的）→
    /// 站上有同模板但版本不同（需推送）→ 清单里压根没有 → 摆明站上少了什么。
    /// </summary>
    internal static Verdict Judge(TemplateInfo station, LocalSide local, string region, bool stylesReported)
    {
        // Checks run in the order the summary above lists; the first match decides the verdict.
        if (!station.Available)
        {
            return new Verdict("bad", "站上不可用", station.Note ?? "打印站报告该模板不可用");
        }
        var descriptor = local.Descriptor;
        if (descriptor == null || !descriptor.Available)
        {
            return new Verdict("muted", "无法对比", local.Problem.Length > 0 ? local.Problem : "本机没有这个模板");
        }
        var wantedRegion = descriptor.MatchedRegion.Length > 0 ? descriptor.MatchedRegion : "000000";
        var target = wantedRegion + "@" + descriptor.Version;
        if (region.Length > 0 && wantedRegion == "000000")
        {
            var regionStyles = StylesOf(station, region);
            if (regionStyles.Count > 0)
            {
                return new Verdict("warn", "站上会出区划式样",
                    $"本机没有区划 {region} 的样式包，预览用的是公共式样 {descriptor.Version}；"
                    + $"站上却有 {string.Join("、", regionStyles)}，出纸会和预览不同 —— 先在本机导入该区划样式包");
            }
        }
        // Exact, case-insensitive match on region and version means both sides use the same style.
        if (station.RegionStyles.Any(style => string.Equals(style, target, StringComparison.OrdinalIgnoreCase)))
        {
            return wantedRegion == "000000"
                ? new Verdict("ok", "一致", "两边都用公共式样 " + descriptor.Version)
                : new Verdict("ok", "一致", "两边都用区划 " + wantedRegion + " 式样 " + descriptor.Version);
        }
        // Same region on the station but a different version: pushing would bring it in line.
        var stationStyles = StylesOf(station, wantedRegion);
        if (stationStyles.Count > 0)
        {
            return new Verdict("warn", "版本不同", $"站上是 {string.Join("、", stationStyles)}，本机是 {target}：点「更新」把本机这套推上去");
        }
        // With no style lists reported, absence cannot be told from non-reporting, so the result
        // is "muted".
        if (!stylesReported)
        {
            return new Verdict("muted", "站上未上报", "打印站没有上报区划清单，无法确认该式样是否已同步");
        }
        // The station reports styles but has none for this region: a missing public or missing
        // regional style.
        var stationList = DescribeStyles(station.RegionStyles);
        return wantedRegion == "000000"
            ? new Verdict("warn", "站上缺公共式样", $"站上没有 {target}（清单：{stationList}），出纸会失败或按其他版本排版")
            : new Verdict("warn", "站上缺该区划", $"站上没有区划 {wantedRegion} 的式样（清单：{stationList}），出纸会退回公共式样");
    }

    /// <summary>一条模板在打印站上各块区划式样里属于同一个区划码的那几套（按 <c>{区划码}@</c> 前缀匹配）。</summary>
    internal static List<string> StylesOf(TemplateInfo station, string region)
    {
        // The "@" in the prefix stops region "12" from matching "123456@…"; an empty region
        // matches only entries that begin with "@".
        return station.RegionStyles.Where(style => style.StartsWith(region + "@", StringComparison.OrdinalIgnoreCase)).ToList();
    }

    // -------------------------------------------------------------- 行

    private Control BuildRow(TemplateInfo station, LocalSide local, Verdict verdict, string region)
    {
        // Four rows, or five when a detail line is shown; the condition matches the one that adds
        // the detail below.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            RowDefinitions = new RowDefinitions(verdict.Level == "ok" || verdict.Detail.Length == 0 ? "Auto,Auto,Auto,Auto" : "Auto,Auto,Auto,Auto,Auto"),
        };
        var title = new TextBlock
        {
            Text = string.IsNullOrWhiteSpace(station.Title) ? station.TemplateId : station.Title,
            FontSize = 13,
            FontWeight = FontWeight.SemiBold,
            Foreground = TextPrimary,
        };
        Grid.SetRow(title, 0);
        Grid.SetColumn(title, 0);
        grid.Children.Add(title);

        var idText = new TextBlock
        {
            Text = station.TemplateId + (local.Source.Length > 0 ? "　·　本机来源：" + local.Source : string.Empty),
            FontSize = 11,
            FontFamily = Mono,
            Margin = new Thickness(0, 2, 0, 0),
            Foreground = TextTertiary,
        };
        Grid.SetRow(idText, 1);
        Grid.SetColumn(idText, 0);
        grid.Children.Add(idText);

        var stationLine = new TextBlock
        {
            Text = "站上：" + DescribeStation(station, region),
            FontSize = 11.5,
            FontFamily = Mono,
            Margin = new Thickness(0, 4, 0, 0),
            Foreground = TextSecondary,
            TextWrapping = TextWrapping.Wrap,
        };
        Grid.SetRow(stationLine, 2);
        Grid.SetColumn(stationLine, 0);
        grid.Children.Add(stationLine);

        var localLine = new TextBlock
        {
            Text = "本机：" + DescribeLocal(local),
            FontSize = 11.5,
            FontFamily = Mono,
            Margin = new Thickness(0, 2, 0, 0),
            Foreground = TextSecondary,
            TextWrapping = TextWrapping.Wrap,
        };
        Grid.SetRow(localLine, 3);
        Grid.SetColumn(localLine, 0);
        grid.Children.Add(localLine);

        // Detail is hidden for "ok" rows but remains available in the badge tooltip.
        if (verdict.Level != "ok" && verdict.Detail.Length > 0)
        {
            var detail = new TextBlock
            {
                Text = verdict.Detail,
                FontSize = 11,
                Margin = new Thickness(0, 4, 0, 0),
                Foreground = verdict.Level == "bad" ? BadText : TextSecondary,
                TextWrapping = TextWrapping.Wrap,
            };
            Grid.SetRow(detail, 4);
            Grid.SetColumn(detail, 0);
            grid.Children.Add(detail);
        }

        // Style classes "tsPill" plus the level name ("ok", "warn", "bad", "muted") pick the badge
        // colour.
        var badge = new Border
        {
            Classes = { "tsPill", verdict.Level },
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(12, 0, 0, 0),
            Child = new TextBlock { Text = verdict.Title },
        };
        ToolTip.SetTip(badge, verdict.Detail);
        // The badge spans however many rows the grid got, so it stays top-right beside either
        // layout.
        Grid.SetRowSpan(badge, grid.RowDefinitions!.Count);
        Grid.SetColumn(badge, 1);
        grid.Children.Add(badge);

        return new Border
        {
            Padding = new Thickness(12, 10),
            CornerRadius = new CornerRadius(8),
            Background = Brushes.White,
            BorderBrush = RowBorder,
            BorderThickness = new Thickness(1),
            Child = grid,
        };
    }

    private static string DescribeStation(TemplateInfo station, string region)
    {
        // Lists public entries first, then the configured region's, then the rest alphabetically.
        // With no region configured, the second sort key repeats the first.
        var wanted = region.Length == 0 ? "000000" : region;
        var styles = station.RegionStyles
            .OrderBy(style => Rank(style, "000000")).ThenBy(style => Rank(style, wanted))
            .ThenBy(style => style, StringComparer.OrdinalIgnoreCase)
            .ToList();
        var stylesText = DescribeStyles(styles);
        // An empty station version is shown as "not reported" rather than a bare "@".
        var version = station.Version.Length == 0 ? "未报告" : station.Version;
        return "生效 @" + version + (station.Available ? string.Empty : "（不可用）") + "　区划式样：" + stylesText;
    }

    /// <summary>
    /// 0 for entries belonging to the given region, 1 otherwise, so an ascending sort puts them
    /// first.
    /// </summary>
    private static int Rank(string style, string region) => style.StartsWith(region + "@", StringComparison.OrdinalIgnoreCase) ? 0 : 1;

    private static string DescribeLocal(LocalSide local)
    {
        var descriptor = local.Descriptor;
        // Without a descriptor, the problem text from ResolveLocal is the whole description.
        if (descriptor == null) return local.Problem;
        if (!descriptor.Available) return "@" + descriptor.Version + " 不可用（" + local.Problem + "）";
        var regionText = descriptor.MatchedRegion.Length > 0 ? "命中区划 " + descriptor.MatchedRegion : "公共式样";
        return "@" + descriptor.Version + "　" + regionText;
    }

    private static string DescribeStyles(IReadOnlyList<string> styles)
    {
        // Shows at most six entries; with eight styles, the text is the first six followed by "等 8
        // 套".
        if (styles.Count == 0) return "无";
        var head = string.Join("、", styles.Take(6));
        return styles.Count <= 6 ? head : $"{head} 等 {styles.Count} 套";
    }

    /// <summary>区划码的中文名；取不到名字时只写区划码。</summary>
    private static string DescribeRegion(string region)
    {
        // An empty display name falls back to the bare region code.
        var name = RegionStyleService.DisplayName(region);
        return name.Length == 0 ? region : name + "（" + region + "）";
    }

    private static string DescribeRoots()
    {
        var user = TemplateLocations.UserRoot;
        _ = TemplateLocations.BundledRoot;
        // The label depends only on whether the user template directory exists on disk.
        return Directory.Exists(user) ? "用户目录（已导入/已同步）+ 随包" : "随包（未导入样式包）";
    }

    private static string DescribeRootName(string root)
    {
        // Case-insensitive path comparison; any root that is not the user root is labelled as
        // bundled.
        return string.Equals(root, TemplateLocations.UserRoot, StringComparison.OrdinalIgnoreCase)
            ? "导入/同步"
            : "随包内置";
    }

    /// <summary>
    /// Hides both the list and the empty panel so only the error shows; the hint still carries any
    /// pending push note.
    /// </summary>
    private void ShowError(string message, string? hint = null)
    {
        SummaryText.Text = "读取失败。";
        ErrorText.Text = message;
        ErrorText.IsVisible = true;
        EmptyPanel.IsVisible = false;
        ListScroller.IsVisible = false;
        HintText.Text = TakePushNote() + (hint ?? "点「刷新」重试；仍失败就检查打印站地址、令牌与站进程。");
    }

    // -------------------------------------------------------------- 事件

    private void OnTitleBarPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Only a left-button press on the title bar starts a window drag.
        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
        {
            BeginMoveDrag(e);
        }
    }

    private void OnWindowKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            // Marked handled so Escape closes this window without reaching other handlers.
            e.Handled = true;
            Close();
        }
    }

    private void OnClose(object? sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// The returned task is discarded; query failures are caught and shown inside LoadAsync.
    /// </summary>
    private void OnRefresh(object? sender, RoutedEventArgs e) => _ = LoadAsync();

    private async void OnPush(object? sender, RoutedEventArgs e)
    {
        // Pushing is skipped while a load is running, because LoadAsync would re-enable the button
        // under it.
        if (_loading) return;
        PushButton.IsEnabled = false;
        HintText.Text = "正在把本机文书式样推送到打印站…";
        try
        {
            var result = await TemplatePushService.PushAllAsync(_settings);
            // An empty result message is taken to mean no station address was configured and
            // nothing was sent.
            _pushNote = result.Message.Length > 0 ? "上次推送：" + result.Message : "上次推送：未配置打印站地址，没有推送。";
        }
        catch (Exception error)
        {
            _pushNote = "上次推送失败：" + error.Message;
        }
        // Reloads so the verdicts reflect the push; the reload shows the stored note and
        // re-enables the button.
        await LoadAsync();
    }
}
