/*
 * Runs an update dialog that, once shown, asks the update server whether a newer release exists.
 * Where the platform can update itself, it then runs a local environment check and shows each
 * item; otherwise it shows only the release notes and a download entry. The check and preflight
 * results are kept in fields, and the apply handler and the failure path use them to decide
 * whether Apply may be enabled. Applying downloads and verifies the package, creates and re-checks
 * a backup, fills PendingRequest and closes; it does not start the upgrade itself. One
 * cancellation source is cancelled on close, and a busy flag stops repeated clicks.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using MIRARIO.Calc.App.Licensing;
using MIRARIO.Calc.App.Services;
using MIRARIO.Calc.App.Services.Update;
using System.Diagnostics;
using MIRARIO.Calc.App.Services.Styles;

namespace MIRARIO.Calc.App;

/// <summary>
/// 检查更新窗口：展示「环境体检 → 下载 → 备份」全过程，就绪后关闭并交出升级请求。
/// </summary>
public partial class UpdateWindow : Window
{
    /// <summary>
    /// These static brushes are shared by every instance. Ok, Warn and Fail follow preflight levels
    /// and outcomes, Note is used for secondary text and neutral pills, and Neutral is used only by
    /// the pill shown while checking.
    /// </summary>
    private static readonly IBrush OkBrush = new SolidColorBrush(Color.Parse("#15803D"));
    private static readonly IBrush WarnBrush = new SolidColorBrush(Color.Parse("#B45309"));
    private static readonly IBrush FailBrush = new SolidColorBrush(Color.Parse("#B91C1C"));
    private static readonly IBrush NoteBrush = new SolidColorBrush(Color.Parse("#4B5563"));
    private static readonly IBrush NeutralBrush = new SolidColorBrush(Color.Parse("#9CA3AF"));

    private readonly AppSettings _settings;
    private readonly string _databasePath;
    private readonly bool _draftSaved;
    /// <summary>
    /// Both the server check and the package download receive this token, so cancelling it on
    /// Closing aborts whichever of them is running.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// Holds the latest round's server result. OnApply and Fail read it, together with _preflight,
    /// to decide whether applying is allowed.
    /// </summary>
    private AppUpdateCheckResult? _check;
    /// <summary>
    /// Stays null when the platform cannot self-update, and also before the first check finishes.
    /// </summary>
    private UpdatePreflightResult? _preflight;
    /// <summary>
    /// Set through SetBusy while a check or an apply is running. OnApply and OnRecheck return early
    /// while it is true.
    /// </summary>
    private bool _busy;

    /// <summary>升级就绪后，由 MainWindow 关闭前消费。</summary>
    public UpdateApplyRequest? PendingRequest { get; private set; }

    /// <summary>
    /// Loads settings itself and passes an empty database path. RunPreflight turns that empty path
    /// into a null DatabasePath.
    /// </summary>
    public UpdateWindow()
        : this(AppSettings.Load(), string.Empty, draftSaved: true) { }

    public UpdateWindow(AppSettings settings, string databasePath, bool draftSaved = true)
    {
        InitializeComponent();

        // Null settings throw at once. A null database path is normalised to an empty string, so
        // later string checks need no null test.
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
        _databasePath = databasePath ?? string.Empty;
        _draftSaved = draftSaved;

        CurrentVersionText.Text = "当前版本 " + DocumentStyleSyncService.AppVersion;
        Title = UpdatePlatform.EntryText;
        HeaderText.Text = UpdatePlatform.EntryText;
        ApplyButton.Content = UpdatePlatform.ApplyText;
        // The log button appears only where self-update is possible, the same condition under
        // which RunCheckAsync runs the preflight.
        LogButton.IsVisible = UpdatePlatform.CanSelfUpdate;
        KeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape)
            {
                e.Handled = true;
                Close();
            }
        };
        // Cancelling here stops a pending check or download. Any exception from Cancel is
        // swallowed, so closing cannot fail at this step.
        Closing += (_, _) =>
        {
            try { _cts.Cancel(); } catch { }
        };
        // The check starts only after the window is shown, so its busy state is visible during the
        // network call.
        Opened += async (_, _) =>
        {
            Activate();
            await RunCheckAsync();
        };
    }

    // ---------------------------------------------------------------- 检查

    private async Task RunCheckAsync()
    {
        // Going busy first disables Recheck, Close, Log and Apply, so no second action can start
        // while this round is in flight.
        SetBusy(true);
        HideMessage();
        NotesPanel.IsVisible = false;
        // 重新检查时先清掉上一轮的体检结果，避免旧信息残留在界面上。
        PreflightPanel.IsVisible = false;
        PreflightItems.Children.Clear();
        RecheckButton.IsVisible = false;
        ApplyButton.IsEnabled = false;
        SetPill("检查中", NeutralBrush, "#F3F4F6", "#E5E7EB");
        StatusText.Text = "正在连接服务器…";

        // SafeCheckAsync does not throw. Failures and cancellation come back as a failed result,
        // so the branches below always receive a value.
        _check = await SafeCheckAsync();

        if (UpdatePlatform.CanSelfUpdate)
        {
            // 体检放在下载之前，把「一定会失败」的情况先挡住。
            var preflight = RunPreflight(_check);
            _preflight = preflight;
            RenderPreflight(preflight);
            ApplyOutcome(_check, preflight);
        }
        else
        {
            // 不能自动升级时，只展示最新版本的说明和下载入口。
            _preflight = null;
            PreflightPanel.IsVisible = false;
            ApplyOutcomeManualInstall(_check);
        }

        // Busy is cleared only after the outcome has set ApplyButton.IsEnabled. SetBusy(false)
        // leaves that button alone, so the outcome's choice stands.
        SetBusy(false);
        RecheckButton.IsVisible = true;
    }

    private async Task<AppUpdateCheckResult> SafeCheckAsync()
    {
        try
        {
            // A new client is built for each check from the configured server URL. The channel is
            // fixed to "stable", and the architecture falls back to x64 when CurrentArch returns
            // null.
            var client = new UpdateClient(_settings.ServerBaseUrl);
            var installId = SafeInstallId();
            return await client.CheckAsync(
                DocumentStyleSyncService.AppVersion,
                installId,
                _settings.RegionCode,
                "stable",
                UpdateClient.CurrentArch() ?? "x64",
                UpdateClient.CurrentOs(),
                _cts.Token);
        }
        catch (OperationCanceledException)
        {
            // Cancellation, for example from closing the window, gets the "cancelled" code. Every
            // other exception gets the "error" code along with its message.
            return AppUpdateCheckResult.Fail("已取消检查。", "cancelled");
        }
        catch (Exception ex)
        {
            return AppUpdateCheckResult.Fail("检查更新时出错：" + ex.Message, "error");
        }
    }

    private static string? SafeInstallId()
    {
        try
        {
            // Any failure reading the device thumbprint yields null, so a licensing problem does
            // not stop the update check.
            return LicenseService.Instance.Device.Thumbprint;
        }
        catch
        {
            return null;
        }
    }

    // ---------------------------------------------------------------- 体检

    /// <summary>
    /// 本地环境体检：数据库、授权状态、有无案件未保存，
    /// 并把服务器是否放行并入同一份结果。
    /// </summary>
    private UpdatePreflightResult RunPreflight(AppUpdateCheckResult check)
    {
        // A blank database path becomes null in the options. The license summary falls back to a
        // placeholder text when it cannot be read.
        var options = new UpdatePreflightOptions
        {
            DatabasePath = string.IsNullOrWhiteSpace(_databasePath) ? null : _databasePath,
            LicenseSnapshot = SafeLicenseSummary(),
            DraftSaved = _draftSaved
        };

        UpdatePreflightResult result;
        try
        {
            result = new UpdatePreflight(options).Run();
        }
        catch (Exception ex)
        {
            // If the preflight itself throws, a fresh result is used instead, holding one
            // Warn-level item that carries the exception message.
            result = new UpdatePreflightResult();
            result.Attach(new UpdatePreflightItem(
                "internal",
                "环境检查",
                UpdatePreflightLevel.Warn,
                "检查时出错：" + ex.Message,
                "可以继续尝试升级；若反复出错请联系技术支持。"));
        }

        // 把「服务器那边放不放行」也并入同一份体检。
        result.Attach(UpdatePreflight.ServerItem(check));

        // 记到升级日志，出问题时现场可查。
        result.WriteToLog();
        // The result from either path arrives here with the server verdict attached and already
        // written to the update log.
        return result;
    }

    private static string SafeLicenseSummary()
    {
        try
        {
            return LicenseService.Instance.State.Summary;
        }
        catch
        {
            return "未读取";
        }
    }

    /// <summary>
    /// The summary is coloured with FailBrush when the preflight fails. A passing preflight gets
    /// OkBrush when there are no warnings and WarnBrush when there is at least one.
    /// </summary>
    private void RenderPreflight(UpdatePreflightResult preflight)
    {
        PreflightPanel.IsVisible = true;
        PreflightSummaryText.Text = preflight.Summary;
        PreflightSummaryText.Foreground = preflight.Ok
            ? preflight.Warnings.Count == 0 ? OkBrush : WarnBrush
            : FailBrush;

        // Old rows are cleared first, so a recheck replaces the list instead of appending to it.
        PreflightItems.Children.Clear();
        foreach (var item in preflight.Items)
        {
            PreflightItems.Children.Add(BuildRow(item));
        }
    }

    private static Control BuildRow(UpdatePreflightItem item)
    {
        // Any level other than Ok, Note or Warn falls into the default arm and is drawn with
        // FailBrush.
        var brush = item.Level switch
        {
            UpdatePreflightLevel.Ok => OkBrush,
            UpdatePreflightLevel.Note => NoteBrush,
            UpdatePreflightLevel.Warn => WarnBrush,
            _ => FailBrush
        };

        // 左侧小圆点 + 标题/说明/建议。
        var dot = new Avalonia.Controls.Shapes.Ellipse
        {
            Width = 7,
            Height = 7,
            Margin = new Thickness(0, 6, 9, 0),
            VerticalAlignment = VerticalAlignment.Top,
            Fill = brush
        };

        var text = new StackPanel();
        text.Children.Add(new TextBlock
        {
            Text = item.Title,
            FontSize = 12,
            FontWeight = FontWeight.SemiBold
        });
        text.Children.Add(new TextBlock
        {
            Text = item.Detail,
            FontSize = 11.5,
            LineHeight = 17,
            TextWrapping = TextWrapping.Wrap,
            Foreground = NoteBrush,
            Margin = new Thickness(0, 2, 0, 0)
        });
        // The advice line is added only when it is non-empty. Ok items show it in NoteBrush, and
        // every other level shows it in the level's own brush.
        if (!string.IsNullOrEmpty(item.Advice))
        {
            text.Children.Add(new TextBlock
            {
                Text = item.Advice,
                FontSize = 11.5,
                LineHeight = 17,
                TextWrapping = TextWrapping.Wrap,
                Foreground = item.Level == UpdatePreflightLevel.Ok ? NoteBrush : brush,
                Margin = new Thickness(0, 3, 0, 0)
            });
        }

        // The Auto column sizes to the dot (7 wide plus a 9 right margin). The star column gives
        // the text the remaining width, so it can wrap.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
        Grid.SetColumn(dot, 0);
        Grid.SetColumn(text, 1);
        grid.Children.Add(dot);
        grid.Children.Add(text);
        return grid;
    }

    /// <summary>
    /// Used when the platform cannot self-update, so no preflight is involved. Enabling Apply here
    /// makes OnApply open the download page instead of downloading.
    /// </summary>
    private void ApplyOutcomeManualInstall(AppUpdateCheckResult check)
    {
        var release = check.Release;

        if (!check.Ok)
        {
            SetPill("稍后再试", WarnBrush, "#FFFBEB", "#FDE68A");
            StatusText.Text = check.Message;
            ShowMessage(check.Message);
            ApplyButton.IsEnabled = false;
            return;
        }

        if (!check.UpdateAvailable || release is null)
        {
            SetPill("已是最新", OkBrush, "#F0FDF4", "#BBF7D0");
            StatusText.Text = string.IsNullOrWhiteSpace(check.Message)
                ? "当前已是最新版本。"
                : check.Message;
            ApplyButton.IsEnabled = false;
            return;
        }

        SetPill("有新版本", OkBrush, "#F0FDF4", "#BBF7D0");
        var version = string.IsNullOrWhiteSpace(release.Version) ? "新版本" : release.Version;
        // Converts bytes to megabytes with one decimal. For example, 15728640 bytes gives 15728640
        // / 1024 / 1024 = 15.0, shown as "（15.0 MB）". A size of zero or less drops this part.
        var sizeText = release.Bytes > 0 ? "（" + (release.Bytes / 1024.0 / 1024.0).ToString("0.0") + " MB）" : string.Empty;
        StatusText.Text = $"发现新版本 {version}{sizeText}，当前 {DocumentStyleSyncService.AppVersion}。";

        if (!string.IsNullOrWhiteSpace(release.Notes))
        {
            NotesText.Text = release.Notes;
            NotesPanel.IsVisible = true;
        }

        ApplyButton.IsEnabled = true;
        // ShowMessage applies error styling, so the following lines restyle the panel as a neutral
        // note for the install hint.
        ShowMessage(UpdatePlatform.ManualInstallHint);
        MessageText.Foreground = NoteBrush;
        MessagePanel.Background = new SolidColorBrush(Color.Parse("#F8F9FB"));
        MessagePanel.BorderBrush = new SolidColorBrush(Color.Parse("#E5E7EB"));

        // A mandatory release only relabels the close button and adds a sentence; the window can
        // still be closed.
        if (release.Mandatory)
        {
            CloseButton.Content = "稍后再说";
            StatusText.Text += " 这是必须更新的版本。";
        }
    }

    /// <summary>
    /// This is the self-update variant. It handles the server result the same way as the manual
    /// variant, and then the preflight decides whether Apply is enabled.
    /// </summary>
    private void ApplyOutcome(AppUpdateCheckResult check, UpdatePreflightResult preflight)
    {
        var release = check.Release;

        if (!check.Ok)
        {
            SetPill("稍后再试", WarnBrush, "#FFFBEB", "#FDE68A");
            StatusText.Text = check.Message;
            ShowMessage(check.Message);
            ApplyButton.IsEnabled = false;
            return;
        }

        if (!check.UpdateAvailable || release is null)
        {
            SetPill("已是最新", OkBrush, "#F0FDF4", "#BBF7D0");
            StatusText.Text = string.IsNullOrWhiteSpace(check.Message)
                ? "当前已是最新版本。"
                : check.Message;
            ApplyButton.IsEnabled = false;
            return;
        }

        SetPill("有新版本", OkBrush, "#F0FDF4", "#BBF7D0");
        var version = string.IsNullOrWhiteSpace(release.Version) ? "新版本" : release.Version;
        var sizeText = release.Bytes > 0 ? "（" + (release.Bytes / 1024.0 / 1024.0).ToString("0.0") + " MB）" : string.Empty;
        StatusText.Text = $"发现新版本 {version}{sizeText}，当前 {DocumentStyleSyncService.AppVersion}。";

        if (!string.IsNullOrWhiteSpace(release.Notes))
        {
            NotesText.Text = release.Notes;
            NotesPanel.IsVisible = true;
        }

        if (!preflight.Ok)
        {
            // 体检硬失败：直说不满足的条件。
            ApplyButton.IsEnabled = false;
            // FirstBlocker may be null; in that case the generic "environment check" title is
            // named instead.
            ShowMessage((preflight.FirstBlocker?.Title ?? "环境检查") + " 不满足升级条件，请按下方建议处置后点「重新检查」。");
            return;
        }

        ApplyButton.IsEnabled = true;
        if (release.Mandatory)
        {
            CloseButton.Content = "稍后再说";
            StatusText.Text += " 这是必须更新的版本。";
        }

        // Warnings do not disable Apply. The message is restyled with warning colours, overriding
        // the error colours that ShowMessage set.
        if (preflight.Warnings.Count > 0)
        {
            ShowMessage("有 " + preflight.Warnings.Count + " 项需要留意，可以继续升级。");
            MessageText.Foreground = WarnBrush;
            MessagePanel.Background = new SolidColorBrush(Color.Parse("#FFFBEB"));
            MessagePanel.BorderBrush = new SolidColorBrush(Color.Parse("#FDE68A"));
        }
    }

    /// <summary>
    /// Background and border are parsed from hex strings on every call, so each pill change creates
    /// new brushes.
    /// </summary>
    private void SetPill(string text, IBrush foreground, string background, string border)
    {
        StatePillText.Text = text;
        StatePillText.Foreground = foreground;
        StatePill.Background = new SolidColorBrush(Color.Parse(background));
        StatePill.BorderBrush = new SolidColorBrush(Color.Parse(border));
    }

    /// <summary>
    /// Always applies error styling and makes the panel visible. Callers that want a neutral or
    /// warning look restyle it after calling.
    /// </summary>
    private void ShowMessage(string message)
    {
        MessageText.Text = message;
        MessageText.Foreground = FailBrush;
        MessagePanel.Background = new SolidColorBrush(Color.Parse("#FEF2F2"));
        MessagePanel.BorderBrush = new SolidColorBrush(Color.Parse("#FCA5A5"));
        MessagePanel.IsVisible = true;
    }

    private void HideMessage()
    {
        MessagePanel.IsVisible = false;
        MessageText.Text = string.Empty;
    }

    /// <summary>
    /// Apply is disabled only when going busy. On release it is left for the outcome methods or
    /// Fail to decide.
    /// </summary>
    private void SetBusy(bool busy)
    {
        _busy = busy;
        RecheckButton.IsEnabled = !busy;
        CloseButton.IsEnabled = !busy;
        LogButton.IsEnabled = !busy;
        if (busy)
        {
            ApplyButton.IsEnabled = false;
        }
    }

    // ---------------------------------------------------------------- 升级

    private async void OnApply(object? sender, RoutedEventArgs e)
    {
        // Ignores clicks while a check or another apply is running.
        if (_busy)
        {
            return;
        }

        // Without self-update, the button works only as a link to the download page.
        if (!UpdatePlatform.CanSelfUpdate)
        {
            OpenDownloadPage();
            return;
        }

        // Re-checks the stored results instead of relying on the button state. A missing release,
        // a missing preflight or a failed preflight stops here before anything is downloaded.
        if (_check?.Release is null || _preflight is null || !_preflight.Ok)
        {
            ShowMessage("升级条件不满足，请按下方建议处置后点「重新检查」。");
            return;
        }

        SetBusy(true);
        HideMessage();
        ApplyButton.IsEnabled = false;
        ApplyButton.Content = "升级中…";
        ProgressPanel.IsVisible = true;
        DownloadBar.Value = 0;
        ProgressText.Text = "正在下载升级包…";
        StatusText.Text = "正在下载升级包…";
        SetPill("下载中", NoteBrush, "#F3F4F6", "#E5E7EB");

        try
        {
            // 1. 先清磁盘上的旧升级产物。
            var state = new UpdateStateStore();
            // Leftover staging output on disk is pruned before the new download starts.
            state.PruneStaging();

            // 2. 下载并校验升级包。
            var verifier = new UpdatePackageVerifier(_settings.ServerBaseUrl);
            // A Progress created on the UI thread posts its callbacks back to that thread, so
            // ReportProgress can update the controls directly.
            var progress = new Progress<(long Received, long Total)>(p => ReportProgress(p.Received, p.Total));
            var result = await verifier.DownloadAsync(_check.Release, progress, _cts.Token);
            // A download that reports success but names no package file is also treated as a
            // failure.
            if (!result.Ok || string.IsNullOrWhiteSpace(result.PackageFile))
            {
                Fail(result.Message);
                return;
            }

            // 3. 创建升级前备份。
            ProgressText.Text = "正在备份案件数据…";
            StatusText.Text = "正在备份案件数据…";

            var backupService = new UpdateBackupService();
            // The backup is made only after a verified download. ToVersion becomes an empty string
            // when the release has no version.
            var backup = backupService.Create(new UpdateBackupRequest
            {
                DatabasePath = _databasePath,
                FromVersion = DocumentStyleSyncService.AppVersion,
                ToVersion = _check.Release.Version ?? string.Empty
            });
            if (!backup.Ok || string.IsNullOrWhiteSpace(backup.Directory))
            {
                Fail("升级前备份失败：" + (backup.Message ?? "原因未知") + " 未改动任何程序文件，可继续使用。");
                return;
            }

            // 4. 回读校验备份。
            ProgressText.Text = "正在校验备份完整性…";
            StatusText.Text = "正在校验备份完整性…";
            // The backup is read back and checked before anything is handed off. Its errors are
            // joined with full-width semicolons into the failure message.
            var verify = backupService.Verify(backup.Directory);
            if (!verify.Ok)
            {
                Fail("备份校验不通过，已中止升级（未改动任何程序文件）："
                    + string.Join("；", verify.Errors));
                return;
            }

            // 顺手清理旧备份，只保留最近几次。
            backupService.PruneBackups(UpdatePaths.BackupKeep);

            // PendingRequest is set only after the download, the backup and its verification have
            // all passed, so a non-null value means each step succeeded. Attempts starts at zero,
            // and WorkingDirectory records the process's current directory.
            PendingRequest = new UpdateApplyRequest
            {
                FromVersion = DocumentStyleSyncService.AppVersion,
                ToVersion = _check.Release.Version ?? string.Empty,
                PackageFile = result.PackageFile,
                DatabasePath = _databasePath,
                BackupDirectory = backup.Directory,
                BackupId = backup.BackupId,
                StationRoot = backupService.StationRoot,
                AppRoot = backupService.AppRoot,
                WorkingDirectory = Environment.CurrentDirectory,
                Attempts = 0
            };

            ProgressText.Text = "升级包已就绪，程序即将关闭并完成升级…";
            StatusText.Text = "升级包已就绪，程序即将关闭并完成升级…";
            SetPill("准备重启", NoteBrush, "#F3F4F6", "#E5E7EB");

            // 5. 不在这里启动升级器，只关闭窗口。
            Close();
        }
        catch (OperationCanceledException)
        {
            // Closing the window cancels _cts, and that cancellation ends up here.
            Fail("已取消升级。");
        }
        catch (Exception ex)
        {
            Fail("升级失败：" + ex.Message + " 未改动任何程序文件，可继续使用。");
        }
    }

    private void ReportProgress(long received, long total)
    {
        // When the total is unknown (zero or less), only the received megabytes are shown and the
        // bar keeps its value.
        if (total <= 0)
        {
            ProgressText.Text = $"已下载 {received / 1024.0 / 1024.0:0.0} MB…";
            return;
        }

        // For example, 5242880 of 20971520 bytes gives a fraction of 0.25, shown as "5.0 / 20.0
        // MB（25%）". The clamp keeps the fraction between 0 and 1.
        var fraction = Math.Clamp((double)received / total, 0, 1);
        DownloadBar.Value = fraction;
        ProgressText.Text = $"已下载 {received / 1024.0 / 1024.0:0.0} / {total / 1024.0 / 1024.0:0.0} MB（{fraction * 100:0}%）";
    }

    /// <summary>
    /// Returns the window to idle after an apply error. Recheck is shown again and the Apply label
    /// is restored.
    /// </summary>
    private void Fail(string message)
    {
        SetBusy(false);
        ApplyButton.Content = UpdatePlatform.ApplyText;
        ProgressPanel.IsVisible = false;
        SetPill("未完成", FailBrush, "#FEF2F2", "#FCA5A5");
        StatusText.Text = message;
        ShowMessage(message);
        RecheckButton.IsVisible = true;
        // Apply is re-enabled only if the last check succeeded with an update available and the
        // preflight passed, so the user can retry without rechecking.
        ApplyButton.IsEnabled = _check?.Ok == true && _check.UpdateAvailable && _preflight?.Ok == true;
    }

    // ---------------------------------------------------------------- 其它操作

    private async void OnRecheck(object? sender, RoutedEventArgs e)
    {
        // Ignores the click while busy, so two checks never overlap.
        if (_busy)
        {
            return;
        }

        await RunCheckAsync();
    }

    private void OnOpenLog(object? sender, RoutedEventArgs e)
    {
        try
        {
            // The update directory is created first, so the shell has a folder to open even before
            // any update has run.
            var root = new UpdatePaths().UpdateRoot;
            Directory.CreateDirectory(root);
            using var process = new Process();
            process.StartInfo = new ProcessStartInfo
            {
                FileName = root,
                UseShellExecute = true
            };
            process.Start();
        }
        catch (Exception ex)
        {
            ShowMessage("打不开更新目录：" + ex.Message);
        }
    }

    private void OpenDownloadPage()
    {
        try
        {
            // Opens the download page through the shell. If that throws, the page location is
            // written into the message panel instead.
            Process.Start(new ProcessStartInfo
            {
                FileName = "https://www.melsarel.com/",
                UseShellExecute = true
            });
        }
        catch (Exception)
        {
            MessageText.Text = "未能自动打开浏览器，请手动访问：https://www.melsarel.com/";
            // The panel is styled directly here because ShowMessage would force error colours onto
            // this neutral hint.
            MessageText.Foreground = NoteBrush;
            MessagePanel.Background = new SolidColorBrush(Color.Parse("#F8F9FB"));
            MessagePanel.BorderBrush = new SolidColorBrush(Color.Parse("#E5E7EB"));
            MessagePanel.IsVisible = true;
        }
    }

    private void OnClose(object? sender, RoutedEventArgs e)
    {
        Close();
    }

    private void OnTitleBarPointerPressed(object? sender, Avalonia.Input.PointerPressedEventArgs e)
    {
        // Only a left-button press starts a window drag, which lets the custom title bar move the
        // window.
        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
        {
            BeginMoveDrag(e);
        }
    }
}
