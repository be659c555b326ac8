/*
 * Drives the main editor window. The constructor loads settings, points the license service at the
 * configured server, opens the resolved database, and restores a draft or starts a new case. It
 * then wires the calculator control, the view model and two dispatcher timers together: a 3-second
 * timer checks for an update-requested exit and autosaves dirty work, and a 30-second timer
 * flushes queued prints. Closing goes through an exit gate that lets the close proceed, cancels it
 * while a prompt is already open, or cancels it and asks for confirmation. The borderless window
 * supplies its own drag, resize and maximize behaviour, and opening the settings tab refreshes its
 * summaries.
 */
using System;
using System.Collections.Generic;
using System.CodeDom.Compiler;
using System.Diagnostics;
using System.Threading.Tasks;
using MIRARIO.Calc.App.Controls;
using MIRARIO.Calc.App.Services;
using MIRARIO.Calc.App.Services.Print;
using MIRARIO.Calc.App.Services.Update;
using MIRARIO.Calc.App.Features.Documents;
using MIRARIO.Calc.App.Licensing;
using MIRARIO.Calc.App.ViewModels;
using MIRARIO.Calc.Core.Rules;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;

namespace MIRARIO.Calc.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// These flags are read only by the constructor, so they must be set before the window is
    /// created. The database is passed to the resolver together with the saved path, and the other
    /// two flags add Opened handlers.
    /// </summary>
    public static string? StartupDatabase { get; set; }
    public static bool StartupShowLicense { get; set; }
    public static bool StartupSelfTestCalc { get; set; }

    private static Action<object>? _deferredAction;

    private readonly CaseEditorViewModel _viewModel = new();
    private readonly AppSettings _settings = AppSettings.Load();
    /// <summary>
    /// Ticks on the UI thread every 3 seconds. Besides autosaving, each tick is where a pending
    /// update exit is noticed, so stopping this timer also stops that check.
    /// </summary>
    private readonly DispatcherTimer _autoSaveTimer = new() { Interval = TimeSpan.FromSeconds(3) };
    private readonly DispatcherTimer _printOutboxTimer = new() { Interval = TimeSpan.FromSeconds(30) };
    private StationPrintService? _outboxService;
    private string _outboxServiceKey = string.Empty;
    private readonly UpdatePrepareExitWatcher _prepareExitWatcher = new();
    /// <summary>
    /// OnClosing asks this gate whether a close may go ahead, and ConfirmExitAsync and
    /// CloseWithoutPrompt report back to it.
    /// </summary>
    private readonly UpdateExitGate _closeGate = new();
    private readonly List<RegionOption> _regionOptions = new();
    private ResultsWindow? _resultsWindow;
    private UpdateWindow? _updateWindow;
    private DateTime? _lastAutoSave;
    private bool _databaseChosenByUser;
    private bool _syncingRegionStyle;
    private bool _syncingStdRadios;

    public MainWindow()
    {
        InitializeComponent();

        // The window starts with the unlicensed title and badge, and UpdateLicenseUi below
        // replaces them once a refreshed state is known.
        Title = EditionInfo.UnlicensedTitle;
        if (EditionBadgeText != null) EditionBadgeText.Text = "未授权";
        DataContext = _viewModel;
        _viewModel.RegistrationCode = _settings.RegistrationCode;
        UpdateMiniProgramQr();

        // Set before any license call, so the refresh and the fetch below use the configured
        // server.
        LicenseService.Instance.ServerBaseUrl = _settings.ServerBaseUrl;
        UpdateLicenseUi(LicenseService.Instance.Refresh());
        // The handler posts to the UI dispatcher, so the UI is updated on the UI thread whichever
        // thread raises StateChanged.
        LicenseService.Instance.StateChanged += (_, state) =>
            Dispatcher.UIThread.Post(() => UpdateLicenseUi(state));
        if (LicenseService.Instance.State.Status != LicenseStatus.Active)
        {
            // Fire-and-forget: the constructor does not wait for this fetch to finish.
            _ = LicenseService.Instance.TryFetchLicenseAsync();
        }

        _viewModel.DefaultStandard = _settings.UseCurrentStandard
            ? TrafficInsuranceStandard.CurrentStandard
            : TrafficInsuranceStandard.LegacyStandard;

        // The database and results template are set up before the draft restore, and a new case is
        // started only when no draft could be restored.
        var dbPath = DatabasePathResolver.Resolve(StartupDatabase, _settings.DatabasePath);
        _viewModel.OpenDatabase(dbPath);
        _viewModel.ApplyResultsTemplate(ResultsTemplateStore.Load());
        if (!_viewModel.TryRestoreDraft())
        {
            _viewModel.StartNewCase();
        }

        _autoSaveTimer.Tick += (_, _) =>
        {
            // Checked before autosaving, so an update-requested exit closes silently through the
            // gate instead of showing the exit prompt.
            if (_prepareExitWatcher.ShouldExitNow())
            {
                CloseWithoutPrompt();
                return;
            }
            // The label changes only when AutoSaveIfDirty reports a save, so it shows the HH:mm:ss
            // time of the last real save, not of the last tick.
            if (_viewModel.AutoSaveIfDirty())
            {
                _lastAutoSave = DateTime.Now;
                if (AutoSaveLedgerText != null)
                    AutoSaveLedgerText.Text = $"上次自动保存 {_lastAutoSave:HH:mm:ss}";
            }
        };
        _autoSaveTimer.Start();
        // The async tick handler returns at its first await, so the UI thread keeps running while
        // queued prints are flushed.
        _printOutboxTimer.Tick += async (_, _) => await FlushPrintOutboxAsync();
        _printOutboxTimer.Start();

        RefreshPrintStationSummary();
        // The region style can be picked from a list or typed in, and both handlers are attached
        // before the initial refresh fills the controls.
        RegionStylePicker.SelectionChanged += OnRegionStylePicked;
        RegionStyleBox.TextChanged += OnRegionStyleTyped;
        RefreshRegionStyle();
        RefreshMediationSummary();
        RefreshUnitSummary();
        SyncStandardRadios();

        RefreshUpdateSummary();

        // Voice feedback follows IsCalcSound: it is set once here from settings and then kept in
        // step by the PropertyChanged handler below.
        _viewModel.IsCalcSound = _settings.IsCalcSound;
        _viewModel.IsCalcRelated = _settings.IsCalcRelated;
        VoiceService.Enabled = _viewModel.IsCalcSound;
        _viewModel.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(CaseEditorViewModel.IsCalcSound))
                VoiceService.Enabled = _viewModel.IsCalcSound;
        };

        CalcView.KeyPressed += (_, tag) => VoiceService.PlayKey(tag);

        // Calculator and view model are linked both ways: display text flows into the view model,
        // and the view model can clear the display, or clear its records when the active party
        // changes.
        CalcView.ValueChanged += (_, text) => _viewModel.ApplyCalculatorText(text);
        _viewModel.ClearCalculatorRequested += (_, _) => CalcView.ClearDisplay();
        _viewModel.ActivePartyChanged += (_, _) => CalcView.ClearRecords();

        // The fill succeeds only when a party is selected and its ApplyCalculatorValue accepts the
        // value; otherwise the status asks the user to click an item row first. The value is shown
        // with at most two decimals, so 3.0 prints as 3 and 2.5 as 2.5.
        CalcView.FillRequested += (_, value) =>
        {
            var party = _viewModel.SelectedParty;
            if (party != null && party.ApplyCalculatorValue(value))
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
            // The flow gets a callback for progress text and a way to open the print-station
            // settings. An empty case id is passed when no case is open, and the final status it
            // returns replaces any progress text.
            var status = await CalculatorSlipPrintFlow.PrintAsync(
                this,
                _viewModel.CurrentCaseId ?? string.Empty,
                lines,
                _settings,
                text => _viewModel.SetStatus(text),
                ShowPrintStationSettingsPage);
            _viewModel.SetStatus(status);
        };

        Closing += OnClosing;
        UpdateRootChrome();

        // Both startup options hook Opened, so the license dialog or self-test runs only after the
        // window is shown and can own dialogs.
        if (StartupShowLicense)
        {
            Opened += async (_, _) => await ShowLicenseWindowAsync();
        }

        if (StartupSelfTestCalc)
        {
            Opened += async (_, _) => await RunSelfTestCalcAsync();
        }
    }

    private void OnTitleBarPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Only a left-button press starts a window drag; presses with other buttons are ignored
        // here.
        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
        {
            BeginMoveDrag(e);
        }
    }

    private void OnTitleBarDoubleTapped(object? sender, TappedEventArgs e) => ToggleMaximize();

    private void OnMinimizeWindow(object? sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;

    private void OnToggleMaximizeWindow(object? sender, RoutedEventArgs e) => ToggleMaximize();

    private void OnCloseWindow(object? sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// Allow lets the base close go ahead, and a pending prompt cancels without opening a second
    /// one. Any other decision cancels the close and starts the confirmation, whose answer decides
    /// whether Close is called again.
    /// </summary>
    protected override void OnClosing(WindowClosingEventArgs e)
    {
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

    /// <summary>
    /// The answer is reported to the gate before Close is called, so the second close request is
    /// allowed. If the dialog throws, the gate is told the exit was refused.
    /// </summary>
    private async Task ConfirmExitAsync()
    {
        try
        {
            var ok = await MessageDialog.ConfirmAsync(
                this,
                "退出",
                "确定要退出交通事故赔偿计算系统吗？\n\n未保存的修改会先自动保存。",
                "退出",
                "取消");
            _closeGate.CompleteExitPrompt(ok);
            if (ok) Close();
        }
        catch
        {
            _closeGate.CompleteExitPrompt(false);
        }
    }

    /// <summary>
    /// The gate is told to allow a silent close first, so OnClosing lets the close through without
    /// the prompt.
    /// </summary>
    private void CloseWithoutPrompt()
    {
        _closeGate.AllowSilentClose();
        Close();
    }

    private void OnOpenConfigTab(object? sender, RoutedEventArgs e)
    {
        if (NavTabs == null) return;
        // Index 4 is the tab this entry opens; UpdateConfigEntryState and OnNavChanged check the
        // same index, so all three must change together.
        NavTabs.SelectedIndex = 4;
        UpdateConfigEntryState();
    }

    private void UpdateConfigEntryState()
    {
        if (ConfigEntryButton == null) return;
        ConfigEntryButton.Classes.Set("active", NavTabs?.SelectedIndex == 4);
    }

    private void OnCasePagePrev(object? sender, RoutedEventArgs e) => _viewModel.PrevCasePage();
    private void OnCasePageNext(object? sender, RoutedEventArgs e) => _viewModel.NextCasePage();

    private void ToggleMaximize()
    {
        WindowState = WindowState == WindowState.Maximized
            ? WindowState.Normal
            : WindowState.Maximized;
        // The chrome is redrawn right after the state change because the borderless window draws
        // its own corners and shadow.
        UpdateRootChrome();
    }

    private void UpdateRootChrome()
    {
        if (RootBorder == null) return;
        var maximized = WindowState == WindowState.Maximized;
        // A maximized window drops the rounded corners, border and shadow. In the normal state the
        // outer radius is 10 with a 1-pixel border, and the inner stroke uses 9 so it fits inside
        // that border.
        RootBorder.CornerRadius = new CornerRadius(maximized ? 0 : 10);
        RootBorder.BorderThickness = new Thickness(maximized ? 0 : 1);
        RootBorder.BoxShadow = maximized
            ? default
            : BoxShadows.Parse("0 12 32 0 #2E000000");
        if (RootBorderStroke != null)
            RootBorderStroke.CornerRadius = new CornerRadius(maximized ? 0 : 9);
    }

    /// <summary>
    /// Each edge handler starts a platform resize drag from its edge, because the borderless window
    /// has no system resize frame.
    /// </summary>
    private void OnResizeNorth(object? sender, PointerPressedEventArgs e) => BeginResizeDrag(WindowEdge.North, e);
    private void OnResizeSouth(object? sender, PointerPressedEventArgs e) => BeginResizeDrag(WindowEdge.South, e);
    private void OnResizeWest(object? sender, PointerPressedEventArgs e) => BeginResizeDrag(WindowEdge.West, e);
    private void OnResizeEast(object? sender, PointerPressedEventArgs e) => BeginResizeDrag(WindowEdge.East, e);
    private void OnResizeNorthWest(object? sender, PointerPressedEventArgs e) => BeginResizeDrag(WindowEdge.NorthWest, e);
    private void OnResizeNorthEast(object? sender, PointerPressedEventArgs e) => BeginResizeDrag(WindowEdge.NorthEast, e);
    private void OnResizeSouthWest(object? sender, PointerPressedEventArgs e) => BeginResizeDrag(WindowEdge.SouthWest, e);
    private void OnResizeSouthEast(object? sender, PointerPressedEventArgs e) => BeginResizeDrag(WindowEdge.SouthEast, e);

    private void OnToggleCalc(object? sender, RoutedEventArgs e)
    {
        if (CalcPane == null) return;
        // Toggles from the pane's current visibility rather than from a stored flag.
        var open = !CalcPane.IsVisible;
        SetCalcPaneOpen(open);
    }

    private void SetCalcPaneOpen(bool open)
    {
        if (CalcPane == null) return;
        CalcPane.IsVisible = open;
    }

    private void OnNavChanged(object? sender, SelectionChangedEventArgs e)
    {
        // SelectionChanged bubbles up from nested selectors, so only changes raised by NavTabs
        // itself are handled.
        if (e.Source != NavTabs) return;
        // Tab 0 recomputes statistics on every visit, and tab 4 refreshes every settings summary
        // so values changed elsewhere show up.
        if (NavTabs?.SelectedIndex == 0)
        {
            _viewModel.RefreshStatistics();
        }
        if (NavTabs?.SelectedIndex == 4)
        {
            RefreshPrintStationSummary();
            RefreshMediationSummary();
            RefreshUnitSummary();
            RefreshRegionStyle();
            SyncStandardRadios();
            UpdateLicenseUi(LicenseService.Instance.State);
            RefreshUpdateSummary();
            // Shows a dash until the first autosave of this session.
            if (AutoSaveLedgerText != null)
                AutoSaveLedgerText.Text = _lastAutoSave == null
                    ? "上次自动保存 —"
                    : $"上次自动保存 {_lastAutoSave:HH:mm:ss}";
        }
        UpdateConfigEntryState();
    }

    private void OnStatsPreset(object? sender, RoutedEventArgs e)
    {
        // The preset key comes from the button's Tag, and buttons without a string tag are
        // ignored.
        if (sender is not Button button || button.Tag is not string key) return;
        _viewModel.SetStatsPreset(key);
    }

    private void UpdateMiniProgramQr()
    {
        if (MiniProgramQrImage == null) return;
        // Both QR codes are built from the hardware machine code, and the second image is filled
        // only if it exists in the layout.
        var machine = LicenseService.Instance.Hardware.MachineCode;
        MiniProgramQrImage.Source = CreateQrImage(
            MiniProgramQrService.BuildCalcUrl("https://calc-portal.example/calc/multi/index", machine));
        if (FyfQrImage != null)
        {
            FyfQrImage.Source = CreateQrImage(
                MiniProgramQrService.BuildCalcUrl("https://calc-portal.example/calc/fyf/index", machine));
        }
    }

    private async void OnOpenLicense(object? sender, RoutedEventArgs e)
    {
        await ShowLicenseWindowAsync();
    }

    private async void OnLicenseLinkPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Marked as handled before the await, so the press does not also reach parent controls.
        e.Handled = true;
        await ShowLicenseWindowAsync();
    }

    private void OnRefreshLicense(object? sender, RoutedEventArgs e)
    {
        UpdateLicenseUi(LicenseService.Instance.Refresh());
    }

    private async Task ShowLicenseWindowAsync()
    {
        var window = new LicenseWindow(_settings.ServerBaseUrl);
        window.LicenseChanged += (_, state) => UpdateLicenseUi(state);
        // The state is refreshed again after the modal dialog closes, so the UI shows the final
        // state even if LicenseChanged was never raised.
        await window.ShowDialog(this);
        UpdateLicenseUi(LicenseService.Instance.Refresh());
    }

    /// <summary>
    /// Maps each status to a short label, and any status not listed falls through to a generic
    /// unavailable label.
    /// </summary>
    private static string DescribeLicenseStatusWord(LicenseState state) => state.Status switch
    {
        LicenseStatus.Active => state.IsPerpetual ? "永久有效" : "正常",
        LicenseStatus.Expired => "已过期",
        LicenseStatus.NotActivated => "未授权",
        LicenseStatus.MachineMismatch => "设备不符",
        LicenseStatus.TimeRolledBack => "时间异常",
        _ => "不可用"
    };

    private async void OnGenerateDocument(object? sender, RoutedEventArgs e)
    {
        if (sender is not Button btn || btn.Tag is not string kind)
            return;
        // Generation is gated by the license, and the reason given by the guard is shown
        // unchanged.
        if (!LicenseGuard.Ensure(LicenseCapability.GenerateDocument, out var licenseReason))
        {
            await MessageDialog.ShowAsync(this, "交通事故损害赔偿计算系统", licenseReason);
            return;
        }
        // A null path counts as a failure, and the view model's current status text is shown as
        // the message.
        var path = _viewModel.GenerateDocument(kind);
        if (path == null)
        {
            await MessageDialog.ShowAsync(this, "交通事故损害赔偿计算系统", _viewModel.StatusText);
            return;
        }
        try
        {
            // The generated file is opened through the shell with its associated program, and any
            // failure to launch it is swallowed.
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        }
        catch
        {
            // 文件关联异常时不影响主流程。
        }
    }
}
