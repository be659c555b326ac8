/*
 * Polls the print service every three seconds on the UI dispatcher for authorization requests tied
 * to this machine's code and the registration code. Each successful result is republished as a
 * snapshot, a link state and at most one new-request notification per round. A one-slot semaphore
 * keeps rounds from overlapping, and a set of announced ids kept across rounds stops repeats.
 * Start arms the timer and runs a round at once, Stop forgets announced ids, and Dispose ends
 * polling.
 */
using Avalonia.Threading;
using MIRARIO.Calc.App.Licensing;

namespace MIRARIO.Calc.App.Services.Print;

/// <summary>
/// 授权轮询服务。不参与下单主流程。
///
/// 新请求弹出：调用方订阅 <see cref="AuthRequestArrived"/>，同一个 requestId 只通知一次。
///
/// 网络失败不会让服务停止，会保留当前间隔继续尝试。
/// </summary>
public sealed class PartyPrintAuthWatcher : IDisposable
{
    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(3);

    private readonly AppSettings _settings;
    private readonly PartyPrintApiClient _api;
    private readonly DispatcherTimer _timer;
    private bool _disposed;
    /// <summary>
    /// Entered with a zero timeout, so a tick that arrives mid-round is dropped rather than queued.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Holds ids already raised through AuthRequestArrived; they are compared case-insensitively,
    /// so ids differing only in case count as one.
    /// </summary>
    private readonly HashSet<string> _announced = new(StringComparer.OrdinalIgnoreCase);

    public PartyPrintAuthWatcher(AppSettings settings)
    {
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
        _api = new PartyPrintApiClient(settings);
        _timer = new DispatcherTimer { Interval = PollInterval };
        _timer.Tick += async (_, _) => await RunOnceAsync().ConfigureAwait(true);
    }

    /// <summary>每当有「未处理过」的新请求进入队列，触发一次。参数是它本身。</summary>
    public event EventHandler<PartyPrintAuthItem>? AuthRequestArrived;

    /// <summary>每次成功拉取到待处理队列后触发。</summary>
    public event EventHandler<IReadOnlyList<PartyPrintAuthItem>>? RequestsChanged;

    /// <summary>链路状态变化。</summary>
    public event EventHandler<PartyPrintLinkState>? LinkStateChanged;

    public bool IsRunning { get; private set; }
    public string? LastError { get; private set; }

    /// <summary>最近一次拉到的排队数。仅作 UI 摘要。</summary>
    public int Waiting { get; private set; }

    /// <summary>当前待处理项快照。</summary>
    public IReadOnlyList<PartyPrintAuthItem> Items { get; private set; } = Array.Empty<PartyPrintAuthItem>();

    /// <summary>最近一次链路状态（用于 UI 显示）。</summary>
    public PartyPrintLinkState LinkState { get; private set; } = PartyPrintLinkState.Idle;

    public void Start()
    {
        if (_disposed) return;
        if (!_timer.IsEnabled) _timer.Start();
        // Runs the first round immediately instead of waiting for the first tick; a second Start
        // during a round is dropped by the gate.
        _ = RunOnceAsync();
    }

    public void Stop()
    {
        if (_timer.IsEnabled) _timer.Stop();
        IsRunning = false;
        // Because the set is cleared, requests still queued are announced again after the next
        // Start; a round already in flight is not cancelled.
        _announced.Clear();
    }

    public async Task RunOnceAsync()
    {
        if (_disposed) return;

        // 单飞：上一轮没完就跳过本轮定时，避免重复请求
        if (!await _gate.WaitAsync(0).ConfigureAwait(true)) return;

        try
        {
            IsRunning = true;
            string hwid = LicenseService.Instance.Hardware.MachineCode;
            if (string.IsNullOrWhiteSpace(hwid))
            {
                LastError = "未取得本机机器码，无法接收授权请求。";
                return;
            }

            PartyPrintAuthPendingResponse response;
            try
            {
                response = await _api.PendingRequestsAsync(hwid, _settings.RegistrationCode)
                    .ConfigureAwait(true);
            }
            catch (PartyPrintApiException ex)
            {
                // On failure, Items, Waiting and the announced ids keep their previous values.
                LastError = ex.Message;
                SetLinkState(PartyPrintLinkState.Failed("接收授权请求失败：" + ex.Message));
                return;
            }
            catch (Exception ex) when (
                ex is HttpRequestException or TaskCanceledException or IOException)
            {
                // Timeouts surface as TaskCanceledException and share this message; other
                // exception types leave the method after the gate is released.
                LastError = "连接不上服务地址，请检查网络或配置里的服务地址。";
                SetLinkState(PartyPrintLinkState.Failed(LastError));
                return;
            }

            LastError = null;
            var list = response.Items ?? new List<PartyPrintAuthItem>();
            Waiting = response.Waiting;
            Items = list;
            RequestsChanged?.Invoke(this, list);

            // 连接调试区刷新「等待微信授权」；留在界面上一路显示,只在真的已经授权
            // (粒子动画正在播/播完)时才不被覆盖,避免确认后卡片一闪而过。
            if (list.Count > 0)
                SetLinkState(PartyPrintLinkState.Waiting(list.Count, list[0].RemainSeconds));
            else if (LinkState.Stage != PartyPrintLinkStage.Done)
                SetLinkState(PartyPrintLinkState.Idle);

            // 只对本轮还在队列里、且本进程还没弹过的项发通知
            var stillHere = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Only the first unannounced id in server order is raised per round: if A, B and C all
            // arrive together, they are announced over three consecutive rounds.
            PartyPrintAuthItem? newest = null;
            foreach (var item in list)
            {
                string id = item.RequestId ?? string.Empty;
                // Items without a RequestId are neither announced nor kept in the set.
                if (id.Length == 0) continue;
                stillHere.Add(id);
                if (newest == null && !_announced.Contains(id)) newest = item;
            }

            // 清掉已经从队列里消失的，避免集合无限增长
            _announced.IntersectWith(stillHere);

            // With announced {A, B} and a queue of [B, C], the intersect leaves {B} and C is
            // announced; an id that leaves and later returns is announced again.
            if (newest != null)
            {
                _announced.Add(newest.RequestId);
                AuthRequestArrived?.Invoke(this, newest);
            }
        }
        finally
        {
            IsRunning = false;
            // Dispose may have disposed the gate while this round was awaiting.
            try { _gate.Release(); }
            catch (ObjectDisposedException) { }
        }
    }

    /// <summary>手动触发一次（例如用户点了「刷新」或打开了设置面板）。</summary>
    public Task RefreshAsync() => RunOnceAsync();

    /// <summary>推送一条链路状态。</summary>
    public void SetLinkState(PartyPrintLinkState state)
    {
        if (_disposed || state is null) return;
        LinkState = state;

        // LinkState is set before this check, so readers see the new state even while the posted
        // handler is still pending.
        if (Avalonia.Threading.Dispatcher.UIThread.CheckAccess())
        {
            LinkStateChanged?.Invoke(this, state);
            return;
        }

        Avalonia.Threading.Dispatcher.UIThread.Post(() => LinkStateChanged?.Invoke(this, state));
    }

    public void Dispose()
    {
        if (_disposed) return;
        // After this point, Start, RunOnceAsync and SetLinkState all return at once.
        _disposed = true;
        _timer.Stop();
        _gate.Dispose();
    }
}
