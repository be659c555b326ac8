/*
 * Main-window partial that drives the settings-page features: party self-service printing, the
 * update status row, the print station connection, regional document styles, and the mediation and
 * unit summaries. Most handlers follow one pattern: check preconditions, call a service or open a
 * modal dialog and await it, then refresh the affected summary rows. State is shared through
 * `_settings`, which is saved as soon as a toggle or code changes. `_regionOptions` is indexed one
 * below the region picker, because the picker's slot 0 is the fixed baseline entry.
 * `_syncingRegionStyle` stops the picker and text-box handlers from re-entering each other while
 * one of them updates the other.
 */
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using MIRARIO.Calc.App.Features.Documents;
using MIRARIO.Calc.App.Licensing;
using MIRARIO.Calc.App.Services;
using MIRARIO.Calc.App.Services.Print;
using MIRARIO.Calc.App.Services.Styles;
using MIRARIO.Calc.App.Services.Update;
using MIRARIO.Calc.Core.Documents;
using MIRARIO.Calc.Rendering;
using MIRARIO.Printing;

namespace MIRARIO.Calc.App;

public partial class MainWindow
{
    /// <summary>
    /// Draws the title-bar indicator for party printing. The panel is hidden unless the feature is
    /// on and a station URL is set. The label joins Text and Detail, and one brush colours both the
    /// label and the LED.
    /// </summary>
    private void RenderTitleLink(PartyPrintLinkState shown)
    {
        // Guards against the window being asked to render before these named controls exist.
        if (TitleLinkPanel == null || TitleLinkText == null) return;
        // Both conditions must hold: enabled with a blank or whitespace URL still hides the panel.
        var visible = _settings.PartyPrintEnabled && !string.IsNullOrWhiteSpace(_settings.PrintStationUrl);
        TitleLinkPanel.IsVisible = visible;
        if (!visible) return;

        // Example: Text "A" with Detail "B" gives "A · B"; with Detail null or empty the label is
        // just "A".
        var full = string.IsNullOrEmpty(shown.Detail)
            ? shown.Text
            : shown.Text + " · " + shown.Detail;
        // The very first idle state gets a title prefix.
        if (shown.Stage == PartyPrintLinkStage.Idle && shown.Current == 0)
            full = "自助打印 " + full;
        TitleLinkText.Text = full;

        // Done, Failed and Idle each have their own brush; any other stage falls through to the
        // busy brush.
        var brush = shown.Stage switch
        {
            PartyPrintLinkStage.Done => PrintOkBrush,
            PartyPrintLinkStage.Failed => PrintErrorBrush,
            PartyPrintLinkStage.Idle => PrintNeutralBrush,
            _ => PrintBusyBrush
        };
        TitleLinkText.Foreground = brush;
        TitleLinkLed.Fill = brush;
    }

    private void OnPartyPrintStatusChanged(object? sender, EventArgs e)
    {
        // The status event carries no data of its own, so the handler just rebuilds the summary
        // from current state.
        RefreshPartyPrintSummary();
    }

    private void OnTogglePartyPrint(object? sender, RoutedEventArgs e)
    {
        // Enabling is refused while no station URL is set. Because the test also requires the
        // feature to be off, an already-enabled feature can still be switched off with a blank
        // URL.
        if (!_settings.PartyPrintEnabled && string.IsNullOrWhiteSpace(_settings.PrintStationUrl))
        {
            PartyPrintStatusText.Text = "请先在「打印站」里配好地址，再打开当事人自助打印";
            SetPartyPrintPill("未就绪", "local");
            return;
        }

        // The whole capability is one switch: turning it on also starts
        // receiving jobs; turning it off stops both.
        _settings.PartyPrintEnabled = !_settings.PartyPrintEnabled;
        // The new value is saved before the watchers start or stop, so the setting survives a
        // restart whatever the watchers do.
        _settings.Save();
        if (_settings.PartyPrintEnabled)
        {
            StartPartyPrintWatcher();
            StartPartyPrintAuthWatcher();
        }
        else
        {
            StopPartyPrintWatcher();
            StopPartyPrintAuthWatcher();
            // Clears the cached pipeline and auth link states and resets the timestamp, so the
            // indicator cannot keep showing the last job once the feature is off.
            _pipelineLink = null;
            _authLink = null;
            _pipelineLinkAt = DateTime.MinValue;
            RenderPartyPrintLink();
        }
        RenderPartyPrintLink();
        RefreshPartyPrintSummary();
    }

