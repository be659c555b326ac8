/*
 * Activation window in which the user either types a 20-character license code into five
 * 4-character boxes or gets one by polling a server while a phone scans a QR code that carries the
 * machine code and a session id. Typed or pasted text passes through CrockfordBase32.Normalize.
 * Once all 20 characters are present, OfflineLicenseCode decodes them so the user can check the
 * edition and expiry before activating. Both manual and polled activation go through the shared
 * LicenseService, and LoadState then re-reads its state, updates the labels and raises
 * LicenseChanged. Polling runs on a DispatcherTimer, and _pollInFlight keeps ticks from
 * overlapping a request that is still awaiting.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using MIRARIO.Calc.App.Licensing;
using MIRARIO.Calc.App.Services;

namespace MIRARIO.Calc.App
{
    /// <summary>
    /// 授权激活窗口：一机一码 + 5×4 码段输入 + 联网获取授权码 + 授权状态 + 续费二维码。
    /// </summary>
    /// <remarks>
    /// 授权码段输入：键入满 4 位自动跳到下一段，空段按退格回退到上一段；
    /// 粘贴时按 5 组×4 位依次填入，底部预览立即解析并展示所对应的版本/到期日。
    ///
    /// 联网获取：机器码 + 会话 sid 轮询服务器，取得授权码后自动填入并激活。
    /// </remarks>
    public partial class LicenseWindow : Window
    {
        private static readonly IBrush SuccessBrush = new SolidColorBrush(Color.Parse("#15803D"));
        private static readonly IBrush ErrorBrush = new SolidColorBrush(Color.Parse("#DC2626"));
        private static readonly IBrush NeutralBrush = new SolidColorBrush(Color.Parse("#4B5563"));

        /// <summary>
        /// Shared singleton; license state, hardware code, device identity and cached code are all
        /// read through it.
        /// </summary>
        private readonly LicenseService _service;
        private readonly ActivationClient _client;
        private readonly DispatcherTimer _pollTimer;
        /// <summary>
        /// Normal poll rate; StartPolling and any non-throttling error reset the timer to it.
        /// </summary>
        private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(5);
        /// <summary>
        /// Used only after the server answers too_many; the timer keeps running at this slower
        /// rate.
        /// </summary>
        private static readonly TimeSpan BackoffInterval = TimeSpan.FromSeconds(60);

        /// <summary>
        /// Session id sent with every poll and embedded in the QR image; when it is replaced,
        /// RefreshQrCode must run so the two stay matched.
        /// </summary>
        private string _sid;
        /// <summary>
        /// Assigning box.Text from code raises TextChanged again; while this is true
        /// OnGroupTextChanged returns at once, so FillCode fills boxes without auto-advancing
        /// focus.
        /// </summary>
        private bool _suppressTextChange;
        /// <summary>
        /// True from the start of PollOnceAsync until its finally block, so at most one request is
        /// outstanding.
        /// </summary>
        private bool _pollInFlight;
        /// <summary>
        /// Decides whether the fetch button starts or stops polling; StartPolling and StopPolling
        /// keep it in step with the timer.
        /// </summary>
        private bool _polling;

        /// <summary>无参构造函数，供 XAML 直接实例化使用。</summary>
        public LicenseWindow() : this(null)
        {
        }

        /// <summary>
        /// A null serverBaseUrl falls back to the service's configured address; promoteTrial only
        /// changes the QR hint text.
        /// </summary>
        public LicenseWindow(string serverBaseUrl, bool promoteTrial = false)
        {
            InitializeComponent();
            _service = LicenseService.Instance;
            _client = new ActivationClient(serverBaseUrl ?? _service.ServerBaseUrl);
            // Each window gets a fresh session id.
            _sid = LicenseService.CreateSessionId();

            foreach (var group in Groups)
            {
                group.TextChanged += OnGroupTextChanged;
                group.KeyDown += OnGroupKeyDown;
            }

            _pollTimer = new DispatcherTimer { Interval = PollInterval };
            _pollTimer.Tick += async (_, _) => await PollOnceAsync();
            // Stops the timer when the window closes so ticks no longer reach the server.
            Closed += (_, _) => StopPolling();

            RefreshQrCode();
            LoadState();

            if (_service.State.Status != LicenseStatus.Active)
            {
                // Any status other than Active starts polling at once, so a purchase finished on
                // the phone activates without a click.
                StartPolling();
            }
            else
            {
                // Fire-and-forget; the heartbeat result is discarded here.
                _ = _service.TryHeartbeatAsync();
            }

            // Opened from the trial offer: the QR is the way to claim the free trial.
            if (promoteTrial)
            {
                // Must come after RefreshQrCode, which sets QrHint itself and would overwrite this
                // text.
                QrHint.Text = "免费领取试用：手机扫码进入小程序领取，领取后会自动激活，不需手动输入授权码。";
            }
        }

        /// <summary>授权状态刷新后触发，供宿主订阅。</summary>
        public event EventHandler<LicenseState> LicenseChanged;

        /// <summary>
        /// Builds a new array on each access; its order defines code order, and Array.IndexOf finds
        /// a box by reference.
        /// </summary>
        private TextBox[] Groups => new[] { Group1, Group2, Group3, Group4, Group5 };

        private void OnGroupTextChanged(object sender, TextChangedEventArgs e)
        {
            if (_suppressTextChange || !(sender is TextBox box))
            {
                return;
            }

            _suppressTextChange = true;
            try
            {
                // The normalized text is cut to 4 characters, so extra characters typed into a
                // full box are dropped and do not carry over into the next box.
                var normalized = CrockfordBase32.Normalize(box.Text);
                if (normalized.Length > 4)
                {
                    normalized = normalized.Substring(0, 4);
                }

                // Writes back only when normalization changed something; that write re-raises
                // TextChanged, which the flag swallows.
                if (normalized != box.Text)
                {
                    box.Text = normalized;
                }

                // 键入满 4 位自动跳到下一段
                if (normalized.Length == 4)
                {
                    var index = Array.IndexOf(Groups, box);
                    // The last box has no successor, so focus stays there.
                    if (index >= 0 && index < Groups.Length - 1)
                    {
                        Groups[index + 1].Focus();
                    }
                }
            }
            finally
            {
                _suppressTextChange = false;
            }

            // Runs outside the suppressed block after every user edit.
            UpdatePreview();
        }

        private void OnGroupKeyDown(object sender, KeyEventArgs e)
        {
            // 空段按退格时跳回上一段尾部
            if (e.Key != Key.Back || !(sender is TextBox box) || box.Text?.Length > 0)
            {
                return;
            }

            var index = Array.IndexOf(Groups, box);
            if (index > 0)
            {
                var previous = Groups[index - 1];
                previous.Focus();
                // Puts the caret at the end so the next Back deletes the previous group's last
                // character; Handled stops further processing of this key.
                previous.CaretIndex = previous.Text?.Length ?? 0;
                e.Handled = true;
            }
        }

        /// <summary>把 5 组输入拼成 20 位授权码。</summary>
        private string BuildCode()
        {
            // The result is shorter than 20 while any group is incomplete, so callers check the
            // length.
            return string.Concat(Groups.Select(g => CrockfordBase32.Normalize(g.Text)));
        }

        /// <summary>按任意长度文本回填到 5 组输入框（用于粘贴与外部带入）。</summary>
        private void FillCode(string raw)
        {
            // Example: 10 normalized characters fill groups as 4, 4 and 2 characters and leave the
            // last two empty; input beyond 20 characters is dropped.
            var normalized = CrockfordBase32.Normalize(raw);
            if (normalized.Length > 20)
            {
                normalized = normalized.Substring(0, 20);
            }

            // Suppression keeps focus from jumping box to box, and the preview is updated once at
            // the end.
            _suppressTextChange = true;
            try
            {
                for (var i = 0; i < Groups.Length; i++)
                {
                    var start = i * 4;
                    Groups[i].Text = start + 4 <= normalized.Length
                        ? normalized.Substring(start, 4)
                        : start < normalized.Length ? normalized.Substring(start) : string.Empty;
                }
            }
            finally
            {
                _suppressTextChange = false;
            }

            UpdatePreview();
        }

        private void UpdatePreview()
        {
            var code = BuildCode();
            if (code.Length < 20)
            {
                CodePreview.Text = "输入完整授权码后，这里会显示该码对应的版本与到期时间，便于核对。";
                CodePreview.Foreground = NeutralBrush;
                return;
            }

            // Only decodes the code for display; nothing is activated here.
            if (OfflineLicenseCode.TryReadPayload(code, out var payload))
            {
                CodePreview.Text = $"该码对应：{payload.DisplayText}";
                CodePreview.Foreground = NeutralBrush;
            }
            else
            {
                CodePreview.Text = "授权码格式不正确，请核对后再试。";
                CodePreview.Foreground = ErrorBrush;
            }
        }

        private async void OnPasteCode(object sender, RoutedEventArgs e)
        {
            try
            {
                // A missing clipboard is treated as empty; read failures fall to the catch.
                var text = Clipboard == null ? null : await Clipboard.TryGetTextAsync();
                if (string.IsNullOrWhiteSpace(text))
                {
                    return;
                }

                FillCode(text);
                ShowMessage("已粘贴授权码，请核对下方解析结果后点击「激活并绑定设备」。", NeutralBrush);
            }
            catch
            {
                ShowMessage("读取剪贴板失败，请手动输入。", ErrorBrush);
            }
        }

        private async void OnCopyMachineCode(object sender, RoutedEventArgs e)
        {
            try
            {
                if (Clipboard != null)
                {
                    // Copies the display form of the machine code, not the raw MachineCode used
                    // for polling.
                    await Clipboard.SetTextAsync(_service.Hardware.DisplayCode);
                }

                ShowMessage("机器码已复制。", SuccessBrush);
            }
            catch
            {
                ShowMessage("复制失败，请手动记录机器码。", ErrorBrush);
            }
        }

        private async void OnActivate(object sender, RoutedEventArgs e)
        {
            var code = BuildCode();
            if (code.Length < 20)
            {
                ShowMessage("请输入完整的 20 位授权码（5 组，每组 4 位）。", ErrorBrush);
                return;
            }

            // Manual activation has no license id; the polling path passes result.LicenseId.
            var success = _service.TryActivate(code, out var message, null);
            ShowMessage(message, success ? SuccessBrush : ErrorBrush);
            // Runs on either outcome so the labels reflect whatever the service now holds.
            LoadState();
            if (success)
            {
                StopPolling();
            }

            await System.Threading.Tasks.Task.CompletedTask;
        }

        private void OnRefreshState(object sender, RoutedEventArgs e)
        {
            LoadState();
            // Reads the status after LoadState has refreshed it.
            ShowMessage($"已刷新：{_service.State.StatusText}。", NeutralBrush);
        }

        private async void OnClearLicense(object sender, RoutedEventArgs e)
        {
            var confirmed = await ConfirmAsync(
                "清除本机授权",
                "将清除本机的授权缓存（%APPDATA%\\MIRARIO.Calc\\v5）。\n" +
                "案件数据不会被删除。\n\n确定继续吗？");
            if (!confirmed)
            {
                return;
            }

            // FillCode with an empty string clears all five boxes and resets the preview before
            // LoadState redraws the status.
            _service.Deactivate();
            FillCode(string.Empty);
            LoadState();
            ShowMessage("已清除本机授权，可重新输入授权码激活。", NeutralBrush);
        }

        /// <summary>联网获取授权码按钮：开始/停止轮询。</summary>
        private void OnFetchOnline(object sender, RoutedEventArgs e)
        {
            if (_polling)
            {
                StopPolling();
                NetText.Text = "已停止自动获取，请手动输入授权码。";
                return;
            }

            StartPolling();
        }

        private void StartPolling()
        {
            _polling = true;
            // Undoes any earlier 60-second backoff.
            _pollTimer.Interval = PollInterval;
            FetchButton.Content = "停止自动获取";
            NetText.Text = $"正在等待手机端…（{_client.BaseUrl}）";
            _pollTimer.Start();
            // Polls immediately instead of waiting one interval.
            _ = PollOnceAsync();
        }

        private async Task PollOnceAsync()
        {
            // A tick arriving while the previous request is still awaiting is skipped instead of
            // queued.
            if (_pollInFlight)
            {
                return;
            }

            _pollInFlight = true;
            try
            {
                var result = await _client.PollAsync(
                    _sid,
                    _service.Hardware.MachineCode,
                    _service.Device.Thumbprint,
                    _service.Device.X,
                    _service.Device.Y);

                if (!result.Ok)
                {
                    if (result.ErrorCode == "too_many")
                    {
                        _pollTimer.Interval = BackoffInterval;
                        NetText.Text = "服务器请求过于频繁，已改为 60 秒后自动重试（也可手动输入授权码）。";
                        return;
                    }

                    // 其他错误：恢复常规轮询频率
                    _pollTimer.Interval = PollInterval;

                    if (result.ErrorCode == "sid_expired")
                    {
                        // A new sid makes the old QR useless, so the image is regenerated at once.
                        _sid = LicenseService.CreateSessionId();
                        RefreshQrCode();
                        NetText.Text = "二维码已过期，已刷新，请用手机重新扫描。";
                        return;
                    }

                    if (result.ErrorCode == "sid_invalid")
                    {
                        NetText.Text = "请用手机扫描左侧二维码（微信扫码后会自动获取授权码）。";
                        return;
                    }

                    NetText.Text = result.Message;
                    return;
                }

                // Stops polling before activating so no further ticks run; the code is shown in
                // the boxes before TryActivate gets it.
                StopPolling();
                FillCode(result.Code);
                NetText.Text = "已取得授权码，正在激活…";
                var success = _service.TryActivate(result.Code, out var message, result.LicenseId);
                ShowMessage(message, success ? SuccessBrush : ErrorBrush);
                LoadState();
            }
            finally
            {
                // Cleared on every return path, including exceptions, so polling can resume on the
                // next tick.
                _pollInFlight = false;
            }
        }

        private void StopPolling()
        {
            _pollTimer.Stop();
            _polling = false;
            // Leaves the interval as it is; StartPolling resets it.
            FetchButton.Content = "联网获取授权码";
        }

        private void LoadState()
        {
            // Refresh returns the current state that every label below is built from.
            var state = _service.Refresh();

            StatusText.Text = state.StatusText;
            // Active is green, NotActivated is neutral, and every other status is red.
            StatusText.Foreground = state.Status == LicenseStatus.Active
                ? SuccessBrush
                : state.Status == LicenseStatus.NotActivated ? NeutralBrush : ErrorBrush;
            StatusSub.Text = state.Detail;

            MachineCodeText.Text = _service.Hardware.DisplayCode;

            LicTypeText.Text = state.Payload == null ? "未授权" : $"{state.EditionName} · {state.TypeName}";
            // A concrete expiry date wins; perpetual is shown only when there is none, and a dash
            // otherwise.
            LicExpireText.Text = state.ExpireAt.HasValue
                ? state.ExpireAt.Value.ToString("yyyy-MM-dd")
                : (state.IsPerpetual ? "永久" : "—");
            LicIdText.Text = _service.Cache?.LicenseId ?? "—";

            if (state.Payload != null && BuildCode().Length == 0)
            {
                // 已激活但输入框为空：回填当前授权码
                var cache = _service.Cache;
                if (cache != null)
                {
                    // FillCode calls only UpdatePreview, not LoadState, so this cannot recurse.
                    FillCode(cache.Code);
                }
            }

            // Also raised from the constructor, where nothing can have subscribed yet, so that
            // call does nothing.
            LicenseChanged?.Invoke(this, state);
        }

        private void RefreshQrCode()
        {
            try
            {
                // The image depends on the machine code and the current sid; on failure the image
                // is cleared and manual entry still works.
                var png = MiniProgramQrService.CreateV5Png(_service.Hardware.MachineCode, _sid, "5.0.0", 6);
                // The Bitmap is built while the stream is open; the stream is disposed when the
                // try block ends.
                using var stream = new System.IO.MemoryStream(png);
                QrImage.Source = new Bitmap(stream);
                QrHint.Text = "手机扫码进入小程序，选择版本并支付后，手机上会显示 20 位授权码。\n" +
                              "二维码内含本次会话标识（sid，24 小时有效），请勿转发给他人。";
            }
            catch
            {
                QrImage.Source = null;
                QrHint.Text = "二维码生成失败（不影响手动输入授权码激活）。";
            }
        }

        private void ShowMessage(string text, IBrush brush)
        {
            MessageText.Text = text;
            MessageText.Foreground = brush;
        }

        /// <summary>
        /// Modal yes/no dialog; IsDefault and IsCancel bind Enter and Escape to the two buttons.
        /// </summary>
        private async Task<bool> ConfirmAsync(string title, string message)
        {
            var dialog = new Window
            {
                Title = title,
                Width = 420,
                Height = 200,
                CanResize = false,
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            };

            var confirm = new Button { Content = "确定", Classes = { "primary" }, IsDefault = true };
            var cancel = new Button { Content = "取消", Classes = { "ghost" }, IsCancel = true };

            confirm.Click += (_, _) => dialog.Close(true);
            cancel.Click += (_, _) => dialog.Close(false);

            dialog.Content = new StackPanel
            {
                Margin = new Thickness(18),
                Spacing = 14,
                Children =
                {
                    new TextBlock { Text = message, TextWrapping = Avalonia.Media.TextWrapping.Wrap },
                    new StackPanel
                    {
                        Orientation = Avalonia.Layout.Orientation.Horizontal,
                        Spacing = 10,
                        HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right,
                        Children = { cancel, confirm }
                    }
                }
            };

            // Returns the value passed to Close; closing from the title bar gives default(bool),
            // which counts as not confirmed.
            return await dialog.ShowDialog<bool>(this);
        }
    }
}
