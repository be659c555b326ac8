/*
 * Runs a print station that lays out documents from templates and caches the rendered artifacts
 * under a content hash. It queues print tasks in the station database and prints them from a
 * background worker. Preview renders and stores a PDF plus print-resolution page images. Submit
 * accepts a job only when stored artifacts exist for its content hash and their template id and
 * version match the job. ProcessOnceAsync runs periodic maintenance, claims one queued task and
 * hands it to ProcessTask, which resolves a ready printer and sends the stored pages to the
 * backend. Failures before printing go through ScheduleRetry with growing delays, and the final
 * outcomes handled here are written to the audit table through WriteAudit.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using MIRARIO.Calc.Rendering;
using MIRARIO.Printing;

namespace MIRARIO.PrintStation;

/// <summary>打印站核心服务：模板渲染、预览缓存、任务队列与后台调度。</summary>
public sealed class PrintStationService
{
    private readonly StationOptions _options;
    private readonly StationDb _db;
    private readonly ArtifactStore _artifacts;
    private readonly TemplateStore _templates;
    private readonly DocumentRenderer _renderer;
    private readonly IPrintBackend _backend;
    private readonly StationLog _log;
    /// <summary>
    /// Volatile because Pause and Resume can run on request threads while Submit and the worker
    /// loop read the flag on other threads.
    /// </summary>
    private volatile bool _paused;
    /// <summary>
    /// Unix seconds of the last maintenance run; it starts at zero, so the first ProcessOnceAsync
    /// call always runs maintenance.
    /// </summary>
    private long _lastMaintenance;

    public PrintStationService(StationOptions options, StationDb db, ArtifactStore artifacts, TemplateStore templates, DocumentRenderer renderer, IPrintBackend backend, StationLog log)
    {
        _options = options;
        _db = db;
        _artifacts = artifacts;
        _templates = templates;
        _renderer = renderer;
        _backend = backend;
        _log = log;
    }

    public bool Paused => _paused;
    public StationOptions Options => _options;
    public StationDb Database => _db;
    public IPrintBackend Backend => _backend;
    public TemplateStore Templates => _templates;

    /// <summary>
    /// Only Submit and ProcessOnceAsync check the flag, so previews keep working and a task already
    /// inside ProcessTask keeps printing.
    /// </summary>
    public void Pause(string reason)
    {
        _paused = true;
        _log.Warn("站点已暂停：" + (reason ?? "未说明原因"));
    }

    public void Resume()
    {
        _paused = false;
        _log.Info("站点已恢复。");
    }

    /// <summary>
    /// Asks the backend on every call, so the printer list and readiness reflect the moment of the
    /// request; DefaultPrinter is the printer the backend flags as default, or null when none is
    /// flagged.
    /// </summary>
    public StationCapabilities GetCapabilities()
    {
        var printers = _backend.ListPrinters(_options.DefaultPrinter);
        return new StationCapabilities
        {
            StationId = _options.ResolveStationId(),
            Version = BuildInfo.Version,
            BuildTime = BuildInfo.BuildTime,
            Paused = _paused,
            DefaultPrinter = printers.FirstOrDefault(p => p.IsDefault)?.Name,
            Printers = printers,
            Templates = _templates.List().Select(t => new TemplateInfo
            {
                TemplateId = t.TemplateId,
                Title = t.Title,
                Version = t.Version,
                Available = t.Available,
                Note = t.Note
            }).ToList()
        };
    }

    /// <summary>
    /// Validates the request, resolves the template, lays it out and makes sure artifacts exist for
    /// its content hash, then builds preview PNGs for every page. The returned ContentHash is what
    /// Submit later requires.
    /// </summary>
    public PreviewResponse Preview(PreviewRequest request, string? clientHost, string? operatorName)
    {
        ArgumentNullException.ThrowIfNull(request);
        if (string.IsNullOrWhiteSpace(request.TemplateId))
        {
            throw new StationException("bad_request", "缺少 templateId。", 400);
        }

        if (request.Data.ValueKind is not (JsonValueKind.Object or JsonValueKind.Array))
        {
            throw new StationException("bad_request", "data 必须是 JSON 对象或数组。", 400);
        }

        var descriptor = ResolveTemplate(request.TemplateId, request.TemplateVersion, request.RegionCode);
        var renderOptions = EffectiveRenderOptions(request.Options);
        // The hash covers the template id and resolved version, the data and the paper, watermark
        // and page-numbering options. Identical inputs therefore reuse the same stored artifacts,
        // and Submit can recompute the hash to prove the data has not changed since preview.
        var hash = ContentHash.Compute(descriptor.TemplateId, descriptor.Version, request.Data,
            request.Options?.Paper, request.Options?.DraftWatermark == true, request.Options?.PageNumbering);
        // A non-positive value means 200, and the result is kept within 72–300: 0 gives 200, 50
        // gives 72, 400 gives 300.
        var previewDpi = Math.Clamp(request.PreviewDpi <= 0 ? 200 : request.PreviewDpi, 72, 300);

        LaidOutDocument layout;
        ArtifactManifest manifest;
        // Layout and artifact saving run one request at a time, so two previews with the same hash
        // cannot both write the same artifact directory.
        _renderGate.Wait();
        try
        {
            layout = _renderer.Layout(descriptor.Layout, request.Data, renderOptions);
            // The page limit is checked before anything is saved, so an oversized document leaves
            // no artifacts behind.
            if (layout.Pages.Count > _options.MaxPreviewPages)
            {
                throw new StationException("bad_request",
                    $"文书共 {layout.Pages.Count} 页，超过预览上限 {_options.MaxPreviewPages} 页。请检查模板或数据。", 400);
            }

            // When artifacts already exist, they are reused without rewriting, but the layout
            // above is still computed, because the preview images below need it.
            if (_artifacts.Exists(hash, out var existing))
            {
                manifest = existing!;
            }
            else
            {
                manifest = SaveArtifacts(hash, layout, descriptor, renderOptions);
                _log.Info($"已渲染 {descriptor.TemplateId}@{descriptor.Version}，{manifest.PageCount} 页，哈希 {ShortHash(hash)}");
            }
        }
        finally
        {
            _renderGate.Release();
        }

        // Preview images are rendered outside the gate at the preview DPI, separately from the
        // stored print-resolution pages.
        var pages = new List<PreviewPage>(layout.Pages.Count);
        for (var i = 0; i < layout.Pages.Count; i++)
        {
            var png = _renderer.PageToPng(layout, i, previewDpi, renderOptions);
            pages.Add(new PreviewPage
            {
                Index = i + 1,
                PngBase64 = Convert.ToBase64String(png),
                WidthPx = (int)Math.Round(layout.PageWidthPt * previewDpi / 72.0),
                HeightPx = (int)Math.Round(layout.PageHeightPt * previewDpi / 72.0)
            });
        }

        string? pdfBase64 = null;
        if (request.IncludePdf)
        {
            // If the store returns no PDF, PdfBase64 stays null and the preview still succeeds.
            var pdf = _artifacts.LoadPdf(hash);
            if (pdf != null)
            {
                pdfBase64 = Convert.ToBase64String(pdf);
            }
        }

        return new PreviewResponse
        {
            ContentHash = hash,
            TemplateId = descriptor.TemplateId,
            TemplateVersion = descriptor.Version,
            PageCount = layout.Pages.Count,
            Pages = pages,
            PdfBase64 = pdfBase64,
            PdfSha256 = manifest.PdfSha256,
            Warnings = layout.Warnings
        };
    }

    /// <summary>
    /// A single-permit semaphore shared by all Preview calls on this instance.
    /// </summary>
    private readonly SemaphoreSlim _renderGate = new(1, 1);

    /// <summary>
    /// Writes the PDF, one PNG per page at print DPI, and then a manifest describing them, all
    /// under the hash's directory. A non-positive PrintDpi falls back to 600. The manifest's
    /// PdfSha256 is later copied into audit records and preview responses.
    /// </summary>
    private ArtifactManifest SaveArtifacts(string hash, LaidOutDocument layout, TemplateDescriptor template, RenderOptions renderOptions)
    {
        _artifacts.EnsureDirectory(hash);
        var pdf = _renderer.ToPdf(layout, renderOptions);
        _artifacts.WritePdf(hash, pdf);
        var printDpi = renderOptions.PrintDpi <= 0 ? 600 : renderOptions.PrintDpi;
        for (var i = 0; i < layout.Pages.Count; i++)
        {
            var png = _renderer.PageToPng(layout, i, printDpi, renderOptions);
            _artifacts.WritePage(hash, i, png);
        }

        var manifest = new ArtifactManifest
        {
            ContentHash = hash,
            TemplateId = template.TemplateId,
            TemplateVersion = template.Version,
            PageCount = layout.Pages.Count,
            Dpi = printDpi,
            PdfSha256 = DocumentRenderer.Sha256(pdf),
            CreatedAt = DateTimeOffset.Now,
            Warnings = layout.Warnings.ToList(),
            PageWidthPt = layout.PageWidthPt,
            PageHeightPt = layout.PageHeightPt
        };
        // The manifest is written after the PDF and every page image.
        _artifacts.WriteManifest(hash, manifest);
        return manifest;
    }

    /// <summary>
    /// Idempotent on JobId. A known id returns the stored task's current state without checking the
    /// rest of the request again. A new id is validated against the stored artifacts and queued as
    /// a pending task.
    /// </summary>
    public PrintJobAccepted Submit(PrintJob job, string? clientHost, string? operatorName)
    {
        ArgumentNullException.ThrowIfNull(job);
        if (string.IsNullOrWhiteSpace(job.JobId))
        {
            throw new StationException("bad_request", "缺少 jobId（幂等键）。", 400);
        }

        if (string.IsNullOrWhiteSpace(job.TemplateId) || string.IsNullOrWhiteSpace(job.TemplateVersion))
        {
            throw new StationException("bad_request", "缺少 templateId / templateVersion。", 400);
        }

        if (string.IsNullOrWhiteSpace(job.ContentHash))
        {
            throw new StationException("bad_request", "缺少 contentHash，请先调用 /v1/preview。", 400);
        }

        // This check comes before the idempotent lookup, so resubmitting a known job while paused
        // also gets 503.
        if (_paused)
        {
            throw new StationException("paused", "打印站已暂停（可能在换纸/维修）。", 503);
        }

        if (_db.Exists(job.JobId))
        {
            var existed = _db.Get(job.JobId)!;
            return new PrintJobAccepted { JobId = existed.JobId, Status = existed.Status, AcceptedAt = DateTimeOffset.FromUnixTimeSeconds(existed.CreatedAt), PrintSeq = existed.PrintSeq };
        }

        var hash = NormalizeHash(job.ContentHash);
        // The manifest must still be present; artifacts removed by maintenance cleanup make older
        // preview hashes unusable here.
        if (!_artifacts.Exists(hash, out var manifest) || manifest == null)
        {
            throw new StationException("hash_mismatch", "预览产物不存在或已过期，请重新预览后再打印。", 409);
        }

        // Ordinal comparison, so template ids and versions must match case-sensitively.
        if (!string.Equals(manifest.TemplateId, job.TemplateId, StringComparison.Ordinal) ||
            !string.Equals(manifest.TemplateVersion, job.TemplateVersion, StringComparison.Ordinal))
        {
            throw new StationException("conflict", $"模板版本不一致：打印站产物为 {manifest.TemplateId}@{manifest.TemplateVersion}。请重新预览。", 409);
        }

        // Data is optional. When it is an object or array, the hash is recomputed with the job's
        // options and must equal the submitted hash; otherwise the hash alone is relied on.
        if (job.Data is { ValueKind: JsonValueKind.Object or JsonValueKind.Array } data)
        {
            var computed = ContentHash.Compute(job.TemplateId, job.TemplateVersion, data,
                job.Options?.Paper, job.Options?.DraftWatermark == true, job.Options?.PageNumbering);
            if (!HashesEqual(computed, hash))
            {
                throw new StationException("hash_mismatch", "提交的数据与预览内容不一致，已拒绝打印。请重新预览。", 409);
            }
        }

        var now = DateTimeOffset.Now;
        // Without an explicit ExpireAt, the job expires DefaultExpireMinutes from now, with a
        // minimum of one minute.
        var expireAt = job.ExpireAt ?? now.AddMinutes(Math.Max(1, _options.DefaultExpireMinutes));
        if (expireAt <= now)
        {
            throw new StationException("expired", "任务已过期（expireAt 早于当前时间）。", 400);
        }

        // The print sequence is one more than the audit rows already recorded for this JobId, so a
        // job with no audits gets 1.
        var printSeq = _db.CountAudits(job.JobId) + 1;
        var task = CreateTask(job, clientHost, operatorName, printSeq, expireAt);
        // When Enqueue reports false, the task stored under this JobId is returned as if it had
        // been accepted earlier.
        if (!_db.Enqueue(task))
        {
            var existed = _db.Get(job.JobId)!;
            return new PrintJobAccepted { JobId = existed.JobId, Status = existed.Status, AcceptedAt = DateTimeOffset.FromUnixTimeSeconds(existed.CreatedAt), PrintSeq = existed.PrintSeq };
        }

        _log.Info($"受理打印 {job.JobId}（{job.TemplateId}@{job.TemplateVersion}，{manifest.PageCount} 页，" +
                  $"操作员 {task.Operator}，客户端 {task.ClientHost}）");
        return new PrintJobAccepted
        {
            JobId = task.JobId,
            Status = task.Status,
            AcceptedAt = DateTimeOffset.FromUnixTimeSeconds(task.CreatedAt),
            PrintSeq = task.PrintSeq
        };
    }

    /// <summary>
    /// Builds the stored task. The explicit operator and host arguments win over the job's audit
    /// fields. The payload copy keeps everything Reprint and ProcessTask need except Data, which is
    /// set to null before serializing.
    /// </summary>
    private PrintTask CreateTask(PrintJob job, string? clientHost, string? operatorName, int printSeq, DateTimeOffset expireAt)
    {
        var op = FirstNonEmpty(operatorName, job.Audit?.Operator);
        var host = FirstNonEmpty(clientHost, job.Audit?.ClientHost);
        var payloadJob = new PrintJob
        {
            JobId = job.JobId,
            BatchId = job.BatchId,
            SeqInBatch = job.SeqInBatch,
            SeqTotal = job.SeqTotal,
            TemplateId = job.TemplateId,
            TemplateVersion = job.TemplateVersion,
            ContentHash = NormalizeHash(job.ContentHash),
            Data = null,
            Printer = job.Printer,
            Copies = job.Copies,
            Options = job.Options,
            OffsetOverride = job.OffsetOverride,
            Audit = job.Audit,
            ExpireAt = expireAt
        };
        // Copies become 1 when zero or negative and are capped at 99, so 0 gives 1 and 150 gives
        // 99. MaxRetry is at least 1.
        return new PrintTask
        {
            JobId = job.JobId,
            BatchId = job.BatchId,
            SeqInBatch = job.SeqInBatch,
            SeqTotal = job.SeqTotal,
            TemplateId = job.TemplateId,
            TemplateVersion = job.TemplateVersion,
            ContentHash = NormalizeHash(job.ContentHash),
            CaseNo = job.Audit?.CaseNo,
            ClientHost = host,
            Operator = op,
            Printer = job.Printer,
            Copies = Math.Clamp(job.Copies <= 0 ? 1 : job.Copies, 1, 99),
            PayloadJson = JsonSerializer.Serialize(payloadJob, PrintApiJsonContext.Default.PrintJob),
            Status = "pending",
            MaxRetry = Math.Max(1, _options.MaxRetry),
            ExpireAt = expireAt.ToUnixTimeSeconds(),
            CreatedAt = DateTimeOffset.Now.ToUnixTimeSeconds(),
            PrintSeq = printSeq
        };
    }

    public PrintJobStatus GetStatus(string jobId)
    {
        var task = _db.Get(jobId) ?? throw new StationException("not_found", $"找不到任务 {jobId}。", 404);
        return ToStatus(task);
    }

    /// <summary>
    /// A task that is already terminal is returned unchanged. Otherwise only the database's
    /// TryCancelPending decides whether cancellation is allowed, and a refusal becomes a 409
    /// conflict.
    /// </summary>
    public PrintJobStatus Cancel(string jobId)
    {
        var task = _db.Get(jobId) ?? throw new StationException("not_found", $"找不到任务 {jobId}。", 404);
        if (PrintStates.IsTerminal(task.Status))
        {
            return ToStatus(task);
        }

        if (!_db.TryCancelPending(jobId, DateTimeOffset.Now.ToUnixTimeSeconds()))
        {
            throw new StationException("conflict", $"任务当前状态为「{PrintStates.ToText(task.Status)}」，不能取消。", 409);
        }

        _log.Warn("客户端取消任务 " + jobId);
        // The task is read again so the audit row reflects the updated record, not the pre-cancel
        // copy.
        WriteAudit(_db.Get(jobId)!, "canceled", "客户端取消");
        return GetStatus(jobId);
    }

    /// <summary>
    /// Queues a new task under a derived id that reuses the original task's stored artifacts, so
    /// nothing is rendered again. It fails with 409 once cleanup has removed those artifacts.
    /// </summary>
    public PrintJobStatus Reprint(string jobId)
    {
        var task = _db.Get(jobId) ?? throw new StationException("not_found", $"找不到任务 {jobId}。", 404);
        if (!_artifacts.Exists(task.ContentHash, out var manifest) || manifest == null)
        {
            throw new StationException("hash_mismatch", "该文书的渲染产物已清理，无法直接重打。请重新预览后再打印。", 409);
        }

        var printSeq = _db.CountAudits(jobId) + 1;
        // Reprint ids add "-r" and the next print sequence, so job "A1" with one audit row becomes
        // "A1-r2". Calling this again while that task is unfinished returns that same task; once it
        // has finished, the next free sequence is used.
        var newJobId = $"{jobId}-r{printSeq}";
        while (_db.Get(newJobId) is { } prior && PrintStates.IsTerminal(prior.Status))
        {
            printSeq++;
            newJobId = $"{jobId}-r{printSeq}";
        }
        if (_db.Exists(newJobId))
        {
            return GetStatus(newJobId);
        }

        // The stored payload carries no Data, so the new task does not go through Submit's
        // data-hash check; an empty PrintJob is used when the payload deserializes to null.
        var payloadJob = JsonSerializer.Deserialize<PrintJob>(task.PayloadJson, PrintApiJsonContext.Default.PrintJob) ?? new PrintJob();
        payloadJob.JobId = newJobId;
        payloadJob.ExpireAt = DateTimeOffset.Now.AddMinutes(Math.Max(1, _options.DefaultExpireMinutes));

        // Empty strings here make FirstNonEmpty fall back to the operator and host saved in the
        // payload's audit section.
        var newTask = CreateTask(payloadJob, task.ClientHost ?? string.Empty, task.Operator ?? string.Empty, printSeq, payloadJob.ExpireAt.Value);
        // The original task's case number, printer, copies and hash replace the values CreateTask
        // derived from the payload.
        newTask.CaseNo = task.CaseNo;
        newTask.Printer = task.Printer;
        newTask.Copies = task.Copies;
        newTask.ContentHash = task.ContentHash;

        _db.Enqueue(newTask);
        _log.Info($"重打任务 {jobId} → {newJobId}（第 {printSeq} 次）");
        return GetStatus(newJobId);
    }

    /// <summary>
    /// Returns false when paused or when nothing can be claimed, and returns true after one task
    /// has been processed.
    /// </summary>
    public async Task<bool> ProcessOnceAsync(CancellationToken ct)
    {
        if (_paused)
        {
            return false;
        }

        var now = DateTimeOffset.Now.ToUnixTimeSeconds();
        // Maintenance runs before claiming, so expired and stale tasks are dealt with before the
        // next claim.
        RunMaintenance(now);

        var task = _db.TryClaimNext(now);
        if (task == null)
        {
            return false;
        }

        // The backend call is synchronous, so it runs on the thread pool; cancellation surfaces as
        // OperationCanceledException from ProcessTask or this await.
        await Task.Run(() => ProcessTask(task, ct), ct).ConfigureAwait(false);
        return true;
    }

    /// <summary>
    /// Steps run in this order: expiry check, artifact check, printer resolution, printer
    /// readiness, marking the task as printing, then backend submission. Every failure before the
    /// backend call is sent to ScheduleRetry; a backend result or an exception ends the task as
    /// done or failed.
    /// </summary>
    private void ProcessTask(PrintTask task, CancellationToken ct)
    {
        try
        {
            // Expiry is checked again at print time, because a task can expire while it waits in
            // the queue or between retries.
            if (task.ExpireAt is { } expireAt && expireAt < DateTimeOffset.Now.ToUnixTimeSeconds())
            {
                _db.Update(task.JobId, "canceled", "任务已过期", finishedAt: DateTimeOffset.Now.ToUnixTimeSeconds());
                WriteAudit(task, "canceled", "任务已过期（expireAt）");
                _log.Warn($"任务 {task.JobId} 已过期，未打印。");
                return;
            }

            if (!_artifacts.Exists(task.ContentHash, out var manifest) || manifest == null)
            {
                ScheduleRetry(task, "渲染产物不存在（可能已被清理），请重新预览。");
                return;
            }

            string printer;
            try
            {
                printer = ResolvePrinterName(task.Printer);
            }
            catch (StationException ex)
            {
                ScheduleRetry(task, ex.Message);
                return;
            }

            // The backend's printer list is matched case-insensitively against the resolved name.
            var printerInfo = _backend.ListPrinters(_options.DefaultPrinter)
                .FirstOrDefault(p => string.Equals(p.Name, printer, StringComparison.OrdinalIgnoreCase));
            if (printerInfo == null)
            {
                ScheduleRetry(task, $"找不到打印机「{printer}」。");
                return;
            }

            if (!printerInfo.Ready)
            {
                ScheduleRetry(task, $"打印机「{printer}」未就绪：{printerInfo.Status}");
                return;
            }

            // The status changes to printing and the resolved printer name is recorded before the
            // backend is called; the in-memory task takes the same name so later audit rows show
            // it.
            _db.Update(task.JobId, "printing", startedAt: DateTimeOffset.Now.ToUnixTimeSeconds(), printer: printer);
            task.Printer = printer;
            _log.Info($"开始打印 {task.JobId} → {printer}（{manifest.PageCount} 页 × {task.Copies} 份）");

            var options = ParseOptions(task.PayloadJson);
            // Only the pages selected by the job's PageRange are sent, and the submission's page
            // count is the number selected.
            var pageIndexes = ParsePageRange(options.PageRange, manifest.PageCount);
            // The loader maps the submission's page position to the selected stored page, so with
            // range "3-4", index 0 loads stored page 2; a missing page image yields an empty byte
            // array.
            var submission = new PrintSubmission(
                task.JobId,
                printer,
                task.Copies,
                options,
                pageIndexes.Count,
                index => _artifacts.LoadPage(task.ContentHash, pageIndexes[index]) ?? Array.Empty<byte>(),
                _artifacts.LoadPdf(task.ContentHash));

            // Calibration is looked up per resolved printer name.
            var result = _backend.Submit(submission, _db.GetCalibration(printer), ct);
            var now = DateTimeOffset.Now.ToUnixTimeSeconds();
            if (result.Success)
            {
                _db.Update(task.JobId, "done", finishedAt: now);
                WriteAudit(task, "success", null);
                _log.Info($"打印完成 {task.JobId}");
            }
            else
            {
                _db.Update(task.JobId, "failed", errorMessage: result.Error, finishedAt: now);
                WriteAudit(task, "failed", result.Error);
                _log.Error($"打印失败 {task.JobId}：{result.Error}");
            }
        }
        catch (OperationCanceledException)
        {
            // On cancellation the task goes back to pending so it can be claimed again, and the
            // exception is rethrown to stop the worker.
            _db.Update(task.JobId, "pending", errorMessage: "服务停止，任务退回队列");
            throw;
        }
        catch (Exception ex)
        {
            // Any other exception fails the task for good, without using ScheduleRetry.
            _db.Update(task.JobId, "failed", errorMessage: ex.Message, finishedAt: DateTimeOffset.Now.ToUnixTimeSeconds());
            WriteAudit(task, "failed", ex.Message);
            _log.Error($"处理任务 {task.JobId} 异常：{ex}");
        }
    }

    /// <summary>
    /// Counts this attempt and either fails the task for good or puts it back to pending with a
    /// delay of 10 × 2^(retry−1) seconds. With MaxRetry 3: the first problem waits 10 s, the second
    /// waits 20 s, and the third fails the task. With MaxRetry 1, the first problem fails the task
    /// immediately. Only the final failure writes an audit row.
    /// </summary>
    private void ScheduleRetry(PrintTask task, string reason)
    {
        var now = DateTimeOffset.Now.ToUnixTimeSeconds();
        var retry = task.RetryCount + 1;
        if (retry >= task.MaxRetry)
        {
            _db.Update(task.JobId, "failed", errorMessage: reason, retryCount: retry, finishedAt: now);
            WriteAudit(task, "failed", reason);
            _log.Error($"任务 {task.JobId} 重试 {retry} 次仍失败：{reason}");
            return;
        }

        var delay = (long)(10 * Math.Pow(2, retry - 1));
        _db.Update(task.JobId, "pending", errorMessage: reason, retryCount: retry, nextRetryAt: now + delay);
        _log.Warn($"任务 {task.JobId} 暂缓打印（{reason}），{delay}s 后重试。");
    }

    /// <summary>
    /// Runs at most once every 60 seconds.
    /// </summary>
    private void RunMaintenance(long now)
    {
        if (now - _lastMaintenance < 60)
        {
            return;
        }

        // The timestamp is set before the work, so a failing run is not retried until 60 seconds
        // later.
        _lastMaintenance = now;
        try
        {
            var expired = _db.CancelExpired(now);
            // The job timeout is at least 30 seconds, retention is at least one hour, and finished
            // tasks older than 30 days are purged.
            var stale = _db.RecoverStale(now, Math.Max(30, _options.JobTimeoutSeconds), Math.Max(1, _options.MaxRetry));
            var cleaned = _artifacts.Cleanup(TimeSpan.FromHours(Math.Max(1, _options.ArtifactRetentionHours)), DateTimeOffset.Now);
            _db.PurgeFinishedBefore(now - (long)TimeSpan.FromDays(30).TotalSeconds);
            if (expired > 0) _log.Warn($"过期取消 {expired} 个任务");
            if (stale > 0) _log.Warn($"恢复 {stale} 个中断任务");
            if (cleaned > 0) _log.Info($"清理 {cleaned} 个过期渲染产物");
        }
        catch (Exception ex)
        {
            // Errors are logged and swallowed so the caller can still claim work.
            _log.Error("维护任务失败：" + ex.Message);
        }
    }

    /// <summary>
    /// PdfSha256 is read from the artifact manifest at write time, and it is null if the artifacts
    /// have already been cleaned up.
    /// </summary>
    private void WriteAudit(PrintTask task, string result, string? detail)
    {
        _db.AddAudit(new AuditRecord
        {
            JobId = task.JobId,
            CaseNo = task.CaseNo,
            TemplateId = task.TemplateId,
            TemplateVersion = task.TemplateVersion,
            PrintSeq = task.PrintSeq,
            Operator = task.Operator,
            ClientHost = task.ClientHost,
            Station = _options.ResolveStationId(),
            Printer = task.Printer,
            Copies = task.Copies,
            Result = result,
            PdfSha256 = _artifacts.LoadManifest(task.ContentHash)?.PdfSha256,
            Detail = detail,
            CreatedAt = DateTimeOffset.Now.ToUnixTimeSeconds()
        });
    }

    /// <summary>
    /// Converts the template store's unavailable-template error into a 409 StationException with
    /// code template_missing.
    /// </summary>
    private TemplateDescriptor ResolveTemplate(string templateId, string version, string? regionCode = null)
    {
        try
        {
            return _templates.Resolve(templateId, version, regionCode);
        }
        catch (TemplateUnavailableException ex)
        {
            throw new StationException("template_missing", "模板不可用：" + ex.Message, 409);
        }
    }

    /// <summary>
    /// Falls back in this order: the requested name, the configured default, the printer the
    /// backend flags as default, then the first printer listed. When all of these are missing, it
    /// throws 503. A configured name is returned without checking that the printer exists;
    /// ProcessTask checks that.
    /// </summary>
    private string ResolvePrinterName(string? requested)
    {
        // 显式指定的打印机一律按指定走，不用默认兜底——否则「默认打印机离线/未就绪」的时候，
        // 会错误地报「找不到指定打印机」或被当成「无可用打印机」，客户端拿到的是一个误导性原因。
        var name = !string.IsNullOrWhiteSpace(requested) ? requested : _options.DefaultPrinter;
        if (!string.IsNullOrWhiteSpace(name))
        {
            return name;
        }

        var printers = _backend.ListPrinters(_options.DefaultPrinter);
        name = printers.FirstOrDefault(p => p.IsDefault)?.Name ?? printers.FirstOrDefault()?.Name;
        return name ?? throw new StationException("printer_unavailable", "打印站没有可用打印机，请先在系统里安装/设置默认打印机。", 503);
    }

    /// <summary>
    /// Null options give no watermark and page numbers on; only the value "none", in any case,
    /// turns page numbers off. Print DPI is kept within 150–1200.
    /// </summary>
    private RenderOptions EffectiveRenderOptions(PrintOptions? options)
    {
        return new RenderOptions
        {
            DraftWatermark = options?.DraftWatermark == true,
            ShowPageNumbers = !string.Equals(options?.PageNumbering, "none", StringComparison.OrdinalIgnoreCase),
            PrintDpi = Math.Clamp(_options.PrintDpi, 150, 1200)
        };
    }

    /// <summary>
    /// Malformed payload JSON or missing options give default options instead of failing the task.
    /// </summary>
    private static PrintOptions ParseOptions(string payloadJson)
    {
        try
        {
            return JsonSerializer.Deserialize<PrintJob>(payloadJson, PrintApiJsonContext.Default.PrintJob)?.Options ?? new PrintOptions();
        }
        catch (JsonException)
        {
            return new PrintOptions();
        }
    }

    /// <summary>
    /// Converts a 1-based page list into sorted, de-duplicated 0-based indexes. With 10 pages,
    /// "1-3,5" gives 0,1,2,4; "-3" gives 0–2; "8-" gives 7–9; "5-2" is swapped to 2–5; a single 12
    /// is ignored, while range ends are clamped to 1..pageCount. When nothing valid is selected,
    /// every page is returned.
    /// </summary>
    internal static IReadOnlyList<int> ParsePageRange(string? range, int pageCount)
    {
        if (pageCount <= 0)
        {
            return Array.Empty<int>();
        }

        if (string.IsNullOrWhiteSpace(range))
        {
            return Enumerable.Range(0, pageCount).ToArray();
        }

        var result = new SortedSet<int>();
        // Full-width commas and semicolons are accepted as separators, along with ASCII ones and
        // spaces.
        foreach (var piece in range.Split([',', '，', ';', '；', ' '], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var dash = piece.IndexOf('-');
            if (dash < 0)
            {
                if (int.TryParse(piece, out var single) && single >= 1 && single <= pageCount)
                {
                    result.Add(single - 1);
                }
            }
            else
            {
                var startStr = piece[..dash].Trim();
                var endStr = piece[(dash + 1)..].Trim();
                // A missing or non-numeric start means page 1, and a missing or non-numeric end
                // means the last page.
                var start = int.TryParse(startStr, out var a) ? a : 1;
                var end = int.TryParse(endStr, out var b) ? b : pageCount;
                if (start > end)
                {
                    (start, end) = (end, start);
                }

                start = Math.Max(1, start);
                end = Math.Min(pageCount, end);
                for (var i = start; i <= end; i++)
                {
                    result.Add(i - 1);
                }
            }
        }

        return result.Count == 0 ? Enumerable.Range(0, pageCount).ToArray() : result.ToArray();
    }

    public static string NormalizeHash(string? contentHash) => ArtifactStore.NormalizeHash(contentHash);

    /// <summary>
    /// Both sides are normalized first, so differences that NormalizeHash removes do not cause a
    /// mismatch.
    /// </summary>
    private static bool HashesEqual(string left, string right) =>
        string.Equals(NormalizeHash(left), NormalizeHash(right), StringComparison.Ordinal);

    private static string ShortHash(string hash)
    {
        var h = NormalizeHash(hash);
        // Used only for logs: the first 12 characters of the normalized hash, or the input
        // unchanged when the normalized hash is shorter.
        return h is { Length: >= 12 } ? h[..12] : hash;
    }

    private static string FirstNonEmpty(string? first, string? second)
    {
        // A whitespace-only first value counts as empty, and a null second value becomes an empty
        // string.
        return string.IsNullOrWhiteSpace(first) ? second ?? string.Empty : first;
    }

    /// <summary>
    /// Attempts reports RetryCount, which ScheduleRetry increases; start and finish times stay null
    /// until they are set.
    /// </summary>
    private static PrintJobStatus ToStatus(PrintTask task)
    {
        return new PrintJobStatus
        {
            JobId = task.JobId,
            Status = task.Status,
            TemplateId = task.TemplateId,
            TemplateVersion = task.TemplateVersion,
            Printer = task.Printer,
            Copies = task.Copies,
            Attempts = task.RetryCount,
            PrintSeq = task.PrintSeq,
            Error = task.ErrorMessage,
            CreatedAt = DateTimeOffset.FromUnixTimeSeconds(task.CreatedAt),
            StartedAt = task.StartedAt == null ? null : DateTimeOffset.FromUnixTimeSeconds(task.StartedAt.Value),
            FinishedAt = task.FinishedAt == null ? null : DateTimeOffset.FromUnixTimeSeconds(task.FinishedAt.Value)
        };
    }
}
