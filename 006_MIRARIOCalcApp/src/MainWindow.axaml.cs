/*
 * Wires a case editor view model to settings, licensing, the case database, print services and the
 * embedded calculator, and draws its own title bar, maximize styling and resize edges. The
 * constructor sets things up in a fixed order: it opens the database, applies the results
 * template, restores a draft or starts a new case, then starts the timers for auto-save,
 * print-outbox flushing and the channel status light. Every close request goes through a gate.
 * OnClosing asks _closeGate for a decision and may cancel the close and show a confirmation.
 * CloseWithoutPrompt lets the auto-save tick exit silently when the update watcher asks for it.
 * Settings are loaded once into a field and saved again when certain view-model flags change.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Threading;
using MIRARIO.Calc.App.Controls;
using MIRARIO.Calc.App.Features.Documents;
using MIRARIO.Calc.App.Licensing;
using MIRARIO.Calc.App.Services;
using MIRARIO.Calc.App.Services.Print;
using MIRARIO.Calc.App.ViewModels;
using MIRARIO.Calc.Core.Rules;
using MIRARIO.Calc.App.Services.Update;

namespace MIRARIO.Calc.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Created with the window and set as its DataContext, so every handler below reads and changes
    /// case state through this one instance.
    /// </summary>
    private readonly CaseEditorViewModel _viewModel = new();
    /// <summary>
    /// Loaded once at construction; the property-changed handler later changes this same instance
    /// and saves it.
    /// </summary>
    private readonly AppSettings _settings = AppSettings.Load();
    private StationPrintService? _outboxService;
    private string? _outboxServiceKey;
    private ResultsWindow? _resultsWindow;
    private PartyPrintWatcher? _partyPrintWatcher;
    private PartyPrintAuthWatcher? _partyPrintAuthWatcher;
    private const int PipelineLinkHoldSeconds = 45;
    private PartyPrintLinkState _pipelineLink;
    private DateTime _pipelineLinkAt;
    private PartyPrintLinkState _authLink;
    private bool _authDialogOpen;
    private UpdateWindow? _updateWindow;
    /// <summary>上次自动保存的实际完成时间，决定状态栏的"上次自动保存"。</summary>
    private DateTime? _lastAutoSave;

    /// <summary>启动时用户是否明确给了库（命令行 / 已记住的路径）。</summary>
    private bool _databaseChosenByUser;
    /// <summary>
    /// Also serves as the poll for update-driven exit, so an exit request is noticed within about
    /// one 3-second tick.
    /// </summary>
    private readonly Avalonia.Threading.DispatcherTimer _autoSaveTimer = new() { Interval = TimeSpan.FromSeconds(3) };
    /// <summary>打印消息盒子续跑定时器：后台每 30 秒 flush 一次，只负责静默续跑。</summary>
    private readonly DispatcherTimer _printOutboxTimer = new() { Interval = TimeSpan.FromSeconds(30) };
    /// <summary>等待弹出授权框的请求队列。</summary>
    private readonly Queue<PartyPrintAuthItem> _authQueue = new();
    /// <summary>
    /// Subtracted from the working area in device-independent units, so a fitted window stays
    /// slightly smaller than the screen's usable area.
    /// </summary>
    private const double ScreenFitMargin = 8;
    private bool _syncingRegionStyle;
    private bool _syncingStdRadios;
    /// <summary>通道状态灯每 5 秒重新渲染一次。</summary>
    private readonly DispatcherTimer _partyPrintLinkTimer = new() { Interval = TimeSpan.FromSeconds(5) };
    /// <summary>
    /// Polled only from the auto-save tick; when it fires, the window closes through
    /// CloseWithoutPrompt instead of asking the user.
    /// </summary>
    private readonly UpdatePrepareExitWatcher _prepareExitWatcher = new();
    /// <summary>
    /// Shared by OnClosing, ConfirmExitAsync and CloseWithoutPrompt; it decides whether a close
    /// goes through, is cancelled, or needs a prompt.
    /// </summary>
    private readonly UpdateExitGate _closeGate = new();
    private readonly List<RegionOption> _regionOptions = new();

    /// <summary>命令行指定的数据库路径。</summary>
    public static string? StartupDatabase { get; set; }
    /// <summary>命令行要求进窗口后直接打开授权面板。</summary>
    public static bool StartupShowLicense { get; set; }

    /// <summary>是否在启动时自动触发 Calc_SelfTest（Windows 一键自检用）。</summary>
    public static bool StartupSelfTestCalc { get; set; }

public MainWindow()
    {
        InitializeComponent();
        // Must run after InitializeComponent, because it reads the Width and Height that the
        // markup has set.
        FitToPrimaryScreen();
        Title = EditionInfo.UnlicensedTitle;
        if (EditionBadgeText is not null)
        {
            EditionBadgeText.Text = "未授权";
        }

        DataContext = _viewModel;
        _viewModel.RegistrationCode = _settings.RegistrationCode;
        UpdateMiniProgramQr();
        LicenseService.Instance.ServerBaseUrl = _settings.ServerBaseUrl;
        // The refreshed state is applied straight away. Later changes arrive through StateChanged
        // and are posted to the UI thread, so UpdateLicenseUi runs there whichever thread raises
        // the event.
        UpdateLicenseUi(LicenseService.Instance.Refresh());
        LicenseService.Instance.StateChanged += (_, state) => Dispatcher.UIThread.Post(() => UpdateLicenseUi(state));
        if (LicenseService.Instance.State.Status != LicenseStatus.Active)
        {
            // Not awaited; any result reaches the UI through the StateChanged handler above.
            _ = LicenseService.Instance.TryFetchLicenseAsync();
        }
        _viewModel.DefaultStandard = _settings.UseCurrentStandard
            ? TrafficInsuranceStandard.Current
            : TrafficInsuranceStandard.Legacy;

        // 数据库路径的来源与优先级集中在 DatabasePathResolver：命令行 > 记住的路径。
        var databasePath = DatabasePathResolver.Resolve(StartupDatabase, _settings.DatabasePath);
        _viewModel.OpenDatabase(databasePath);

        // 先套用结果范本，再恢复草稿；没有草稿就新建案件。
        _viewModel.ApplyResultsTemplate(ResultsTemplateStore.Load());
        if (!_viewModel.TryRestoreDraft())
        {
            _viewModel.StartNewCase();
        }

        // 自动保存：每 3 秒检查一次，有未保存内容时保存并刷新状态栏。
        _autoSaveTimer.Tick += (_, _) =>
        {
            // 更新程序要求退出时，不再自动保存，直接静默关闭。
            if (_prepareExitWatcher.ShouldExitNow())
            {
                CloseWithoutPrompt();
                return;
            }

            // Returns true only when a save really happened, so the status text shows the time of
            // the last actual save and not of the last tick.
            if (_viewModel.AutoSaveIfDirty())
            {
                _lastAutoSave = DateTime.Now;
                if (AutoSaveLedgerText is not null)
                {
                    AutoSaveLedgerText.Text = $"上次自动保存 {_lastAutoSave:HH:mm:ss}";
                }
            }
        };
        _autoSaveTimer.Start();

        // 每 30 秒续跑一次打印消息盒子。
        _printOutboxTimer.Tick += async (_, _) => await FlushPrintOutboxAsync();
        _printOutboxTimer.Start();
        RefreshPrintStationSummary();
        RefreshPartyPrintSummary();
        StartPartyPrintWatcher();

        // 授权请求队列只在启用"通道打印"时监听
        if (_settings.PartyPrintEnabled)
        {
            // Deferred to Opened, so any queued authorization dialog is shown only after the
            // window is on screen.
            Opened += (_, _) =>
            {
                StartPartyPrintAuthWatcher();
                RefreshAuthWaitingSummary();
                if (_authQueue.Count > 0) _ = ShowNextAuthDialogSafeAsync();
            };
        }

        _partyPrintLinkTimer.Tick += (_, _) => RenderPartyPrintLink();
        _partyPrintLinkTimer.Start();
        // Rendered once now so the light does not wait 5 seconds for the first timer tick.
        RenderPartyPrintLink();

        // 下拉框改选赔付省份与文本框输入双向同步，直接挂事件而不用数据绑定。
        RegionStylePicker.SelectionChanged += OnRegionStylePicked;
        RegionStyleBox.TextChanged += OnRegionStyleTyped;
        RefreshRegionStyle();
        RefreshMediationSummary();
        RefreshUnitSummary();
        SyncStandardRadios();
        RefreshUpdateSummary();
        ApplyUpdateEntryText();

        // 从设置载入计算器声音与菜单显隐偏好；显隐开关改变后写回设置。
        _viewModel.IsCalcSound = _settings.IsCalcSound;
        _viewModel.IsCalcRelated = _settings.IsCalcRelated;
        _viewModel.ShowPeopleMediation = _settings.ShowPeopleMediation;
        _viewModel.ShowTrafficPoliceMediation = _settings.ShowTrafficPoliceMediation;
        _viewModel.ShowDocumentCustomization = _settings.ShowDocumentCustomization;
        // Copied once here; the handler below keeps VoiceService in step. IsCalcSound changes are
        // not written to settings in that handler, unlike the three visibility flags.
        VoiceService.Enabled = _viewModel.IsCalcSound;
        _viewModel.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(CaseEditorViewModel.IsCalcSound))
            {
                VoiceService.Enabled = _viewModel.IsCalcSound;
            }
            if (e.PropertyName == nameof(CaseEditorViewModel.ShowPeopleMediation))
            {
                _settings.ShowPeopleMediation = _viewModel.ShowPeopleMediation;
                _settings.Save();
            }
            else if (e.PropertyName == nameof(CaseEditorViewModel.ShowTrafficPoliceMediation))
            {
                _settings.ShowTrafficPoliceMediation = _viewModel.ShowTrafficPoliceMediation;
                _settings.Save();
            }
            else if (e.PropertyName == nameof(CaseEditorViewModel.ShowDocumentCustomization))
            {
                _settings.ShowDocumentCustomization = _viewModel.ShowDocumentCustomization;
                _settings.Save();
            }
        };
        CalcView.KeyPressed += (_, tag) => VoiceService.PlayKey(tag);
        CalcView.ValueChanged += (_, text) => _viewModel.ApplyCalculatorText(text);
        _viewModel.ClearCalculatorRequested += (_, _) => CalcView.ClearDisplay();
        // 换分类 tab 时清掉计算器的记录板，别把别的分类算的记录显示在当前分类的面板里
        _viewModel.ActivePartyChanged += (_, _) => CalcView.ClearRecords();
        // Example: pressing "=" with 100 shows "100", and 12.345 shows "12.35" through the 0.##
        // format. If no party is selected, or ApplyCalculatorValue rejects the value, the hint
        // tells the user to pick a row first.
        CalcView.FillRequested += (_, value) =>
        {
            var party = _viewModel.SelectedParty;
            if (party is not null && party.ApplyCalculatorValue(value))
            {
                _viewModel.SetStatus($"已把 {value:0.##} 填入「{party.Caption}·{party.SelectedItem?.Title}」。");
            }
            else
            {
                _viewModel.SetStatus("请先在表格里点中一行分项，按「=」会把结果填进该行。");
            }
        };
        CalcView.PrintRequested += async (_, lines) =>
        {
            // A null case id is passed as an empty string. The status callback reports progress,
            // and the settings-page delegate lets the flow open print station settings; the
            // returned text is shown last.
            var result = await CalculatorSlipPrintFlow.PrintAsync(this, _viewModel.CurrentCaseId ?? string.Empty, lines, _settings,
                text => _viewModel.SetStatus(text),
                ShowPrintStationSettingsPage);
            _viewModel.SetStatus(result);
        };

        Closing += OnClosing;
        UpdateRootChrome();

        // 命令行要求进窗口后直接打开授权面板
        if (StartupShowLicense)
        {
            // Opened handlers run in the order they were added, so these come after the
            // authorization watcher handler when both are present.
            Opened += async (_, _) => await ShowLicenseWindowAsync();
        }
        if (StartupSelfTestCalc)
        {
            Opened += async (_, _) => await RunSelfTestCalcAsync();
        }
    }

    private void OnTitleBarPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Only the left button starts a move drag, so other buttons on the title bar do not move
        // the window.
        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
        {
            BeginMoveDrag(e);
        }
    }

    /// <summary>
    /// Shrinks the window only when it is larger than the primary screen's working area. Example: a
    /// 1366×728 working area at scaling 1 gives 1358×720, so a 1400×900 window becomes 1358×720. A
    /// window that already fits, or an auto-sized window with NaN dimensions, is left unchanged.
    /// </summary>
    private void FitToPrimaryScreen()
    {
        var screen = Screens.Primary;
        if (screen is null)
        {
            return;
        }

        var width = Width;
        var height = Height;
        if (double.IsNaN(width) || double.IsNaN(height))
        {
            return;
        }

        // A scaling of zero or less is treated as 1 to avoid dividing by zero.
        var scaling = screen.Scaling > 0 ? screen.Scaling : 1;
        var fitWidth = screen.WorkingArea.Width / scaling - ScreenFitMargin;
        var fitHeight = screen.WorkingArea.Height / scaling - ScreenFitMargin;
        var targetWidth = Math.Min(width, fitWidth);
        var targetHeight = Math.Min(height, fitHeight);
        if (targetWidth >= width && targetHeight >= height)
        {
            return;
        }

        // The minimums are lowered before the size is set, so the new Width and Height are not
        // clamped back up by a larger MinWidth or MinHeight.
        MinWidth = Math.Min(MinWidth, targetWidth);
        MinHeight = Math.Min(MinHeight, targetHeight);
        Width = targetWidth;
        Height = targetHeight;
    }

    private void OnTitleBarDoubleTapped(object? sender, TappedEventArgs e)
    {
        ToggleMaximize();
    }

    private void OnMinimizeWindow(object? sender, RoutedEventArgs e)
    {
        WindowState = WindowState.Minimized;
    }

    private void OnToggleMaximizeWindow(object? sender, RoutedEventArgs e)
    {
        ToggleMaximize();
    }

    private void OnCloseWindow(object? sender, RoutedEventArgs e)
    {
        Close();
    }

    /// <summary>
    /// 所有关闭请求（自绘 × / 系统 Alt+F4）都走这里。门禁放行时才走原生关闭，
    /// 确认框已在等待时直接取消，否则取消本次关闭并异步弹出退出确认。
    /// </summary>
    protected override void OnClosing(WindowClosingEventArgs e)
    {
        // Allow lets the native close go ahead. CancelWithPromptPending cancels without opening a
        // second dialog while one is already up. Any other decision cancels and starts the
        // confirmation.
        switch (_closeGate.OnCloseRequested())
        {
            case CloseGateDecision.Allow:
                base.OnClosing(e);
                break;
            case CloseGateDecision.CancelWithPromptPending:
                e.Cancel = true;
                break;
            default:
                e.Cancel = true;
                _ = ConfirmExitAsync();
                break;
        }
    }

    /// <summary>弹出退出确认；用户确认后关闭窗口，选"取消"则保留现场。</summary>
    private async Task ConfirmExitAsync()
    {
        try
        {
            var confirmed = await MessageDialog.ConfirmAsync(this, "退出",
                "确定要退出交通事故损害赔偿计算（含交强险赔偿计算）软件吗？\n\n未保存的修改会先自动保存。",
                "退出", "取消");
            // The gate is told the result before Close is called, because that Close enters
            // OnClosing again and asks the gate a second time.
            _closeGate.CompleteExitPrompt(confirmed);
            if (confirmed)
            {
                Close();
            }
        }
        catch
        {
            // 弹框失败时放开门禁，绝不能把窗口永久卡死
            _closeGate.CompleteExitPrompt(false);
        }
    }

    /// <summary>关闭窗口：设门禁标志一次性放行退出确认拦截。</summary>
    private void CloseWithoutPrompt()
    {
        // The gate is set before Close, so the OnClosing that Close triggers is let through
        // without a prompt.
        _closeGate.AllowSilentClose();
        Close();
    }

    // ---- 标题栏菜单 ----

    private void OnOpenConfigTab(object? sender, RoutedEventArgs e)
    {
        if (NavTabs is null)
        {
            return;
        }

        // Must match the index that UpdateConfigEntryState compares against, or the config button
        // will not show as active.
        NavTabs.SelectedIndex = 4;
        UpdateConfigEntryState();
    }

    private void UpdateConfigEntryState()
    {
        if (ConfigEntryButton is null)
        {
            return;
        }

        // Adds the "active" class when the config tab is selected and removes it otherwise.
        ConfigEntryButton.Classes.Set("active", NavTabs?.SelectedIndex == 4);
    }

    private void OnCasePagePrev(object? sender, RoutedEventArgs e)
    {
        _viewModel.PrevCasePage();
    }

    private void OnCasePageNext(object? sender, RoutedEventArgs e)
    {
        _viewModel.NextCasePage();
    }

    private void ToggleMaximize()
    {
        WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
        // The chrome is restyled after each toggle, because border, radius and shadow depend on
        // the new WindowState.
        UpdateRootChrome();
    }

    private void UpdateRootChrome()
    {
        if (RootBorder is null)
        {
            return;
        }

        var maximized = WindowState == WindowState.Maximized;
        // When maximized, the radius, border and shadow are dropped so the content meets the
        // screen edges. The inner stroke uses radius 9, one less than the outer 10, so it sits
        // inside the 1-pixel border.
        RootBorder.CornerRadius = maximized ? new CornerRadius(0) : new CornerRadius(10);
        RootBorder.BorderThickness = maximized ? new Thickness(0) : new Thickness(1);
        RootBorder.BoxShadow = maximized ? new BoxShadows() : BoxShadows.Parse("0 12 32 0 #2E000000");
        if (RootBorderStroke is not null)
        {
            RootBorderStroke.CornerRadius = maximized ? new CornerRadius(0) : new CornerRadius(9);
        }
    }

    // ---- 自绘窗口缩放拖拽（avalonia WindowDecorations="None" 时关掉系统缩放手柄）----

    private void OnResizeNorth(object? sender, PointerPressedEventArgs e) => BeginResizeDrag(WindowEdge.North, e);
    /// <summary>
    /// Each edge handler hands its pointer event to BeginResizeDrag, so the platform resize follows
    /// the pointer that pressed the edge strip.
    /// </summary>
    private void OnResizeSouth(object? sender, PointerPressedEventArgs e) => BeginResizeDrag(WindowEdge.South, e);
    private void OnResizeWest(object? sender, PointerPressedEventArgs e) => BeginResizeDrag(WindowEdge.West, e);
    private void OnResizeEast(object? sender, PointerPressedEventArgs e) => BeginResizeDrag(WindowEdge.East, e);
}
