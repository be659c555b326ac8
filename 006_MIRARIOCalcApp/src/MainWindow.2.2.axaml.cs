/*
 * Handles the main window's menu and settings-panel events. It exports a statement after license
 * and input checks, and keeps the calculator's target label in step with the selected party and
 * item. It runs the self-update hand-off and refreshes the summary cards for the print station,
 * last update, region document styles, mediation template and unit info. Exit-time saving goes
 * through FinalizeExitState, which the close gate lets run once for both a normal close and an
 * update exit. The region picker and code box mirror each other, and _syncingRegionStyle mutes
 * their change handlers while code sets one of them. Any template change (import, server sync,
 * reset) refreshes the local style area and then pushes templates to the print station, whose
 * failures come back as text.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Themes.Fluent;
using MIRARIO.Calc.Contracts.Printing;
using MIRARIO.Calc.Core;
using MIRARIO.Calc.Core.Calculation;
using MIRARIO.Calc.App.Controls;
using MIRARIO.Calc.App.Features.Cases;
using MIRARIO.Calc.App.Features.Documents;
using MIRARIO.Calc.App.Licensing;
using MIRARIO.Calc.App.Licensing.Ui;
using MIRARIO.Calc.App.Services;
using MIRARIO.Calc.App.Services.Print;
using MIRARIO.Calc.App.Services.Styles;
using MIRARIO.Calc.App.Services.Update;
using MIRARIO.Calc.App.Services.Updates;
using MIRARIO.Calc.App.ViewModels;
using MIRARIO.Calc.App.ViewModels.Sidebar;
using MIRARIO.Calc.Core.Rules;
using MIRARIO.Calc.Data;
using MIRARIO.Calc.Rendering;
using MIRARIO.Calc.Rendering.Previews;

namespace MIRARIO.Calc.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Export is gated twice, on the print license capability and then on the view model's
    /// validation, and only then does the view model write the file.
    /// </summary>
    private async void OnExportStatement(object? sender, RoutedEventArgs e)
    {
        // A denial with no message still shows the dialog, with an empty body.
        if (!LicenseGuard.Ensure(LicenseCapability.Print, out var denied))
        {
            await MessageDialog.ShowAsync(this, "交通事故损害赔偿计算系统", denied ?? string.Empty);
            return;
        }
        // The view model leaves the reason for a failed validation in StatusText, which becomes
        // the dialog text.
        if (!_viewModel.ValidateBeforeCalculate())
        {
            await MessageDialog.ShowAsync(this, "交通事故损害赔偿计算系统", _viewModel.StatusText);
            return;
        }

        var path = _viewModel.ExportStatement();
        // A null path ends the handler without opening anything.
        if (path is null) return;
        // Shell execution opens the written file with its associated program; any failure to open
        // is ignored because the file has already been written.
        try { Process.Start(new ProcessStartInfo(path) { UseShellExecute = true }); } catch { }
    }

    private void OnOpenDocsFolder(object? sender, RoutedEventArgs e)
    {
        // The folder sits under the user's roaming application data; CreateDirectory does nothing
        // if it exists, so the shell never gets a missing folder.
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MIRARIO.Calc", "docs");
        Directory.CreateDirectory(dir);
        try { Process.Start(new ProcessStartInfo(dir) { UseShellExecute = true }); } catch { }
    }

    private void OnSaveMemo(object? sender, RoutedEventArgs e) => _viewModel.SaveMemoNow();

    private void OnItemSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        // Only the first newly added row is used: its name is announced, and a zero amount clears
        // the calculator so typing starts fresh.
        if (e.AddedItems.Count > 0 && e.AddedItems[0] is ItemRow item)
        {
            VoiceService.PlayItemName(item.ItemId);
            if (item.Amount == 0m)
            {
                CalcView.ClearDisplay();
            }
        }
        // Runs even when nothing was added, so clearing the selection resets the label to its "no
        // item" text.
        UpdateCalcTarget();
    }

    private void UpdateCalcTarget()
    {
        // Named controls can still be null if this runs before the layout has loaded.
        if (CalcTargetText is null) return;
        var item = _viewModel.SelectedParty?.SelectedItem;
        CalcTargetText.Text = item is null ? "未选中分项" : "写入：" + item.Title;
    }

    private void OnCellGotFocus(object? sender, RoutedEventArgs e)
    {
        // Focusing any cell of a row makes that row the current party's selected item, so
        // calculator results go to the row being edited.
        if (sender is not Control { DataContext: ItemRow item }) return;
        var party = _viewModel.SelectedParty;
        // Skips the assignment when the row is already selected or no party is selected.
        if (party is null || ReferenceEquals(party.SelectedItem, item)) return;
        party.SelectedItem = item;
    }

    private void OnPartyChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (CalcTargetText is null) return;
        // Prefers the ListBox's own selected party and falls back to the view model's when the
        // sender is not a ListBox.
        var party = (sender as ListBox)?.SelectedItem as PartyRow ?? _viewModel.SelectedParty;
        var item = party?.SelectedItem;
        CalcTargetText.Text = item is null ? "未选中分项" : "写入：" + item.Title;
    }

    private void OnItemTitleDoubleTapped(object? sender, Avalonia.Input.TappedEventArgs e)
    {
        if (sender is not Control { DataContext: ItemRow item })
        {
            return;
        }

        // Reads the amount aloud; marking the event handled stops it from routing further.
        VoiceService.PlayMoney(item.Amount);
        e.Handled = true;
    }

    private void OnFormulaLostFocus(object? sender, RoutedEventArgs e)
    {
        // The formula is evaluated only when its box loses focus, not on each keystroke.
        if (sender is TextBox { DataContext: ItemRow item }) item.EvaluateFormula();
    }

    private void OnAmountLostFocus(object? sender, RoutedEventArgs e)
    {
        if (sender is not TextBox { DataContext: ItemRow item } textBox) return;
        // Parsing uses the invariant culture with Number style, so a sign, a '.' decimal point and
        // ',' group separators are accepted. The rounding and grouping rules belong to Money.
        // Unparsable input is left in the box as typed.
        if (decimal.TryParse(item.AmountInput, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out var value))
        {
            textBox.Text = Money.FormatGrouped(Money.Round(value));
        }
    }

    private async void OnCheckUpdate(object? sender, Avalonia.Input.PointerPressedEventArgs e)
    {
        // Marked handled before awaiting, because the event would otherwise keep routing while the
        // dialog is open.
        e.Handled = true;
        await ShowUpdateWindowAsync();
    }

    private async void OnCheckUpdateClick(object? sender, RoutedEventArgs e) => await ShowUpdateWindowAsync();

    /// <summary>打开与菜单「帮助 → 软件升级…」相同的升级窗口。</summary>
    internal async Task ShowUpdateWindowAsync()
    {
        // Re-entry guard: if the update window is already open, it is brought forward instead of
        // opening a second one.
        var existing = _updateWindow;
        if (existing is not null && existing.IsVisible)
        {
            existing.Activate();
            return;
        }

        // Saves pending edits first, so the update window's third argument reports whether unsaved
        // changes remain after that attempt; _lastAutoSave moves only when a save happened.
        if (_viewModel.AutoSaveIfDirty()) _lastAutoSave = DateTime.Now;
        var window = new UpdateWindow(
            _settings,
            _viewModel.DatabasePath ?? string.Empty,
            !_viewModel.HasUnsavedChanges);
        // Stored so a second call can find the open window; the finally block clears it even if
        // the dialog throws.
        _updateWindow = window;
        UpdateApplyRequest? request;
        try
        {
            await window.ShowDialog(this);
            request = window.PendingRequest;
        }
        finally
        {
            _updateWindow = null;
        }
        // No request means the window closed without applying an update, so the license display
        // and the update row are reread and the app keeps running.
        if (request is null)
        {
            UpdateLicenseUi(LicenseService.Instance.State);
            RefreshUpdateSummary();
            return;
        }

        // A null result means the window is already closing for the update, so nothing else may
        // touch it.
        var error = await ShutdownForUpdateAsync(request);
        if (error is null)
        {
            return;
        }

        // A failed start is reported in both the status bar and a dialog, and the update row is
        // refreshed.
        _viewModel.SetStatus("升级未启动：" + error);
        RefreshUpdateSummary();
        await MessageDialog.ShowAsync(this, "升级未启动", error);
    }

    /// <summary>
    /// 安排升级脚本并尽快关闭，让文件锁释放。返回 null 表示已进入关闭流程；否则是给用户的错误说明。
    /// </summary>
    internal async Task<string?> ShutdownForUpdateAsync(UpdateApplyRequest request)
    {
        // Order matters: prepare the script, claim the update-exit gate, save state, launch, then
        // close. A failed launch undoes the gate and restarts both timers.
        ArgumentNullException.ThrowIfNull(request);

        var applier = new UpdateApplier();
        var prepared = applier.Prepare(request);
        if (!prepared.Ok)
        {
            return prepared.Message;
        }

        // The gate allows one update exit at a time; a second request aborts its own prepared
        // script and returns a message.
        if (!_closeGate.TryBeginUpdateExit())
        {
            applier.Abort("已有升级流程在进行中");
            return "升级流程已在执行中，请稍候。";
        }

        // State is saved before the script starts, so settings and data are written while this
        // process still owns its files. This also disposes the outbox service; GetOutboxService
        // creates a new one if the launch fails and the app keeps running.
        FinalizeExitState();
        var launch = applier.Launch(prepared, request.WorkingDirectory);
        if (!launch.Ok)
        {
            _closeGate.AbortUpdateExit();
            applier.Abort("启动升级脚本失败");
            _autoSaveTimer.Start();
            _printOutboxTimer.Start();
            return launch.Message;
        }

        // Close raises OnClosing, which calls FinalizeExitState again; the gate check at its top
        // is what keeps that second call from repeating the work.
        await Task.Delay(150);
        Close();
        return null;
    }

    private async void OnAbout(object? sender, PointerPressedEventArgs e)
    {
        // Handled is set before the dialog so the press does not route further.
        e.Handled = true;
        var window = new AboutWindow();
        window.SetVersion(DocumentStyleSyncService.AppVersion);
        await window.ShowDialog(this);
    }

    private void FinalizeExitState()
    {
        // One shared exit path for a normal close and an update exit: stop both timers, dispose
        // the outbox client, save pending edits, then write settings.
        if (!_closeGate.TryBeginFinalize()) return;
        _autoSaveTimer.Stop();
        _printOutboxTimer.Stop();
        _outboxService?.Dispose();
        _outboxService = null;
        _viewModel.AutoSaveIfDirty();
        // The database path is remembered only when the user picked it, so a default path is not
        // written into settings.
        if (_databaseChosenByUser) _settings.DatabasePath = _viewModel.DatabasePath;
        // The last case is stored only when no startup database was supplied, so opening a
        // database from startup does not overwrite the remembered case.
        if (StartupDatabase is null) _settings.LastCaseId = _viewModel.CurrentCaseId;
        // Stored as a flag that is true only when the default standard is New2026.
        _settings.UseCurrentStandard = _viewModel.DefaultStandard == TrafficInsuranceStandard.New2026;
        _settings.IsCalcSound = _viewModel.IsCalcSound;
        _settings.IsCalcRelated = _viewModel.IsCalcRelated;
        _settings.Save();
    }

    private void OnClosing(object? sender, WindowClosingEventArgs e) => FinalizeExitState();

    private async Task FlushPrintOutboxAsync()
    {
        // Without a primary station URL there is nowhere to flush to; exceptions are swallowed so
        // a timer-driven flush cannot crash the window.
        if (string.IsNullOrWhiteSpace(_settings.PrintStationUrl)) return;
        try
        {
            await GetOutboxService().FlushOutboxAsync();
        }
        catch
        {
        }
    }

    private StationPrintService GetOutboxService()
    {
        // The cached client is keyed on primary URL, standby URL and token joined by '|'. Changing
        // any one of them, for example only the token, gives a new key, so the old client is
        // disposed and a new one built.
        var key = $"{_settings.PrintStationUrl}|{_settings.PrintStationStandbyUrl}|{_settings.PrintStationToken}";
        if (_outboxService is not null && string.Equals(key, _outboxServiceKey, StringComparison.Ordinal))
        {
            return _outboxService;
        }

        _outboxService?.Dispose();
        _outboxService = StationPrintService.Create(_settings);
        _outboxServiceKey = key;
        return _outboxService;
    }

    private void RefreshPrintStationSummary()
    {
        // "Configured" depends only on the primary URL; the copies count is shown as at least 1
        // even if the setting is 0 or negative.
        var configured = !string.IsNullOrWhiteSpace(_settings.PrintStationUrl);
        if (PrintStationEndpointText is not null)
        {
            var standby = string.IsNullOrWhiteSpace(_settings.PrintStationStandbyUrl)
                ? "备用未设置"
                : "备用 " + _settings.PrintStationStandbyUrl;
            PrintStationEndpointText.Text = configured
                ? $"{_settings.PrintStationUrl} · {standby} · {Math.Max(1, _settings.PrintCopies)} 份"
                : "未配置 · " + standby;
        }
        if (PrintStationTokenValueText is not null)
        {
            PrintStationTokenValueText.Text = string.IsNullOrWhiteSpace(_settings.PrintStationToken) ? "未填（单机免令牌）" : "已配置";
        }
        if (PrintStationOperatorValueText is not null)
        {
            PrintStationOperatorValueText.Text = string.IsNullOrWhiteSpace(_settings.PrintOperator) ? "Windows 登录账号" : _settings.PrintOperator;
        }
        // Only the unconfigured case forces the "local" pill; a configured station keeps whatever
        // class SetPrintStationState last set.
        if (!configured && PrintStationPillBorder is not null)
        {
            PrintStationPillBorder.Classes.Remove("ok");
            PrintStationPillBorder.Classes.Add("local");
        }
    }

    private void RefreshUpdateSummary()
    {
        // Needs all three update-row controls; the pill's state classes are cleared before one is
        // added back.
        if (UpdateRowText is null || UpdateRowPillText is null || UpdateRowPill is null) return;
        var current = DocumentStyleSyncService.AppVersion;
        UpdateRowText.Text = "当前版本 " + current;
        UpdateRowPill.Classes.Remove("ok");
        UpdateRowPill.Classes.Remove("warn");
        UpdateRowPill.Classes.Remove("local");

        UpdateState? state = null;
        // A state file that cannot be read is treated as no state.
        try { state = new UpdateStateStore().TryReadState(); } catch { }

        if (state is null || string.Equals(state.Result, "none", StringComparison.OrdinalIgnoreCase))
        {
            UpdateRowPill.Classes.Add("local");
            UpdateRowPillText.Text = "未检查";
            return;
        }

        // The rollback and abort actions are checked before the result, so a rollback is shown as
        // rolled back whatever its result says.
        if (string.Equals(state.Action, "rollback", StringComparison.OrdinalIgnoreCase))
        {
            UpdateRowPill.Classes.Add("warn");
            UpdateRowPillText.Text = "已回滚";
            UpdateRowText.Text = $"当前版本 {current} · 上次升级失败已自动回滚";
            return;
        }
        if (string.Equals(state.Action, "abort", StringComparison.OrdinalIgnoreCase))
        {
            UpdateRowPill.Classes.Add("local");
            UpdateRowPillText.Text = "未升级";
            UpdateRowText.Text = $"当前版本 {current} · 上次升级未开始，已中止";
            return;
        }
        if (string.Equals(state.Result, "ok", StringComparison.OrdinalIgnoreCase))
        {
            var from = string.IsNullOrWhiteSpace(state.From) ? "旧版本" : state.From;
            UpdateRowPill.Classes.Add("ok");
            UpdateRowPillText.Text = "已升级";
            UpdateRowText.Text = $"当前版本 {current} · 已从 {from} 升级";
            return;
        }
        // "running" seen at this point means the last update did not finish while the app was
        // restarted.
        if (string.Equals(state.Result, "running", StringComparison.OrdinalIgnoreCase))
        {
            UpdateRowPill.Classes.Add("warn");
            UpdateRowPillText.Text = "升级中";
            UpdateRowText.Text = $"当前版本 {current} · 上次升级未正常结束";
            return;
        }

        // Any other result is a failure: the stored message replaces the version line when there
        // is one.
        UpdateRowPill.Classes.Add("warn");
        UpdateRowPillText.Text = "升级失败";
        UpdateRowText.Text = string.IsNullOrWhiteSpace(state.Message)
            ? $"当前版本 {current} · 上次升级未完成，可继续使用"
            : state.Message;
    }

    /// <summary>
    /// The brush's identity picks one of three visual states: PrintOkBrush means ok,
    /// PrintErrorBrush means warn, and anything else, null included, gives a neutral LED, an
    /// "untested" pill and the local class. The text itself takes the given brush.
    /// </summary>
    private void SetPrintStationState(string text, IBrush? brush = null)
    {
        if (PrintStationStateText is null) return;
        PrintStationStateText.Text = text;
        PrintStationStateText.Foreground = brush ?? PrintNeutralBrush;
        if (PrintStationLed is not null)
        {
            PrintStationLed.Fill = ReferenceEquals(brush, PrintOkBrush) ? PrintOkBrush
                : ReferenceEquals(brush, PrintErrorBrush) ? PrintErrorBrush : PrintNeutralBrush;
        }
        if (PrintStationPillText is not null)
        {
            PrintStationPillText.Text = ReferenceEquals(brush, PrintOkBrush) ? "连接正常"
                : ReferenceEquals(brush, PrintErrorBrush) ? "连接异常" : "未测试";
        }
        if (PrintStationPillBorder is not null)
        {
            PrintStationPillBorder.Classes.Remove("ok");
            PrintStationPillBorder.Classes.Remove("warn");
            PrintStationPillBorder.Classes.Remove("local");
            PrintStationPillBorder.Classes.Add(ReferenceEquals(brush, PrintOkBrush) ? "ok"
                : ReferenceEquals(brush, PrintErrorBrush) ? "warn" : "local");
        }
    }

    private async void OnOpenPrintStationSettings(object? sender, RoutedEventArgs e)
    {
        var window = new PrintStationSettingsWindow(_settings);
        await window.ShowDialog(this);
        // Both summaries are refreshed whether or not the dialog saved, because the region style
        // area also reads from _settings.
        RefreshPrintStationSummary();
        RefreshRegionStyle();
        if (window.Saved)
        {
            SetPrintStationState("打印站设置已保存。", PrintOkBrush);
        }
    }

    /// <summary>重建「文书地区式样」区：已装在物理机上的地区清单与当前选中状态。</summary>
    private void RefreshRegionStyle()
    {
        if (RegionStylePicker is null) return;
        // Set while the picker and box are filled in from code, so their change handlers do not
        // treat it as user input.
        _syncingRegionStyle = true;
        try
        {
            _regionOptions.Clear();
            _regionOptions.AddRange(RegionCatalog.Load());
            var names = new List<object> { "公共式样（默认）" };
            foreach (var option in _regionOptions) names.Add(option.Display);
            RegionStylePicker.ItemsSource = names;

            var normalized = TemplateStore.NormalizeRegion(_settings.RegionCode);
            // Picker slot 0 is the shared default style, so catalog entries are shifted by one. An
            // empty code selects slot 0. A code matching _regionOptions[2] selects slot 3 and the
            // box shows that entry's Region. A non-empty code with no match clears the selection
            // (-1) and the box keeps the raw setting.
            var index = normalized.Length == 0 ? -1
                : _regionOptions.FindIndex(o => o.Region == normalized);
            RegionStylePicker.SelectedIndex = index < 0
                ? (normalized.Length == 0 ? 0 : -1)
                : index + 1;
            RegionStyleBox.Text = index < 0 ? _settings.RegionCode : _regionOptions[index].Region;

            StyleDetailText.Text = DescribeStylePackage(normalized);
        }
        catch (Exception ex)
        {
            // Any failure while loading the catalog is shown in the detail text instead of being
            // thrown.
            StyleDetailText.Text = "读取地区式样失败：" + ex.Message;
        }
        finally
        {
            _syncingRegionStyle = false;
        }
    }

    /// <summary>这台机器上的式样套数、版本号、是否含导入包。</summary>
    private static string DescribeStylePackage(string normalizedRegion)
    {
        string report;
        try
        {
            report = RegionStyleService.Describe(normalizedRegion);
        }
        catch (Exception ex)
        {
            return "读取失败：" + ex.Message;
        }
        // The first line of the report is a header and is skipped. Each remaining line counts as
        // one template: "不可用" marks it broken, the text after '@' up to the first ideographic
        // space is its version, and "导入" anywhere switches the source label.
        var lines = report.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // Only a header line, or nothing at all, means there are no templates on this machine.
        if (lines.Length <= 1) return "本机没有模板目录";

        var count = 0;
        var broken = 0;
        var versions = new List<string>();
        var source = "随包内置";
        for (var i = 1; i < lines.Length; i++)
        {
            var line = lines[i];
            if (line.Length == 0) continue;
            count++;
            if (line.Contains("不可用", StringComparison.Ordinal)) broken++;
            var at = line.IndexOf('@');
            if (at >= 0)
            {
                var version = line[(at + 1)..].Split('　')[0].Trim();
                if (version.Length > 0 && !versions.Contains(version)) versions.Add(version);
            }
            if (line.Contains("导入", StringComparison.Ordinal)) source = "导入/同步";
        }

        var parts = new List<string> { source, count + " 套模板" };
        // One distinct version is shown as "@version". Two or more, for example lines with @1.2,
        // @1.2 and @1.3, are summed up as mixed versions.
        if (versions.Count == 1) parts.Add("@" + versions[0]);
        else if (versions.Count > 1) parts.Add("版本不一");
        if (broken > 0) parts.Add(broken + " 套不可用");
        return string.Join(" · ", parts);
    }

    /// <summary>校验并应用地区编号：保存设置并刷新式样区。</summary>
    private void ApplyRegionCode(string raw)
    {
        // The new value is normalized with NormalizeDigits and compared against the saved code
        // normalized with NormalizeRegion. An equal result saves nothing and leaves the status as
        // it is.
        var code = RegionStyleService.NormalizeDigits(raw);
        var current = TemplateStore.NormalizeRegion(_settings.RegionCode);
        if (string.Equals(code, current, StringComparison.Ordinal)) return;

        _settings.RegionCode = code;
        _settings.Save();
        RefreshRegionStyle();
        _viewModel.SetStatus(code.Length == 0
            ? "已改用公共式样（司法部标准模板）。"
            : "文书地区式样已设为 " + code + "。");
    }

    private void OnRegionStylePicked(object? sender, SelectionChangedEventArgs e)
    {
        if (_syncingRegionStyle) return;
        var index = RegionStylePicker.SelectedIndex;
        if (index < 0) return;
        // Slot 0 maps to an empty code, which means the shared default style.
        var code = index == 0 ? string.Empty : _regionOptions[index - 1].Region;
        _syncingRegionStyle = true;
        // The box is written under the flag so OnRegionStyleTyped does not handle this change as
        // typing.
        try { RegionStyleBox.Text = code; } finally { _syncingRegionStyle = false; }
        ApplyRegionCode(code);
    }

    private void OnRegionStyleTyped(object? sender, TextChangedEventArgs e)
    {
        if (_syncingRegionStyle) return;
        var digits = RegionStyleService.NormalizeDigits(RegionStyleBox.Text);
        _syncingRegionStyle = true;
        try
        {
            // Typed digits with no catalog match clear the picker but are still applied, so a
            // region missing from the catalog can be saved.
            var index = digits.Length == 0 ? -1 : _regionOptions.FindIndex(o => o.Region == digits);
            RegionStylePicker.SelectedIndex = index < 0 ? (digits.Length == 0 ? 0 : -1) : index + 1;
        }
        finally { _syncingRegionStyle = false; }
        ApplyRegionCode(digits);
    }

    private async void OnImportStylePackage(object? sender, RoutedEventArgs e)
    {
        var picked = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "选择文书样式包",
            AllowMultiple = false,
            FileTypeFilter = new[]
            {
                new FilePickerFileType("样式包") { Patterns = new[] { "*.zip" } }
            }
        });
        // A cancelled picker returns null or no files; a file with no local path is ignored too.
        if (picked == null || picked.Count == 0) return;
        var path = picked[0].TryGetLocalPath();
        if (string.IsNullOrWhiteSpace(path)) return;

        // On failure the service's message explains why and nothing is refreshed.
        if (!RegionStyleService.ImportPackage(path, out var message))
        {
            await MessageDialog.ShowAsync(this, "导入样式包", message);
            return;
        }
        RefreshRegionStyle();
        _viewModel.SetStatus(message + " 新式样已生效。");

        // 周边打印站如果有自己的模板目录，也要跟着换。
        var pushed = await PushTemplatesToStationAsync();

        await MessageDialog.ShowAsync(this, "导入样式包",
            message + "\n\n已生效：右侧纸面预览与 HTML 出纸都会用这套版式。\n" + pushed);
    }

    /// <summary>把全部模板一次性推到打印站上；失败是软失败，绝不阻断本地出纸。</summary>
    private async Task<string> PushTemplatesToStationAsync()
    {
        var settings = _settings;
        // Missing settings or no primary URL skips the push; a failure becomes the returned text
        // and is never thrown.
        if (settings is null || string.IsNullOrWhiteSpace(settings.PrintStationUrl))
        {
            return "未配置打印站，跳过式样推送（单机打印不受影响）。";
        }
        try
        {
            var result = await TemplatePushService.PushAllAsync(settings);
            return result.Message;
        }
        catch (Exception ex)
        {
            return "推送式样到打印站失败：" + ex.Message;
        }
    }

    private async void OnCheckStyleUpdates(object? sender, RoutedEventArgs e)
    {
        if (RegionStyleSyncText is null) return;
        RegionStyleSyncText.Text = "正在检查服务器上的样式…";
        try
        {
            // Checks the server using the configured base URL and region code; the message is
            // shown whatever the outcome.
            var result = await DocumentStyleSyncService.SyncAsync(_settings.ServerBaseUrl, _settings.RegionCode);
            RegionStyleSyncText.Text = result.Message;
            // The style area is refreshed and templates pushed only when the sync reports at least
            // one updated template.
            if (result.Updated > 0)
            {
                RefreshRegionStyle();
                _viewModel.SetStatus(result.Message);
                var moved = await PushTemplatesToStationAsync();
                RegionStyleSyncText.Text = result.Message + "  " + moved;
            }
        }
        catch (Exception ex)
        {
            RegionStyleSyncText.Text = "检查更新失败：" + ex.Message;
        }
    }

    private async void OnResetImportedStyle(object? sender, RoutedEventArgs e)
    {
        var confirmed = await MessageDialog.ConfirmAsync(this, "恢复内置式样",
            "将删除 " + TemplateLocations.UserRoot +
            " 下导入的样式包，改用随程序发布的内置式样。\n继续吗？", "恢复", "取消");
        if (!confirmed) return;

        var removed = new List<string>();
        foreach (var template in TemplateLocations.ListTemplateIds())
        {
            // Only templates with a user override that the service really removed are counted, so
            // the status lists just those.
            if (TemplateLocations.HasUserOverride(template) &&
                RegionStyleService.RemoveImported(template, out _))
            {
                removed.Add(template);
            }
        }
        RefreshRegionStyle();
        _viewModel.SetStatus(removed.Count == 0
            ? "本机没有导入过样式包，用的就是内置式样。"
            : "已恢复内置式样：" + string.Join("、", removed) + "。");

        // 打印站上的模板目录如果也换过，要一起推回去；否则它继续印着导入过的旧式样。
        if (removed.Count > 0)
        {
            var pushed = await PushTemplatesToStationAsync();
            _viewModel.SetStatus(_viewModel.StatusText + "  " + pushed);
        }
    }

    /// <summary>「中华人民共和国道路交通事故损害赔偿协议书」模板与编号设置。</summary>
    private void RefreshMediationSummary()
    {
        // The title and number summaries reread the mediation settings from storage each time; a
        // read failure is shown in both fields.
        if (MediationTitleValueText is null) return;
        try
        {
            var settings = MediationStore.LoadSettings();
            MediationTitleValueText.Text = settings.Title;
            if (MediationNumberValueText is not null)
            {
                MediationNumberValueText.Text = settings.NumberTemplate;
            }
        }
        catch (Exception ex)
        {
            if (MediationTitleValueText is not null) MediationTitleValueText.Text = "读取失败：" + ex.Message;
            if (MediationNumberValueText is not null) MediationNumberValueText.Text = "读取失败";
        }
    }

    /// <summary>刷新「单位信息」卡片上的两格摘要。</summary>
    private void RefreshUnitSummary()
    {
        // Empty unit fields are shown as "not set" rather than left blank.
        if (UnitMediationUnitText is null || UnitPoliceUnitText is null) return;
        try
        {
            var settings = MediationStore.LoadSettings();
            UnitMediationUnitText.Text = string.IsNullOrWhiteSpace(settings.Unit) ? "未设置" : settings.Unit;
            UnitPoliceUnitText.Text = string.IsNullOrWhiteSpace(settings.PoliceUnit) ? "未设置" : settings.PoliceUnit;
        }
        catch (Exception ex)
        {
            UnitMediationUnitText.Text = "读取失败：" + ex.Message;
            UnitPoliceUnitText.Text = "—";
        }
    }

    private async void OnEditUnitInfo(object? sender, RoutedEventArgs e)
    {
        var window = new UnitInfoWindow();
        await window.ShowDialog(this);
        if (!window.Saved) return;

        // 同一份单位信息会出现在协议书、简易程序告知书、一次性告知书等多张文书的抬头与
        // 结尾里，因此一处保存就把摘要卡、文书设置与授权展示一起刷新。
        RefreshUnitSummary();
        RefreshMediationSummary();
        UpdateLicenseUi(LicenseService.Instance.State);
        _viewModel.SetStatus("单位信息已保存（所有文书与授权展示同步更新）。");
    }

    private async void OnOpenMediationSettings(object? sender, RoutedEventArgs e)
    {
        var window = new MediationTemplateWindow();
        window.Load();
        // The dialog's bool result says whether the user saved; the summary is refreshed either
        // way.
        var saved = await window.ShowDialog<bool>(this);
        RefreshMediationSummary();
        if (saved)
        {
            _viewModel.SetStatus("文书设置已保存（新生成的协议书按新设置输出）。");
        }
    }

    private async void OnResetMediationTemplate(object? sender, RoutedEventArgs e)
    {
        var confirmed = await MessageDialog.ConfirmAsync(this, "恢复出厂正文",
            "将把协议正文模板恢复为出厂版本（不影响标题、编号模板、调解单位与交警队）。\n继续吗？", "恢复", "取消");
        if (!confirmed) return;
        try
        {
            // Only the body template is reset; on failure the summary is not refreshed and a
            // dialog shows the error.
            MediationStore.ResetTemplate();
            RefreshMediationSummary();
            _viewModel.SetStatus("协议正文模板已恢复出厂版本。");
        }
        catch (Exception ex)
        {
            await MessageDialog.ShowAsync(this, "恢复出厂正文", "恢复失败：" + ex.Message);
        }
    }

}
