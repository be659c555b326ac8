/*
 * Runs a print station: it lays out documents, caches the rendered files, queues print tasks in
 * the database and drives each queued task through to a printer. Preview lays out a template with
 * JSON data and stores the PDF, page PNGs and manifest under a content hash. Submit later only
 * references that hash, so a preview must come first. PrintFile decodes uploaded images and stores
 * them the same way under the fixed file-print template, then queues a task itself. A polling loop
 * calls ProcessOnceAsync, which runs periodic maintenance, claims one task, checks its printer and
 * sends the stored pages to the backend. The shared state is the volatile pause flag, the
 * single-slot render gate that serializes layout and file writing, and the time of the last
 * maintenance run.
 */
using System.Text.Json;
using SkiaSharp;
using MIRARIO.Printing;
using MIRARIO.Calc.Rendering;

namespace MIRARIO.PrintStation;

/// <summary>
/// 打印站业务服务：预览、受理打印、重打、取消、队列处理。
/// 状态查询走数据库，业务操作走这里。
/// </summary>
public sealed class PrintStationService
{
    /// <summary>
    /// PrintFile writes this id and the version below into both the queued job and its manifest,
    /// whatever template the caller sent.
    /// </summary>
    public const string FileTemplateId = "file-print";
    public const string FileTemplateVersion = "1";

    /// <summary>
    /// Read by request threads and the queue loop without a lock. While it is true, PrintFile and
    /// Submit reject with 503 and ProcessOnceAsync claims nothing, but Preview still works.
    /// </summary>
    private volatile bool _paused;
    /// <summary>
    /// Unix seconds of the last maintenance run. It starts at 0, so the first ProcessOnceAsync call
    /// always runs maintenance, and after that it runs at most once a minute.
    /// </summary>
    private long _lastMaintenance;

    private readonly StationOptions _options;
    private readonly StationDb _db;
    private readonly ArtifactStore _artifacts;
    private readonly TemplateStore _templates;
    private readonly DocumentRenderer _renderer;
    private readonly IPrintBackend _backend;
    private readonly StationLog _log;
    /// <summary>
    /// One slot only: layout, the artifact existence check and artifact writing happen one request
    /// at a time. Without it, two requests with the same hash could both find no artifact and write
    /// into the same directory at once.
    /// </summary>
    private readonly SemaphoreSlim _renderGate = new(1, 1);

    public PrintStationService(
        StationOptions options,
        StationDb db,
        ArtifactStore artifacts,
        TemplateStore templates,
        DocumentRenderer renderer,
        IPrintBackend backend,
        StationLog log)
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
    /// Pausing only stops new intake and new claims. A task already inside ProcessTask runs on to
    /// completion. A null reason is logged as unspecified.
    /// </summary>
    public void Pause(string reason)
    {
        _paused = true;
        _log.Warn("站点已暂停：" + (reason ?? "未说明原因"));
    }

    /// <summary>
    /// Only clears the flag. Requests rejected while paused were never queued, so callers must
    /// resubmit them.
    /// </summary>
    public void Resume()
    {
        _paused = false;
        _log.Info("站点已恢复。");
    }

