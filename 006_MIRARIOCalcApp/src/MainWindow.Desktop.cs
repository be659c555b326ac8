/*
 * Connects the main window's controls to the view model, the license service, the update flow and
 * the party-print watchers. Commands that produce output first pass a LicenseGuard check, and a
 * failed check leads to a trial offer or a plain message. The update flow auto-saves, shows
 * UpdateWindow, then prepares the applier and claims _closeGate before FinalizeExitState stops
 * timers and watchers and writes settings. On shutdown the same finalize step runs again from
 * OnClosing. The watchers share one cached outbox service, and auth requests wait in _authQueue,
 * which one dialog loop drains at a time while _authDialogOpen is set.
 */
using System.Diagnostics;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using MIRARIO.Calc.App.Licensing;
using MIRARIO.Calc.App.Services;
using MIRARIO.Calc.App.Services.Print;
using MIRARIO.Calc.App.Services.Styles;
using MIRARIO.Calc.App.Services.Update;
using MIRARIO.Calc.App.ViewModels;
using MIRARIO.Calc.Core;
using MIRARIO.Calc.Core.Rules;

namespace MIRARIO.Calc.App;

public partial class MainWindow : Window
{
    // ---- 窗口拖拽/缩放 ----

    private void OnResizeNorthWest(object? sender, PointerPressedEventArgs e) =>
        BeginResizeDrag(WindowEdge.NorthWest, e);

    /// <summary>
    /// Like the north-west handler, each corner handler passes the pointer press to BeginResizeDrag
    /// so the platform resizes the window from that corner.
    /// </summary>
    private void OnResizeNorthEast(object? sender, PointerPressedEventArgs e) =>
        BeginResizeDrag(WindowEdge.NorthEast, e);

    private void OnResizeSouthWest(object? sender, PointerPressedEventArgs e) =>
        BeginResizeDrag(WindowEdge.SouthWest, e);

    private void OnResizeSouthEast(object? sender, PointerPressedEventArgs e) =>
        BeginResizeDrag(WindowEdge.SouthEast, e);

    /// <summary>
    /// Flips the pane's current visibility through SetCalcPaneOpen, so a visible pane is hidden and
    /// a hidden one is shown.
    /// </summary>
    private void OnToggleCalc(object? sender, RoutedEventArgs e)
    {
        if (CalcPane is null)
        {
            return;
        }

        SetCalcPaneOpen(!CalcPane.IsVisible);
    }

    /// <summary>
    /// Quietly does nothing when the named CalcPane control is absent, so callers need no null
    /// check of their own.
    /// </summary>
    private void SetCalcPaneOpen(bool open)
    {
        if (CalcPane is null)
        {
            return;
        }

        CalcPane.IsVisible = open;
    }

    private void OnNavChanged(object? sender, SelectionChangedEventArgs e)
    {
        // SelectionChanged is a routed event that bubbles, so selectors nested inside the tabs
        // would also reach this handler; only changes raised by NavTabs itself go on.
        if (!ReferenceEquals(e.Source, NavTabs))
        {
            return;
        }

        // The tab at index 0 refreshes statistics; the tab at index 4 reloads every summary shown
        // below it.
        if (NavTabs?.SelectedIndex == 0)
        {
            _viewModel.RefreshStatistics();
        }

        if (NavTabs?.SelectedIndex == 4)
        {
            RefreshPrintStationSummary();
            RefreshPartyPrintSummary();
            RefreshMediationSummary();
            RefreshUnitSummary();
            RefreshRegionStyle();
            SyncStandardRadios();
            // Uses the cached license State here, so switching tabs does not re-read the license
            // the way OnRefreshLicense does.
            UpdateLicenseUi(LicenseService.Instance.State);
            RefreshUpdateSummary();
            if (AutoSaveLedgerText is not null)
            {
                // Shows a dash until _lastAutoSave has a value, which ShowUpdateWindowAsync sets;
                // otherwise it shows the time, for example 14:05:09.
                AutoSaveLedgerText.Text = _lastAutoSave is null
                    ? "上次自动保存 —"
                    : $"上次自动保存 {_lastAutoSave:HH:mm:ss}";
            }
        }

        // Runs for every selection change raised by NavTabs, whatever tab was picked.
        UpdateConfigEntryState();
    }

