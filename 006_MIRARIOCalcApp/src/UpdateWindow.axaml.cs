/*
 * Checks the configured server for a newer release and merges a local environment preflight with
 * the server's own item. It shows the result in the window and enables the apply button only when
 * a release exists and the preflight has no failure. Opening the window runs the check, and the
 * recheck button runs it again. Apply downloads the package, then creates, verifies and prunes
 * backups, and stores an UpdateApplyRequest in PendingRequest before closing. The fields _check
 * and _preflight carry the latest results into OnApply and Fail. _busy keeps the async handlers
 * from overlapping, and one CancellationTokenSource, cancelled on close, stops any check or
 * download still running.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using MIRARIO.Calc.App.Licensing;
using MIRARIO.Calc.App.Services;
using MIRARIO.Calc.App.Services.Styles;
using MIRARIO.Calc.App.Services.Update;

namespace MIRARIO.Calc.App;

/// <summary>
/// 检查更新小窗：拿到「有无新版本」，预检通过才允许点「立即更新」。
///
/// 本窗只负责检查、下载、备份并生成升级请求——绝不覆盖 exe、绝不替换 WWWRoot。
/// 真正的替换在关窗之后完成。
/// </summary>
public partial class UpdateWindow : Window
{
    /// <summary>
    /// Static brushes shared by the state pill, the preflight summary, the row dots and the
    /// messages, so each is built only once.
    /// </summary>
    private static readonly IBrush OkBrush = new SolidColorBrush(Color.Parse("#15803D"));
    private static readonly IBrush WarnBrush = new SolidColorBrush(Color.Parse("#B45309"));
    private static readonly IBrush FailBrush = new SolidColorBrush(Color.Parse("#B91C1C"));
    private static readonly IBrush NoteBrush = new SolidColorBrush(Color.Parse("#4B5563"));
    private static readonly IBrush NeutralBrush = new SolidColorBrush(Color.Parse("#9CA3AF"));

    private readonly AppSettings _settings;
    private readonly string? _databasePath;
    private readonly bool _draftSaved;
    /// <summary>
    /// One token for the window's whole lifetime, shared by the check and the download. OnClosing
    /// cancels it and nothing recreates it, so closing the window ends whatever is still awaiting.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();

    /// <summary>
    /// Results of the most recent check. OnApply reads them instead of checking again, and Fail
    /// uses them to decide whether apply may be re-enabled.
    /// </summary>
    private AppUpdateCheckResult? _check;
    private UpdatePreflightResult? _preflight;
    /// <summary>
    /// Changed only through SetBusy. OnApply and OnRecheck are async void handlers, so this flag is
    /// what stops a second click from starting overlapping work.
    /// </summary>
    private bool _busy;

    /// <summary>用户点了「立即更新」之后要交给退出路径去落地的请求；关窗后由 App 读取。</summary>
    public UpdateApplyRequest? PendingRequest { get; private set; }

    /// <summary>
    /// Delegates with freshly loaded settings, an empty database path and the draft flag set to
    /// true. RunPreflight turns the empty path into null.
    /// </summary>
    public UpdateWindow()
        : this(AppSettings.Load(), string.Empty, true)
    {
    }

    /// <summary>
    /// The UI is reset first so notes, rows and messages from a previous run do not linger. Apply
    /// stays disabled until ApplyOutcome decides.
    /// </summary>
    private async Task RunCheckAsync()
    {
        SetBusy(true);
        HideMessage();
        NotesPanel.IsVisible = false;
        PreflightPanel.IsVisible = false;
        PreflightItems.Children.Clear();
        RecheckButton.IsVisible = false;
        ApplyButton.IsEnabled = false;
        SetPill("检查中", NeutralBrush, "#F3F4F6", "#E5E7EB");
        StatusText.Text = "正在连接服务器…";

        // SafeCheckAsync turns exceptions into a failed result, so the flow still reaches the
        // preflight and its panel is shown even when the server is unreachable.
        var check = await SafeCheckAsync();
        _check = check;

        // The preflight has to run after the check because it attaches an item built from the
        // check result.
        var preflight = RunPreflight(check);
        _preflight = preflight;
        RenderPreflight(preflight);
        ApplyOutcome(check, preflight);

        SetBusy(false);
        // The recheck button is revealed only once a run has finished.
        RecheckButton.IsVisible = true;
    }

    /// <summary>不论出什么错都返回一个可读的结果，绝不把异常甩给 UI 线程。</summary>
    private async Task<AppUpdateCheckResult> SafeCheckAsync()
    {
        try
        {
            // A new client is created for each call from the current server URL. The channel
            // "stable" and architecture "x64" are fixed here.
            var client = new UpdateClient(_settings.ServerBaseUrl);
            var installId = SafeInstallId();
            var version = DocumentStyleSyncService.AppVersion;
            return await client.CheckAsync(version, installId, _settings.RegionCode, "stable", "x64", _cts.Token);
        }
        catch (OperationCanceledException)
        {
            // Reached when the window is closed during the check, because closing cancels _cts.
            return AppUpdateCheckResult.Fail("已取消检查。", "cancelled");
        }
        catch (Exception ex)
        {
            return AppUpdateCheckResult.Fail("检查更新时出错：" + ex.Message, "error");
        }
    }

    /// <summary>
    /// Returns null if the license service fails, so the check still goes ahead without an install
    /// id.
    /// </summary>
    private static string? SafeInstallId()
    {
        try
        {
            return LicenseService.Instance.Device.Thumbprint;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// 本地预检 + 服务端带回的预检意见合并成一张结果单。任一 fail 就禁用「立即更新」。
    /// </summary>
    private UpdatePreflightResult RunPreflight(AppUpdateCheckResult check)
    {
        // A blank database path becomes null rather than being passed on as an empty string.
        var options = new UpdatePreflightOptions
        {
            DatabasePath = string.IsNullOrWhiteSpace(_databasePath) ? null : _databasePath,
            LicenseSnapshot = SafeLicenseSummary(),
            DraftSaved = _draftSaved
        };

        UpdatePreflightResult local;
        try
        {
            local = new UpdatePreflight(options).Run();
        }
        catch (Exception ex)
        {
            // If the local preflight throws, its result is replaced by a single Warn item. Warn
            // does not block, so an internal error still leaves updating possible.
            local = new UpdatePreflightResult();
            local.Attach(new UpdatePreflightItem("internal", "环境检查", UpdatePreflightLevel.Warn,
                "检查时出错：" + ex.Message, "可以继续尝试升级；若反复出错请联系技术支持。"));
        }

        // The server item is attached on both the normal and the exception path, and the complete
        // list is then written to the log.
        local.Attach(UpdatePreflight.ServerItem(check));
        local.WriteToLog();
        return local;
    }

    private static string? SafeLicenseSummary()
    {
        try
        {
            return LicenseService.Instance.State.Summary;
        }
        catch
        {
            // On failure this returns a placeholder text instead of null, so the snapshot is never
            // empty because of an error.
            return "未读取";
        }
    }

    private void RenderPreflight(UpdatePreflightResult preflight)
    {
        PreflightPanel.IsVisible = true;
        PreflightSummaryText.Text = preflight.Summary;
        // Red when the preflight is not Ok; otherwise green with no warnings and amber with one or
        // more.
        PreflightSummaryText.Foreground = preflight.Ok ? preflight.Warnings.Count == 0 ? OkBrush : WarnBrush : FailBrush;
        PreflightItems.Children.Clear();

        foreach (var item in preflight.Items)
        {
            PreflightItems.Children.Add(BuildRow(item));
        }
    }

    private static Control BuildRow(UpdatePreflightItem item)
    {
        // Any level other than Ok, Note or Warn falls to the red brush.
        var brush = item.Level switch
        {
            UpdatePreflightLevel.Ok => OkBrush,
            UpdatePreflightLevel.Note => NoteBrush,
            UpdatePreflightLevel.Warn => WarnBrush,
            _ => FailBrush
        };

        var dot = new Avalonia.Controls.Shapes.Ellipse
        {
            Width = 7,
            Height = 7,
            Margin = new Avalonia.Thickness(0, 6, 9, 0),
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Top,
            Fill = brush
        };

        var texts = new StackPanel();
        texts.Children.Add(new TextBlock { Text = item.Title, FontSize = 12, FontWeight = Avalonia.Media.FontWeight.SemiBold });
        texts.Children.Add(new TextBlock { Text = item.Detail, FontSize = 11.5, LineHeight = 17, TextWrapping = Avalonia.Media.TextWrapping.Wrap, Foreground = NoteBrush, Margin = new Avalonia.Thickness(0, 2, 0, 0) });

        if (!string.IsNullOrEmpty(item.Advice))
        {
            // Advice is tinted with its level's colour, except under Ok, where it stays in the
            // neutral grey.
            var advice = new TextBlock
            {
                Text = item.Advice,
                FontSize = 11.5,
                LineHeight = 17,
                TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                Foreground = item.Level == UpdatePreflightLevel.Ok ? NoteBrush : brush,
                Margin = new Avalonia.Thickness(0, 3, 0, 0)
            };
            texts.Children.Add(advice);
        }

        // The dot takes an Auto column and the texts take the star column, so long details wrap
        // instead of widening the row.
        var row = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
        Grid.SetColumn(dot, 0);
        Grid.SetColumn(texts, 1);
        row.Children.Add(dot);
        row.Children.Add(texts);
        return row;
    }

    /// <summary>
    /// The checks are ordered: a failed check, then no update, then an available update. Only the
    /// last branch can enable apply, and only when the preflight is Ok.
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

        // A successful check that reports an update but carries no release is shown as up to date.
        if (!check.UpdateAvailable || release == null)
        {
            SetPill("已是最新", OkBrush, "#F0FDF4", "#BBF7D0");
            StatusText.Text = string.IsNullOrWhiteSpace(check.Message) ? "当前已是最新版本。" : check.Message;
            ApplyButton.IsEnabled = false;
            return;
        }

        SetPill("有新版本", OkBrush, "#F0FDF4", "#BBF7D0");
        var version = string.IsNullOrWhiteSpace(release.Version) ? "新版本" : release.Version;
        // For example, 52428800 bytes shows as "50.0 MB". A zero or negative size is left out.
        var size = release.Bytes > 0 ? $"（{release.Bytes / 1024.0 / 1024.0:0.0} MB）" : string.Empty;
        StatusText.Text = $"发现新版本 {version}{size}，当前 {DocumentStyleSyncService.AppVersion}。";

        if (!string.IsNullOrWhiteSpace(release.Notes))
        {
            NotesText.Text = release.Notes;
            NotesPanel.IsVisible = true;
        }

        if (!preflight.Ok)
        {
            ApplyButton.IsEnabled = false;
            // If no blocker is named, a generic title is used in the message.
            ShowMessage($"{preflight.FirstBlocker?.Title ?? "环境检查"} 不满足升级条件，请按下方建议处置后点「重新检查」。");
            return;
        }

        ApplyButton.IsEnabled = true;

        if (release.Mandatory)
        {
            // 必须更新的版本不留「跳过」之类的退路，只留关窗这一条最小缓冲。
            CloseButton.Content = "稍后再说";
            StatusText.Text += " 这是必须更新的版本。";
        }

        // ShowMessage always applies the red style, so the amber colours must be set after calling
        // it.
        if (preflight.Warnings.Count > 0)
        {
            ShowMessage($"有 {preflight.Warnings.Count} 项需要留意，可以继续升级。");
            MessageText.Foreground = WarnBrush;
            MessagePanel.Background = new SolidColorBrush(Color.Parse("#FFFBEB"));
            MessagePanel.BorderBrush = new SolidColorBrush(Color.Parse("#FDE68A"));
        }
    }

    private void SetPill(string text, IBrush foreground, string background, string border)
    {
        StatePillText.Text = text;
        StatePillText.Foreground = foreground;
        StatePill.Background = new SolidColorBrush(Color.Parse(background));
        StatePill.BorderBrush = new SolidColorBrush(Color.Parse(border));
    }

    /// <summary>
    /// Always red. Callers wanting another tone restyle the panel afterwards.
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
    /// Clearing busy does not re-enable apply; each caller sets that itself.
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

    private async void OnApply(object? sender, RoutedEventArgs e)
    {
        // Besides the busy flag, the stored results are checked again, so apply cannot proceed on
        // a missing release or a failed preflight.
        if (_busy)
        {
            return;
        }

        var release = _check?.Release;
        if (release == null || _preflight == null || !_preflight.Ok)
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
            // Old staging files are pruned before the new package is downloaded.
            new UpdateStateStore().PruneStaging();

            var verifier = new UpdatePackageVerifier(_settings.ServerBaseUrl);
            // Progress<T> is created on the UI thread, so ReportProgress runs back on that context
            // and can update controls.
            var progress = new Progress<(long received, long total)>(p => ReportProgress(p.received, p.total));
            var download = await verifier.DownloadAsync(release, progress, _cts.Token);
            if (!download.Ok || string.IsNullOrWhiteSpace(download.PackageFile))
            {
                Fail(download.Message);
                return;
            }

            ProgressText.Text = "正在备份案件数据…";
            StatusText.Text = "正在备份案件数据…";
            var backupService = new UpdateBackupService();
            var backup = backupService.Create(new UpdateBackupRequest
            {
                DatabasePath = _databasePath,
                FromVersion = DocumentStyleSyncService.AppVersion,
                ToVersion = release.Version ?? string.Empty
            });
            if (!backup.Ok || string.IsNullOrWhiteSpace(backup.Directory))
            {
                // 备份失败必须中止：没有备份就不允许替换任何一份文件。
                Fail("升级前备份失败：" + (backup.Message ?? "原因未知") + " 未改动任何程序文件，可继续使用。");
                return;
            }

            ProgressText.Text = "正在校验备份完整性…";
            StatusText.Text = "正在校验备份完整性…";
            // The backup is verified before any request is built. A failed verification leaves
            // PendingRequest unset.
            var verify = backupService.Verify(backup.Directory);
            if (!verify.Ok)
            {
                Fail("备份校验不通过，已中止升级（未改动任何程序文件）：" + string.Join("；", verify.Errors));
                return;
            }

            // Pruning comes only after the new backup is verified, so a failed run never trims
            // older backups.
            backupService.PruneBackups(3);

            // Setting this is the only handoff. The current directory is captured now, and
            // Attempts starts at zero.
            PendingRequest = new UpdateApplyRequest
            {
                FromVersion = DocumentStyleSyncService.AppVersion,
                ToVersion = release.Version ?? string.Empty,
                PackageFile = download.PackageFile,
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

            // Every awaited step has already finished, so cancelling _cts in OnClosing affects
            // nothing still pending here.
            Close();
        }
        catch (OperationCanceledException)
        {
            // Reached when the window is closed during the download, since closing cancels the
            // shared token.
            Fail("已取消升级。");
        }
        catch (Exception ex)
        {
            Fail("升级失败：" + ex.Message + " 未改动任何程序文件，可继续使用。");
        }
    }

    private void ReportProgress(long received, long total)
    {
        // With an unknown total, only the megabytes received are shown.
        if (total <= 0)
        {
            ProgressText.Text = $"已下载 {received / 1024.0 / 1024.0:0.0} MB…";
            return;
        }

        // For example, 15728640 of 31457280 bytes gives a ratio of 0.5 and the text "15.0 / 30.0
        // MB（50%）". Clamping stops overshoot past the total.
        var ratio = Math.Clamp(received / (double)total, 0d, 1d);
        DownloadBar.Value = ratio;
        ProgressText.Text = $"已下载 {received / 1024.0 / 1024.0:0.0} / {total / 1024.0 / 1024.0:0.0} MB（{ratio * 100:0}%）";
    }

    private void Fail(string message)
    {
        // Restores the idle state and the original button label. Apply is re-enabled only if the
        // stored check and preflight still allow it.
        SetBusy(false);
        ApplyButton.Content = "立即更新";
        ProgressPanel.IsVisible = false;
        SetPill("未完成", FailBrush, "#FEF2F2", "#FCA5A5");
        StatusText.Text = message;
        ShowMessage(message);
        RecheckButton.IsVisible = true;
        ApplyButton.IsEnabled = _check?.Ok == true && _check.UpdateAvailable && _preflight?.Ok == true;
    }

    private async void OnRecheck(object? sender, RoutedEventArgs e)
    {
        if (_busy)
        {
            return;
        }
        // Runs the same full reset, check and preflight sequence that runs on open.
        await RunCheckAsync();
    }

    private void OnOpenLog(object? sender, RoutedEventArgs e)
    {
        try
        {
            var paths = new UpdatePaths();
            // The folder is created first so the shell can open it even if no update has run yet.
            System.IO.Directory.CreateDirectory(paths.UpdateRoot);
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = paths.UpdateRoot,
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            ShowMessage("打不开更新目录：" + ex.Message);
        }
    }

    private void OnClose(object? sender, RoutedEventArgs e)
    {
        Close();
    }

    private void OnTitleBarPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Only a left-button press starts a window drag.
        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
        {
            BeginMoveDrag(e);
        }
    }

    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            // Escape is marked handled before the window closes.
            e.Handled = true;
            Close();
        }
    }

    private void OnClosing(object? sender, WindowClosingEventArgs e)
    {
        try
        {
            // Any exception from Cancel is swallowed so the close still goes through.
            _cts.Cancel();
        }
        catch
        {
        }
    }

    private async void OnOpened(object? sender, EventArgs e)
    {
        // The window is brought to the front before the check starts automatically.
        Activate();
        await RunCheckAsync();
    }
}