    /// <summary>
    /// Queries the backend for printers once. The default printer is the first one flagged
    /// IsDefault, and stays null when none is flagged.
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
            Templates = _templates.List()
                .Select(t => new TemplateInfo
                {
                    TemplateId = t.TemplateId,
                    Title = t.Title,
                    Version = t.Version,
                    Available = t.Available,
                    Note = t.Note,
                    // 现在支持哪些区划的地区式样
                    RegionStyles = _templates.EnumerateRegionStyles(t.TemplateId).ToList()
                })
                .ToList()
        };
    }

    /// <summary>
    /// Lays out the document, creates or reuses the stored artifacts for its hash, then renders
    /// preview PNGs from the in-memory layout. The returned hash is the value Submit must later
    /// send.
    /// </summary>
    public PreviewResponse Preview(PreviewRequest request, string? clientHost, string operatorName)
    {
        ArgumentNullException.ThrowIfNull(request);

        if (string.IsNullOrWhiteSpace(request.TemplateId))
            throw new StationException("bad_request", "缺少 templateId。", 400);

        // A missing data field has ValueKind Undefined and is rejected here, along with strings,
        // numbers and null.
        if (request.Data.ValueKind is not (JsonValueKind.Object or JsonValueKind.Array))
            throw new StationException("bad_request", "data 必须是 JSON 对象或数组。", 400);

        // MatchedRegion is empty when no regional style was used; the fallback warning further
        // down relies on that.
        var template = ResolveTemplate(request.TemplateId, request.TemplateVersion, request.RegionCode);
        var renderOptions = EffectiveRenderOptions(request.Options);
        // These inputs must match what Submit recomputes with the artifact's region. Any
        // difference in data, paper, watermark or numbering gives a different hash and a
        // hash_mismatch at submit.
        var hash = ContentHash.Compute(template.TemplateId, template.Version, request.Data,
            request.Options?.Paper, request.Options?.DraftWatermark ?? false, request.Options?.PageNumbering,
            template.MatchedRegion);
        // Zero or negative means 200, and any other value is clamped to 72..300: for example, 600
        // becomes 300 and 50 becomes 72.
        var previewDpi = Math.Clamp(request.PreviewDpi <= 0 ? 200 : request.PreviewDpi, 72, 300);

        LaidOutDocument layout;
        ArtifactManifest manifest;
        // The page-limit check sits inside the gate, before any write, so a document over the
        // limit never leaves artifacts behind.
        _renderGate.Wait();
        try
        {
            layout = _renderer.Layout(template.Layout, request.Data, renderOptions);
            if (layout.Pages.Count > _options.MaxPreviewPages)
            {
                throw new StationException(
                    "bad_request",
                    $"文书共 {layout.Pages.Count} 页，超过预览上限 {_options.MaxPreviewPages} 页。请检查模板或数据。",
                    400);
            }

            // On a cache hit the stored manifest is reused and nothing is rewritten. The layout
            // above is still needed for the preview images.
            if (!_artifacts.Exists(hash, out var cached))
            {
                manifest = SaveArtifacts(hash, layout, template, renderOptions);
                _log.Info($"已渲染 {template.TemplateId}@{template.Version}" +
                          $"{(template.MatchedRegion.Length > 0 ? "（区划 " + template.MatchedRegion + "）" : string.Empty)}，" +
                          $"{manifest.PageCount} 页，哈希 {ShortHash(hash)}");
            }
            else
            {
                manifest = cached!;
            }
        }
        finally
        {
            _renderGate.Release();
        }

        // Preview PNGs are rendered outside the gate and are not stored. Pixel size is points ×
        // dpi / 72: a 595.28 pt wide page at 200 dpi gives 1653.56, which rounds to 1654 px.
        var pages = new List<PreviewPage>(layout.Pages.Count);
        for (var index = 0; index < layout.Pages.Count; index++)
        {
            var png = _renderer.PageToPng(layout, index, previewDpi, renderOptions);
            pages.Add(new PreviewPage
            {
                Index = index + 1,
                PngBase64 = Convert.ToBase64String(png),
                WidthPx = (int)Math.Round(layout.PageWidthPt * previewDpi / 72.0),
                HeightPx = (int)Math.Round(layout.PageHeightPt * previewDpi / 72.0)
            });
        }

        string? pdfBase64 = null;
        if (request.IncludePdf)
        {
            // The PDF is read back from the store. If it is missing, PdfBase64 is simply left null
            // and no error is raised.
            var pdf = _artifacts.LoadPdf(hash);
            if (pdf is not null)
                pdfBase64 = Convert.ToBase64String(pdf);
        }

        // 地区式样回退：调用端要求了区划式样，但打印站用了公共式样——
        // 通常是样式包还没导入 / 没推送到这台打印站。
        // 这条告警工具端可以原样展示给业务人员（"让管理员把样式包发一下"）。
        var warnings = new List<string>(layout.Warnings);
        // The warning is added only when a region was asked for and the template resolved to the
        // common style.
        var requestedRegion = TemplateStore.NormalizeRegion(request.RegionCode);
        if (requestedRegion.Length > 0 && template.MatchedRegion.Length == 0)
            warnings.Add($"打印站缺少区划 {requestedRegion} 的地区式样（样式包未导入或未推送），本次按公共式样 {template.Version} 排版。");

        return new PreviewResponse
        {
            ContentHash = hash,
            TemplateId = template.TemplateId,
            TemplateVersion = template.Version,
            MatchedRegion = template.MatchedRegion,
            PageCount = layout.Pages.Count,
            Pages = pages,
            PdfBase64 = pdfBase64,
            PdfSha256 = manifest.PdfSha256,
            Warnings = warnings
        };
    }

    /// <summary>
    /// Caller must hold _renderGate. Writes the PDF first, then one PNG per page at print dpi, and
    /// the manifest last. These stored page PNGs are what ProcessTask later sends to the printer.
    /// </summary>
    private ArtifactManifest SaveArtifacts(string hash, LaidOutDocument layout, TemplateDescriptor template, RenderOptions renderOptions)
    {
        _artifacts.EnsureDirectory(hash);

        var pdf = _renderer.ToPdf(layout, renderOptions);
        _artifacts.WritePdf(hash, pdf);

        var printDpi = renderOptions.PrintDpi <= 0 ? 600 : renderOptions.PrintDpi;
        for (var index = 0; index < layout.Pages.Count; index++)
        {
            var png = _renderer.PageToPng(layout, index, printDpi, renderOptions);
            _artifacts.WritePage(hash, index, png);
        }

        // PdfSha256 is taken from the PDF bytes just written. WriteAudit later copies it into each
        // audit row for this hash.
        var manifest = new ArtifactManifest
        {
            ContentHash = hash,
            TemplateId = template.TemplateId,
            TemplateVersion = template.Version,
            RegionCode = template.MatchedRegion,
            PageCount = layout.Pages.Count,
            Dpi = printDpi,
            PdfSha256 = DocumentRenderer.Sha256(pdf),
            CreatedAt = DateTimeOffset.Now,
            Warnings = layout.Warnings.ToList(),
            PageWidthPt = layout.PageWidthPt,
            PageHeightPt = layout.PageHeightPt
        };
        _artifacts.WriteManifest(hash, manifest);
        return manifest;
    }

    /// <summary>受理一份扫描件/照片文书（"文件打印"，templateId = file-print）。</summary>
    public PrintJobAccepted PrintFile(PrintFileRequest request, string? clientHost, string operatorName)
    {
        // Checks run in this order: job id, pause, page count and limits, copies, idempotency,
        // decoding, rendering, expiry, enqueue.
        ArgumentNullException.ThrowIfNull(request);

        if (string.IsNullOrWhiteSpace(request.JobId))
            throw new StationException("bad_request", "缺少 jobId（幂等键）。", 400);
        if (_paused)
            throw new StationException("paused", "打印站已暂停（可能在换纸/维修）。", 503);

        var pages = request.Pages ?? Array.Empty<PrintFilePage>();
        if (pages.Count == 0)
            throw new StationException("bad_request", "没有可打印的页面。", 400);
        // Zero or negative means 10 pages, and any other value is clamped to 1..50: a configured
        // 80 allows 50.
        var maxFilePages = Math.Clamp(_options.MaxFilePages <= 0 ? 10 : _options.MaxFilePages, 1, 50);
        if (pages.Count > maxFilePages)
            throw new StationException("bad_request", $"一次最多打印 {maxFilePages} 页，本次提交了 {pages.Count} 页。", 400);
        // Zero or negative copies pass this check. The job is fixed to one copy below either way.
        if (request.Copies > 1)
            throw new StationException("bad_request", $"文件打印第一版只支持 1 份，本次请求 {request.Copies} 份。", 400);

        // 幂等：同一 jobId 的重复提交直接返回已有状态（门户重试不会打出两份）。
        // 放在解码/渲染之前——避免白白渲染一份已经存在的文书。
        if (_db.Exists(request.JobId))
        {
            // Exists and Get are separate calls; the null-forgiving operator assumes the row was
            // not removed in between.
            var existingJob = _db.Get(request.JobId)!;
            return new PrintJobAccepted
            {
                JobId = existingJob.JobId,
                Status = existingJob.Status,
                AcceptedAt = DateTimeOffset.FromUnixTimeSeconds(existingJob.CreatedAt),
                PrintSeq = existingJob.PrintSeq
            };
        }

        // The per-page limit defaults to 8 MiB and is clamped to 64 KiB..64 MiB. The whole-request
        // limit defaults to 32 MiB and is clamped to 128 KiB..256 MiB.
        var maxPageBytes = Math.Clamp(_options.MaxFilePageBytes <= 0 ? 8388608 : _options.MaxFilePageBytes, 65_536, 64 * 1024 * 1024);
        var maxRequestBytes = Math.Clamp(_options.MaxFileRequestBytes <= 0 ? 33554432 : _options.MaxFileRequestBytes, 128 * 1024, 256 * 1024 * 1024);
        // Decoding must come before hashing, because the hash is computed over the decoded image
        // bytes.
        var pageBytes = DecodeFilePages(pages, maxPageBytes, maxRequestBytes);

        // Dpi zero or negative means 300, and other values are clamped to 72..600. Scale is
        // accepted only in (0.05, 1], otherwise 1.0. Margin is accepted only in (0.05, 25] mm,
        // otherwise 0.
        var printDpi = Math.Clamp(_options.FilePrintDpi <= 0 ? 300 : _options.FilePrintDpi, 72, 600);
        var maxScale = _options.FilePrintMaxScale is > 0.05 and <= 1 ? _options.FilePrintMaxScale : 1.0;
        var safeMarginMm = _options.FilePrintSafeMarginMm is > 0.05 and <= 25 ? _options.FilePrintSafeMarginMm : 0.0;
        // The layout settings go into the hash, so changing station options produces a new
        // artifact instead of reusing pages composed under old settings.
        var hash = FilePrintPipeline.ComputeHash(pageBytes, printDpi, maxScale, safeMarginMm, request.Options?.Paper);

        ArtifactManifest manifest;
        _renderGate.Wait();
        try
        {
            // Uses the same gate as Preview, so file rendering and template rendering never write
            // artifacts at the same time.
            if (!_artifacts.Exists(hash, out var cached))
            {
                manifest = SaveFileArtifacts(hash, pageBytes, printDpi, maxScale, safeMarginMm, request);
            }
            else
            {
                manifest = cached!;
                _log.Info($"文件打印命中已有产物 {ShortHash(hash)}（{manifest.PageCount} 页），跳过渲染。");
            }
        }
        finally
        {
            _renderGate.Release();
        }

        var now = DateTimeOffset.Now;
        // With no expireAt, the job expires DefaultExpireMinutes from now, at least one minute.
        // The check runs after rendering, so an already-expired request still leaves its artifact
        // cached.
        var expireAt = request.ExpireAt ?? now.AddMinutes(Math.Max(1, _options.DefaultExpireMinutes));
        if (expireAt <= now)
            throw new StationException("expired", "任务已过期（expireAt 早于当前时间）。", 400);

        // An empty Source is filled in on the caller's own audit object, which the job then keeps.
        var audit = request.Audit ?? new PrintAuditInfo();
        if (string.IsNullOrWhiteSpace(audit.Source))
            audit.Source = "party-self-service";
        // The job carries no data and no region, and has its copies fixed at 1. The printer and a
        // cloned copy of the options come from the request.
        var job = new PrintJob
        {
            JobId = request.JobId,
            TemplateId = FileTemplateId,   // 固定槽位：调用端随便填什么都会改写成 file-print
            TemplateVersion = FileTemplateVersion,
            ContentHash = hash,
            Printer = request.Printer,
            Copies = 1,
            Options = request.Options?.Clone(),
            Audit = audit,
            ExpireAt = expireAt
        };
        // The sequence counts earlier audit rows under this id, so a brand-new id normally gets 1.
        var printSeq = _db.CountAudits(request.JobId) + 1;
        var task = CreateTask(job, clientHost, operatorName, printSeq, expireAt);
        // Enqueue returns false when another request inserted the same id after the Exists check;
        // that row's state is returned instead.
        if (_db.Enqueue(task))
        {
            _log.Info($"受理文件打印 {request.JobId}（{SafeName(request.FileName)}，{manifest.PageCount} 页，" +
                      $"来源 {task.Source}，客户端 {task.ClientHost}）");
            return new PrintJobAccepted { JobId = task.JobId, Status = task.Status, AcceptedAt = DateTimeOffset.FromUnixTimeSeconds(task.CreatedAt), PrintSeq = task.PrintSeq };
        }

        var existing = _db.Get(request.JobId)!;
        return new PrintJobAccepted { JobId = existing.JobId, Status = existing.Status, AcceptedAt = DateTimeOffset.FromUnixTimeSeconds(existing.CreatedAt), PrintSeq = existing.PrintSeq };
    }

    /// <summary>解码并校验请求里的每一页 Base64 图片（只有这里会抛用户可见的"文件坏了"错误）。</summary>
    private static byte[][] DecodeFilePages(IReadOnlyList<PrintFilePage> pages, int maxPageBytes, int maxRequestBytes)
    {
        // Pages are checked one by one: missing data, then bad Base64, then empty, then over the
        // per-page limit. Page numbers in messages are 1-based.
        var result = new byte[pages.Count][];
        // A long sum keeps 50 pages of up to 64 MiB each from overflowing.
        long total = 0;
        for (var i = 0; i < pages.Count; i++)
        {
            var base64 = pages[i]?.ImageBase64 ?? string.Empty;
            if (string.IsNullOrWhiteSpace(base64))
                throw new StationException("invalid_image", $"第 {i + 1} 页没有图片数据。", 400);
            byte[] bytes;
            try
            {
                bytes = Convert.FromBase64String(base64);
            }
            catch (FormatException)
            {
                throw new StationException("invalid_image", $"第 {i + 1} 页图片不是合法的 Base64。", 400);
            }
            if (bytes.Length == 0)
                throw new StationException("invalid_image", $"第 {i + 1} 页图片为空。", 400);
            if (bytes.Length > maxPageBytes)
                throw new StationException("file_too_large", $"第 {i + 1} 页图片 {bytes.Length / 1024} KB，超过单页上限 {maxPageBytes / 1024} KB。", 400);
            total += bytes.Length;
            result[i] = bytes;
        }
        // The total is checked only after every page decodes, so a per-page error is always
        // reported first.
        if (total > maxRequestBytes)
            throw new StationException("file_too_large", $"整份文件 {total / 1024} KB，超过上限 {maxRequestBytes / 1024} KB。", 400);
        return result;
    }

    /// <summary>解码 → 组页（A4 留白、限比例）→ 写逐页 PNG → 本地拼 PDF → manifest（都在渲染锁里执行）。</summary>
    private ArtifactManifest SaveFileArtifacts(string hash, byte[][] pageBytes, int printDpi, double maxScale, double safeMarginMm, PrintFileRequest request)
    {
        // Each page is decoded, oriented and composed onto an A4 PNG. The PDF is then built by
        // reading those PNGs back, and a page that cannot be loaded contributes empty bytes.
        // RegionCode is left unset in the manifest.
        _artifacts.EnsureDirectory(hash);
        try
        {
            for (var i = 0; i < pageBytes.Length; i++)
            {
                using var bitmap = FilePrintPipeline.DecodeOriented(pageBytes[i]);
                var png = FilePrintPipeline.ComposeA4Page(bitmap, printDpi, maxScale, safeMarginMm);
                _artifacts.WritePage(hash, i, png);
            }

            var pdf = FilePrintPipeline.BuildPdf(pageBytes.Length, index => _artifacts.LoadPage(hash, index) ?? Array.Empty<byte>());
            _artifacts.WritePdf(hash, pdf);

            var manifest = new ArtifactManifest
            {
                ContentHash = hash,
                TemplateId = FileTemplateId,
                TemplateVersion = FileTemplateVersion,
                PageCount = pageBytes.Length,
                Dpi = printDpi,
                PdfSha256 = DocumentRenderer.Sha256(pdf),
                CreatedAt = DateTimeOffset.Now,
                Warnings = new List<string>(),
                PageWidthPt = FilePrintPipeline.A4WidthPt,
                PageHeightPt = FilePrintPipeline.A4HeightPt
            };
            _artifacts.WriteManifest(hash, manifest);
            _log.Info($"文件打印产物已生成（{SafeName(request.FileName)}，{pageBytes.Length} 页，{printDpi}dpi，哈希 {ShortHash(hash)}）");
            return manifest;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // 读不了的图（老扫描件常见）→ 留一份残缺产物没有意义，整体清掉让调用端重试。
            _artifacts.Remove(hash);
            // The filter lets cancellation propagate unchanged. Every other failure, including
            // write errors, removes the whole hash directory and is reported as invalid_image with
            // the exception text.
            throw new StationException("invalid_image", $"图片无法读取（可能是加密 PDF 转出的图，或文件已损坏）：{ex.Message}", 400);
        }
    }

    /// <summary>
    /// Used only for log lines. A name of 100 characters comes out as its first 80 plus an
    /// ellipsis.
    /// </summary>
    private static string SafeName(string? fileName)
    {
        if (string.IsNullOrWhiteSpace(fileName)) return "(未命名)";
        // 日志里不该出现控制字符（换行注入）或过长的文件名。
        var clean = new string((fileName ?? string.Empty).Where(c => !char.IsControl(c)).ToArray());
        return clean.Length > 80 ? clean[..80] + "…" : clean;
    }

    /// <summary>
    /// Checks run in this order: required fields, pause, idempotency, artifact existence, template
    /// and version, region, optional data hash, expiry, enqueue. An idempotent repeat returns
    /// before any artifact check.
    /// </summary>
    public PrintJobAccepted Submit(PrintJob job, string? clientHost, string operatorName)
    {
        ArgumentNullException.ThrowIfNull(job);

        if (string.IsNullOrWhiteSpace(job.JobId))
            throw new StationException("bad_request", "缺少 jobId（幂等键）。", 400);
        if (string.IsNullOrWhiteSpace(job.TemplateId) || string.IsNullOrWhiteSpace(job.TemplateVersion))
            throw new StationException("bad_request", "缺少 templateId / templateVersion。", 400);
        if (string.IsNullOrWhiteSpace(job.ContentHash))
            throw new StationException("bad_request", "缺少 contentHash，请先调用 /v1/preview。", 400);
        if (_paused)
            throw new StationException("paused", "打印站已暂停（可能在换纸/维修）。", 503);

        // 幂等：同一 jobId 的重复提交直接返回已有状态。
        if (_db.Exists(job.JobId))
        {
            var existing = _db.Get(job.JobId)!;
            return new PrintJobAccepted { JobId = existing.JobId, Status = existing.Status, AcceptedAt = DateTimeOffset.FromUnixTimeSeconds(existing.CreatedAt), PrintSeq = existing.PrintSeq };
        }

        // The hash is normalized through the artifact store, and the normalized form is used for
        // every lookup below.
        var hash = NormalizeHash(job.ContentHash);
        if (!_artifacts.Exists(hash, out var manifest) || manifest is null)
        {
            throw new StationException(
                "hash_mismatch",
                "预览产物不存在或已过期，请重新预览后再打印。",
                409);
        }

        // Ordinal comparison, so a version differing only in case is a conflict.
        if (!string.Equals(manifest.TemplateId, job.TemplateId, StringComparison.Ordinal)
            || !string.Equals(manifest.TemplateVersion, job.TemplateVersion, StringComparison.Ordinal))
        {
            throw new StationException(
                "conflict",
                $"模板版本不一致：打印站产物为 {manifest.TemplateId}@{manifest.TemplateVersion}。请重新预览。",
                409);
        }

        // A job without a region accepts any artifact, including a regional one. A job with a
        // region needs an exact match, so asking for a region against a common-style artifact is a
        // conflict.
        var requestedRegion = TemplateStore.NormalizeRegion(job.RegionCode);
        var artifactRegion = TemplateStore.NormalizeRegion(manifest.RegionCode);
        if (requestedRegion.Length > 0 && !string.Equals(requestedRegion, artifactRegion, StringComparison.Ordinal))
        {
            throw new StationException(
                "conflict",
                $"区划式样不一致：预览产物是{(artifactRegion.Length > 0 ? "区划 " + artifactRegion + " 的地区式样" : "公共式样")}，" +
                $"本任务要求区划 {requestedRegion} 的地区式样。请推送样式包后重新预览。",
                409);
        }

        // Data is optional. When it is present as an object or array, the hash is recomputed with
        // the artifact's region and must match. When it is absent or of another kind, the job
        // relies on the hash alone.
        if (job.Data is { ValueKind: JsonValueKind.Object or JsonValueKind.Array } data)
        {
            var dataHash = ContentHash.Compute(job.TemplateId, job.TemplateVersion, data, job.Options?.Paper,
                job.Options?.DraftWatermark ?? false, job.Options?.PageNumbering, artifactRegion);
            if (!HashesEqual(dataHash, hash))
            {
                throw new StationException(
                    "hash_mismatch",
                    "提交的数据与预览内容不一致，已拒绝打印。请重新预览。",
                    409);
            }
        }

        var now = DateTimeOffset.Now;
        var expireAt = job.ExpireAt
                       ?? now.AddMinutes(Math.Max(1, _options.DefaultExpireMinutes));
        if (expireAt <= now)
            throw new StationException("expired", "任务已过期（expireAt 早于当前时间）。", 400);

        // The sequence counts earlier audit rows under this id, so a brand-new id normally gets 1.
        var printSeq = _db.CountAudits(job.JobId) + 1;
        var task = CreateTask(job, clientHost, operatorName, printSeq, expireAt);
        if (_db.Enqueue(task))
        {
            _log.Info($"受理打印 {job.JobId}（{job.TemplateId}@{job.TemplateVersion}，{manifest.PageCount} 页，" +
                      $"操作员 {task.Operator}，客户端 {task.ClientHost}）");
            return new PrintJobAccepted { JobId = task.JobId, Status = task.Status, AcceptedAt = DateTimeOffset.FromUnixTimeSeconds(task.CreatedAt), PrintSeq = task.PrintSeq };
        }

        // Reached when a concurrent submit with the same id won the insert; that row's state is
        // returned.
        var current = _db.Get(job.JobId)!;
        return new PrintJobAccepted { JobId = current.JobId, Status = current.Status, AcceptedAt = DateTimeOffset.FromUnixTimeSeconds(current.CreatedAt), PrintSeq = current.PrintSeq };
    }

    /// <summary>
    /// Builds the queue row. PayloadJson is a copy of the job with Data removed, so the document
    /// data is never stored; ProcessTask and Reprint read options and other fields back from it.
    /// Operator and host from the job's audit take precedence over the request-level values.
    /// </summary>
    private PrintTask CreateTask(PrintJob job, string? clientHost, string operatorName, int printSeq, DateTimeOffset expireAt)
    {
        var audit = job.Audit;
        var @operator = FirstNonEmpty(audit?.Operator, operatorName);
        var host = FirstNonEmpty(audit?.ClientHost, clientHost);
        var regionCode = TemplateStore.NormalizeRegion(job.RegionCode);
        // An empty normalized region is stored as null, both here and on the task.
        var jobWithoutData = new PrintJob
        {
            JobId = job.JobId,
            BatchId = job.BatchId,
            SeqInBatch = job.SeqInBatch,
            SeqTotal = job.SeqTotal,
            TemplateId = job.TemplateId,
            TemplateVersion = job.TemplateVersion,
            ContentHash = NormalizeHash(job.ContentHash),
            RegionCode = regionCode.Length > 0 ? regionCode : null,
            Data = null,
            Printer = job.Printer,
            Copies = job.Copies,
            Options = job.Options,
            OffsetOverride = job.OffsetOverride,
            Audit = job.Audit,
            ExpireAt = expireAt
        };

        // Copies of zero or less become 1, and any count is clamped to 1..99 (150 becomes 99).
        // MaxRetry is at least 1, and all times are Unix seconds.
        return new PrintTask
        {
            JobId = job.JobId,
            BatchId = job.BatchId,
            SeqInBatch = job.SeqInBatch,
            SeqTotal = job.SeqTotal,
            TemplateId = job.TemplateId,
            TemplateVersion = job.TemplateVersion,
            ContentHash = NormalizeHash(job.ContentHash),
            RegionCode = regionCode.Length > 0 ? regionCode : null,
            CaseNo = audit?.CaseNo,
            ClientHost = host,
            Operator = @operator,
            Printer = job.Printer,
            Copies = Math.Clamp(job.Copies <= 0 ? 1 : job.Copies, 1, 99),
            Source = audit?.Source,
            PayloadJson = JsonSerializer.Serialize(jobWithoutData, PrintApiJsonContext.Default.PrintJob),
            Status = "pending",
            MaxRetry = Math.Max(1, _options.MaxRetry),
            ExpireAt = expireAt.ToUnixTimeSeconds(),
            CreatedAt = DateTimeOffset.Now.ToUnixTimeSeconds(),
            PrintSeq = printSeq
        };
    }

    /// <summary>
    /// Unknown ids throw not_found with status 404.
    /// </summary>
    public PrintJobStatus GetStatus(string jobId)
        => ToStatus(_db.Get(jobId) ?? throw new StationException("not_found", $"找不到任务 {jobId}。", 404));

    /// <summary>
    /// Cancelling a task already in a terminal state returns its status unchanged. Otherwise the
    /// database decides whether the cancel can happen, and when it refuses, the conflict message
    /// uses the state read before the attempt.
    /// </summary>
    public PrintJobStatus Cancel(string jobId)
    {
        var task = _db.Get(jobId) ?? throw new StationException("not_found", $"找不到任务 {jobId}。", 404);
        if (PrintStates.IsTerminal(task.Status))
            return ToStatus(task);
        if (!_db.TryCancelPending(jobId, DateTimeOffset.Now.ToUnixTimeSeconds()))
            throw new StationException("conflict", $"任务当前状态为「{PrintStates.ToText(task.Status)}」，不能取消。", 409);

        _log.Warn($"客户端取消任务 {jobId}");
        // The row is re-read so the audit records the canceled state rather than the earlier
        // snapshot.
        WriteAudit(_db.Get(jobId)!, "canceled", "客户端取消");
        return GetStatus(jobId);
    }

    public PrintJobStatus Reprint(string jobId)
    {
        // Reprinting needs the original artifacts to still exist, because no data is kept to
        // render them again.
        var task = _db.Get(jobId) ?? throw new StationException("not_found", $"找不到任务 {jobId}。", 404);
        if (!_artifacts.Exists(task.ContentHash, out var manifest) || manifest is null)
            throw new StationException("hash_mismatch", "该文书的渲染产物已清理，无法直接重打。请重新预览后再打印。", 409);

        // For example, job "A" with one audit row becomes "A-r2". A repeated click before that
        // task writes its audit finds "A-r2" and returns its status; once it has, "A-r3" follows.
        var seq = _db.CountAudits(jobId) + 1;
        // Skips any reprint id that already has audit rows, so each finished reprint gets a fresh
        // suffix.
        while (_db.CountAudits($"{jobId}-r{seq}") > 0)
            seq++;
        var newJobId = $"{jobId}-r{seq}";
        // A reprint id that is queued but not yet audited is returned as it is, instead of being
        // enqueued twice.
        if (_db.Exists(newJobId))
            return GetStatus(newJobId);

        // The payload has no data, so CreateTask sees only the stored fields, and the hash check
        // in Submit does not apply here.
        var reprintJob = JsonSerializer.Deserialize(task.PayloadJson, PrintApiJsonContext.Default.PrintJob) ?? new PrintJob();
        reprintJob.JobId = newJobId;
        // Each reprint gets a fresh expiry from now, not the original job's expiry.
        reprintJob.ExpireAt = DateTimeOffset.Now.AddMinutes(Math.Max(1, _options.DefaultExpireMinutes));
        var newTask = CreateTask(reprintJob, task.ClientHost ?? string.Empty, task.Operator ?? string.Empty, seq, reprintJob.ExpireAt.Value);
        // These fields are overwritten from the original task: CaseNo would otherwise come from
        // the payload's audit, and the printer, the clamped copies and the stored hash are kept
        // exactly as first queued.
        newTask.CaseNo = task.CaseNo;
        newTask.Printer = task.Printer;
        newTask.Copies = task.Copies;
        newTask.ContentHash = task.ContentHash;
        // The result is ignored, and the status is read back either way.
        _db.Enqueue(newTask);

        _log.Info($"重打任务 {jobId} → {newJobId}（第 {seq} 次）");
        return GetStatus(newJobId);
    }

    /// <summary>
    /// Returns true only when a task was claimed and handled, and false when paused or the queue is
    /// empty. Maintenance runs before claiming, so expired and stale tasks are dealt with first.
    /// </summary>
    public async Task<bool> ProcessOnceAsync(CancellationToken ct)
    {
        if (_paused)
            return false;

        var now = DateTimeOffset.Now.ToUnixTimeSeconds();
        RunMaintenance(now);

        var task = _db.TryClaimNext(now);
        if (task is null)
            return false;

        // ProcessTask is synchronous and runs on the thread pool. Cancellation rethrown from it
        // leaves this method as an OperationCanceledException.
        await Task.Run(() => ProcessTask(task, ct), ct).ConfigureAwait(false);
        return true;
    }

    private void ProcessTask(PrintTask task, CancellationToken ct)
    {
        try
        {
            // 过期保护。
            if (task.ExpireAt is { } expireAt && expireAt < DateTimeOffset.Now.ToUnixTimeSeconds())
            {
                // An expired task is canceled directly, with no retry. Its expiry is compared in
                // Unix seconds against the current time.
                _db.Update(task.JobId, "canceled", errorMessage: "任务已过期", finishedAt: DateTimeOffset.Now.ToUnixTimeSeconds());
                WriteAudit(task, "canceled", "任务已过期（expireAt）");
                _log.Warn($"任务 {task.JobId} 已过期，未打印。");
                return;
            }

            if (!_artifacts.Exists(task.ContentHash, out var manifest) || manifest is null)
            {
                // Missing artifacts go through the retry path, so after MaxRetry attempts the task
                // fails rather than waiting forever.
                ScheduleRetry(task, "渲染产物不存在（可能已被清理），请重新预览。");
                return;
            }

            string printer;
            try
            {
                // Resolution fails only when no printer is configured and the backend lists none.
                printer = ResolvePrinterName(task.Printer);
            }
            catch (StationException ex)
            {
                ScheduleRetry(task, ex.Message);
                return;
            }

            // The name must appear in the backend's list, compared case-insensitively, and the
            // printer must report Ready; otherwise the task is retried.
            var printerInfo = _backend.ListPrinters(_options.DefaultPrinter)
                .FirstOrDefault(p => string.Equals(p.Name, printer, StringComparison.OrdinalIgnoreCase));
            if (printerInfo is null)
            {
                ScheduleRetry(task, $"找不到打印机「{printer}」。");
                return;
            }
            if (!printerInfo.Ready)
            {
                ScheduleRetry(task, $"打印机「{printer}」未就绪：{printerInfo.Status}");
                return;
            }

            // The printer actually chosen is stored both in the database and on the task object,
            // so the audits below record it.
            _db.Update(task.JobId, "printing", startedAt: DateTimeOffset.Now.ToUnixTimeSeconds(), printer: printer);
            task.Printer = printer;
            _log.Info($"开始打印 {task.JobId} → {printer}（{manifest.PageCount} 页 × {task.Copies} 份）");

            // A malformed payload gives default options rather than failing the task.
            var options = ParseOptions(task.PayloadJson);
            // For example, a range of "2-3" on a 5-page artifact gives indexes 1 and 2. The
            // submission then reports 2 pages, and the loader maps position 0 to stored page 1.
            var pageIndexes = ParsePageRange(options.PageRange, manifest.PageCount);

            var submission = new PrintSubmission(
                task.JobId,
                printer,
                task.Copies,
                options,
                pageIndexes.Count,
                index => _artifacts.LoadPage(task.ContentHash, pageIndexes[index]) ?? Array.Empty<byte>(),
                _artifacts.LoadPdf(task.ContentHash));

            // The calibration stored for this printer name is passed along with every submission.
            var result = _backend.Submit(submission, _db.GetCalibration(printer), ct);
            var finishedAt = DateTimeOffset.Now.ToUnixTimeSeconds();
            // A backend failure marks the task failed straight away, without the retry path.
            if (result.Success)
            {
                _db.Update(task.JobId, "done", finishedAt: finishedAt);
                WriteAudit(task, "success", null);
                _log.Info($"打印完成 {task.JobId}");
            }
            else
            {
                _db.Update(task.JobId, "failed", result.Error, finishedAt: finishedAt);
                WriteAudit(task, "failed", result.Error);
                _log.Error($"打印失败 {task.JobId}：{result.Error}");
            }
        }
        catch (OperationCanceledException)
        {
            // The task goes back to pending so a later run can claim it again. It gets no audit
            // row, and the exception is rethrown to stop the loop.
            _db.Update(task.JobId, "pending", "服务停止，任务退回队列");
            throw;
        }
        catch (Exception ex)
        {
            // Any other exception fails the task at once, with no retry.
            _db.Update(task.JobId, "failed", ex.Message, finishedAt: DateTimeOffset.Now.ToUnixTimeSeconds());
            WriteAudit(task, "failed", ex.Message);
            _log.Error($"处理任务 {task.JobId} 异常：{ex}");
        }
    }

    private void ScheduleRetry(PrintTask task, string reason)
    {
        var now = DateTimeOffset.Now.ToUnixTimeSeconds();
        var retry = task.RetryCount + 1;
        // With MaxRetry 3, the first two failures reschedule after 10 s and 20 s, and the third
        // marks the task failed. With MaxRetry 1, the first failure is final.
        if (retry >= task.MaxRetry)
        {
            _db.Update(task.JobId, "failed", reason, finishedAt: now, retryCount: retry);
            WriteAudit(task, "failed", reason);
            _log.Error($"任务 {task.JobId} 重试 {retry} 次仍失败：{reason}");
            return;
        }

        // 指数退避：10s、20s、40s …
        var delay = (long)(10 * Math.Pow(2, retry - 1));
        _db.Update(task.JobId, "pending", reason, retryCount: retry, nextRetryAt: now + delay);
        _log.Warn($"任务 {task.JobId} 暂缓打印（{reason}），{delay}s 后重试。");
    }

    private void RunMaintenance(long now)
    {
        // The timestamp is set before the work starts, so a failed run also waits a full minute
        // before the next attempt.
        if (now - _lastMaintenance < 60)
            return;
        _lastMaintenance = now;

        try
        {
            // Stale tasks use a timeout of at least 30 s and a retry limit of at least 1, and
            // artifacts are kept for at least one hour. Finished rows older than 30 days
            // (2,592,000 s) are purged.
            var expired = _db.CancelExpired(now);
            var stale = _db.RecoverStale(now, Math.Max(30, _options.JobTimeoutSeconds), Math.Max(1, _options.MaxRetry));
            var cleaned = _artifacts.Cleanup(TimeSpan.FromHours(Math.Max(1, _options.ArtifactRetentionHours)), DateTimeOffset.Now);
            _db.PurgeFinishedBefore(now - 30L * 24 * 3600);

            if (expired > 0) _log.Warn($"过期取消 {expired} 个任务");
            if (stale > 0) _log.Warn($"恢复 {stale} 个中断任务");
            if (cleaned > 0) _log.Info($"清理 {cleaned} 个过期渲染产物");
        }
        catch (Exception ex)
        {
            _log.Error("维护任务失败：" + ex.Message);
        }
    }

    /// <summary>
    /// PdfSha256 is read from the stored manifest when the audit is written, and is null once the
    /// artifacts have been cleaned up.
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
            Source = task.Source,
            CreatedAt = DateTimeOffset.Now.ToUnixTimeSeconds()
        });
    }

    /// <summary>
    /// Only TemplateUnavailableException becomes a 409 template_missing; any other exception passes
    /// through unchanged.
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
    /// Tries, in order: the requested name, the configured default, the backend's IsDefault
    /// printer, then the first listed printer. The result is not checked against the list here;
    /// ProcessTask does that.
    /// </summary>
    private string ResolvePrinterName(string? requested)
    {
        var name = !string.IsNullOrWhiteSpace(requested) ? requested : _options.DefaultPrinter;
        if (!string.IsNullOrWhiteSpace(name))
            return name!;

        var printers = _backend.ListPrinters(_options.DefaultPrinter);
        name = printers.FirstOrDefault(p => p.IsDefault)?.Name ?? printers.FirstOrDefault()?.Name;
        return name ?? throw new StationException("printer_unavailable", "打印站没有可用打印机，请先在系统里安装/设置默认打印机。", 503);
    }

    /// <summary>
    /// Page numbers are shown unless numbering is "none" in any case, and a missing value still
    /// shows them. PrintDpi is clamped to 150..1200, so a configured 0 becomes 150.
    /// </summary>
    private RenderOptions EffectiveRenderOptions(PrintOptions? options) => new()
    {
        DraftWatermark = options?.DraftWatermark ?? false,
        // 缺省显示页码
        ShowPageNumbers = !string.Equals(options?.PageNumbering, "none", StringComparison.OrdinalIgnoreCase),
        PrintDpi = Math.Clamp(_options.PrintDpi, 150, 1200)
    };

    /// <summary>
    /// Options are read back from the stored payload. Invalid JSON or a missing options object
    /// gives defaults.
    /// </summary>
    private static PrintOptions ParseOptions(string payloadJson)
    {
        try
        {
            var job = JsonSerializer.Deserialize(payloadJson, PrintApiJsonContext.Default.PrintJob);
            return job?.Options ?? new PrintOptions();
        }
        catch (JsonException)
        {
            return new PrintOptions();
        }
    }

    /// <summary>解析 1-based 页码范围，返回 0-based 页索引。为空返回全部页。</summary>
    internal static IReadOnlyList<int> ParsePageRange(string? range, int pageCount)
    {
        // A page count of zero or less gives an empty list, even when a range is given.
        if (pageCount <= 0)
            return Array.Empty<int>();

        if (string.IsNullOrWhiteSpace(range))
            return Enumerable.Range(0, pageCount).ToArray();

        var selected = new SortedSet<int>();
        // Parts are split on ASCII and full-width commas and semicolons and on spaces. A single
        // number outside 1..pageCount is ignored.
        foreach (var part in range.Split(new[] { ',', '，', ';', '；', ' ' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var dash = part.IndexOf('-', StringComparison.Ordinal);
            if (dash < 0)
            {
                if (int.TryParse(part, out var single) && single >= 1 && single <= pageCount)
                    selected.Add(single - 1);
                continue;
            }

            var from = part[..dash].Trim();
            var to = part[(dash + 1)..].Trim();
            // A side that is missing or not a number is open: on 5 pages, "-3" gives pages 1..3,
            // "4-" gives 4..5, and "a-b" gives every page.
            var start = int.TryParse(from, out var s) ? s : 1;
            var end = int.TryParse(to, out var e) ? e : pageCount;
            // Reversed bounds are swapped before clamping, so "5-2" selects pages 2..5.
            if (start > end)
                (start, end) = (end, start);
            start = Math.Max(1, start);
            end = Math.Min(pageCount, end);
            for (var p = start; p <= end; p++)
                selected.Add(p - 1);
        }

        // The set sorts and removes duplicates: "3,1-2,2" on 5 pages gives [0,1,2]. A range that
        // selects nothing, such as "9" on 5 pages, falls back to every page.
        return selected.Count == 0 ? Enumerable.Range(0, pageCount).ToArray() : selected.ToArray();
    }

    public static string NormalizeHash(string? contentHash) => ArtifactStore.NormalizeHash(contentHash);

    /// <summary>
    /// Both sides are normalized first, so two spellings that normalize the same way count as
    /// equal.
    /// </summary>
    private static bool HashesEqual(string left, string right)
        => string.Equals(NormalizeHash(left), NormalizeHash(right), StringComparison.Ordinal);

    /// <summary>
    /// Gives the first 12 characters of the normalized hash for log lines, or the input unchanged
    /// when the normalized form is shorter.
    /// </summary>
    private static string ShortHash(string hash)
    {
        var normalized = NormalizeHash(hash);
        return normalized is not null && normalized.Length >= 12 ? normalized[..12] : hash;
    }

    /// <summary>
    /// A whitespace-only first value falls through to the second, and a null second value becomes
    /// an empty string.
    /// </summary>
    private static string FirstNonEmpty(string? first, string? second)
        => !string.IsNullOrWhiteSpace(first) ? first! : second ?? string.Empty;

    /// <summary>
    /// Attempts reports RetryCount. Unix-second fields become DateTimeOffset values, and start and
    /// finish stay null until they are set.
    /// </summary>
    private static PrintJobStatus ToStatus(PrintTask task)
        => new()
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
            StartedAt = task.StartedAt is { } s ? DateTimeOffset.FromUnixTimeSeconds(s) : null,
            FinishedAt = task.FinishedAt is { } f ? DateTimeOffset.FromUnixTimeSeconds(f) : null
        };
}
