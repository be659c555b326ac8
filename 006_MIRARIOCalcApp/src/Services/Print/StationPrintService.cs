/*
 * Sends document jobs to a print station. Each public Preview or Print method either picks a fixed
 * template ID or takes one from the caller. It serializes its typed data object to a JsonElement
 * through the source-generated AppJsonContext and hands both to PreviewCoreAsync or
 * PrintCoreAsync. A print call copies TemplateVersion and ContentHash from a PreviewResponse into
 * the job, so a print is meant to follow a preview of the same template. Print jobs that fail with
 * a transport error are stored in the PrintOutbox and resent later by FlushOutboxAsync through the
 * same client. Region code, operator name and page options are filled in one place for both paths.
 */
using System.Text.Json;
using MIRARIO.Calc.Rendering;
using MIRARIO.Printing;

namespace MIRARIO.Calc.App.Services.Print;

/// <param name="Queued">true=打印站不可达，已进入本地待发队列（10 分钟内联线自动补发）。</param>
public sealed record StationPrintResult(bool Queued, PrintJobAccepted? Accepted, string Message);

/// <summary>
/// 客户端与云打印站之间的打印业务入口。
/// 客户端构造「模板变量 JSON + 模板ID + 模板版本 + 内容哈希」交给打印站，
/// 并取回打印站生成的预览；排版与打印在打印站完成。
/// </summary>
public sealed class StationPrintService : IDisposable
{
    /// <summary>计算书模板 ID。</summary>
    public const string TemplateId = "zh-calculation-statement";

    /// <summary>结果 Markdown 预览/打印模板 ID。</summary>
    public const string MarkdownTemplateId = "zh-results-markdown";

    /// <summary>调解协议书模板 ID。</summary>
    public const string MediationTemplateId = "zh-mediation-agreement";

    /// <summary>收讫凭证模板 ID。</summary>
    public const string ReceiptTemplateId = "zh-receipt-form";

    /// <summary>申请表模板 ID。</summary>
    public const string ApplicationTemplateId = "zh-application-form";

    /// <summary>调解记录模板 ID。</summary>
    public const string RecordTemplateId = "zh-mediation-record";

    /// <summary>权利义务告知书模板 ID。</summary>
    public const string NoticeTemplateId = "zh-rights-notice";

    /// <summary>缴费凭证模板 ID。</summary>
    public const string VoucherTemplateId = "zh-payment-voucher";

    /// <summary>
    /// Does every network call of this service and is the only member released by Dispose.
    /// </summary>
    private readonly PrintStationClient _client;
    /// <summary>
    /// Holds print jobs that could not reach the station until FlushOutboxAsync resends them
    /// through _client.
    /// </summary>
    private readonly PrintOutbox _outbox;
    /// <summary>
    /// Read on each call, so RegionCode and OperatorName reflect the settings object as it is at
    /// that moment.
    /// </summary>
    private readonly AppSettings _settings;

    /// <summary>
    /// Private so that instances come only from Create, which builds the client from the settings.
    /// </summary>
    private StationPrintService(PrintStationClient client, PrintOutbox outbox, AppSettings settings)
    {
        _client = client;
        _outbox = outbox;
        _settings = settings;
    }

