/*
 * Builds preview requests and print jobs for the print station, with a preview and print pair per
 * document template, all funnelling into PreviewCoreAsync and PrintCoreAsync. Each typed data
 * object is serialized to a JsonElement through the source-generated AppJsonContext before it is
 * sent. A print call reuses the template version and content hash from an earlier preview
 * response, so the expected order is preview first, then print with that response. When the
 * station cannot be reached, the job goes to a local outbox that FlushOutboxAsync later resends
 * through the same client.
 */
using System.Text.Json;
using MIRARIO.Calc.App.Licensing;
using MIRARIO.Printing;

namespace MIRARIO.Calc.App.Services.Print;

/// <summary>
/// 计算书打印入口：组装送印请求、连接打印站、离线时落本地待发队列。
/// 打印站参数取自应用设置（地区码、打印站地址、令牌、注册码）。
/// </summary>
public sealed class StationPrintService : IDisposable
{
    /// <summary>
    /// Calculation statement template id, used by PreviewAsync and PrintAsync.
    /// </summary>
    public const string TemplateId = "zh-calculation-statement";
    /// <summary>结果表（Markdown 文档）文书模板标识。</summary>
    public const string MarkdownTemplateId = "zh-results-markdown";
    /// <summary>调解协议文书模板标识。</summary>
    public const string MediationTemplateId = "zh-mediation-agreement";
    /// <summary>案款收据文书模板标识。</summary>
    public const string ReceiptTemplateId = "zh-receipt-form";
    /// <summary>
    /// Template ids for the application form, mediation record and rights notice; each has its own
    /// preview and print pair below.
    /// </summary>
    public const string ApplicationTemplateId = "zh-application-form";
    public const string RecordTemplateId = "zh-mediation-record";
    public const string NoticeTemplateId = "zh-rights-notice";

    /// <summary>
    /// Client, outbox and settings are fixed at construction; instances are built only through
    /// Create.
    /// </summary>
    private readonly PrintStationClient _client;
    private readonly PrintOutbox _outbox;
    private readonly AppSettings _settings;

    private StationPrintService(PrintStationClient client, PrintOutbox outbox, AppSettings settings)
    {
        _client = client;
        _outbox = outbox;
        _settings = settings;
    }

    /// <summary>
    /// Client options come from settings. The registration code is sent as the client id and the
    /// client's operator is the OS user name, while audit records use OperatorName, which prefers
    /// the configured operator.
    /// </summary>
    public static StationPrintService Create(AppSettings settings)
    {
        var options = new PrintStationOptions
        {
            PrimaryUrl = settings.PrintStationUrl,
            StandbyUrl = settings.PrintStationStandbyUrl,
            Token = settings.PrintStationToken,
            ClientId = settings.RegistrationCode,
            ClientHost = Environment.MachineName,
            Operator = Environment.UserName
        };
        return new StationPrintService(new PrintStationClient(options), new PrintOutbox(), settings);
    }

    /// <summary>
    /// Delegates to the client options, so it reflects the settings captured in Create.
    /// </summary>
    public bool IsConfigured => _client.Options.IsConfigured;

    /// <summary>当前登录用户名（送印审计用）：设置页维护优先，否则系统登录名。</summary>
    public string OperatorName => string.IsNullOrEmpty(_settings.PrintOperator)
        ? Environment.UserName
        : _settings.PrintOperator;

    /// <summary>解析本次送印的地区码：案件绑定地区优先于设置中的地区。</summary>
    public string RegionCode(string? caseRegionCode = null)
        => string.IsNullOrWhiteSpace(caseRegionCode) ? _settings.RegionCode : caseRegionCode;

    /// <summary>
    /// Passes straight through to the station client without caching.
    /// </summary>
    public Task<StationCapabilities> GetCapabilitiesAsync(CancellationToken ct = default)
        => _client.GetCapabilitiesAsync(ct);

    /// <summary>送印文书预览（打印站渲染模板）。</summary>
    public async Task<PreviewResponse> PreviewAsync(StatementPrintData data, bool draftWatermark,
        CancellationToken ct = default)
    {
        // The statement preview uses the settings region code, since no case region code is
        // passed.
        return await PreviewCoreAsync(TemplateId, ToElement(data), data.CaseNo, draftWatermark, ct).ConfigureAwait(false);
    }