    /// <summary>
    /// Issues a one-time session QR code. It needs a station URL and this machine's code, then asks
    /// the API for a session bound to the machine code, registration code and app version. It shows
    /// the remaining daily quota and opens the QR dialog; the summary is refreshed once the dialog
    /// closes.
    /// </summary>
    private async void OnPartyPrintIssueQr(object? sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(_settings.PrintStationUrl))
        {
            PartyPrintStatusText.Text = "请先在「打印站」里配好地址，再出码";
            SetPartyPrintPill("未就绪", "local");
            return;
        }

        var machineCode = Licensing.LicenseService.Instance.Hardware.MachineCode;
        if (string.IsNullOrWhiteSpace(machineCode))
        {
            PartyPrintStatusText.Text = "未取得本机机器码，无法出码";
            SetPartyPrintPill("异常", "warn");
            return;
        }

        PartyPrintStatusText.Text = "正在生成会话…";
        PartyPrintSessionResponse response;
        try
        {
            var client = new PartyPrintApiClient(_settings);
            response = await client.CreateSessionAsync(
                machineCode,
                _settings.RegistrationCode,
                MIRARIO.Calc.App.Services.Styles.DocumentStyleSyncService.AppVersion);
        }
        catch (Exception ex)
        {
            // Known failures carry their own message.
            PartyPrintStatusText.Text = ex is PartyPrintApiException
                or HttpRequestException or TaskCanceledException or IOException
                ? ex.Message
                : "生成会话失败：" + ex.Message;
            SetPartyPrintPill("异常", "warn");
            return;
        }

        // A null Sid becomes empty, so one length check rejects both a missing and an empty
        // session code.
        var sid = response.Sid ?? string.Empty;
        if (sid.Length == 0)
        {
            PartyPrintStatusText.Text = "服务端没有返回会话码，请稍后重试";
            SetPartyPrintPill("异常", "warn");
            return;
        }

