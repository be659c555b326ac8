/*
 * Polls a server queue for self-service print jobs and prints each one on the local print station.
 * A UI-thread timer calls RunOnceAsync every 30 seconds, and Start also runs one poll at once.
 * Each run fetches the pending list and passes up to three items to ProcessItemAsync. That method
 * downloads the page images, submits them to the station, polls the station until the job reaches
 * an end state or times out, and reports done or failed back to the server. A one-permit semaphore
 * keeps runs from overlapping. Progress is exposed through the status properties and two events,
 * which are raised on the UI thread and suppressed after Dispose.
 */
using Avalonia.Threading;
using MIRARIO.Calc.App.Licensing;

namespace MIRARIO.Calc.App.Services.Print;

/// <summary>
/// 当事人扫码自助打印的服务端轮询。每 30 秒向服务端问一次队列：有待打印文件就下载、
/// 交给本机打印站出纸，再把结果回写。全程只走出站 HTTPS，本机无需开监听端口、不要
/// 固定 IP。只在调解员开启开关后生效，单次只处理有限份数，避免误点连续吃掉余额。
/// </summary>
/// <remarks>
/// 生命周期约定：
/// <para>开关由 调解员主动打开 才会启动轮询；关闭后停止一切轮询，不再请求任何数据。</para>
/// <para>服务端返回的“剩余额度”只用于展示；扣费一律发生在服务端，取队列不消耗额度，
/// 这边不会因为轮询而额外计算，也不会存在相同请求重复计数。</para>
/// <para>一次轮询要么“无任务”，要么“得到任务并处理完”，不会中途停留。</para>
/// </remarks>
public sealed class PartyPrintWatcher : IDisposable
{
    /// <summary>固定约定：每 30 秒向服务端问一次，与门户口径一致。</summary>
    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(30);

    /// <summary>单次轮询最多处理的任务份数。固定封顶，防异常队列放大出纸与消耗额度。</summary>
    private const int MaxItemsPerRun = 3;

    /// <summary>等本机打印站出纸确认的最长时间。超出仍算失败，不乐观标记成功。</summary>
    private static readonly TimeSpan PrintWaitTimeout = TimeSpan.FromSeconds(30);

    /// <summary>轮询打印站任务状态的间隔。</summary>
    private static readonly TimeSpan PrintWaitStep = TimeSpan.FromSeconds(2);

    private readonly AppSettings _settings;
    /// <summary>
    /// Called again for every item in ProcessItemAsync, so a station that was reconfigured between
    /// items is picked up without recreating the watcher.
    /// </summary>
    private readonly Func<StationPrintService> _stationProvider;
    private readonly PartyPrintApiClient _api;
    private readonly DispatcherTimer _timer;
    /// <summary>
    /// Holds a single permit. RunOnceAsync tries it with a zero timeout, so a tick that arrives
    /// while a run is still awaiting is dropped instead of queued.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Checked by Start, RunOnceAsync and both event raisers. Once set, no new run starts and no
    /// further events reach subscribers.
    /// </summary>
    private bool _disposed;

    /// <summary>上一次轮询是否成功拿到过服务端回应。用于区分“首次连接”与“连接已丢失重连”。</summary>
    private bool _everPolled;

    /// <summary>当前状态文字（中文），主界面直接显示。</summary>
    public string StatusText { get; private set; } = "未运行";

    /// <summary>没有真正轮询成功前，不能把“今日剩余 0 份”当成真实业务状态显示。</summary>
    public int TodayRemain { get; private set; } = -1;

    /// <summary>实时环节状态变化时触发。轮询线程可直接调用，内部会切到界面线程。</summary>
    public event EventHandler<PartyPrintLinkState>? LinkStateChanged;

    /// <summary>
    /// The timer is created stopped. Even when the settings already have PartyPrintEnabled set,
    /// polling only begins once Start is called or Enabled is set to true.
    /// </summary>
    public PartyPrintWatcher(AppSettings settings, Func<StationPrintService> stationProvider)
    {
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
        _stationProvider = stationProvider ?? throw new ArgumentNullException(nameof(stationProvider));
        _api = new PartyPrintApiClient(settings);
        _timer = new DispatcherTimer { Interval = PollInterval };
        // The tick handler does not keep the returned task. Overlapping runs are handled inside
        // RunOnceAsync by the gate.
        _timer.Tick += async (_, _) => await RunOnceAsync();
    }

    /// <summary>状态发生变化时触发，调用方据此刷新界面。</summary>
    public event EventHandler? StatusChanged;

