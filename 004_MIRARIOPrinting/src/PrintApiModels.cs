/*
 * Defines the JSON contracts exchanged with the print station: preview requests and responses,
 * template and image-file print jobs, station capabilities, job acceptance and status, errors, and
 * the shared option, audit and offset blocks. The types are plain mutable property bags for
 * System.Text.Json. PrintOptions.Clone copies each option into a new instance.
 * PrintAuditInfo.IsEmpty is true only when all five audit strings are null or whitespace, and it
 * is left out of serialized JSON. Job status travels as a plain string, and the PrintStates
 * helpers interpret it.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MIRARIO.Printing;

/// <summary>
/// 打印选项：纸张、双面、纸盘、草稿水印、页码与页范围。
/// </summary>
public sealed class PrintOptions
{
    /// <summary>纸张规格，例如 A4/A5。</summary>
    public string? Paper { get; set; }

    /// <summary>双面打印模式。</summary>
    public string? Duplex { get; set; }

    /// <summary>纸盘名称或编号。</summary>
    public string? Tray { get; set; }

    /// <summary>草稿水印开关。</summary>
    public bool DraftWatermark { get; set; }

    /// <summary>页码设置。</summary>
    public string? PageNumbering { get; set; }

    /// <summary>页范围（预览与打印共用）。</summary>
    public string? PageRange { get; set; }

    /// <summary>克隆，避免调用方共享可变对象。</summary>
    public PrintOptions Clone()
        => new()
        {
            Paper = Paper,
            Duplex = Duplex,
            Tray = Tray,
            DraftWatermark = DraftWatermark,
            PageNumbering = PageNumbering,
            PageRange = PageRange,
        };
}

/// <summary>
/// 留痕字段。
/// </summary>
public sealed class PrintAuditInfo
{
    /// <summary>操作人。</summary>
    public string Operator { get; set; } = string.Empty;

    /// <summary>客户端主机名。</summary>
    public string ClientHost { get; set; } = string.Empty;

    /// <summary>关联案件号。</summary>
    public string? CaseNo { get; set; }

    /// <summary>打印原因。</summary>
    public string? Reason { get; set; }

    /// <summary>来源，例如 party-self-service（当事人自助打印）。</summary>
    public string? Source { get; set; }

    /// <summary>是否携带任何可留痕信息。</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool IsEmpty =>
        string.IsNullOrWhiteSpace(Operator)
        && string.IsNullOrWhiteSpace(ClientHost)
        && string.IsNullOrWhiteSpace(CaseNo)
        && string.IsNullOrWhiteSpace(Reason)
        && string.IsNullOrWhiteSpace(Source);
}

/// <summary>打印时的偏移缩放附加值。</summary>
public sealed class OffsetOverride
{
    /// <summary>水平偏移。</summary>
    public double X { get; set; }

    /// <summary>垂直偏移。</summary>
    public double Y { get; set; }

    /// <summary>缩放比例，1.0 为不缩放。</summary>
    public double Scale { get; set; } = 1.0;
}

/// <summary>
/// 预览请求：按模板 ID（含版本）+ 数据 + 选项渲染表单。
/// </summary>
public sealed class PreviewRequest
{
    /// <summary>模板 ID。</summary>
    public string TemplateId { get; set; } = string.Empty;

    /// <summary>模板版本。</summary>
    public string? TemplateVersion { get; set; }

    /// <summary>地区代码。</summary>
    public string? RegionCode { get; set; }

    /// <summary>表单显示字段 JSON。</summary>
    public JsonElement Data { get; set; }

    /// <summary>打印选项。</summary>
    public PrintOptions? Options { get; set; }

    /// <summary>留痕字段（可选）。</summary>
    public PrintAuditInfo? Audit { get; set; }

    /// <summary>是否同时返回 PDF Base64；长文档可关闭以减少带宽。</summary>
    public bool IncludePdf { get; set; }

    /// <summary>预览 PNG 分辨率。</summary>
    public int PreviewDpi { get; set; } = 200;
}

/// <summary>单页预览图。</summary>
public sealed class PreviewPage
{
    /// <summary>页码（1 起始）。</summary>
    public int Index { get; set; }

    /// <summary>图像宽度（像素）。</summary>
    public int WidthPx { get; set; }

    /// <summary>图像高度（像素）。</summary>
    public int HeightPx { get; set; }

    /// <summary>PNG 图像 Base64。</summary>
    public string PngBase64 { get; set; } = string.Empty;
}

/// <summary>
/// 预览响应：多页 PNG + PDF Base64。
/// </summary>
public sealed class PreviewResponse
{
    /// <summary>模板 ID。</summary>
    public string TemplateId { get; set; } = string.Empty;

    /// <summary>模板版本。</summary>
    public string TemplateVersion { get; set; } = string.Empty;

    /// <summary>命中的区划式样；空串表示公共式样。</summary>
    public string MatchedRegion { get; set; } = string.Empty;

    /// <summary>分页 PNG 图像集合（页序 1 起始）。</summary>
    public IReadOnlyList<PreviewPage> Pages { get; set; } = Array.Empty<PreviewPage>();

    /// <summary>PDF 字节 Base64。</summary>
    public string? PdfBase64 { get; set; }

    /// <summary>PDF 的 SHA-256。</summary>
    public string? PdfSha256 { get; set; }

    /// <summary>页数。</summary>
    public int PageCount { get; set; }

    /// <summary>内容哈希。</summary>
    public string ContentHash { get; set; } = string.Empty;

    /// <summary>提示信息。</summary>
    public IReadOnlyList<string> Warnings { get; set; } = Array.Empty<string>();
}

/// <summary>
/// 打印任务。
/// </summary>
public sealed class PrintJob
{
    /// <summary>任务 ID；相同 ID 视为同一任务，待发队列也用它去重。</summary>
    public string JobId { get; set; } = string.Empty;

    /// <summary>批次 ID。</summary>
    public string? BatchId { get; set; }

    /// <summary>批内序号。</summary>
    public int? SeqInBatch { get; set; }

    /// <summary>批内总数。</summary>
    public int? SeqTotal { get; set; }

    /// <summary>模板 ID。</summary>
    public string TemplateId { get; set; } = string.Empty;

    /// <summary>模板版本。</summary>
    public string TemplateVersion { get; set; } = string.Empty;

    /// <summary>内容摘要。</summary>
    public string ContentHash { get; set; } = string.Empty;

    /// <summary>地区代码（与预览时一致）。</summary>
    public string? RegionCode { get; set; }

    /// <summary>份数。</summary>
    public int Copies { get; set; } = 1;

    /// <summary>数据 JSON。</summary>
    public JsonElement? Data { get; set; }

    /// <summary>打印机名。</summary>
    public string? Printer { get; set; }

    /// <summary>打印选项。</summary>
    public PrintOptions? Options { get; set; }

    /// <summary>偏移缩放附加值。</summary>
    public OffsetOverride? OffsetOverride { get; set; }

    /// <summary>留痕字段（可选）。</summary>
    public PrintAuditInfo? Audit { get; set; }

    /// <summary>过期时间；为空时加入待发队列会按默认时长补上。</summary>
    public DateTimeOffset? ExpireAt { get; set; }
}

/// <summary>
/// 打印站能力自描述：可用打印机与本机可渲染模板清单。
/// </summary>
public sealed class StationCapabilities
{
    /// <summary>站点 ID。</summary>
    public string StationId { get; set; } = string.Empty;

    /// <summary>打印站版本。</summary>
    public string Version { get; set; } = string.Empty;

    /// <summary>构建时间。</summary>
    public DateTimeOffset BuildTime { get; set; }

    /// <summary>是否已暂停。</summary>
    public bool Paused { get; set; }

    /// <summary>可用打印机清单。</summary>
    public IReadOnlyList<PrinterInfo> Printers { get; set; } = Array.Empty<PrinterInfo>();

    /// <summary>默认打印机名；无默认时为 null。</summary>
    public string? DefaultPrinter { get; set; }

    /// <summary>本机可渲染模板清单。</summary>
    public IReadOnlyList<TemplateInfo> Templates { get; set; } = Array.Empty<TemplateInfo>();
}

/// <summary>打印机信息。</summary>
public sealed class PrinterInfo
{
    /// <summary>打印机名。</summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>是否默认打印机。</summary>
    public bool IsDefault { get; set; }

    /// <summary>是否就绪。</summary>
    public bool Ready { get; set; }

    /// <summary>状态代码或简述。</summary>
    public string? Status { get; set; }

    /// <summary>详细说明。</summary>
    public string? Detail { get; set; }
}

/// <summary>打印站可渲染的模板。</summary>
public sealed class TemplateInfo
{
    /// <summary>模板 ID。</summary>
    public string TemplateId { get; set; } = string.Empty;

    /// <summary>模板标题。</summary>
    public string? Title { get; set; }

    /// <summary>当前版本。</summary>
    public string Version { get; set; } = string.Empty;

    /// <summary>是否可用。</summary>
    public bool Available { get; set; }

    /// <summary>备注。</summary>
    public string? Note { get; set; }

    /// <summary>已装的区划式样，每项为「区划@版本」，公共式样为「000000@版本」。</summary>
    public IReadOnlyList<string> RegionStyles { get; set; } = Array.Empty<string>();
}

/// <summary>打印站错误响应。</summary>
public sealed class PrintApiError
{
    /// <summary>错误代码，见 <see cref="PrintErrorCodes"/>。</summary>
    public string Code { get; set; } = string.Empty;

    /// <summary>错误说明。</summary>
    public string Message { get; set; } = string.Empty;
}

/// <summary>打印任务受理结果。</summary>
public sealed class PrintJobAccepted
{
    /// <summary>任务 ID。</summary>
    public string JobId { get; set; } = string.Empty;

    /// <summary>任务状态。</summary>
    public string Status { get; set; } = string.Empty;

    /// <summary>受理时间。</summary>
    public DateTimeOffset AcceptedAt { get; set; }

    /// <summary>打印序号（同一任务第几次打印）。</summary>
    public int PrintSeq { get; set; }
}

/// <summary>打印任务状态。</summary>
public sealed class PrintJobStatus
{
    /// <summary>任务 ID。</summary>
    public string JobId { get; set; } = string.Empty;

    /// <summary>任务状态，见 <see cref="PrintStates"/>。</summary>
    public string Status { get; set; } = string.Empty;

    /// <summary>模板 ID。</summary>
    public string TemplateId { get; set; } = string.Empty;

    /// <summary>模板版本。</summary>
    public string TemplateVersion { get; set; } = string.Empty;

    /// <summary>打印机名。</summary>
    public string? Printer { get; set; }

    /// <summary>份数。</summary>
    public int Copies { get; set; }

    /// <summary>已尝试次数。</summary>
    public int Attempts { get; set; }

    /// <summary>打印序号。</summary>
    public int PrintSeq { get; set; }

    /// <summary>错误说明。</summary>
    public string? Error { get; set; }

    /// <summary>创建时间。</summary>
    public DateTimeOffset CreatedAt { get; set; }

    /// <summary>开始时间。</summary>
    public DateTimeOffset? StartedAt { get; set; }

    /// <summary>结束时间。</summary>
    public DateTimeOffset? FinishedAt { get; set; }
}

/// <summary>文件打印的一页图像。</summary>
public sealed class PrintFilePage
{
    /// <summary>页码（1 起始）。</summary>
    public int Index { get; set; }

    /// <summary>JPG/PNG 图像 Base64。</summary>
    public string ImageBase64 { get; set; } = string.Empty;
}

/// <summary>
/// 文件打印请求：逐页图像，打印站铺到 A4 后排队打印。
/// </summary>
public sealed class PrintFileRequest
{
    /// <summary>任务 ID。</summary>
    public string JobId { get; set; } = string.Empty;

    /// <summary>文件名。</summary>
    public string? FileName { get; set; }

    /// <summary>页图像。</summary>
    public IReadOnlyList<PrintFilePage>? Pages { get; set; }

    /// <summary>份数。</summary>
    public int Copies { get; set; } = 1;

    /// <summary>打印机名。</summary>
    public string? Printer { get; set; }

    /// <summary>打印选项。</summary>
    public PrintOptions? Options { get; set; }

    /// <summary>留痕字段（可选）。</summary>
    public PrintAuditInfo? Audit { get; set; }

    /// <summary>过期时间。</summary>
    public DateTimeOffset? ExpireAt { get; set; }
}

/// <summary>打印任务状态：pending → rendering → printing → done / failed / canceled。</summary>
public static class PrintStates
{
    /// <summary>
    /// The state values are lowercase because ToText lowercases its input with ToLowerInvariant
    /// before matching these case labels, so "Pending" and "PENDING" both map to 排队中. IsTerminal
    /// uses an ordinal ignore-case comparison, so it accepts the same mixed-case input.
    /// </summary>
    public const string Pending = "pending";
    /// <summary>
    /// Rendering, like pending and printing, is not terminal. Any string outside the six values,
    /// for example "queued", is also not terminal, and ToText returns it unchanged. A null or empty
    /// status becomes 未知: a null status stays null through the ?. call and matches the null
    /// pattern.
    /// </summary>
    public const string Rendering = "rendering";
    public const string Printing = "printing";
    /// <summary>
    /// Done, failed and canceled are the only values IsTerminal treats as finished. For example,
    /// IsTerminal("FAILED") is true because the comparison ignores case. IsTerminal(null) is false,
    /// because string.Equals with a null status matches none of the three constants.
    /// </summary>
    public const string Done = "done";
    public const string Failed = "failed";
    public const string Canceled = "canceled";

    /// <summary>是否已结束（完成、失败或取消）。</summary>
    public static bool IsTerminal(string? status)
        => string.Equals(status, Done, StringComparison.OrdinalIgnoreCase)
           || string.Equals(status, Failed, StringComparison.OrdinalIgnoreCase)
           || string.Equals(status, Canceled, StringComparison.OrdinalIgnoreCase);

    /// <summary>状态的中文说明。</summary>
    public static string ToText(string? status) => status?.ToLowerInvariant() switch
    {
        Pending => "排队中",
        Rendering => "渲染中",
        Printing => "打印中",
        Done => "已完成",
        Failed => "失败",
        Canceled => "已取消",
        null or "" => "未知",
        _ => status,
    };
}