        // What is left today.
        if (PartyPrintQueueText != null)
        {
            // A negative TodayRemain is shown as unlimited; zero or more is shown as a count.
            PartyPrintQueueText.Text = response.TodayRemain < 0
                ? "不限"
                : $"{response.TodayRemain} 次（日总量）";
        }
        // Integer division truncates, and the result is clamped to at least one. Example: 150
        // seconds gives 2 minutes, and 30 seconds gives 0, which is raised to 1.
        var minutes = Math.Max(1, response.RemainSeconds / 60);
        // Only the first eight characters of the session code are shown. A shorter code, say five
        // characters, is shown whole before the ellipsis.
        var expire = $"会话码 {sid[..Math.Min(8, sid.Length)]}… · {minutes} 分钟内有效 · 一码一用";
        // The QR encodes the session page address with the sid appended as the query value.
        var window = new CaseQrWindow(
            "https://party-print.example/win/calc/party-print?s=" + sid,
            expire,
            CaseQrWindow.QrKind.PartyPrint);
        // Awaiting the modal dialog keeps the summary refresh from running until the user closes
        // the QR window.
        await window.ShowDialog(this);
        RefreshPartyPrintSummary();
    }

    /// <summary>
    /// Mint (or return the live) standing poster code: one code, machine-bound,
    /// valid until the office revokes it.
    /// </summary>
    private async void OnPartyPrintPoster(object? sender, RoutedEventArgs e)
    {
        // Null is turned into empty so that a single whitespace test covers both cases.
        var machineCode = Licensing.LicenseService.Instance.Hardware.MachineCode ?? string.Empty;
        if (string.IsNullOrWhiteSpace(machineCode))
        {
            SetPartyPrintPill("异常", "warn");
            PartyPrintStatusText.Text = "未取得本机机器码，无法生成张贴码";
            return;
        }

        PartyPrintStatusText.Text = "正在生成张贴码…";
        PartyPrintPosterResponse poster;
        try
        {
            var client = new PartyPrintApiClient(_settings);
            poster = await client.CreatePosterAsync(
                machineCode,
                _settings.RegistrationCode,
                MIRARIO.Calc.App.Services.Styles.DocumentStyleSyncService.AppVersion);
        }
        catch (Exception ex)
        {
            // Known failures carry their own message.
            PartyPrintStatusText.Text = ex is PartyPrintApiException
                or HttpRequestException or TaskCanceledException or IOException
                ? ex.Message
                : "生成张贴码失败：" + ex.Message;
            SetPartyPrintPill("异常", "warn");
            return;
        }

        // An empty or missing URL is treated as a server error, because there would be nothing to
        // encode.
        var url = poster.Url;
        if (string.IsNullOrEmpty(url))
        {
            PartyPrintStatusText.Text = "服务端没有返回张贴码地址，请稍后重试";
            SetPartyPrintPill("异常", "warn");
            return;
        }

        // CreatedNow tells a freshly minted poster apart from the machine's existing live one.
        // Either way, a poster already put up stays valid.
        var note = poster.CreatedNow
            ? "新生成的张贴码 · 长期有效 · 可保存或直接打印"
            : "本机已有生效张贴码，这是同一张（贴出去的那张仍可用）";
        PartyPrintStatusText.Text = poster.CreatedNow ? "已生成张贴码" : "本机已有生效张贴码";

        var window = new CaseQrWindow(
            poster.Url,
            note,
            CaseQrWindow.QrKind.PosterAuth);
        // The revoke callback captures this poster's id. A null id becomes empty, which
        // RevokePosterAsync rejects by returning null without calling the server.
        window.AttachRevokeHandler(rotate => RevokePosterAsync(poster.PosterId ?? string.Empty, rotate));
        await window.ShowDialog(this);
        // Both summaries are refreshed after the dialog closes, since a revoke or rotate inside it
        // may have changed the poster state.
        RefreshPartyPrintSummary();
        RefreshAuthWaitingSummary();
    }

    /// <summary>Deactivate (and optionally replace) a poster code.</summary>
    private async Task<PartyPrintPosterRevokeResponse?> RevokePosterAsync(string posterId, bool rotate)
    {
        // Returns null when no request could be made (blank id or machine code) or when the call
        // threw. A response is always returned as received, whether or not Ok is set.
        if (string.IsNullOrWhiteSpace(posterId)) return null;
        var machineCode = Licensing.LicenseService.Instance.Hardware.MachineCode ?? string.Empty;
        if (string.IsNullOrWhiteSpace(machineCode)) return null;
        try
        {
            var client = new PartyPrintApiClient(_settings);
            var result = await client.RevokePosterAsync(machineCode, posterId, rotate);
            // On a refusal only the pill changes; the status text keeps whatever it showed before.
            if (!result.Ok)
            {
                SetPartyPrintPill("异常", "warn");
                return result;
            }

            // The rotate flag picks the pill wording: "replaced with a new code" versus
            // "deactivated".
            SetPartyPrintPill(rotate ? "已换新码" : "已停用", "local");
            return result;
        }
        catch (Exception ex)
        {
            PartyPrintStatusText.Text = ex is PartyPrintApiException
                or HttpRequestException or TaskCanceledException or IOException
                ? ex.Message
                : "作废张贴码失败：" + ex.Message;
            SetPartyPrintPill("异常", "warn");
            return null;
        }
    }

    /// <summary>
    /// Opens the blacklist for this machine, so it needs the machine code. The auth-waiting summary
    /// is refreshed afterwards, since entries may have changed.
    /// </summary>
    private async void OnOpenPartyPrintBlacklist(object? sender, RoutedEventArgs e)
    {
        var machineCode = Licensing.LicenseService.Instance.Hardware.MachineCode ?? string.Empty;
        if (string.IsNullOrWhiteSpace(machineCode))
        {
            PartyPrintStatusText.Text = "未取得本机机器码，无法查看黑名单";
            SetPartyPrintPill("异常", "warn");
            return;
        }

        var window = new PartyPrintBlacklistWindow(_settings, machineCode);
        await window.ShowDialog(this);
        RefreshAuthWaitingSummary();
    }

    /// <summary>
    /// Summarises the last update attempt from the stored state. Checks run in a fixed order: no
    /// state or Result "none" first, then Action "rollback" and "abort", then Result "ok" and
    /// "running". Anything else counts as a failure. Because Action is tested before Result, a
    /// rollback record shows as rolled back even if its Result says ok.
    /// </summary>
    private void RefreshUpdateSummary()
    {
        if (UpdateRowText == null || UpdateRowPillText == null || UpdateRowPill == null) return;

        var current = DocumentStyleSyncService.AppVersion;
        UpdateRowText.Text = "当前版本 " + current;
        // All three state classes are removed before exactly one is added, so repeated refreshes
        // never leave two colours on the pill.
        UpdateRowPill.Classes.Remove("ok");
        UpdateRowPill.Classes.Remove("warn");
        UpdateRowPill.Classes.Remove("local");

        UpdateState? state = null;
        // Any read failure is treated like a missing state file, which ends up as "not checked".
        try { state = new UpdateStateStore().TryReadState(); }
        catch { /* no state file yet */ }

        if (state == null || string.Equals(state.Result, "none", StringComparison.OrdinalIgnoreCase))
        {
            UpdateRowPill.Classes.Add("local");
            UpdateRowPillText.Text = "未检查";
            return;
        }

        if (string.Equals(state.Action, "rollback", StringComparison.OrdinalIgnoreCase))
        {
            UpdateRowPill.Classes.Add("warn");
            UpdateRowPillText.Text = "已回滚";
            UpdateRowText.Text = "当前版本 " + current + " · 上次升级失败已自动回滚";
            return;
        }

        // The --after-abort switch records an update that was stopped before it began.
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

        if (string.Equals(state.Result, "running", StringComparison.OrdinalIgnoreCase))
        {
            UpdateRowPill.Classes.Add("warn");
            UpdateRowPillText.Text = "升级中";
            UpdateRowText.Text = "当前版本 " + current + " · 上次升级未正常结束";
            return;
        }

        // The fallback covers every Result value not matched above. The stored Message is used
        // when present; otherwise a generic line is shown that says the app remains usable.
        UpdateRowPill.Classes.Add("warn");
        UpdateRowPillText.Text = "升级失败";
        UpdateRowText.Text = string.IsNullOrWhiteSpace(state.Message)
            ? "当前版本 " + current + " · 上次升级未完成，可继续使用"
            : state.Message;
    }

    /// <summary>
    /// The update entries take the platform's wording and tooltip.
    /// </summary>
    private void ApplyUpdateEntryText()
    {
        // The same platform text and tooltip go to both the status-bar entry and the button, and
        // each is skipped if it does not exist.
        var text = UpdatePlatform.EntryText;
        var tip = UpdatePlatform.EntryTip;
        if (StatusBarCheckUpdate != null)
        {
            StatusBarCheckUpdate.Text = text;
            ToolTip.SetTip(StatusBarCheckUpdate, tip);
        }
        if (CheckUpdateButton != null)
        {
            CheckUpdateButton.Content = text;
            ToolTip.SetTip(CheckUpdateButton, tip);
        }
    }

    /// <summary>
    /// The brush decides which of three states is shown: the ok brush, the error brush, or anything
    /// else, including null, which counts as untested. The LED and pill compare against the two
    /// brushes by reference, so any other brush colours the text but shows as untested. Example:
    /// calling it with only a connecting message gives a neutral LED and a "local" pill.
    /// </summary>
    private void SetPrintStationState(string text, IBrush? brush = null)
    {
        if (PrintStationStateText == null) return;
        PrintStationStateText.Text = text;
        PrintStationStateText.Foreground = brush ?? PrintNeutralBrush;
        if (PrintStationLed != null)
            PrintStationLed.Fill = brush == PrintOkBrush ? PrintOkBrush : brush == PrintErrorBrush ? PrintErrorBrush : PrintNeutralBrush;
        // The summary row in the Settings page reflects the same state at a glance.
        if (PrintStationPillText != null)
            PrintStationPillText.Text = brush == PrintOkBrush ? "连接正常" : brush == PrintErrorBrush ? "连接异常" : "未测试";
        if (PrintStationPillBorder != null)
        {
            PrintStationPillBorder.Classes.Remove("ok");
            PrintStationPillBorder.Classes.Remove("warn");
            PrintStationPillBorder.Classes.Remove("local");
            // The same remove-then-add pattern keeps exactly one state class on the pill.
            PrintStationPillBorder.Classes.Add(brush == PrintOkBrush ? "ok" : brush == PrintErrorBrush ? "warn" : "local");
        }
    }

    private async void OnOpenPrintStationSettings(object? sender, RoutedEventArgs e)
    {
        var window = new PrintStationSettingsWindow(_settings);
        await window.ShowDialog(this);
        // The summary and region style are refreshed even when the dialog was cancelled; only the
        // saved message depends on Saved.
        RefreshPrintStationSummary();
        RefreshRegionStyle();
        if (window.Saved)
        {
            SetPrintStationState("打印站设置已保存。", PrintOkBrush);
        }
        // Redrawn last because the station URL, which party-print visibility depends on, may have
        // changed in the dialog.
        RenderPartyPrintLink();
    }

    // ---------- document style ("文书模板 · 地区式样") ----------

    private void RefreshRegionStyle()
    {
        // Reloads the region catalog and rebuilds the picker from it, with the baseline entry
        // first. The sync flag suppresses both change handlers while the picker and box are set
        // here, and finally clears it even if loading throws.
        if (RegionStylePicker == null) return;
        _syncingRegionStyle = true;
        try
        {
            _regionOptions.Clear();
            _regionOptions.AddRange(RegionCatalog.Load());
            var items = new System.Collections.Generic.List<object> { "公共式样（默认）" };
            foreach (var option in _regionOptions) items.Add(option.Display);
            RegionStylePicker.ItemsSource = items;

            var current = TemplateStore.NormalizeRegion(_settings.RegionCode);
            // Example: an empty code selects 0, the baseline. A code found at option 2 selects 3.
            // A code missing from the catalog selects -1, clearing the picker while the box keeps
            // the raw setting.
            var index = current.Length == 0 ? -1 : _regionOptions.FindIndex(o => o.Region == current);
            // Combo index 0 is the baseline; region options start at 1.
            RegionStylePicker.SelectedIndex = index < 0 ? (current.Length == 0 ? 0 : -1) : index + 1;
            RegionStyleBox.Text = index < 0 ? _settings.RegionCode : _regionOptions[index].Region;
            StyleDetailText.Text = DescribeStylePackage(current);
        }
        catch (Exception ex)
        {
            StyleDetailText.Text = "读取地区式样失败：" + ex.Message;
        }
        finally { _syncingRegionStyle = false; }
    }

    /// <summary>
    /// One plain-language line that summarises the template cards of a region.
    /// </summary>
    private static string DescribeStylePackage(string normalizedRegion)
    {
        string raw;
        try { raw = MIRARIO.Calc.App.Services.Print.RegionStyleService.Describe(normalizedRegion); }
        catch (Exception ex) { return "读取失败：" + ex.Message; }
        var lines = raw.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // A header with no card lines, or empty output, means there is no local template
        // directory.
        if (lines.Length <= 1) return "本机没有模板目录";

        var cards = 0;
        var unusable = 0;
        var versions = new System.Collections.Generic.List<string>();
        var source = "随包内置";
        foreach (var line in lines.Skip(1))
        {
            if (line.Length == 0) continue;
            cards++;
            if (line.Contains("不可用", StringComparison.Ordinal)) unusable++;
            var at = line.IndexOf('@');
            if (at >= 0)
            {
                var v = line[(at + 1)..].Split('\u3000')[0].Trim();
                if (v.Length > 0 && !versions.Contains(v)) versions.Add(v);
            }
            if (line.Contains("导入", StringComparison.Ordinal)) source = "导入/同步";
        }

        // 导入/同步 outranks 随包内置 however the cards happen to be ordered.
        var parts = new System.Collections.Generic.List<string> { source };
        parts.Add(cards + " 套模板");
        // One distinct version is shown as "@v"; several collapse into a "versions differ" label;
        // none adds nothing.
        if (versions.Count == 1) parts.Add("@" + versions[0]);
        else if (versions.Count > 1) parts.Add("版本不一");
        if (unusable > 0) parts.Add(unusable + " 套不可用");
        return string.Join(" · ", parts);
    }

    /// <summary>
    /// Normalises the input and returns early when it equals the stored code, so re-selecting the
    /// same region neither saves nor changes the status. An empty code means the baseline (public)
    /// style.
    /// </summary>
    private void ApplyRegionCode(string raw)
    {
        var code = MIRARIO.Calc.App.Services.Print.RegionStyleService.NormalizeDigits(raw);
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
        var selectedIndex = RegionStylePicker.SelectedIndex;
        // -1 means nothing is selected, for example after an unmatched typed code, and must not
        // reset the region.
        if (selectedIndex < 0) return;
        // Position 0 is the fixed baseline entry — that, and only that, means no style.
        var region = selectedIndex == 0 ? string.Empty : _regionOptions[selectedIndex - 1].Region;
        _syncingRegionStyle = true;
        // Setting the box under the flag stops OnRegionStyleTyped from firing in return and
        // applying the code a second time.
        try { RegionStyleBox.Text = region; } finally { _syncingRegionStyle = false; }
        ApplyRegionCode(region);
    }

    private void OnRegionStyleTyped(object? sender, TextChangedEventArgs e)
    {
        if (_syncingRegionStyle) return;
        var digits = MIRARIO.Calc.App.Services.Print.RegionStyleService.NormalizeDigits(RegionStyleBox.Text);
        _syncingRegionStyle = true;
        try
        {
            var index = digits.Length == 0 ? -1 : _regionOptions.FindIndex(o => o.Region == digits);
            // Mirrors the picker mapping: empty selects the baseline, a known code selects its
            // slot, and an unknown code clears the picker. An unknown code is still applied below.
            RegionStylePicker.SelectedIndex = index < 0 ? (digits.Length == 0 ? 0 : -1) : index + 1;
        }
        finally { _syncingRegionStyle = false; }
        ApplyRegionCode(digits);
    }

    /// <summary>
    /// Imports a single .zip style package. A cancelled picker or a non-local file does nothing. A
    /// failed import only shows its message; a successful one refreshes the styles and pushes them
    /// to the station.
    /// </summary>
    private async void OnImportStylePackage(object? sender, RoutedEventArgs e)
    {
        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "选择文书样式包",
            AllowMultiple = false,
            FileTypeFilter = [new FilePickerFileType("样式包") { Patterns = ["*.zip"] }]
        });
        if (files.Count == 0) return;
        var path = files[0].TryGetLocalPath();
        if (string.IsNullOrWhiteSpace(path)) return;

        if (!RegionStyleService.ImportPackage(path, out var message))
        {
            await MessageDialog.ShowAsync(this, "导入样式包", message);
            return;
        }
        RefreshRegionStyle();
        _viewModel.SetStatus(message + " 新式样已生效。");
        var push = await PushTemplatesToStationAsync();
        await MessageDialog.ShowAsync(this, "导入样式包",
            message + "\n\n已生效：右侧纸面预览与 HTML 出纸都会用这套版式。\n" + push);
    }

    /// <summary>
    /// Push local templates to the bound print station. A no-op when no station
    /// is configured — single-machine printing keeps reading the local copy.
    /// </summary>
    private async Task<string> PushTemplatesToStationAsync()
    {
        if (_settings == null || string.IsNullOrWhiteSpace(_settings.PrintStationUrl))
        {
            return "未配置打印站，跳过式样推送（单机打印不受影响）。";
        }
        try
        {
            var result = await TemplatePushService.PushAllAsync(_settings);
            return result.Message;
        }
        catch (Exception ex)
        {
            return "推送式样到打印站失败：" + ex.Message;
        }
    }

    /// <summary>
    /// Syncs styles from the server for the stored region. Only when at least one style was updated
    /// are the picker refreshed and the templates pushed, with the push result appended to the sync
    /// message.
    /// </summary>
    private async void OnCheckStyleUpdates(object? sender, RoutedEventArgs e)
    {
        if (RegionStyleSyncText == null) return;
        RegionStyleSyncText.Text = "正在检查服务器上的样式…";
        try
        {
            var result = await DocumentStyleSyncService.SyncAsync(_settings.ServerBaseUrl, _settings.RegionCode);
            RegionStyleSyncText.Text = result.Message;
            if (result.Updated > 0)
            {
                RefreshRegionStyle();
                _viewModel.SetStatus(result.Message);
                var push = await PushTemplatesToStationAsync();
                RegionStyleSyncText.Text = result.Message + "  " + push;
            }
        }
        catch (Exception ex)
        {
            RegionStyleSyncText.Text = "检查更新失败：" + ex.Message;
        }
    }

    private async void OnResetImportedStyle(object? sender, RoutedEventArgs e)
    {
        // Confirms first, then removes only templates that have a user override, matched by
        // directory id. A station push happens only if something was actually removed.
        if (!await MessageDialog.ConfirmAsync(this, "恢复内置式样", $"将删除 {TemplateLocations.UserRoot} 下导入的样式包，改用随程序发布的内置式样。\n继续吗？", "恢复", "取消"))
            return;

        var removed = new System.Collections.Generic.List<string>();
        foreach (var id in TemplateLocations.ListTemplateIds())
        {
            if (!TemplateLocations.HasUserOverride(id)) continue;
            // Delete strictly by the directory id.
            if (RegionStyleService.RemoveImported(id, out _)) removed.Add(id);
        }
        RefreshRegionStyle();
        _viewModel.SetStatus(removed.Count == 0
            ? "本机没有导入过样式包，用的就是内置式样。"
            : "已恢复内置式样：" + string.Join("、", removed) + "。");
        if (removed.Count > 0)
        {
            var push = await PushTemplatesToStationAsync();
            // The push result is appended to the status just set above rather than replacing it.
            _viewModel.SetStatus(_viewModel.StatusText + "  " + push);
        }
    }

    /// <summary>
    /// Reads the mediation settings fresh on each call; a read failure is shown in the fields
    /// instead of being thrown.
    /// </summary>
    private void RefreshMediationSummary()
    {
        if (MediationTitleValueText == null) return;
        try
        {
            var s = MediationStore.LoadSettings();
            MediationTitleValueText.Text = s.Title;
            if (MediationNumberValueText != null)
            {
                MediationNumberValueText.Text = s.NumberTemplate;
            }
        }
        catch (Exception ex)
        {
            if (MediationTitleValueText != null)
            {
                MediationTitleValueText.Text = "读取失败：" + ex.Message;
            }
            if (MediationNumberValueText != null)
            {
                MediationNumberValueText.Text = "读取失败";
            }
        }
    }

    private void RefreshUnitSummary()
    {
        if (UnitMediationUnitText == null || UnitPoliceUnitText == null) return;
        try
        {
            var s = MediationStore.LoadSettings();
            // A blank unit or police unit is shown as "not set".
            UnitMediationUnitText.Text = string.IsNullOrWhiteSpace(s.Unit) ? "未设置" : s.Unit;
            UnitPoliceUnitText.Text = string.IsNullOrWhiteSpace(s.PoliceUnit) ? "未设置" : s.PoliceUnit;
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
        // Nothing is refreshed when the dialog was cancelled. After a save, both summaries and the
        // licence display are redrawn, because all of them show unit information.
        if (!window.Saved) return;

        RefreshUnitSummary();
        RefreshMediationSummary();
        // Keep the licence display in step with the new unit information.
        UpdateLicenseUi(LicenseService.Instance.State);
        _viewModel.SetStatus("单位信息已保存（所有文书与授权展示同步更新）。");
    }

    /// <summary>打开「文书设置」。</summary>
    private async void OnOpenMediationSettings(object? sender, RoutedEventArgs e)
    {
        var window = new MediationTemplateWindow();
        // Load runs before the dialog opens, which returns whether the user saved. The summary is
        // refreshed either way.
        window.Load();
        var saved = await window.ShowDialog<bool>(this);
        RefreshMediationSummary();
        if (saved)
        {
            _viewModel.SetStatus("文书设置已保存（新生成的协议书按新设置输出）。");
        }
    }

    private async void OnResetMediationTemplate(object? sender, RoutedEventArgs e)
    {
        if (!await MessageDialog.ConfirmAsync(
            this, "恢复出厂正文",
            "将把协议正文模板恢复为出厂版本（不影响标题、编号模板、调解单位与交警队）。\n继续吗？",
            "恢复", "取消"))
        {
            return;
        }
        try
        {
            // Resets only the body template; a failure is reported in a dialog, and the summary
            // stays as it was.
            MediationStore.ResetTemplate();
            RefreshMediationSummary();
            _viewModel.SetStatus("协议正文模板已恢复出厂版本。");
        }
        catch (Exception ex)
        {
            await MessageDialog.ShowAsync(this, "恢复出厂正文", "恢复失败：" + ex.Message);
        }
    }

    private async void OnTestPrintStation(object? sender, RoutedEventArgs e)
    {
        // With no station URL the setup dialog opens first, and the test stops if that dialog was
        // not saved.
        if (string.IsNullOrWhiteSpace(_settings.PrintStationUrl))
        {
            var setup = new PrintStationSettingsWindow(_settings);
            await setup.ShowDialog(this);
            RefreshPrintStationSummary();
            if (!setup.Saved)
            {
                return;
            }
        }

        SetPrintStationState("正在连接…");
        try
        {
            // The service is disposed when the method exits. The capabilities list printers, with
            // a "not ready" suffix where needed, and templates as id@version.
            using var service = StationPrintService.Create(_settings);
            var caps = await service.GetCapabilitiesAsync();
            var printers = caps.Printers.Count == 0 ? "没有可用打印机" : string.Join("、", caps.Printers.Select(p => p.Name + (p.Ready ? string.Empty : "（未就绪）")));
            var templates = caps.Templates.Count == 0 ? "没有模板" : string.Join("、", caps.Templates.Select(t => t.TemplateId + "@" + t.Version));
            SetPrintStationState(
                $"连接成功：{caps.StationId} · v{caps.Version}\n打印机：{printers}\n模板：{templates}",
                PrintOkBrush);
        }
        catch (PrintStationException ex)
        {
            // Station errors carry a code shown in brackets. Other exceptions are caught
            // afterwards and show only their message.
            SetPrintStationState("连接失败：[" + ex.Code + "] " + ex.Message, PrintErrorBrush);
        }
        catch (Exception ex)
        {
            SetPrintStationState("连接失败：" + ex.Message, PrintErrorBrush);
        }
    }
}