    /// <summary>开关是否开启。与 <see cref="AppSettings.PartyPrintEnabled"/> 同源。</summary>
    public bool Enabled
    {
        get => _settings.PartyPrintEnabled;
        set
        {
            // Assigning the current value does nothing. Setting true while already enabled neither
            // restarts the timer nor triggers an immediate poll.
            if (_settings.PartyPrintEnabled == value)
            {
                return;
            }

            _settings.PartyPrintEnabled = value;
            if (value)
            {
                Start();
            }
            else
            {
                // Stop only halts the timer. A run that is already past its enabled check finishes
                // its items. The status text and error are then reset here, because Stop does not
                // touch them.
                Stop();
                StatusText = "已关闭";
                LastError = null;
                RaiseStatusChanged();
            }
        }
    }

    /// <summary>本次会话内最近一次的失败原因，成功后清空。</summary>
    public string? LastError { get; private set; }

    /// <summary>最近一次从服务端拿到的待打印数量。</summary>
    public int PendingCount { get; private set; }

    /// <summary>最近一次轮询完成的时间。</summary>
    public DateTime? LastRunAt { get; private set; }

    /// <summary>当前是否正在执行一次轮询。</summary>
    public bool IsRunning { get; private set; }

    /// <summary>
    /// Does not set PartyPrintEnabled itself. If it is called while the setting is off, both the
    /// immediate run and every tick return at RunOnceAsync's enabled check.
    /// </summary>
    public void Start()
    {
        if (_disposed)
        {
            return;
        }

        if (!_timer.IsEnabled)
        {
            _timer.Start();
        }

        StatusText = "正在轮询…";
        RaiseStatusChanged();
        // 先立刻问一次，不必让调解员干等 30 秒才知道配置是否正确。
        _ = RunOnceAsync();
    }

    public void Stop()
    {
        if (_timer.IsEnabled)
        {
            _timer.Stop();
        }

        // Only clears the flag. A run still in flight sets it again in its own finally block when
        // it ends.
        IsRunning = false;
    }

    /// <summary>执行一次轮询。互斥：上一次没结束只跳过本次，不叠加。</summary>
    public async Task RunOnceAsync()
    {
        if (_disposed || !_settings.PartyPrintEnabled)
        {
            return;
        }

        // ConfigureAwait(true) resumes on the captured context. For timer ticks that is the UI
        // thread, so the property writes and event raises below happen there.
        if (!await _gate.WaitAsync(0).ConfigureAwait(true))
        {
            return;
        }

        try
        {
            IsRunning = true;
            StatusText = "正在轮询…";
            RaiseStatusChanged();
            // _everPolled is set only after a successful fetch, so every run shows Connecting
            // until the first fetch succeeds.
            if (!_everPolled)
            {
                // 第一次轮询时，网页端还停在二维码页；先把链路状态带过去，供“连接中 / 重连中”展示。
                SetLinkState(PartyPrintLinkState.Connecting());
            }

            var mchid = LicenseService.Instance.Hardware.MachineCode;
            // Returns before any network call. The finally block still raises StatusChanged and
            // releases the gate.
            if (string.IsNullOrWhiteSpace(mchid))
            {
                StatusText = "机器码不可用，无法轮询";
                LastError = "未取得本机机器码。";
                return;
            }

            PartyPrintPendingResponse pending;
            try
            {
                // Only API errors and transport-level errors are caught. API errors keep the
                // server's message, while transport errors get a fixed hint about network or
                // address. Any other exception leaves RunOnceAsync after the finally block runs.
                pending = await _api.PendingAsync(mchid, _settings.RegistrationCode).ConfigureAwait(true);
            }
            catch (PartyPrintApiException ex)
            {
                StatusText = "服务端不可达";
                LastError = ex.Message;
                SetLinkState(PartyPrintLinkState.Failed($"取队列失败：{ex.Message}"));
                return;
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException)
            {
                StatusText = "服务端不可达";
                LastError = "连接不上服务地址，请检查网络或配置里的服务地址。";
                SetLinkState(PartyPrintLinkState.Failed(LastError));
                return;
            }

            // Reached only after a successful fetch. TodayRemain replaces its initial -1 with the
            // server's figure here.
            LastRunAt = DateTime.Now;
            _everPolled = true;
            TodayRemain = pending.TodayRemain;
            // A null item list is treated the same as an empty queue.
            var items = pending.Items ?? [];
            PendingCount = items.Count;
            LastError = null;

            if (items.Count == 0)
            {
                StatusText = "待命中";
                SetLinkState(PartyPrintLinkState.Idle);
                return;
            }

            // 安全阀：一次最多处理有限份数。
            int okCount = 0, failCount = 0;
            // For example, with 5 pending items only the first 3 are processed, so okCount plus
            // failCount equals 3. Items 4 and 5 are not touched in this run.
            foreach (var item in items.Take(MaxItemsPerRun))
            {
                if (await ProcessItemAsync(item, mchid).ConfigureAwait(true))
                {
                    okCount++;
                }
                else
                {
                    failCount++;
                }
            }

            PendingCount = 0;
            // For example, 2 successes and 1 failure produce "成功 2 · 失败 1". With no failures the
            // text shows only the printed count.
            StatusText = failCount == 0 ? $"已出纸 {okCount} 份" : $"成功 {okCount} · 失败 {failCount}";
        }
        finally
        {
            // Runs on every exit path, including the early returns, so the final status is always
            // published and the gate freed.
            IsRunning = false;
            RaiseStatusChanged();
            try
            {
                _gate.Release();
            }
            catch (ObjectDisposedException)
            {
                // The watcher was disposed while this run was still going.
            }
        }
    }