    /// <summary>结果表（Markdown）送印预览。</summary>
    public async Task<PreviewResponse> PreviewMarkdownAsync(ResultsMarkdownPrintData data, bool draftWatermark,
        CancellationToken ct = default)
    {
        return await PreviewCoreAsync(MarkdownTemplateId, ToElement(data), data.CaseNo, draftWatermark, ct).ConfigureAwait(false);
    }

    /// <inheritdoc cref="PreviewMarkdownAsync(ResultsMarkdownPrintData, bool, CancellationToken)" />
    /// <param name="templateId">指定文书式样。</param>
    public async Task<PreviewResponse> PreviewMarkdownAsync(ResultsMarkdownPrintData data, bool draftWatermark,
        string templateId, CancellationToken ct = default)
    {
        // Same as the other overload but with a caller-chosen template id; the JSON payload still
        // has the results-markdown shape.
        return await PreviewCoreAsync(templateId, ToElement(data), data.CaseNo, draftWatermark, ct).ConfigureAwait(false);
    }

    /// <summary>案款收据送印预览：地区码可按本案指定。</summary>
    public async Task<PreviewResponse> PreviewReceiptAsync(ReceiptPrintData data, bool draftWatermark,
        string? caseRegionCode = null, CancellationToken ct = default)
    {
        // A blank caseRegionCode falls back to the settings region through RegionCode.
        return await PreviewCoreAsync(ReceiptTemplateId, ToElement(data), data.CaseNo, draftWatermark, ct, caseRegionCode)
                     .ConfigureAwait(false);
    }

    /// <summary>提交收据送印（沿用预览的模板版本与内容哈希）。</summary>
    public async Task<StationPrintResult> PrintReceiptAsync(ReceiptPrintData data, PreviewResponse preview,
        bool draftWatermark, int copies, string? pageRange = null, CancellationToken ct = default)
    {
        // PrintCoreAsync sets no region code on the job; the template version and content hash
        // come from preview.
        return await PrintCoreAsync(ReceiptTemplateId, ToElement(data), preview, data.CaseNo, draftWatermark, copies,
                                    pageRange, ct)
                     .ConfigureAwait(false);
    }

    /// <summary>
    /// Application, record and notice follow the receipt pattern: preview with an optional case
    /// region, then print with the preview's version and hash.
    /// </summary>
    public async Task<PreviewResponse> PreviewApplicationAsync(ApplicationPrintData data, bool draftWatermark,
        string? caseRegionCode = null, CancellationToken ct = default)
    {
        return await PreviewCoreAsync(ApplicationTemplateId, ToElement(data), data.CaseNo, draftWatermark, ct, caseRegionCode)
                     .ConfigureAwait(false);
    }

    public async Task<StationPrintResult> PrintApplicationAsync(ApplicationPrintData data, PreviewResponse preview,
        bool draftWatermark, int copies, string? pageRange = null, CancellationToken ct = default)
    {
        return await PrintCoreAsync(ApplicationTemplateId, ToElement(data), preview, data.CaseNo, draftWatermark, copies,
                                    pageRange, ct)
                     .ConfigureAwait(false);
    }

    public async Task<PreviewResponse> PreviewRecordAsync(RecordPrintData data, bool draftWatermark,
        string? caseRegionCode = null, CancellationToken ct = default)
    {
        return await PreviewCoreAsync(RecordTemplateId, ToElement(data), data.CaseNo, draftWatermark, ct, caseRegionCode)
                     .ConfigureAwait(false);
    }

    public async Task<StationPrintResult> PrintRecordAsync(RecordPrintData data, PreviewResponse preview,
        bool draftWatermark, int copies, string? pageRange = null, CancellationToken ct = default)
    {
        return await PrintCoreAsync(RecordTemplateId, ToElement(data), preview, data.CaseNo, draftWatermark, copies,
                                    pageRange, ct)
                     .ConfigureAwait(false);
    }

    public async Task<PreviewResponse> PreviewNoticeAsync(RightsNoticePrintData data, bool draftWatermark,
        string? caseRegionCode = null, CancellationToken ct = default)
    {
        return await PreviewCoreAsync(NoticeTemplateId, ToElement(data), data.CaseNo, draftWatermark, ct, caseRegionCode)
                     .ConfigureAwait(false);
    }

