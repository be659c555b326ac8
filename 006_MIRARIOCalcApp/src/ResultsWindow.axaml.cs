/*
 * Shows a calculation report as Markdown in an editor with a live preview, in one of two modes:
 * Latest renders the current case view model's simple report, and History shows a saved snapshot
 * handed in through InitializeHistory. One of the two Initialize methods must run before the
 * window opens, because OnOpened reads the mode to choose the case id, title and starting text.
 * LoadContent sets the baseline text in _defaultContent and raises _loading so the change handler
 * does not count it as an edit. After that, the edited badge's visibility serves as the "user
 * changed the text" flag that reload, reset and print logic check. A side checklist is rebuilt
 * either from the view model or from the snapshot, and the buttons copy, export, save back, print
 * through a station or the system, or upload the text for a QR code.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Threading;
using MIRARIO.Calc.App.Features.Documents;
using MIRARIO.Calc.App.Licensing;
using MIRARIO.Calc.App.Services;
using MIRARIO.Calc.App.Services.Print;
using MIRARIO.Calc.App.ViewModels;
using MIRARIO.Calc.Core;

namespace MIRARIO.Calc.App;

public partial class ResultsWindow : Window
{
    /// <summary>窗口模式。</summary>
    private ResultWindowMode _mode = ResultWindowMode.Latest;

    /// <summary>案件号（历史模式必填；最新模式取当前案件）。</summary>
    private string _caseId = string.Empty;

    /// <summary>当事人姓名一行（最新=全部当事人；历史=保存时存的那份）。</summary>
    private string _partyNames = string.Empty;

    /// <summary>当前载入的正文（历史为快照，最新为模板渲染结果），恢复时以它为准。</summary>
    private string _defaultContent = string.Empty;

    /// <summary>历史快照的保存时间（来自库表）。</summary>
    private DateTime? _savedAt;

    /// <summary>程序化赋值正文时置真（区分编辑与载入）。</summary>
    private bool _loading;

    /// <summary>扫码发布进行中（防重复点击）。</summary>
    private bool _publishing;

    /// <summary>
    /// Only builds the XAML-declared controls; the mode, case id and content are filled in later by
    /// an Initialize method and OnOpened.
    /// </summary>
    public ResultsWindow()
    {
        InitializeComponent();
    }

    /// <summary>简单计算编辑器视图模型（仅最新模式有）。</summary>
    private CaseEditorViewModel? Vm => DataContext as CaseEditorViewModel;

    /// <summary>
    /// Every handler branches on this flag, so the mode field decides which content source,
    /// checklist and print path apply.
    /// </summary>
    private bool IsHistory => _mode == ResultWindowMode.History;

    /// <summary>按最新模式初始化。</summary>
    public void InitializeLatest()
    {
        // Only the mode is set here; the case id, party names and report are read from the view
        // model in OnOpened, so DataContext needs to be a CaseEditorViewModel by then or the
        // window loads empty text.
        _mode = ResultWindowMode.Latest;
    }

    /// <summary>按历史模式初始化：直接展示已保存的快照，可编辑、可打印。</summary>
    public void InitializeHistory(SavedResult saved, string partyNames)
    {
        // Null party names or Markdown become empty strings, so later code can use plain string
        // checks; _defaultContent becomes the baseline that edits are compared against and that
        // reset restores.
        _mode = ResultWindowMode.History;
        _caseId = saved.CaseId;
        _partyNames = partyNames ?? string.Empty;
        _savedAt = saved.SavedAt;
        _defaultContent = saved.Markdown ?? string.Empty;
    }

    protected override void OnOpened(EventArgs e)
    {
        base.OnOpened(e);
        // The case id has to be resolved before ApplyMode, because both the window title and the
        // case chip include it.
        WindowSizing.FitToOwner(this);
        if (!IsHistory)
        {
            // In Latest mode the id is taken at open time; without a view model it stays empty and
            // the chip falls back to party names or the unnamed label.
            _caseId = Vm?.CurrentCaseId ?? string.Empty;
        }

        ApplyMode();
        if (IsHistory)
        {
            // The snapshot text is loaded as is, with a footer that names its save time when one
            // is known.
            LoadContent(_defaultContent, HistoryFooter());
        }
        else
        {
            LoadDefaultContent("已载入系统计算生成的内容。");
        }

        // Runs after the content load because the Latest checklist's freshness row compares
        // _defaultContent with the view model's current report.
        BuildChecks();
        UpdateStationStatus();
    }

    /// <summary>按模式切换标题、标记与按钮文案；历史模式强调“编辑后保存 / 打印”。</summary>
    private void ApplyMode()
    {
        TitleText.Text = "计算结果";
        Title = IsHistory ? $"计算结果 · 历史 · {_caseId}" : "计算结果 · 最新";
        ModeBadgeText.Text = IsHistory ? "历史" : "最新";
        CaseChipText.Text = BuildCaseChip();

        if (IsHistory)
        {
            // Only History recolours the badge, using the same pair of colours the checklist uses
            // for pending items; Latest keeps the colours from the XAML.
            ModeBadge.Background = Avalonia.Media.Brush.Parse("#FEF3C7");
            ModeBadgeText.Foreground = Avalonia.Media.Brush.Parse("#B45309");
        }

        ResetContentButton.Content = IsHistory ? "恢复原文" : "恢复默认内容";
        ToolTip.SetTip(ResetContentButton, IsHistory ? "丢弃本次修改，恢复为已保存的那份正文" : "丢弃本次手工修改，按当前模板重新生成");
        ResetContentButton.IsVisible = true;
        // The save button exists only for History, matching OnSaveContent, which returns early in
        // Latest mode.
        SaveContentButton.IsVisible = IsHistory;
        CheckPanelTitle.Text = IsHistory ? "结果快照" : "扫码发送核对";
    }

    /// <summary>标题栏副标题：当事人 + 案件号，快速确认“这份结果是给谁的、案号是什么”。</summary>
    private string BuildCaseChip()
    {
        // For example, case "A12" with parties "X、Y" gives "案件 A12 · X、Y"; no case id and no
        // parties gives "未命名案件".
        var parties = PartySummary();
        if (string.IsNullOrWhiteSpace(_caseId))
        {
            return string.IsNullOrWhiteSpace(parties) ? "未命名案件" : parties;
        }

        return string.IsNullOrWhiteSpace(parties) ? $"案件 {_caseId}" : $"案件 {_caseId} · {parties}";
    }

    /// <summary>当事人名单一行（顿号连接，空名占位剔除）。</summary>
    private string PartySummary()
    {
        // A party line passed in for History takes priority; otherwise the non-blank view model
        // names are trimmed and joined, so " X ", null, "Y" becomes "X、Y".
        if (!string.IsNullOrWhiteSpace(_partyNames))
        {
            return _partyNames.Trim();
        }

        var vm = Vm;
        if (vm is null)
        {
            return string.Empty;
        }

        var names = vm.Parties
            .Select(p => p.Name?.Trim() ?? string.Empty)
            .Where(n => n.Length > 0)
            .ToArray();
        return names.Length == 0 ? string.Empty : string.Join("、", names);
    }

    private string HistoryFooter()
    {
        if (!_savedAt.HasValue)
        {
            return "这是上次「简单计算」保存下来的结果，可直接编辑后保存，或打印。";
        }

        // Safe to unwrap here because the missing-value case returned above.
        var time = _savedAt.GetValueOrDefault().ToString("yyyy-MM-dd HH:mm");
        return $"这是上次「简单计算」保存下来的结果（保存于 {time}），可直接编辑后保存，或打印。";
    }

    /// <summary>窗口重新获得焦点时刷新核对清单（用户可能在主界面改了数据）。</summary>
    private void OnWindowActivated(object? sender, EventArgs e)
    {
        // Skips while text is being loaded programmatically or when the checklist control is not
        // set, then refreshes because case data may have changed in the main window.
        if (_loading || CheckList is null)
        {
            return;
        }

        BuildChecks();
        UpdateStationStatus();
    }

    /// <summary>
    /// 主界面「简单计算」重算后被调用：当用户尚未改过正文时，把正文切到新的计算结果，
    /// 避免“库里存的是新数据、窗口还是旧文字”的错觉；已手工编辑则保持不动，由按钮提示恢复。
    /// </summary>
    public void ReloadAfterCalculate()
    {
        if (IsHistory)
        {
            return;
        }

        // A visible edited badge means the user's text differs from the baseline, so that text is
        // kept and the reset button offers the new result instead.
        if (!EditedBadge.IsVisible)
        {
            LoadDefaultContent("已按最新数据重新计算。");
        }

        // Runs even when the text is kept, so the freshness row turns false and shows that the
        // report has moved on.
        BuildChecks();
    }

    /// <summary>
    /// 模板在「文书模板」页被切换后被调用：模板是全局设置，必须立即生效（项目硬要求）。
    /// 当用户尚未手工改过正文时按「恢复默认」的同一规则重新渲染；已手工编辑过则保持不动，
    /// 由「恢复默认内容」提示载入新模板的结果。
    /// </summary>
    public void ReloadTemplate()
    {
        // Snapshots are never re-rendered from a template.
        if (IsHistory)
        {
            return;
        }

        if (!EditedBadge.IsVisible)
        {
            LoadDefaultContent("已按新模板重新生成。");
        }

        BuildChecks();
    }

    /// <summary>把当前简洁模式的可见文本载入编辑器并刷新预览、计数、核对清单。</summary>
    private void LoadDefaultContent(string footer)
    {
        // With no view model this loads an empty report.
        LoadContent(Vm?.SimpleReport ?? string.Empty, footer);
    }

    private void LoadContent(string markdown, string footer)
    {
        // The baseline is replaced first; assignments inside the try then fire TextChanged with
        // _loading set, so they are not counted as edits, and finally clears the flag even if the
        // preview throws.
        _defaultContent = markdown;
        _loading = true;
        try
        {
            ContentEditor.Text = markdown;
            MarkdownPreview.SetMarkdown(markdown);
        }
        finally
        {
            _loading = false;
        }

        // Because the change handler was skipped, the badge, counters and footer are reset here
        // directly.
        EditedBadge.IsVisible = false;
        FooterStatusText.Text = footer;
        UpdateCounters();
        // History checks depend on the editor text, so they refresh on every load; Latest callers
        // rebuild their own checks.
        if (IsHistory)
        {
            BuildHistoryChecks();
        }
    }

    private void UpdateCounters()
    {
        var text = ContentEditor.Text ?? string.Empty;
        // For example, "ab c\nd" shows 4 characters and 2 lines.
        WordCountText.Text = $"共 {CountChars(text)} 字 · {CountLines(text)} 行";
    }

    /// <summary>统计非空白字符数，便于发给对方前确认篇幅。</summary>
    private static int CountChars(string text)
    {
        var count = 0;
        foreach (var ch in text)
        {
            if (!char.IsWhiteSpace(ch))
            {
                count++;
            }
        }

        return count;
    }

    private static int CountLines(string text)
    {
        if (text.Length == 0)
        {
            return 0;
        }

        // Lines are counted by splitting on '\n', so a trailing newline adds an empty line: "a\n"
        // counts as 2, and "\r\n" endings count the same as "\n".
        return text.Split('\n').Length;
    }

    private void OnContentChanged(object? sender, TextChangedEventArgs e)
    {
        if (_loading)
        {
            return;
        }

        UpdateCounters();
        MarkdownPreview.SetMarkdown(ContentEditor.Text);
        // An ordinal comparison against the baseline means that typing and then undoing back to
        // identical text clears the badge again.
        var edited = !string.Equals(ContentEditor.Text, _defaultContent, StringComparison.Ordinal);
        EditedBadge.IsVisible = edited;
        FooterStatusText.Text = edited
            ? (IsHistory ? "正文已修改：打印/导出使用修改后的 Markdown，点「保存修改」才会写回已存的结果。"
                : "正文已修改：本次打印/导出使用修改后的 Markdown，案件数据不受影响。")
            : (IsHistory ? "正文与已保存的结果一致。" : "正文与模板渲染结果一致。");
        if (IsHistory)
        {
            BuildHistoryChecks();
        }
    }

    /// <summary>在 Markdown 源码与排版预览之间切换。</summary>
    private void OnToggleSource(object? sender, RoutedEventArgs e)
    {
        // The editor's visibility is the only toggle state; the preview is always shown in its
        // place.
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
        // Captured before LoadContent, because that call hides the badge.
        var edited = EditedBadge.IsVisible;
        if (IsHistory)
        {
            // _defaultContent is the last saved text here, including text saved by OnSaveContent
            // in this session.
            LoadContent(_defaultContent, edited ? "已恢复为保存时的正文（刚才的修改已丢弃）。" : "正文本来就是保存时的内容。");
            return;
        }

        // Latest mode re-renders from the view model, so the result can differ from the previous
        // baseline if the case was recalculated.
        LoadDefaultContent(edited ? "已按当前模板重新生成（刚才的手工修改已丢弃）。" : "内容本来就是模板生成的结果。");
    }

    /// <summary>历史模式下把当前正文写回库表，下次打开显示的就是这份编辑后的结果。</summary>
    private async void OnSaveContent(object? sender, RoutedEventArgs e)
    {
        if (!IsHistory)
        {
            return;
        }

        var markdown = ContentEditor.Text ?? string.Empty;
        // Blank text or a missing case id is rejected before anything is written to the store.
        if (string.IsNullOrWhiteSpace(markdown))
        {
            await MessageDialog.ShowAsync(this, "保存修改", "正文是空的，无法保存。");
            return;
        }

        if (string.IsNullOrWhiteSpace(_caseId))
        {
            await MessageDialog.ShowAsync(this, "保存修改", "案件号为空，无法保存。");
            return;
        }

        // After the write, the saved text becomes the new baseline and the save time becomes local
        // now, so the footer, badge and checks all match the stored copy.
        SavedResultStore.Save(_caseId, markdown);
        _defaultContent = markdown;
        _savedAt = DateTime.Now;
        EditedBadge.IsVisible = false;
        FooterStatusText.Text = "已把当前正文写回该案件的计算结果（首页「计算结果」下次打开即为这份内容）。";
        BuildHistoryChecks();
    }

    private async void OnSaveAsMarkdown(object? sender, RoutedEventArgs e)
    {
        var text = ContentEditor.Text ?? string.Empty;
        if (string.IsNullOrWhiteSpace(text))
        {
            FooterStatusText.Text = "没有可保存的内容。";
            return;
        }

        // The save picker comes from the window's top level; without one there is nothing to show.
        var topLevel = TopLevel.GetTopLevel(this);
        if (topLevel is null)
        {
            FooterStatusText.Text = "文件选择器不可用。";
            return;
        }

        // For example, case "A12" suggests "计算结果-A12.md"; with no case id the label itself is used
        // as a placeholder.
        var caseLabel = string.IsNullOrWhiteSpace(_caseId) ? "计算结果" : _caseId;
        var suggestedName = $"计算结果-{caseLabel}.md";

        var file = await topLevel.StorageProvider.SaveFilePickerAsync(new Avalonia.Platform.Storage.FilePickerSaveOptions
        {
            Title = "保存计算结果（Markdown）",
            SuggestedFileName = suggestedName,
            DefaultExtension = "md",
            FileTypeChoices =
            [
                new Avalonia.Platform.Storage.FilePickerFileType("Markdown (*.md)") { Patterns = ["*.md"] },
                new Avalonia.Platform.Storage.FilePickerFileType("文本文件 (*.txt)") { Patterns = ["*.txt"] }
            ]
        });

        // A null file means the picker was cancelled, so the footer is left unchanged.
        if (file is null)
        {
            return;
        }

        try
        {
            await using var stream = await file.OpenWriteAsync();
            // UTF8Encoding(false) writes no byte-order mark; the await-using order disposes the
            // writer before the stream, so the text is flushed first.
            await using var writer = new System.IO.StreamWriter(stream, new System.Text.UTF8Encoding(false));
            await writer.WriteAsync(text);

            FooterStatusText.Text = $"已另存为：{file.Path.LocalPath}";
        }
        catch (Exception ex)
        {
            // Open and write failures are reported in the footer and not rethrown, because an
            // async void handler has no caller to catch them.
            FooterStatusText.Text = $"保存失败：{ex.Message}";
        }
    }

    private async void OnCopyContent(object? sender, RoutedEventArgs e)
    {
        var text = ContentEditor.Text ?? string.Empty;
        if (string.IsNullOrWhiteSpace(text))
        {
            FooterStatusText.Text = "没有可复制的内容。";
            return;
        }

        var topLevel = TopLevel.GetTopLevel(this);
        var clipboard = topLevel?.Clipboard;
        if (clipboard is null)
        {
            FooterStatusText.Text = "剪贴板不可用。";
            return;
        }

        // The count shown is text.Length, which includes whitespace, unlike the non-whitespace
        // count in the counter bar.
        await clipboard.SetTextAsync(text);
        FooterStatusText.Text = $"已复制 Markdown（{text.Length} 字符），可直接贴进 Typora / 公众号 / Word。";
    }

    /// <summary>
    /// 生成发送前自检清单。数据项取自当前案件的视图模型，不解析正文。
    /// </summary>
    private void BuildChecks()
    {
        // History has no view model data to check, so the snapshot checks replace this list.
        if (IsHistory)
        {
            BuildHistoryChecks();
            return;
        }

        var vm = Vm;
        if (vm is null)
        {
            return;
        }

        var rows = new List<ResultCheckRow>();

        // 0. 正文时效：重算后正文不会自动覆盖（手工修改优先），这一项把风险点在明处
        if (vm.IsResultStale)
        {
            // This row is added only when stale, with Ok false, so it always raises the pending
            // count.
            rows.Add(new ResultCheckRow(false, "结果需要更新", "请重算", "录入数据已修改，请回前页点「简单计算」"));
        }

        // 1. 当事人要素是否完整：姓名 / 交通方式 / 事故责任任一为空都会让分摊失真
        var incomplete = vm.Parties.Count(p =>
            string.IsNullOrWhiteSpace(p.Name) || p.Transport.Value == 0 || p.Liability.Value == 0);
        rows.Add(new ResultCheckRow(incomplete == 0, "当事人要素",
            $"{vm.Parties.Count} 方",
            incomplete == 0 ? "姓名 / 交通方式 / 事故责任均已填写" : $"有 {incomplete} 方要素未填全，请回当事人页补齐"));

        // 2. 赔偿比例合计：必须凑齐 100%，否则后续的赔偿比例不可用
        var ratioSum = vm.LiabilityRatioSum;
        // This is an exact decimal comparison, so 33.33 + 66.67 passes and shows "100%", while a
        // total of 99.99 fails.
        var ratioOk = ratioSum == 100m;
        rows.Add(new ResultCheckRow(ratioOk, "赔偿比例合计",
            $"{ratioSum:0.##}%", ratioOk ? "各方比例之和正好 100%" : "应为 100%（不含仅针对自身的比例），否则超出交强险部分的分担结果不可用"));

        // 3. 交强险标准：必须明确写出乘了哪一档，对方核对时第一眼看的就是这里
        var std = vm.SelectedStandard;
        // The standard's text is split at its first space, for example "A B C" gives title "A" and
        // description "B C"; with no space, or a space at index 0, the whole text is the title and
        // the generic detail is used.
        var segIndex = std.Text.IndexOf(' ');
        var segTitle = segIndex > 0 ? std.Text[..segIndex] : std.Text;
        var segDesc = segIndex > 0 ? std.Text[(segIndex + 1) ..] : string.Empty;
        rows.Add(new ResultCheckRow(true, "交强险限额标准", segTitle,
            segDesc.Length > 0 ? $"{segDesc}｜死亡伤残 / 医疗 / 财产" : "有责 / 无责分别取对应分项上限"));

        // 4. 计算结果与抵平口径：未计算就不允许放过，发出去的是空结果
        var final = vm.LastSettlement;
        // Without a settlement the list stops here and is applied with hasResult false, so the
        // footer keeps its current message.
        if (final is null)
        {
            rows.Add(new ResultCheckRow(false, "计算结果", "—", "尚未重算，请先在当事人页录入损失金额"));
            ApplyCheckRows(rows, hasResult: false);
            return;
        }

        rows.Add(new ResultCheckRow(true, "各方损失总计", Money.FormatGrouped(final.TotalLoss),
            "含「交强险项目外费用」"));
        rows.Add(new ResultCheckRow(true, "交强险赔付合计", Money.FormatGrouped(final.TotalInsurance),
            "限额内足额赔付，不按责任比例打折"));
        rows.Add(new ResultCheckRow(true, "超出交强险按责任分担", Money.FormatGrouped(final.RemainingPool),
            final.HasLiabilityShare ? "已按各方赔偿比例二次分担" : "全部损失已被交强险覆盖，无需再分担"));

        // Each party's net amount is summed, and any nonzero total is flagged as a rounding gap.
        var netSum = final.Parties.Sum(p => p.Net);
        var nettingOk = netSum == 0;
        rows.Add(new ResultCheckRow(nettingOk, "收付抵平核对", Money.Format(netSum),
            nettingOk ? "各方应收应付互相抵消，结算闭合" : "存在尾差，请复核分项金额"));

        // 5. 案件保存状态：未保存的改动会导致库表与正文不一致
        var saved = !vm.HasUnsavedChanges;
        rows.Add(new ResultCheckRow(saved, "案件保存状态",
            saved ? "已保存" : "未保存", saved ? "案件数据与库内一致" : "当前改动还没落库，发送前建议先保存"));

        // 6. 正文是否跟得上最新数据（用户手工编辑 → 不覆盖；重算后有提示按钮可恢复）
        var contentCurrent = string.Equals(_defaultContent, vm.SimpleReport, StringComparison.Ordinal);
        rows.Add(new ResultCheckRow(contentCurrent, "正文时效",
            contentCurrent ? "最新" : "已变化",
            contentCurrent ? "与当前计算结果一致" : "案件重算过了，点「恢复默认内容」载入最新结果（会丢弃当前修改）"));

        ApplyCheckRows(rows, hasResult: true);
    }

    /// <summary>历史模式核对：库里就一份快照，没有「最新 vs 当时」的差异可比，自检的是这份结果本身能不能直接拿去用。</summary>
    private void BuildHistoryChecks()
    {
        if (CheckList is null)
        {
            return;
        }

        // Edited state is recomputed from the editor here instead of from the badge, and settings
        // are reloaded on each call, so the station row shows current configuration.
        var text = ContentEditor.Text ?? string.Empty;
        var edited = !string.Equals(text, _defaultContent, StringComparison.Ordinal);
        var settings = AppSettings.Load();
        var stationConfigured = !string.IsNullOrWhiteSpace(settings.PrintStationUrl);

        var rows = new List<ResultCheckRow>
        {
            new(true, "保存时间", _savedAt.HasValue ? _savedAt.GetValueOrDefault().ToString("yyyy-MM-dd HH:mm") : "—", "上次「简单计算」存下来的那一刻"),
            new(true, "正文规模", $"{CountChars(text)} 字", $"{CountLines(text)} 行｜打印与导出都用当前正文"),
            new(!edited, "修改状态", edited ? "已修改" : "未修改", edited ? "点「保存修改」才会写回这份快照" : "与已保存的快照逐字一致"),
            new(stationConfigured, "打印站", stationConfigured ? "已配置" : "未配置", stationConfigured ? settings.PrintStationUrl : "到主界面「配置信息 › 打印站」填地址与令牌")
        };

        // The summary always reads "历史" in the pending colours, whatever the rows' Ok values, and
        // the footer is not touched.
        CheckList.ItemsSource = rows;
        CheckSummaryText.Text = "历史";
        CheckSummaryText.Foreground = Avalonia.Media.Brush.Parse("#B45309");
        CheckSummaryBadge.Background = Avalonia.Media.Brush.Parse("#FEF3C7");
    }

    private void ApplyCheckRows(IReadOnlyList<ResultCheckRow> rows, bool hasResult)
    {
        CheckList.ItemsSource = rows;
        // Pending is the number of rows with Ok false; for example, 2 false rows out of 8 shows "2
        // 项待确认".
        var pending = rows.Count(r => !r.Ok);
        CheckSummaryText.Text = pending == 0 ? "核对通过" : $"{pending} 项待确认";
        CheckSummaryText.Foreground =
            Avalonia.Media.Brush.Parse(pending == 0 ? "#15803D" : "#B45309");
        CheckSummaryBadge.Background =
            Avalonia.Media.Brush.Parse(pending == 0 ? "#DCFCE7" : "#FEF3C7");
        // The footer is only overwritten when a settlement exists, so the early-exit path keeps
        // its own message.
        if (hasResult)
        {
            FooterStatusText.Text = pending == 0
                ? "核对通过，可以发送打印。"
                : $"有 {pending} 项待确认，建议逐项核对后再发送。";
        }
    }

    /// <summary>把编辑器正文作为打印任务发往打印站（预览确认后原样出纸，留审计记录）。</summary>
    private async void OnSendPrint(object? sender, RoutedEventArgs e)
    {
        var markdown = ContentEditor.Text ?? string.Empty;

        // History prints the editor text directly with freshly loaded settings; the status
        // callback updates the footer during the flow, and the returned string becomes the final
        // footer text.
        if (IsHistory)
        {
            FooterStatusText.Text = await SimpleResultPrintFlow.PrintContentAsync(
                this,
                _caseId,
                markdown,
                AppSettings.Load(),
                text => FooterStatusText.Text = text,
                OpenPrintStationSettingsInMainWindow,
                "zh-results-markdown");
            return;
        }

        var vm = Vm;
        if (vm is null)
        {
            return;
        }

        // 案件已改过但还没重算：窗口里仍是旧结果，拿它去发送等于把错结算单发出去。
        // 未改过正文时直接切到新结果再发，省得用户再点一次。
        if (vm.IsResultStale)
        {
            if (EditedBadge.IsVisible)
            {
                FooterStatusText.Text = "正文可能已过期，未打印。";
                await MessageDialog.ShowAsync(this, "发送打印",
                    "录入数据已修改，当前正文可能已过期。\n" +
                    "请先「恢复默认内容」载入最新结果，确认无误后再打印。");
                return;
            }

            // The report is reloaded and markdown is read again, because the local copy still
            // holds the old text.
            LoadDefaultContent("已按最新数据重新生成。");
            markdown = ContentEditor.Text ?? string.Empty;
        }

        // Latest mode hands the view model and the current text to the print flow; its returned
        // message replaces the footer.
        FooterStatusText.Text = await SimpleResultPrintFlow.RunAsync(
            this,
            vm,
            markdown,
            text => FooterStatusText.Text = text,
            OpenPrintStationSettingsInMainWindow);
    }

    /// <summary>跳回主窗口并切到「配置信息 › 打印站」。</summary>
    private void OpenPrintStationSettingsInMainWindow()
    {
        // The settings page is only opened when the owner is the main window; otherwise only the
        // footer hint appears.
        if (Owner is MainWindow main)
        {
            main.ShowPrintStationSettingsPage();
        }

        if (FooterStatusText is not null)
        {
            FooterStatusText.Text = "关掉本窗口后，主界面已切到「配置信息 › 打印站」，填好地址与令牌再打印。";
        }
    }

    private void UpdateStationStatus()
    {
        if (StationStatusText is null)
        {
            return;
        }

        // Settings are reloaded on each call, so the line shows the current station address.
        var s = AppSettings.Load();
        StationStatusText.Text = string.IsNullOrWhiteSpace(s.PrintStationUrl)
            ? "打印站：未配置（到「配置信息」中设置）"
            : $"打印站：{s.PrintStationUrl}";
    }

    /// <summary>打印站不可用时走系统打印（HTML），打不了就在浏览器中打开。</summary>
    private async void OnWebPrint(object? sender, RoutedEventArgs e)
    {
        // The license check runs before any HTML file is written, and a denial shows its message
        // in a dialog.
        if (!LicenseGuard.Ensure(LicenseCapability.Print, out var denied))
        {
            await MessageDialog.ShowAsync(this, "Web 打印", denied);
            return;
        }

        // A null path means WriteHtmlOrReport has already put the reason in the footer.
        var htmlPath = WriteHtmlOrReport();
        if (htmlPath is null)
        {
            return;
        }

        if (PrintService.TryPrint(htmlPath, out var printMessage))
        {
            FooterStatusText.Text = printMessage;
            return;
        }

        // When system printing fails, the file is opened in a browser, and the footer shows both
        // messages joined by a space.
        PrintService.OpenInBrowser(htmlPath, out var browserMessage);
        FooterStatusText.Text = printMessage + " " + browserMessage;
    }

    /// <summary>把编辑器里的 Markdown 渲染成可打印的 HTML 文件，失败时在底栏提示。</summary>
    private string? WriteHtmlOrReport()
    {
        var markdown = ContentEditor.Text ?? string.Empty;
        if (string.IsNullOrWhiteSpace(markdown))
        {
            FooterStatusText.Text = "没有可打印的内容。";
            return null;
        }

        try
        {
            // For example, case "A12" gives title "交通事故损害赔偿计算结果-A12" and the file label
            // "计算结果-A12".
            var caseLabel = string.IsNullOrWhiteSpace(_caseId) ? "计算结果" : _caseId;
            return PrintService.WritePrintableHtml(
                markdown,
                $"交通事故损害赔偿计算结果-{caseLabel}",
                $"计算结果-{caseLabel}");
        }
        catch (Exception ex)
        {
            FooterStatusText.Text = "生成打印文件失败：" + ex.Message;
            return null;
        }
    }

    /// <summary>
    /// 把编辑器里的正文上传到服务器并弹出二维码；上传前先弹扫码须知，同意后才上传。
    /// </summary>
    private async void OnDataCheck(object? sender, RoutedEventArgs e)
    {
        // Blocks a second upload while one is running; the flag is cleared in finally whatever the
        // outcome.
        if (_publishing)
        {
            return;
        }

        // The window's case id is preferred, with the view model's current case as a fallback;
        // without either, nothing is uploaded.
        var caseId = string.IsNullOrWhiteSpace(_caseId) ? Vm?.CurrentCaseId : _caseId;
        if (string.IsNullOrWhiteSpace(caseId))
        {
            FooterStatusText.Text = "案件尚未保存，未上传。";
            await MessageDialog.ShowAsync(this, "扫码核对",
                "当前案件还没有保存到本机数据库，无法生成二维码。\n请先在当事人页点「简单计算」，完成入库后再回来。");
            return;
        }

        // The trimmed text is what gets uploaded, so whitespace-only content counts as empty.
        var content = (ContentEditor.Text ?? string.Empty).Trim();
        if (content.Length == 0)
        {
            FooterStatusText.Text = "没有可上传的内容。";
            return;
        }

        // Nothing leaves the machine unless the scan notice is accepted.
        if (!await QrScanNotice.EnsureAcceptedAsync(this))
        {
            FooterStatusText.Text = "已取消扫码核对，未上传任何内容。";
            return;
        }

        var settings = AppSettings.Load();
        _publishing = true;
        FooterStatusText.Text = "正在上传正文…";
        try
        {
            // The machine code, case id and a fixed case type of 1 are sent, with the insurance
            // standard type derived from the UseCurrentStandard setting.
            var result = await WinCasePublishService.PublishAsync(
                LicenseService.Instance.Hardware.MachineCode,
                caseId,
                caseType: 1,
                content: content,
                jqxType: WinCasePublishService.JqxTypeOf(settings.UseCurrentStandard));

            if (!result.Ok)
            {
                FooterStatusText.Text = "上传失败。";
                await MessageDialog.ShowAsync(this, "扫码核对", result.Error);
                return;
            }

            // On success the QR dialog encodes an access URL built from the case id and type the
            // server returned, not the local ones.
            FooterStatusText.Text = "已上传：" + result.Note;
            await new CaseQrWindow(
                    WinCasePublishService.BuildCaseAccessUrl(result.CaseId, result.CaseType),
                    result.Note)
                .ShowDialog(this);
        }
        catch (Exception ex)
        {
            FooterStatusText.Text = "上传失败。";
            await MessageDialog.ShowAsync(this, "扫码核对", "上传失败：" + ex.Message);
        }
        finally
        {
            _publishing = false;
        }
    }

    /// <summary>
    /// 「张贴码」：按本机机器码生成不带案件号的张贴码。
    /// </summary>
    private async void OnPosterQr(object? sender, RoutedEventArgs e)
    {
        // Shares the upload guard, so no poster code is shown while an upload is running, although
        // this handler never sets the flag itself.
        if (_publishing)
        {
            return;
        }

        if (!await QrScanNotice.EnsureAcceptedAsync(this))
        {
            FooterStatusText.Text = "已取消生成损害赔偿核对码。";
            return;
        }

        // The poster URL depends only on the machine code, so a blank code stops here.
        var machineCode = LicenseService.Instance.Hardware.MachineCode;
        if (string.IsNullOrWhiteSpace(machineCode))
        {
            FooterStatusText.Text = "未读到机器码。";
            await MessageDialog.ShowAsync(this, "损害赔偿核对码", "没有读到本机机器码，无法生成损害赔偿核对码。请先在「配置信息」中查看授权信息。");
            return;
        }

        await new CaseQrWindow(WinCasePublishService.BuildPosterUrl(machineCode),
            string.Empty, CaseQrWindow.QrKind.Poster).ShowDialog(this);
    }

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
        // Escape is marked handled before closing, so no other handler acts on the same key press.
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