    private void OnStatsPreset(object? sender, RoutedEventArgs e)
    {
        // The preset name comes from the button's Tag; a button without a string Tag does nothing.
        if (sender is Button button && button.Tag is string preset)
        {
            _viewModel.SetStatsPreset(preset);
        }
    }

    private void UpdateMiniProgramQr()
    {
        if (MiniProgramQrImage is null)
        {
            return;
        }

        // Both QR codes carry the same machine code, so both pages identify the same device; the
        // second image is filled only when its control exists.
        var machineCode = LicenseService.Instance.Hardware.MachineCode;
        MiniProgramQrImage.Source =
            RenderQrImage(MiniProgramQrService.BuildCalcUrl("https://miniprogram.example/calc/multi/index", machineCode));
        if (FyfQrImage is not null)
        {
            FyfQrImage.Source =
                RenderQrImage(MiniProgramQrService.BuildCalcUrl("https://miniprogram.example/calc/fyf/index", machineCode));
        }
    }

    private async void OnOpenLicense(object? sender, RoutedEventArgs e)
    {
        await ShowLicenseWindowAsync();
    }

    private async void OnLicenseLinkPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Marks the press handled so it stops bubbling before the license dialog opens.
        e.Handled = true;
        await ShowLicenseWindowAsync();
    }

    private void OnRefreshLicense(object? sender, RoutedEventArgs e)
    {
        // Refresh re-reads the license state, and its result goes straight into the UI.
        UpdateLicenseUi(LicenseService.Instance.Refresh());
    }

    private async Task ShowLicenseWindowAsync(bool promoteTrial = false)
    {
        // promoteTrial is passed through unchanged to the license dialog.
        var dialog = new LicenseWindow(_settings.ServerBaseUrl, promoteTrial);
        // Updates the UI live each time the dialog reports a change while it is still open.
        dialog.LicenseChanged += (_, state) => UpdateLicenseUi(state);
        await dialog.ShowDialog(this);
        // Refreshes once more after the dialog closes, so the UI shows the final state even if no
        // change event fired.
        UpdateLicenseUi(LicenseService.Instance.Refresh());
    }

    private async Task ShowLicenseRequiredAsync(string title, string message)
    {
        // Only an installation with no activation gets the trial offer; expired, mismatched or any
        // other status gets the plain message.
        if (LicenseService.Instance.Refresh().Status != LicenseStatus.NotActivated)
        {
            await MessageDialog.ShowAsync(this, title, message);
            return;
        }

        var offerMessage = message
            + "\n\n首次使用可免费领取试用（标准版，含计算、文书与打印）。"
            + "在小程序里领取后会自动激活，不需手动输入授权码。";
        var choice = await MessageDialog.TrialOfferAsync(
            this,
            "免费试用",
            offerMessage,
            "免费领取试用",
            "购买授权",
            "稍后再说");

        // "Later" ends here; the other two choices open the license window, and only the trial
        // choice sets promoteTrial.
        if (choice == Controls.TrialOfferResult.Later)
        {
            return;
        }

        await ShowLicenseWindowAsync(promoteTrial: choice == Controls.TrialOfferResult.Trial);
    }

    /// <summary>
    /// Turns a license status into a short label; Active is split by IsPerpetual, and any status
    /// not listed maps to "不可用".
    /// </summary>
    private static string DescribeLicenseStatusWord(LicenseState state) =>
        state.Status switch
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
        // The template key comes from the clicked button's Tag; other senders are ignored.
        if (sender is not Button button || button.Tag is not string templateKey)
        {
            return;
        }

        if (!LicenseGuard.Ensure(LicenseCapability.GenerateDocument, out var message))
        {
            await ShowLicenseRequiredAsync("交通事故损害赔偿计算（含交强险赔偿计算）软件", message);
            return;
        }

        // A null path means generation failed, and the reason is read from the view model's
        // StatusText.
        var path = _viewModel.GenerateDocument(templateKey);
        if (path is null)
        {
            await MessageDialog.ShowAsync(this, "交通事故损害赔偿计算（含交强险赔偿计算）软件", _viewModel.StatusText);
            return;
        }

        try
        {
            // UseShellExecute opens the file with the operating system's default application; any
            // exception from the launch is swallowed, so the document stays generated even if it
            // cannot be opened.
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        }
        catch
        {
            // ignore
        }
    }

    private async void OnExportStatement(object? sender, RoutedEventArgs e)
    {
        // Export needs the Print capability, not GenerateDocument.
        if (!LicenseGuard.Ensure(LicenseCapability.Print, out var message))
        {
            await ShowLicenseRequiredAsync("交通事故损害赔偿计算（含交强险赔偿计算）软件", message);
            return;
        }

        // Validation runs before exporting and leaves its message in StatusText.
        if (!_viewModel.ValidateBeforeCalculate())
        {
            await MessageDialog.ShowAsync(this, "交通事故损害赔偿计算（含交强险赔偿计算）软件", _viewModel.StatusText);
            return;
        }

        var path = _viewModel.ExportStatement();
        // Unlike OnGenerateDocument, a null export path returns without showing a dialog.
        if (path is null)
        {
            return;
        }

        try
        {
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        }
        catch
        {
            // ignore
        }
    }

    private void OnOpenDocsFolder(object? sender, RoutedEventArgs e)
    {
        var path = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "MIRARIO.Calc",
            "docs");
        // Creates the folder under roaming application data before opening it, so the shell is
        // never asked to open a missing directory; CreateDirectory does nothing if it already
        // exists.
        Directory.CreateDirectory(path);
        try
        {
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        }
        catch
        {
            // ignore
        }
    }

    private void OnSaveMemo(object? sender, RoutedEventArgs e)
    {
        _viewModel.SaveMemoNow();
    }

    private void OnItemSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        // Only the first added item counts; a row with a zero amount also clears the calculator
        // display so entry starts fresh.
        if (e.AddedItems.Count > 0 && e.AddedItems[0] is ItemRow row)
        {
            Services.VoiceService.PlayItemName(row.ItemId);
            if (row.Amount == 0)
            {
                CalcView.ClearDisplay();
            }
        }

        // Runs even when nothing was added, such as on deselection, so the target label falls back
        // to "未选中分项".
        UpdateCalcTarget();
    }

    private void UpdateCalcTarget()
    {
        if (CalcTargetText is null)
        {
            return;
        }

        // The label names the row that calculator results are written into, taken from the
        // selected party's selected item.
        var row = _viewModel.SelectedParty?.SelectedItem;
        CalcTargetText.Text = row is null ? "未选中分项" : $"写入：{row.Title}";
    }

    private void OnCellGotFocus(object? sender, RoutedEventArgs e)
    {
        // Only cells whose DataContext is an ItemRow take part.
        if (sender is not Control { DataContext: ItemRow row })
        {
            return;
        }

        var party = _viewModel.SelectedParty;
        // Skips the assignment when the row is already selected or no party is selected.
        if (party is null || ReferenceEquals(party.SelectedItem, row))
        {
            return;
        }

        party.SelectedItem = row;
    }

    private void OnPartyChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (CalcTargetText is null)
        {
            return;
        }

        // Prefers the sender ListBox's selected PartyRow and falls back to the view model's
        // SelectedParty when the sender is not a ListBox or has no PartyRow selected.
        var party = (sender as ListBox)?.SelectedItem as PartyRow ?? _viewModel.SelectedParty;
        var row = party?.SelectedItem;
        CalcTargetText.Text = row is null ? "未选中分项" : $"写入：{row.Title}";
    }

    private void OnItemTitleDoubleTapped(object? sender, TappedEventArgs e)
    {
        // A double tap reads the row's amount aloud and stops the tap from going further.
        if (sender is Control { DataContext: ItemRow row })
        {
            Services.VoiceService.PlayMoney(row.Amount);
            e.Handled = true;
        }
    }

    private void OnFormulaLostFocus(object? sender, RoutedEventArgs e)
    {
        if (sender is TextBox { DataContext: ItemRow row })
        {
            // The row evaluates its own formula when the text box loses focus.
            row.EvaluateFormula();
        }
    }

    private void OnAmountLostFocus(object? sender, RoutedEventArgs e)
    {
        if (sender is not TextBox textBox || textBox.DataContext is not ItemRow row)
        {
            return;
        }

        // Parses with invariant culture and NumberStyles.Number, so "12,345.678" is accepted as
        // 12345.678, then rounded with Money.Round and shown in grouped form; text that does not
        // parse is left untouched.
        if (decimal.TryParse(
            row.AmountInput,
            System.Globalization.NumberStyles.Number,
            System.Globalization.CultureInfo.InvariantCulture,
            out var value))
        {
            textBox.Text = Money.FormatGrouped(Money.Round(value));
        }
    }

    private async void OnCheckUpdate(object? sender, PointerPressedEventArgs e)
    {
        // Pointer-press entry point for the update window; OnCheckUpdateClick below is the button
        // entry point.
        e.Handled = true;
        await ShowUpdateWindowAsync();
    }

    private async void OnCheckUpdateClick(object? sender, RoutedEventArgs e)
    {
        await ShowUpdateWindowAsync();
    }

    internal async Task ShowUpdateWindowAsync()
    {
        // An update window that is already showing is brought to the front instead of opening a
        // second one.
        if (_updateWindow is { IsVisible: true })
        {
            _updateWindow.Activate();
            return;
        }

        // AutoSaveIfDirty returns true when it saved, and only then is the time recorded for the
        // settings tab.
        if (_viewModel.AutoSaveIfDirty())
        {
            _lastAutoSave = DateTime.Now;
        }

        var window = new UpdateWindow(
            _settings,
            _viewModel.DatabasePath ?? string.Empty,
            !_viewModel.HasUnsavedChanges);
        _updateWindow = window;

        UpdateApplyRequest? request;
        try
        {
            await window.ShowDialog(this);
            request = window.PendingRequest;
        }
        finally
        {
            // Cleared in finally, so a dialog that throws does not leave a stale reference that
            // would block the next open.
            _updateWindow = null;
        }

        // No pending request means the window closed without applying an update, so only the
        // summaries are refreshed.
        if (request is null)
        {
            UpdateLicenseUi(LicenseService.Instance.State);
            RefreshUpdateSummary();
            return;
        }

        var error = await ShutdownForUpdateAsync(request);
        // A null error means the window is already closing for the update.
        if (error is null)
        {
            return;
        }

        _viewModel.SetStatus("升级未启动：" + error);
        RefreshUpdateSummary();
        await MessageDialog.ShowAsync(this, "升级未启动", error);
    }

    internal async Task<string?> ShutdownForUpdateAsync(UpdateApplyRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);

        var applier = new UpdateApplier(null, null);
        // Prepare comes before the gate, so a failed preparation leaves the window fully running.
        var prepared = applier.Prepare(request);
        if (!prepared.Ok)
        {
            return prepared.Message;
        }

        // Only one update exit may run; a prepared applier that loses the gate is aborted.
        if (!_closeGate.TryBeginUpdateExit())
        {
            applier.Abort("已有升级流程在进行中");
            return "升级流程已在执行中，请稍候。";
        }

        // Stops timers and watchers and saves settings before the updater launches.
        FinalizeExitState();

        var launched = applier.Launch(prepared, request.WorkingDirectory);
        if (!launched.Ok)
        {
            // When launch fails, the gate is released and the timers and party-print watchers
            // restart. The outbox service is rebuilt on demand by GetOutboxService.
            _closeGate.AbortUpdateExit();
            applier.Abort("启动升级脚本失败");
            _autoSaveTimer.Start();
            _printOutboxTimer.Start();
            _partyPrintLinkTimer.Start();
            StartPartyPrintWatcher();
            StartPartyPrintAuthWatcher();
            return launched.Message;
        }

        // Waits briefly, then closes; closing raises OnClosing, which calls FinalizeExitState
        // again through _closeGate.TryBeginFinalize.
        await Task.Delay(150);
        Close();
        return null;
    }

    private async void OnAbout(object? sender, PointerPressedEventArgs e)
    {
        e.Handled = true;
        var window = new AboutWindow();
        // The About window shows the version taken from DocumentStyleSyncService.AppVersion.
        window.SetVersion(DocumentStyleSyncService.AppVersion);
        await window.ShowDialog(this);
    }

    private void FinalizeExitState()
    {
        // The gate decides whether this finalize step goes ahead; when it refuses, nothing is
        // stopped or saved.
        if (!_closeGate.TryBeginFinalize())
        {
            return;
        }

        // Background timers and watchers stop first, so no save or print work runs while the
        // settings are being written.
        _autoSaveTimer.Stop();
        _printOutboxTimer.Stop();
        _partyPrintLinkTimer.Stop();
        StopPartyPrintWatcher();
        StopPartyPrintAuthWatcher();
        _outboxService?.Dispose();
        // The disposed outbox is set to null, so GetOutboxService builds a new one if it is needed
        // later.
        _outboxService = null;

        // Saves unsaved work once more, after background work has stopped.
        _viewModel.AutoSaveIfDirty();

        // 不强行指向打开数据库，仅记住用户明确选择过的数据文件
        if (_databaseChosenByUser)
        {
            _settings.DatabasePath = _viewModel.DatabasePath;
        }

        // The last case id is stored only when StartupDatabase is null.
        if (StartupDatabase is null)
        {
            _settings.LastCaseId = _viewModel.CurrentCaseId;
        }

        // Stored as true only for Current; every other standard is saved as false.
        _settings.UseCurrentStandard =
            _viewModel.DefaultStandard == TrafficInsuranceStandard.Current;
        _settings.IsCalcSound = _viewModel.IsCalcSound;
        _settings.IsCalcRelated = _viewModel.IsCalcRelated;
        _settings.ShowTrafficPoliceMediation = _viewModel.ShowTrafficPoliceMediation;
        _settings.ShowDocumentCustomization = _viewModel.ShowDocumentCustomization;
        // Save runs once, after every field has been set.
        _settings.Save();
    }

    private void OnClosing(object? sender, WindowClosingEventArgs e)
    {
        // Every close path ends in FinalizeExitState, including the close that
        // ShutdownForUpdateAsync starts.
        FinalizeExitState();
    }

    private async Task FlushPrintOutboxAsync()
    {
        // Without a print station URL there is nothing to flush.
        if (string.IsNullOrWhiteSpace(_settings.PrintStationUrl))
        {
            return;
        }

        try
        {
            // Any failure here is swallowed because the flush runs in the background.
            await GetOutboxService().FlushOutboxAsync();
        }
        catch
        {
            // 后台刷新失败静默
        }
    }

    private StationPrintService GetOutboxService()
    {
        // The cache key joins URL, standby URL and token with "|"; changing any of them, for
        // example the token from "a" to "b", yields a new key, so the old service is disposed and
        // a new one is built.
        var key = $"{_settings.PrintStationUrl}|{_settings.PrintStationStandbyUrl}|{_settings.PrintStationToken}";
        if (_outboxService is null || !string.Equals(key, _outboxServiceKey, StringComparison.Ordinal))
        {
            _outboxService?.Dispose();
            _outboxService = StationPrintService.Create(_settings);
            _outboxServiceKey = key;
        }

        return _outboxService;
    }

    private void RefreshPrintStationSummary()
    {
        // The station counts as configured as soon as its main URL is non-blank; the standby URL
        // is optional.
        var configured = !string.IsNullOrWhiteSpace(_settings.PrintStationUrl);

        if (PrintStationEndpointText is not null)
        {
            var standby = string.IsNullOrWhiteSpace(_settings.PrintStationStandbyUrl)
                ? "备用未设置"
                : $"备用 {_settings.PrintStationStandbyUrl}";
            // Copies are shown as at least one, so a PrintCopies of 0 displays "1 份".
            PrintStationEndpointText.Text = configured
                ? $"{_settings.PrintStationUrl} · {standby} · {Math.Max(1, _settings.PrintCopies)} 份"
                : $"未配置 · {standby}";
        }

        if (PrintStationTokenValueText is not null)
        {
            PrintStationTokenValueText.Text = string.IsNullOrWhiteSpace(_settings.PrintStationToken)
                ? "未填（单机免令牌）"
                : "已配置";
        }

        if (PrintStationOperatorValueText is not null)
        {
            PrintStationOperatorValueText.Text = string.IsNullOrWhiteSpace(_settings.PrintOperator)
                ? "Windows 登录账号"
                : _settings.PrintOperator;
        }

        // Only the unconfigured case changes the pill classes here; a configured station keeps
        // whatever classes it already has.
        if (!configured)
        {
            PrintStationPillBorder?.Classes.Remove("ok");
            PrintStationPillBorder?.Classes.Add("local");
        }
    }

    private void RefreshPartyPrintSummary()
    {
        if (PartyPrintStatusText is null)
        {
            return;
        }

        // Three states follow: no station, party printing switched off, or switched on, where the
        // watcher's status is shown.
        var enabled = _settings.PartyPrintEnabled;
        var configured = !string.IsNullOrWhiteSpace(_settings.PrintStationUrl);
        if (PartyPrintToggleButton is not null)
        {
            PartyPrintToggleButton.Content = enabled ? "关闭" : "打开";
        }

        if (!configured)
        {
            PartyPrintStatusText.Text = "未配置打印站，当事人上传后无法出纸";
            SetPartyPrintPill("未就绪", "local");
            if (PartyPrintQueueText is not null)
            {
                PartyPrintQueueText.Text = "不限";
            }
        }
        else if (!enabled)
        {
            PartyPrintStatusText.Text = "已关闭 · 打开后当事人扫码上传的材料会自动出纸";
            SetPartyPrintPill("已关闭", "local");
            if (PartyPrintQueueText is not null)
            {
                PartyPrintQueueText.Text = "不限";
            }
        }
        else
        {
            var watcher = _partyPrintWatcher;
            // While enabled but with no watcher yet, the text says it is starting and the pill
            // shows "启动中" with the neutral class.
            var baseText = watcher?.StatusText ?? "正在启动…";
            var hasError = !string.IsNullOrEmpty(watcher?.LastError);
            PartyPrintStatusText.Text = hasError ? $"{baseText} · {watcher!.LastError}" : baseText;
            SetPartyPrintPill(
                watcher is null ? "启动中" : hasError ? "异常" : "待命",
                watcher is null ? "local" : hasError ? "warn" : "ok");
            if (PartyPrintQueueText is not null)
            {
                // A negative or missing remaining count shows "不限"; a count of 3 shows "3 次".
                var remain = watcher?.TodayRemain ?? -1;
                PartyPrintQueueText.Text = remain < 0 ? "不限" : $"{remain} 次";
            }
        }
    }

    private void SetPartyPrintPill(string text, string state)
    {
        if (PartyPrintPillBorder is not null)
        {
            // All three state classes are removed before one is added, so the pill carries at most
            // one of them at a time.
            PartyPrintPillBorder.Classes.Remove("ok");
            PartyPrintPillBorder.Classes.Remove("warn");
            PartyPrintPillBorder.Classes.Remove("local");
            PartyPrintPillBorder.Classes.Add(state);
        }

        if (PartyPrintPillText is not null)
        {
            PartyPrintPillText.Text = text;
        }

        if (PartyPrintStateText is not null)
        {
            PartyPrintStateText.Text = text;
        }

        if (PartyPrintLed is not null)
        {
            // "ok" and "warn" get their own brushes; any other state, including "local", uses the
            // neutral brush.
            PartyPrintLed.Fill = state switch
            {
                "ok" => PrintOkBrush,
                "warn" => PrintErrorBrush,
                _ => PrintNeutralBrush
            };
        }
    }

    private void StartPartyPrintWatcher()
    {
        // Does nothing while party printing is disabled in settings.
        if (!_settings.PartyPrintEnabled)
        {
            return;
        }

        if (_partyPrintWatcher is null)
        {
            // The watcher is created once and reused on later starts; its factory hands back the
            // shared outbox service, or null when GetOutboxService throws.
            _partyPrintWatcher = new PartyPrintWatcher(_settings, () =>
            {
                try
                {
                    return GetOutboxService();
                }
                catch
                {
                    return null;
                }
            });
            _partyPrintWatcher.StatusChanged += OnPartyPrintStatusChanged;
            _partyPrintWatcher.LinkStateChanged += OnPartyPrintLinkStateChanged;
        }

        // Start is called on every call, including for an existing watcher, which is how the
        // failed-update path restarts it.
        _partyPrintWatcher.Start();
    }

    private void StopPartyPrintWatcher()
    {
        if (_partyPrintWatcher is null)
        {
            return;
        }

        // Handlers are detached before Stop and Dispose, so a stopping watcher cannot update the
        // UI; setting the field to null makes the next start build a new watcher.
        _partyPrintWatcher.StatusChanged -= OnPartyPrintStatusChanged;
        _partyPrintWatcher.LinkStateChanged -= OnPartyPrintLinkStateChanged;
        _partyPrintWatcher.Stop();
        _partyPrintWatcher.Dispose();
        _partyPrintWatcher = null;
    }

    private void StartPartyPrintAuthWatcher()
    {
        if (!_settings.PartyPrintEnabled)
        {
            return;
        }

        // The auth watcher also needs a non-blank machine code, on top of the enabled setting.
        if (string.IsNullOrWhiteSpace(LicenseService.Instance.Hardware.MachineCode))
        {
            return;
        }

        if (_partyPrintAuthWatcher is null)
        {
            _partyPrintAuthWatcher = new PartyPrintAuthWatcher(_settings);
            _partyPrintAuthWatcher.AuthRequestArrived += OnAuthRequestArrived;
            _partyPrintAuthWatcher.LinkStateChanged += OnPartyPrintLinkStateChanged;
            _partyPrintAuthWatcher.RequestsChanged += OnAuthRequestsChanged;
        }

        _partyPrintAuthWatcher.Start();
    }

    private void StopPartyPrintAuthWatcher()
    {
        if (_partyPrintAuthWatcher is null)
        {
            return;
        }

        _partyPrintAuthWatcher.AuthRequestArrived -= OnAuthRequestArrived;
        _partyPrintAuthWatcher.LinkStateChanged -= OnPartyPrintLinkStateChanged;
        _partyPrintAuthWatcher.RequestsChanged -= OnAuthRequestsChanged;
        _partyPrintAuthWatcher.Stop();
        _partyPrintAuthWatcher.Dispose();
        _partyPrintAuthWatcher = null;
        // Stopping also drops any queued auth requests and resets the waiting count.
        _authQueue.Clear();
        RefreshAuthWaitingSummary();
    }

    private void OnAuthRequestArrived(object? sender, PartyPrintAuthItem item)
    {
        if (item is null)
        {
            return;
        }

        _authQueue.Enqueue(item);
        Services.VoiceService.PlayAuthRequest();
        RefreshAuthWaitingSummary();
        // The dialog loop is started without awaiting; the Safe wrapper catches its exceptions so
        // they are not lost in an unobserved task.
        _ = ShowNextAuthDialogSafeAsync();
    }

    private async Task ShowNextAuthDialogSafeAsync()
    {
        try
        {
            await ShowNextAuthDialogAsync();
        }
        catch (Exception ex)
        {
            // Clears the open flag so a later request can open a dialog again, then shows the
            // error text and the warning pill.
            _authDialogOpen = false;
            if (PartyPrintStatusText is not null)
            {
                PartyPrintStatusText.Text = "授权弹窗打开失败：" + ex.Message;
            }

            SetPartyPrintPill("异常", "warn");
        }
    }

    private void OnAuthRequestsChanged(object? sender, IReadOnlyList<PartyPrintAuthItem> items)
    {
        RefreshAuthWaitingSummary();
    }

    private void RefreshAuthWaitingSummary()
    {
        if (PartyPrintAuthWaitText is null)
        {
            return;
        }

        if (!_settings.PartyPrintEnabled)
        {
            PartyPrintAuthWaitText.Text = "—";
            return;
        }

        // Shows the larger of the local queue and the watcher's own count: a queue of 1 with the
        // watcher reporting 3 shows "3 人等待".
        var waiting = Math.Max(_authQueue.Count, _partyPrintAuthWatcher?.Waiting ?? 0);
        PartyPrintAuthWaitText.Text = waiting <= 0 ? "无人等待" : $"{waiting} 人等待";
    }

    private async Task ShowNextAuthDialogAsync()
    {
        // _authDialogOpen keeps a second loop from starting while one is running.
        if (_authDialogOpen || _authQueue.Count == 0)
        {
            return;
        }

        // While the window is hidden, requests stay queued until the next call.
        if (!IsVisible)
        {
            return;
        }

        _authDialogOpen = true;
        try
        {
            // The loop also picks up requests queued while a dialog was open, so one loop can show
            // several dialogs in a row.
            while (_authQueue.Count > 0)
            {
                var next = _authQueue.Dequeue();
                RefreshAuthWaitingSummary();

                var machineCode = LicenseService.Instance.Hardware.MachineCode ?? string.Empty;
                var dialog = new PartyPrintAuthWindow(next, _settings, machineCode);
                await dialog.ShowDialog(this);

                if (PartyPrintStatusText is not null && !string.IsNullOrWhiteSpace(dialog.ResultMessage))
                {
                    PartyPrintStatusText.Text = dialog.ResultMessage;
                }

                if (_partyPrintAuthWatcher is not null)
                {
                    // After each dialog the watcher refreshes, which can change its waiting count.
                    await _partyPrintAuthWatcher.RefreshAsync();
                }
            }
        }
        finally
        {
            _authDialogOpen = false;
            RefreshAuthWaitingSummary();
        }
    }

    private void OnPartyPrintLinkStateChanged(object? sender, PartyPrintLinkState state)
    {
        if (state is null)
        {
            return;
        }

        // Updates from the pipeline watcher are timestamped for the hold period; updates from any
        // other sender are treated as the auth link.
        if (ReferenceEquals(sender, _partyPrintWatcher))
        {
            _pipelineLink = state;
            _pipelineLinkAt = DateTime.Now;
        }
        else
        {
            _authLink = state;
        }

        RenderPartyPrintLink();
    }

    private void RenderPartyPrintLink()
    {
        PartyPrintLinkState? link = null;
        // The pipeline link wins when it is busy, or when it reached Sent or Acknowledged less
        // than PipelineLinkHoldSeconds ago; for example, a pipeline Sent just now is shown even
        // while an auth request is pending.
        var pipelineActive = _pipelineLink is not null
                             && (_pipelineLink.IsBusy || (_pipelineLink.Stage is PartyPrintLinkStage.Sent or PartyPrintLinkStage.Acknowledged
                                                         && (DateTime.Now - _pipelineLinkAt).TotalSeconds < PipelineLinkHoldSeconds));
        if (pipelineActive)
        {
            link = _pipelineLink;
        }
        else if (_authLink is not null && (_authLink.Current > 0 || _authLink.Stage != PartyPrintLinkStage.Idle))
        {
            link = _authLink;
        }
        else
        {
            // Otherwise a failed pipeline is still shown; after that the auth link, then the
            // pipeline, then the Idle state.
            link = _pipelineLink is { Stage: PartyPrintLinkStage.Failed }
                ? _pipelineLink
                : _authLink ?? _pipelineLink ?? PartyPrintLinkState.Idle;
        }

        // The title link is rendered even when PartyPrintLinkText is missing.
        RenderTitleLink(link);

        if (PartyPrintLinkText is null)
        {
            return;
        }

        PartyPrintLinkText.Text = string.IsNullOrEmpty(link.Detail)
            ? link.Text
            : $"{link.Text} · {link.Detail}";

        // Only the Failed stage forces the warning pill; other stages leave the pill as it was set
        // elsewhere.
        if (link.Stage == PartyPrintLinkStage.Failed)
        {
            SetPartyPrintPill("异常", "warn");
        }
    }
}