    public async Task<StationPrintResult> PrintNoticeAsync(RightsNoticePrintData data, PreviewResponse preview,
        bool draftWatermark, int copies, string? pageRange = null, CancellationToken ct = default)
    {
        return await PrintCoreAsync(NoticeTemplateId, ToElement(data), preview, data.CaseNo, draftWatermark, copies,
                                    pageRange, ct)
                     .ConfigureAwait(false);
    }

    private async Task<PreviewResponse> PreviewCoreAsync(string templateId, JsonElement data, string caseNo,
        bool draftWatermark, CancellationToken ct, string? caseRegionCode = null)
    {
        // The audit reason is the draft-review text when draftWatermark is true and the
        // formal-issue text otherwise. No PDF is requested, and the preview renders at 300 DPI.
        var request = new PreviewRequest
        {
            TemplateId = templateId,
            RegionCode = RegionCode(caseRegionCode),
            Data = data,
            Options = BuildOptions(draftWatermark),
            Audit = new PrintAuditInfo
            {
                Operator = OperatorName,
                ClientHost = Environment.MachineName,
                CaseNo = caseNo,
                Reason = draftWatermark ? "草稿复核" : "正式出具"
            },
            IncludePdf = false,
            PreviewDpi = 300
        };
        // Client exceptions are not caught here, unlike printing, so a failed preview never
        // reaches the outbox.
        return await _client.PreviewAsync(request, ct).ConfigureAwait(false);
    }

    /// <summary>提交送印：优先直送打印站；传输失败时落本地待发队列并返回离线结果。</summary>
    public async Task<StationPrintResult> PrintAsync(StatementPrintData data, PreviewResponse preview,
        bool draftWatermark, int copies, CancellationToken ct = default)
    {
        // Statement printing passes no page range, so the whole document is printed.
        return await PrintCoreAsync(TemplateId, ToElement(data), preview, data.CaseNo, draftWatermark, copies, null, ct)
                     .ConfigureAwait(false);
    }

    /// <summary>
    /// Uses MarkdownTemplateId and no page range; the overload below lets the caller choose both.
    /// </summary>
    public async Task<StationPrintResult> PrintMarkdownAsync(ResultsMarkdownPrintData data,
        PreviewResponse preview, bool draftWatermark, int copies, CancellationToken ct = default)
    {
        return await PrintCoreAsync(MarkdownTemplateId, ToElement(data), preview, data.CaseNo, draftWatermark, copies,
                                    null, ct)
                     .ConfigureAwait(false);
    }

    /// <inheritdoc cref="PrintMarkdownAsync(ResultsMarkdownPrintData, PreviewResponse, bool, int, CancellationToken)" />
    public async Task<StationPrintResult> PrintMarkdownAsync(ResultsMarkdownPrintData data,
        PreviewResponse preview, bool draftWatermark, int copies, string templateId, string? pageRange = null,
        CancellationToken ct = default)
    {
        return await PrintCoreAsync(templateId, ToElement(data), preview, data.CaseNo, draftWatermark, copies, pageRange,
                                    ct)
                     .ConfigureAwait(false);
    }

