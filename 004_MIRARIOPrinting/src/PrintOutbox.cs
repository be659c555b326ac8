/*
 * Persists print jobs that could not be sent to a JSON file and resubmits them later. Each
 * operation reloads the whole list from disk, changes it and saves it back, all under one
 * semaphore. FlushAsync takes a snapshot through ListAsync, then calls the client and removes each
 * handled job through RemoveAsync, so the lock is never held during a network call.
 */
using System.Text.Json;

namespace MIRARIO.Printing;

/// <summary>
/// 待发打印队列的补发结果。
/// </summary>
public sealed record OutboxFlushResult(int Submitted, int Expired, int Remaining, string? LastError)
{
    /// <summary>还剩任务时为 true。</summary>
    public bool HasWork => Remaining > 0;
}

/// <summary>
/// 断网补发队列：存成本地文件，跨重启保留。
/// 过期任务（ExpireAt 早于「现在」）在补发的时候直接丢掉而不是发出去。
/// 在某个任务上吃到网络异常 (站点不可达) 时停住、等下次补发。
/// </summary>
public sealed class PrintOutbox
{
    private readonly System.TimeSpan _defaultLifetime;
    /// <summary>
    /// Lets one caller in at a time, but only within this instance; other processes or other
    /// PrintOutbox objects on the same file are not serialized.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    /// <summary>队列存放位置。</summary>
    public string FilePath { get; }

    public PrintOutbox(string? filePath = null, TimeSpan? defaultLifetime = null)
    {
        FilePath = filePath
            ?? Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "MIRARIO.Calc", "print-outbox.json");
        // A job added at time t without ExpireAt expires at t plus ten minutes.
        _defaultLifetime = defaultLifetime ?? TimeSpan.FromMinutes(10);
    }

    /// <summary>加入待发队列。</summary>
    public async Task AddAsync(PrintJob job, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(job);
        if (string.IsNullOrWhiteSpace(job.JobId))
        {
            throw new ArgumentException("待发任务必须有 jobId。", nameof(job));
        }

        // This sets the expiry on the caller's own job object.
        job.ExpireAt ??= DateTimeOffset.Now.Add(_defaultLifetime);

        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var current = Load();
            // A matching JobId replaces the stored job in place, so adding the same job again
            // updates it instead of duplicating it.
            var index = current.FindIndex(j => string.Equals(j.JobId, job.JobId, StringComparison.Ordinal));
            if (index >= 0)
            {
                current[index] = job;
            }
            else
            {
                current.Add(job);
            }

            Save(current);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>当前待发任务。</summary>
    public async Task<IReadOnlyList<PrintJob>> ListAsync(CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            return Load();
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>当前待发数量。</summary>
    public async Task<int> CountAsync(CancellationToken ct = default)
        => (await ListAsync(ct).ConfigureAwait(false)).Count;

    /// <summary>单条作废。</summary>
    public async Task RemoveAsync(string jobId, CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var current = Load();
            if (current.RemoveAll(j => string.Equals(j.JobId, jobId, StringComparison.Ordinal)) > 0)
            {
                Save(current);
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// 按过期时间先后逐个补发，站点可达则发出去、过期则直接丢、网络异常则停住等下次。
    /// </summary>
    public async Task<OutboxFlushResult> FlushAsync(PrintStationClient client, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(client);

        var snapshot = (await ListAsync(ct).ConfigureAwait(false)).ToList();
        if (snapshot.Count == 0)
        {
            return new OutboxFlushResult(0, 0, 0, null);
        }

        var submitted = 0;
        var expired = 0;
        string? lastError = null;
        var now = DateTimeOffset.Now;

        // Jobs go out earliest expiry first, and jobs with no ExpireAt sort last as MaxValue. The
        // single now captured above decides expiry for the whole pass.
        foreach (var job in snapshot.OrderBy(j => j.ExpireAt ?? DateTimeOffset.MaxValue))
        {
            ct.ThrowIfCancellationRequested();

            if (job.ExpireAt is { } expireAt && expireAt <= now)
            {
                await RemoveAsync(job.JobId, ct).ConfigureAwait(false);
                expired++;
                continue;
            }

            try
            {
                await client.PrintAsync(job, ct).ConfigureAwait(false);
                await RemoveAsync(job.JobId, ct).ConfigureAwait(false);
                submitted++;
            }
            catch (PrintStationException ex) when (ex.IsTransport)
            {
                // A transport failure ends the pass and leaves this job and all later ones queued.
                // Exceptions other than PrintStationException propagate and also leave the job
                // queued.
                lastError = ex.Message;
                break;
            }
            catch (PrintStationException ex)
            {
                // A non-transport station error drops the job permanently, records its code and
                // message, and the loop goes on to the next job.
                await RemoveAsync(job.JobId, ct).ConfigureAwait(false);
                lastError = $"{ex.Code}: {ex.Message}";
            }
        }

        // Counted from disk after the pass, so the figure includes any jobs other callers added
        // during the flush.
        var remaining = await CountAsync(ct).ConfigureAwait(false);
        return new OutboxFlushResult(submitted, expired, remaining, lastError);
    }

    private List<PrintJob> Load()
    {
        if (!File.Exists(FilePath))
        {
            return new List<PrintJob>();
        }

        try
        {
            // A file holding JSON null deserializes to null and is treated as an empty queue.
            return JsonSerializer.Deserialize(File.ReadAllText(FilePath), PrintApiJsonContext.Default.ListPrintJob)
                ?? new List<PrintJob>();
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            // 队列文件坏了先挪走留底，再按空队列继续。
            TryQuarantine();
            // If quarantine failed, the corrupt file stays until the next Save replaces it.
            return new List<PrintJob>();
        }
    }

    private void Save(List<PrintJob> jobs)
    {
        var directory = Path.GetDirectoryName(FilePath);
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }

        // Writing a .tmp file and then moving it over the target replaces the queue file whole,
        // rather than leaving it half-written.
        var tempPath = FilePath + ".tmp";
        File.WriteAllText(tempPath, JsonSerializer.Serialize(jobs, PrintApiJsonContext.Default.ListPrintJob));
        File.Move(tempPath, FilePath, overwrite: true);
    }

    private void TryQuarantine()
    {
        try
        {
            if (File.Exists(FilePath))
            {
                // The suffix has one-second resolution, so a second corruption within the same
                // second overwrites the earlier quarantined copy.
                File.Move(FilePath, FilePath + ".bad-" + DateTime.Now.ToString("yyyyMMddHHmmss"), overwrite: true);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // 挪不动就算了。
        }
    }
}