    /// <summary>处理单条待打印项：下载页图 → 交给本机打印站 → 等本机确认真实出纸 → 回写结果。</summary>
    private async Task<bool> ProcessItemAsync(PartyPrintPendingItem item, string mchid)
    {
        // An item without an id cannot be reported back, because the server is addressed by file
        // id. Only LastError records it, and no link state is sent.
        var fileId = item.FileId ?? string.Empty;
        if (fileId.Length == 0)
        {
            LastError = "服务端给了一条没有标识的任务。";
            return false;
        }

        try
        {
            var urls = item.PageUrls ?? [];
            if (urls.Count == 0)
            {
                await ReportFailedAsync(fileId, mchid, "页面数据缺失，请让当事人重新上传。");
                SetLinkState(PartyPrintLinkState.Failed("页面数据缺失"));
                return false;
            }

            var station = _stationProvider();
            if (station == null || !station.IsConfigured)
            {
                // 打印站未配置好时，不向本机随便一个端口投任务。
                await ReportFailedAsync(fileId, mchid, "打印站未就绪，请调解员检查打印站设置。");
                SetLinkState(PartyPrintLinkState.Failed("打印站未就绪"));
                return false;
            }

            // 逐页下载页图，全部就绪后一并交给打印站。
            var pages = new List<MIRARIO.Printing.PrintFilePage>(urls.Count);
            // Pages are numbered from 1 and all of them are held in memory as base64 before
            // submission. Progress shows, for example, 2 of 5. A failed download throws to the
            // outer catch, which reports the item as failed.
            for (var i = 0; i < urls.Count; i++)
            {
                SetLinkState(PartyPrintLinkState.Transferring(i + 1, urls.Count));
                var bytes = await PartyPrintApiClient.DownloadAsync(urls[i]).ConfigureAwait(true);
                pages.Add(new MIRARIO.Printing.PrintFilePage
                {
                    Index = i + 1,
                    ImageBase64 = Convert.ToBase64String(bytes),
                });
            }

            // The server's file id is reused as the station job id. Printing is fixed at one A4
            // copy, and the request expires 10 minutes after it is built.
            var request = new MIRARIO.Printing.PrintFileRequest
            {
                JobId = fileId,
                FileName = string.IsNullOrWhiteSpace(item.FileName) ? "当事人材料" : item.FileName,
                Pages = pages,
                Copies = 1,
                Options = new MIRARIO.Printing.PrintOptions { Paper = "A4" },
                Audit = new MIRARIO.Printing.PrintAuditInfo
                {
                    Operator = StationOperatorName(station),
                    ClientHost = System.Environment.MachineName,
                    Source = "party-self-service",
                    Reason = "当事人扫码自助打印",
                },
                ExpireAt = DateTimeOffset.Now.AddMinutes(10),
            };

            // Only station rejections are handled here. Other submission errors fall through to
            // the outer catch with its generic message.
            MIRARIO.Printing.PrintJobAccepted accepted;
            try
            {
                SetLinkState(PartyPrintLinkState.Submitting());
                accepted = await station.PrintFileAsync(request).ConfigureAwait(true);
            }
            catch (MIRARIO.Printing.PrintStationException ex)
            {
                await ReportFailedAsync(fileId, mchid, $"打印站拒绝了任务：{ex.Message}");
                SetLinkState(PartyPrintLinkState.Failed($"打印站拒绝：{ex.Message}"));
                return false;
            }

            // job_id 确认不等于出纸，继续轮询打印站的真实状态再回传。
            var status = string.IsNullOrWhiteSpace(accepted.Status) ? "pending" : accepted.Status;
            var deadline = DateTimeOffset.Now + PrintWaitTimeout;
            // The loop waits 2 seconds before each query, so within the 30-second window the
            // station is queried about 15 times. Because the delay comes first, the last query can
            // finish slightly after the deadline.
            while (!IsTerminal(status) && DateTimeOffset.Now < deadline)
            {
                SetLinkState(PartyPrintLinkState.Printing(MIRARIO.Printing.PrintStates.ToText(status)));
                await Task.Delay(PrintWaitStep).ConfigureAwait(true);
                try
                {
                    var job = await station.GetJobAsync(accepted.JobId).ConfigureAwait(true);
                    if (!string.IsNullOrWhiteSpace(job.Status))
                    {
                        status = job.Status;
                    }
                }
                catch (MIRARIO.Printing.PrintStationException)
                {
                    // 查不到就沿用上一次状态再等，只有超时才判失败。
                }
            }

            // ReportDoneAsync does not catch errors. If reporting success throws, the outer catch
            // reports the item as failed and it is counted as a failure.
            if (string.Equals(status, "done", StringComparison.OrdinalIgnoreCase))
            {
                await ReportDoneAsync(fileId, mchid);
                SetLinkState(PartyPrintLinkState.Done(string.IsNullOrWhiteSpace(item.FileName) ? "已出纸" : item.FileName));
                return true;
            }

            if (string.Equals(status, "failed", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(status, "canceled", StringComparison.OrdinalIgnoreCase))
            {
                await ReportFailedAsync(fileId, mchid, "打印失败，请联系调解员处理。");
                SetLinkState(PartyPrintLinkState.Failed($"打印站报{MIRARIO.Printing.PrintStates.ToText(status)}"));
                return false;
            }

            // Reached when the status is still not an end state at the deadline. The job may still
            // print later, but it is reported as failed.
            await ReportFailedAsync(fileId, mchid, "打印任务已提交，但 30 秒内未确认出纸，请到打印机处确认或联系调解员。");
            SetLinkState(PartyPrintLinkState.Failed("30 秒内未确认出纸"));
            return false;
        }
        catch (Exception ex)
        {
            LastError = ex.Message;
            // 任何未预期异常都回写 failed，让当事人侧知道这份没打出来，而不是一直转圈。
            await ReportFailedAsync(fileId, mchid, "本机处理该任务时出错，请联系调解员。");
            SetLinkState(PartyPrintLinkState.Failed(ex.Message));
            return false;
        }
    }

    /// <summary>
    /// Unlike ReportFailedAsync, this lets errors propagate to the caller's catch.
    /// </summary>
    private async Task ReportDoneAsync(string fileId, string mchid)
    {
        await _api.ReportResultAsync(fileId, mchid, ok: true, error: null);
    }

    /// <summary>回写失败结果。回写本身出错也不向上抛，避免中断下一条任务。</summary>
    private async Task ReportFailedAsync(string fileId, string mchid, string error)
    {
        // LastError is set to the plain message only after the report is accepted. If reporting
        // itself fails, both messages are kept.
        try
        {
            await _api.ReportResultAsync(fileId, mchid, ok: false, error: error);
            LastError = error;
        }
        catch (Exception ex)
        {
            LastError = $"{error}（结果回写失败：{ex.Message}）";
        }
    }

    /// <summary>
    /// Case-insensitive, so "Done" and "DONE" also end the wait loop. These three words are the
    /// only statuses treated as final.
    /// </summary>
    private static bool IsTerminal(string status) =>
        string.Equals(status, "done", StringComparison.OrdinalIgnoreCase) ||
        string.Equals(status, "failed", StringComparison.OrdinalIgnoreCase) ||
        string.Equals(status, "canceled", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// 打印站要求提供操作者。
    /// 调解员主动设置了操作者时沿用它，否则用打印站的操作者名称。
    /// </summary>
    private string StationOperatorName(StationPrintService station)
    {
        // A setting that is only whitespace counts as unset. A non-blank setting is trimmed before
        // use.
        if (!string.IsNullOrWhiteSpace(_settings.PrintOperator))
        {
            return _settings.PrintOperator.Trim();
        }

        return station.OperatorName;
    }

    private void RaiseStatusChanged()
    {
        if (_disposed)
        {
            return;
        }

        // Already on the UI thread, the event fires synchronously. Otherwise it is posted and
        // fires later.
        if (Dispatcher.UIThread.CheckAccess())
        {
            StatusChanged?.Invoke(this, EventArgs.Empty);
            return;
        }

        Dispatcher.UIThread.Post(() => StatusChanged?.Invoke(this, EventArgs.Empty));
    }

    private void SetLinkState(PartyPrintLinkState state)
    {
        // A null state is dropped rather than passed to subscribers.
        if (_disposed || state == null)
        {
            return;
        }

        if (Dispatcher.UIThread.CheckAccess())
        {
            LinkStateChanged?.Invoke(this, state);
            return;
        }

        Dispatcher.UIThread.Post(() => LinkStateChanged?.Invoke(this, state));
    }

    /// <summary>
    /// Repeated calls are ignored. Dispose does not wait for an in-flight run, but that run raises
    /// no more events because both raisers check _disposed.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        _timer.Stop();
        _gate.Dispose();
    }
}