    private async Task<StationPrintResult> PrintCoreAsync(string templateId, JsonElement data, PreviewResponse preview,
        string caseNo, bool draftWatermark, int copies, string? pageRange, CancellationToken ct)
    {
        // JobId is a fresh 32-hex-digit GUID without hyphens, so every call makes a new job.
        // BatchId is the case number with sequence 1 of 1, making each job a one-item batch.
        // Copies are clamped to 1..99: 0 becomes 1 and 150 becomes 99. The job expires ten minutes
        // after creation.
        var job = new PrintJob
        {
            JobId = Guid.NewGuid().ToString("N"),
            BatchId = caseNo,
            SeqInBatch = 1,
            SeqTotal = 1,
            TemplateId = templateId,
            TemplateVersion = preview.TemplateVersion,
            ContentHash = preview.ContentHash,
            Data = data,
            Copies = Math.Clamp(copies, 1, 99),
            Options = BuildOptions(draftWatermark, pageRange),
            Audit = new PrintAuditInfo
            {
                Operator = OperatorName,
                ClientHost = Environment.MachineName,
                CaseNo = caseNo,
                Reason = draftWatermark ? "草稿复核" : "正式出具"
            },
            ExpireAt = DateTimeOffset.Now.AddMinutes(10)
        };

        // The job is built before the try, so the exact job, including JobId and ExpireAt, is what
        // gets queued on failure.
        try
        {
            // On success the message embeds the station's status as text from PrintStates.ToText,
            // and the offline flag is false.
            var accepted = await _client.PrintAsync(job, ct).ConfigureAwait(false);
            var statusText = PrintStates.ToText(accepted.Status);
            return new StationPrintResult(false, accepted, $"已提交打印（{statusText}）。");
        }
        catch (PrintStationException ex) when (ex.IsTransport)
        {
            // Only transport failures are queued; other PrintStationException errors and
            // cancellation propagate. The queued job keeps its ten-minute ExpireAt, which matches
            // the message.
            await _outbox.AddAsync(job, ct).ConfigureAwait(false);
            return new StationPrintResult(true, null,
                $"打印站暂时不可达，任务已进入待发队列（10 分钟内恢复会自动补发）：{ex.Message}");
        }
    }

    /// <summary>
    /// Job status, cancel and reprint are pass-throughs addressed by the station-side JobId.
    /// </summary>
    public Task<PrintJobStatus> GetJobAsync(string jobId, CancellationToken ct = default)
        => _client.GetJobAsync(jobId, ct);

    public Task<PrintJobStatus> CancelAsync(string jobId, CancellationToken ct = default)
        => _client.CancelAsync(jobId, ct);

    public Task<PrintJobStatus> ReprintAsync(string jobId, CancellationToken ct = default)
        => _client.ReprintAsync(jobId, ct);

    /// <summary>补发本地待发队列。</summary>
    public Task<OutboxFlushResult> FlushOutboxAsync(CancellationToken ct = default)
        => _outbox.FlushAsync(_client, ct);

    /// <summary>
    /// Lists the jobs held in the local outbox.
    /// </summary>
    public Task<IReadOnlyList<PrintJob>> ListPendingAsync(CancellationToken ct = default)
        => _outbox.ListAsync(ct);

    /// <summary>
    /// Uses fixed A4, one-sided printing, the automatic tray and 'x of y' page numbers. The page
    /// range is trimmed, so ' 1-3 ' becomes '1-3', and blank or null becomes null.
    /// </summary>
    private static PrintOptions BuildOptions(bool draftWatermark, string? pageRange = null) => new()
    {
        Paper = "A4",
        Duplex = "none",
        Tray = "auto",
        DraftWatermark = draftWatermark,
        PageNumbering = "x-of-y",
        PageRange = string.IsNullOrWhiteSpace(pageRange) ? null : pageRange.Trim()
    };

    /// <summary>
    /// Each overload serializes with the source-generated type info for its own type, so a new data
    /// type needs its own AppJsonContext entry and overload.
    /// </summary>
    private static JsonElement ToElement(StatementPrintData data)
        => JsonSerializer.SerializeToElement(data, AppJsonContext.Default.StatementPrintData);

    private static JsonElement ToElement(ResultsMarkdownPrintData data)
        => JsonSerializer.SerializeToElement(data, AppJsonContext.Default.ResultsMarkdownPrintData);

    private static JsonElement ToElement(ReceiptPrintData data)
        => JsonSerializer.SerializeToElement(data, AppJsonContext.Default.ReceiptPrintData);

    private static JsonElement ToElement(ApplicationPrintData data)
        => JsonSerializer.SerializeToElement(data, AppJsonContext.Default.ApplicationPrintData);

    private static JsonElement ToElement(RecordPrintData data)
        => JsonSerializer.SerializeToElement(data, AppJsonContext.Default.RecordPrintData);

    private static JsonElement ToElement(RightsNoticePrintData data)
        => JsonSerializer.SerializeToElement(data, AppJsonContext.Default.RightsNoticePrintData);

    /// <summary>
    /// Disposes the station client held since Create.
    /// </summary>
    public void Dispose() => _client.Dispose();
}