    /// <summary>
    /// Maps settings onto PrintStationOptions for the client. Here Operator is always the OS user
    /// name, while the audit record of each request uses OperatorName, which prefers the
    /// PrintOperator setting.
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
        // The outbox is constructed with no arguments here, so each service instance gets its own
        // PrintOutbox object.
        return new StationPrintService(new PrintStationClient(options), new PrintOutbox(), settings);
    }

    /// <summary>是否已配置打印站（设置页未填地址时为 false，UI 据此隐藏打印相关按钮）。</summary>
    public bool IsConfigured => _client.Options.IsConfigured;

    /// <summary>
    /// Falls back only when PrintOperator is null or empty, because IsNullOrEmpty is used. A value
    /// made only of spaces is passed through unchanged.
    /// </summary>
    public string OperatorName => string.IsNullOrEmpty(_settings.PrintOperator) ? Environment.UserName : _settings.PrintOperator;

    /// <summary>
    /// 本次任务送打印站用的行政区划代码。优先用案件自身的；
    /// 未提供时回落到客户端设置里的默认值。
    /// </summary>
    public string RegionCode(string? caseRegionCode = null) =>
        string.IsNullOrWhiteSpace(caseRegionCode) ? _settings.RegionCode : caseRegionCode;

    /// <summary>查询打印站产品身份与模板集版本。</summary>
    public Task<StationCapabilities> GetCapabilitiesAsync(CancellationToken ct = default) =>
        _client.GetCapabilitiesAsync(ct);

    /// <summary>生成计算书预览（由打印站渲染）。</summary>
    public async Task<PreviewResponse> PreviewAsync(StatementPrintData data, bool draftWatermark, CancellationToken ct = default)
    {
        // No case region code is passed, so RegionCode falls back to the default from the
        // settings.
        return await PreviewCoreAsync(TemplateId, ToElement(data), data.CaseNo, draftWatermark, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// 结果 Markdown 文书的预览。数据对象由调用方组装；服务只管定模板ID与传输。
    /// </summary>
    public async Task<PreviewResponse> PreviewMarkdownAsync(ResultsMarkdownPrintData data, bool draftWatermark, CancellationToken ct = default)
    {
        // Uses the fixed Markdown template; the overload below lets the caller choose any template
        // ID for the same data shape.
        return await PreviewCoreAsync(MarkdownTemplateId, ToElement(data), data.CaseNo, draftWatermark, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// The template ID is not checked here; the data is still serialized as
    /// ResultsMarkdownPrintData whatever template is named.
    /// </summary>
    public async Task<PreviewResponse> PreviewMarkdownAsync(ResultsMarkdownPrintData data, bool draftWatermark, string templateId, CancellationToken ct = default)
    {
        return await PreviewCoreAsync(templateId, ToElement(data), data.CaseNo, draftWatermark, ct).ConfigureAwait(false);
    }

    /// <summary>生成收讫凭证预览。</summary>
    /// <param name="caseRegionCode">案件自身的行政区划代码；不传则回落到客户端设置里的默认值。</param>
    public async Task<PreviewResponse> PreviewReceiptAsync(ReceiptPrintData data, bool draftWatermark, string? caseRegionCode = null, CancellationToken ct = default)
    {
        // caseRegionCode goes last because PreviewCoreAsync declares it as an optional parameter
        // after ct.
        return await PreviewCoreAsync(ReceiptTemplateId, ToElement(data), data.CaseNo, draftWatermark, ct, caseRegionCode).ConfigureAwait(false);
    }

    /// <summary>
    /// The preview argument supplies the template version and content hash for the job. pageRange
    /// is trimmed or dropped in BuildOptions, and copies is clamped in PrintCoreAsync.
    /// </summary>
    public async Task<StationPrintResult> PrintReceiptAsync(ReceiptPrintData data, PreviewResponse preview, bool draftWatermark, int copies,
        string? pageRange = null, string? caseRegionCode = null, CancellationToken ct = default) =>
        await PrintCoreAsync(ReceiptTemplateId, ToElement(data), preview, data.CaseNo, draftWatermark, copies, pageRange, ct, caseRegionCode).ConfigureAwait(false);

    /// <summary>
    /// The application, record, notice and voucher pairs follow the same pattern as the receipt
    /// pair, differing only in template ID and data type.
    /// </summary>
    public async Task<PreviewResponse> PreviewApplicationAsync(ApplicationPrintData data, bool draftWatermark, string? caseRegionCode = null, CancellationToken ct = default)
    {
        return await PreviewCoreAsync(ApplicationTemplateId, ToElement(data), data.CaseNo, draftWatermark, ct, caseRegionCode).ConfigureAwait(false);
    }

    public async Task<StationPrintResult> PrintApplicationAsync(ApplicationPrintData data, PreviewResponse preview, bool draftWatermark, int copies, string? pageRange = null, string? caseRegionCode = null, CancellationToken ct = default) =>
        await PrintCoreAsync(ApplicationTemplateId, ToElement(data), preview, data.CaseNo, draftWatermark, copies, pageRange, ct, caseRegionCode).ConfigureAwait(false);

    public async Task<PreviewResponse> PreviewRecordAsync(RecordPrintData data, bool draftWatermark, string? caseRegionCode = null, CancellationToken ct = default)
    {
        return await PreviewCoreAsync(RecordTemplateId, ToElement(data), data.CaseNo, draftWatermark, ct, caseRegionCode).ConfigureAwait(false);
    }

    public async Task<StationPrintResult> PrintRecordAsync(RecordPrintData data, PreviewResponse preview, bool draftWatermark, int copies, string? pageRange = null, string? caseRegionCode = null, CancellationToken ct = default) =>
        await PrintCoreAsync(RecordTemplateId, ToElement(data), preview, data.CaseNo, draftWatermark, copies, pageRange, ct, caseRegionCode).ConfigureAwait(false);

    public async Task<PreviewResponse> PreviewNoticeAsync(RightsNoticePrintData data, bool draftWatermark, string? caseRegionCode = null, CancellationToken ct = default)
    {
        return await PreviewCoreAsync(NoticeTemplateId, ToElement(data), data.CaseNo, draftWatermark, ct, caseRegionCode).ConfigureAwait(false);
    }

    public async Task<StationPrintResult> PrintNoticeAsync(RightsNoticePrintData data, PreviewResponse preview, bool draftWatermark, int copies, string? pageRange = null, string? caseRegionCode = null, CancellationToken ct = default) =>
        await PrintCoreAsync(NoticeTemplateId, ToElement(data), preview, data.CaseNo, draftWatermark, copies, pageRange, ct, caseRegionCode).ConfigureAwait(false);

    public async Task<PreviewResponse> PreviewVoucherAsync(PaymentVoucherPrintData data, bool draftWatermark, string? caseRegionCode = null, CancellationToken ct = default)
    {
        return await PreviewCoreAsync(VoucherTemplateId, ToElement(data), data.CaseNo, draftWatermark, ct, caseRegionCode).ConfigureAwait(false);
    }

    public async Task<StationPrintResult> PrintVoucherAsync(PaymentVoucherPrintData data, PreviewResponse preview, bool draftWatermark, int copies, string? pageRange = null, string? caseRegionCode = null, CancellationToken ct = default) =>
        await PrintCoreAsync(VoucherTemplateId, ToElement(data), preview, data.CaseNo, draftWatermark, copies, pageRange, ct, caseRegionCode).ConfigureAwait(false);

    /// <summary>
    /// Shared preview path. Page range is always null, so a preview covers the whole document. The
    /// audit reason follows the watermark flag: true gives 草稿复核 and false gives 正式出具. The PDF is
    /// not requested and pages are rendered at 300 DPI.
    /// </summary>
    private async Task<PreviewResponse> PreviewCoreAsync(string templateId, JsonElement data, string caseNo, bool draftWatermark, CancellationToken ct, string? caseRegionCode = null)
    {
        var request = new PreviewRequest
        {
            TemplateId = templateId,
            RegionCode = RegionCode(caseRegionCode),
            Data = data,
            Options = BuildOptions(draftWatermark, null),
            Audit = new PrintAuditInfo { Operator = OperatorName, ClientHost = Environment.MachineName, CaseNo = caseNo, Reason = draftWatermark ? "草稿复核" : "正式出具" },
            IncludePdf = false,
            PreviewDpi = 300
        };
        // Previews have no outbox fallback: whatever the client throws reaches the caller.
        return await _client.PreviewAsync(request, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// 按预览得到的模板版本/内容哈希提交打印。打印站不可达时任务进本地待发队列，
    /// 之后由 <see cref="FlushOutboxAsync"/> 补发。
    /// </summary>
    public async Task<StationPrintResult> PrintAsync(StatementPrintData data, PreviewResponse preview, bool draftWatermark, int copies, CancellationToken ct = default)
    {
        // Statement and Markdown prints pass no page range and no case region code, so all pages
        // are printed with the default region code.
        return await PrintCoreAsync(TemplateId, ToElement(data), preview, data.CaseNo, draftWatermark, copies, null, ct).ConfigureAwait(false);
    }

    public async Task<StationPrintResult> PrintMarkdownAsync(ResultsMarkdownPrintData data, PreviewResponse preview, bool draftWatermark, int copies, CancellationToken ct = default)
    {
        return await PrintCoreAsync(MarkdownTemplateId, ToElement(data), preview, data.CaseNo, draftWatermark, copies, null, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// The caller's templateId should match the one used for the preview, since version and hash
    /// are taken from that preview as is.
    /// </summary>
    public async Task<StationPrintResult> PrintMarkdownAsync(ResultsMarkdownPrintData data, PreviewResponse preview, bool draftWatermark, int copies, string templateId, string? pageRange = null, CancellationToken ct = default)
    {
        return await PrintCoreAsync(templateId, ToElement(data), preview, data.CaseNo, draftWatermark, copies, pageRange, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Builds one print job and submits it, queuing the job locally only on a transport failure.
    /// </summary>
    private async Task<StationPrintResult> PrintCoreAsync(string templateId, JsonElement data, PreviewResponse preview, string caseNo, bool draftWatermark, int copies, string? pageRange, CancellationToken ct, string? caseRegionCode = null)
    {
        // The job ID is a new GUID in "N" format, which is 32 hex digits with no hyphens. The case
        // number serves as the batch ID of a one-job batch, 1 of 1. Copies are clamped to 1
        // through 99, so 0 becomes 1 and 150 becomes 99. ExpireAt is local time plus 10 minutes.
        var job = new PrintJob
        {
            JobId = Guid.NewGuid().ToString("N"),
            BatchId = caseNo,
            SeqInBatch = 1,
            SeqTotal = 1,
            TemplateId = templateId,
            TemplateVersion = preview.TemplateVersion,
            ContentHash = preview.ContentHash,
            RegionCode = RegionCode(caseRegionCode),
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
            // 任务 10 分钟后过期
            ExpireAt = DateTimeOffset.Now.AddMinutes(10)
        };

        // Only a PrintStationException with IsTransport set is caught. Other station errors and
        // cancellation propagate without queuing.
        try
        {
            var accepted = await _client.PrintAsync(job, ct).ConfigureAwait(false);
            // Queued=false, and the accepted status is turned into text for the message.
            return new StationPrintResult(false, accepted, $"已提交打印（{PrintStates.ToText(accepted.Status)}）。");
        }
        catch (PrintStationException ex) when (ex.IsTransport)
        {
            // The very job object is stored, with its JobId and ExpireAt already fixed, so a later
            // resend carries the same identity and expiry.
            await _outbox.AddAsync(job, ct).ConfigureAwait(false);
            // Queued=true with Accepted=null tells the caller there is no station job ID yet;
            // ListPendingAsync shows the job instead.
            return new StationPrintResult(true, null, $"打印站暂时不可达，任务已进入待发队列（10 分钟内恢复会自动补发）：{ex.Message}");
        }
    }

    /// <summary>
    /// Job queries, cancellation and reprint go straight to the client by job ID, with no outbox
    /// fallback.
    /// </summary>
    public Task<PrintJobStatus> GetJobAsync(string jobId, CancellationToken ct = default) => _client.GetJobAsync(jobId, ct);

    public Task<PrintJobStatus> CancelAsync(string jobId, CancellationToken ct = default) => _client.CancelAsync(jobId, ct);

    public Task<PrintJobStatus> ReprintAsync(string jobId, CancellationToken ct = default) => _client.ReprintAsync(jobId, ct);

    /// <summary>
    /// Sends a ready-made file request directly, skipping preview, template data and the outbox.
    /// </summary>
    public Task<PrintJobAccepted> PrintFileAsync(PrintFileRequest request, CancellationToken ct = default) => _client.PrintFileAsync(request, ct);

    /// <summary>
    /// Passes this service's own client, so queued jobs are resent using the same station options.
    /// </summary>
    public Task<OutboxFlushResult> FlushOutboxAsync(CancellationToken ct = default) => _outbox.FlushAsync(_client, ct);

    public Task<IReadOnlyList<PrintJob>> ListPendingAsync(CancellationToken ct = default) => _outbox.ListAsync(ct);

    /// <summary>
    /// Fixed A4, simplex, automatic tray and "x-of-y" numbering. The page range is trimmed, so "
    /// 1-3 " becomes "1-3", and a null or blank range becomes null.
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

    /// <summary>把强类型数据对象按源生成的 JSON 上下文序列化为 JSON 元素。</summary>
    private static JsonElement ToElement(StatementPrintData data) =>
        JsonSerializer.SerializeToElement(data, AppJsonContext.Default.StatementPrintData);

    /// <summary>
    /// Each overload uses its own type info from AppJsonContext. A new data type needs an entry in
    /// that context as well as an overload here.
    /// </summary>
    private static JsonElement ToElement(ResultsMarkdownPrintData data) =>
        JsonSerializer.SerializeToElement(data, AppJsonContext.Default.ResultsMarkdownPrintData);

    private static JsonElement ToElement(ReceiptPrintData data) =>
        JsonSerializer.SerializeToElement(data, AppJsonContext.Default.ReceiptPrintData);

    private static JsonElement ToElement(ApplicationPrintData data) =>
        JsonSerializer.SerializeToElement(data, AppJsonContext.Default.ApplicationPrintData);

    private static JsonElement ToElement(RecordPrintData data) =>
        JsonSerializer.SerializeToElement(data, AppJsonContext.Default.RecordPrintData);

    private static JsonElement ToElement(RightsNoticePrintData data) =>
        JsonSerializer.SerializeToElement(data, AppJsonContext.Default.RightsNoticePrintData);

    private static JsonElement ToElement(PaymentVoucherPrintData data) =>
        JsonSerializer.SerializeToElement(data, AppJsonContext.Default.PaymentVoucherPrintData);

    /// <summary>释放 PrintStationClient。</summary>
    public void Dispose() => _client.Dispose();
}
