/*
 * Request and response bodies for the self-service print service. These cover creating and
 * revoking a poster code, listing pending authorisation requests, approving or rejecting them
 * (optionally adding to the blacklist), and listing or removing blacklist entries. Every request
 * that changes data carries Mchid.
 */
namespace MIRARIO.Calc.App.Services.Print;

/// <summary>生成海报码（张贴码）请求。</summary>
public sealed class PartyPrintPosterRequest
{
    public string Mchid { get; set; } = string.Empty;
    public string ClientId { get; set; } = string.Empty;
    public string Ver { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
}

/// <summary>生成海报码响应：CreatedNow=false 表示本机已有生效的那张。</summary>
public sealed class PartyPrintPosterResponse
{
    /// <summary>
    /// Like most responses here, Ok defaults to false, so a body that lacks it reads as failure.
    /// </summary>
    public bool Ok { get; set; }
    public string? PosterId { get; set; }
    public string? Url { get; set; }
    public bool CreatedNow { get; set; }
}

/// <summary>作废海报码请求：Mode = rotate（换新）/ disable（停用）。</summary>
public sealed class PartyPrintPosterRevokeRequest
{
    public string Mchid { get; set; } = string.Empty;
    public string PosterId { get; set; } = string.Empty;
    public string Mode { get; set; } = string.Empty;
}

/// <summary>作废海报码响应：换新时带 NewUrl。</summary>
public sealed class PartyPrintPosterRevokeResponse
{
    public bool Ok { get; set; }
    public string? NewUrl { get; set; }
    /// <summary>
    /// Counts the pending requests withdrawn along with the old poster.
    /// </summary>
    public int RevokedRequests { get; set; }
}

/// <summary>一条待审批的打印授权请求。</summary>
public sealed class PartyPrintAuthItem
{
    public string RequestId { get; set; } = string.Empty;
    /// <summary>请求人（脱敏）。</summary>
    public string? OpenIdMasked { get; set; }
    public string? Created { get; set; }
    /// <summary>距请求自动失效的秒数。</summary>
    public int RemainSeconds { get; set; }
}

/// <summary>待审批请求列表。</summary>
public sealed class PartyPrintAuthPendingResponse
{
    /// <summary>
    /// Ok is the only field that defaults to true, so a pending-list body without it still counts
    /// as success.
    /// </summary>
    public bool Ok { get; set; } = true;
    public List<PartyPrintAuthItem>? Items { get; set; }
    /// <summary>
    /// Kept separately from Items, so it need not equal the list's length.
    /// </summary>
    public int Waiting { get; set; }
}

/// <summary>批准/拒绝请求，可同时拉黑。</summary>
public sealed class PartyPrintDecideRequest
{
    public string RequestId { get; set; } = string.Empty;
    public string Mchid { get; set; } = string.Empty;
    public bool Allow { get; set; }
    public bool Blacklist { get; set; }
    public string? Reason { get; set; }
    public string? OperatorName { get; set; }
}

/// <summary>
/// Msg may carry the server's explanation when Ok is false.
/// </summary>
public sealed class PartyPrintDecideResponse
{
    public bool Ok { get; set; }
    public string? Msg { get; set; }
}

/// <summary>黑名单条目。时间按服务端原文显示。</summary>
public sealed class PartyPrintBlacklistItem
{
    public string? Id { get; set; }
    public string? OpenIdMasked { get; set; }
    public string? Reason { get; set; }
    /// <summary>
    /// Created defaults to empty, while Expires stays nullable.
    /// </summary>
    public string Created { get; set; } = string.Empty;
    public string? Expires { get; set; }
    public bool Expired { get; set; }
}

public sealed class PartyPrintBlacklistListResponse
{
    public bool Ok { get; set; }
    public List<PartyPrintBlacklistItem>? Items { get; set; }
}

public sealed class PartyPrintBlacklistRemoveRequest
{
    public string Mchid { get; set; } = string.Empty;
    /// <summary>
    /// Takes the Id from a PartyPrintBlacklistItem.
    /// </summary>
    public string Id { get; set; } = string.Empty;
}

public sealed class PartyPrintBlacklistRemoveResponse
{
    public bool Ok { get; set; }
    /// <summary>
    /// The number of entries the server actually removed, which may be zero.
    /// </summary>
    public int Removed { get; set; }
}
