/*
 * Data shapes for the print service's JSON exchange. A session request yields a Sid. Pending items
 * are pulled, and each one carries a FileId and a Sid. A result request then reports back per
 * FileId with the device's Mchid. Errors come back in the separate envelope with ok false, a code
 * and a message.
 */
namespace MIRARIO.Calc.App.Services.Print;

/// <summary>申请查询口令请求。</summary>
public sealed class PartyPrintSessionRequest
{
    /// <summary>当前设备绑定的合作商 mchid。</summary>
    public string Mchid { get; set; } = string.Empty;

    /// <summary>统一设备ID，当前设备的稳定标识。</summary>
    public string ClientId { get; set; } = string.Empty;

    /// <summary>客户端版本，便于后台排查兼容性。</summary>
    public string Ver { get; set; } = string.Empty;
}

/// <summary>申请查询口令响应。</summary>
public sealed class PartyPrintSessionResponse
{
    /// <summary>请求是否成功。</summary>
    public bool Ok { get; set; }

    /// <summary>本轮扫码查询的会话令牌。</summary>
    public string? Sid { get; set; }

    /// <summary>会话过期时间。</summary>
    public string? Expires { get; set; }

    /// <summary>会话剩余秒数，过期后二维码失效。</summary>
    public int RemainSeconds { get; set; }

    /// <summary>今日剩余免费次数；服务端未返回时为 0。</summary>
    public int TodayRemain { get; set; }

    /// <summary>小程序链接路径。</summary>
    public string? MiniPath { get; set; }

    /// <summary>小程序页面。</summary>
    public string? MiniPage { get; set; }

    /// <summary>业务参数。</summary>
    public string? MiniScene { get; set; }
}

/// <summary>拉取待印照片响应。</summary>
public sealed class PartyPrintPendingResponse
{
    /// <summary>
    /// Null when the payload has no items, so callers must treat it as an empty list.
    /// </summary>
    public List<PartyPrintPendingItem>? Items { get; set; }
    public int TodayRemain { get; set; }
    /// <summary>
    /// Defaults to true, unlike the other responses whose Ok defaults to false, so a pending
    /// payload that omits the ok field reads as success.
    /// </summary>
    public bool Ok { get; set; } = true;
}

/// <summary>待印照片</summary>
public sealed class PartyPrintPendingItem
{
    /// <summary>
    /// This is the value to copy into PartyPrintResultRequest.FileId when reporting this item's
    /// outcome.
    /// </summary>
    public string? FileId { get; set; }
    public string? Sid { get; set; }
    public string? FileName { get; set; }
    public int PageCount { get; set; }
    /// <summary>
    /// Nothing in these types ties the length of PageUrls to PageCount, and the list may be null.
    /// </summary>
    public List<string>? PageUrls { get; set; }
    public string? Created { get; set; }
    public int Attempts { get; set; }
}

/// <summary>回传打印结果请求。</summary>
public sealed class PartyPrintResultRequest
{
    /// <summary>上一步拉取到的照片标识。</summary>
    public string FileId { get; set; } = string.Empty;

    /// <summary>当前设备绑定的合作商 mchid。</summary>
    public string Mchid { get; set; } = string.Empty;

    /// <summary>本次打印是否成功。</summary>
    public bool Ok { get; set; }

    /// <summary>打印失败或跳过时的错误说明。</summary>
    public string? Error { get; set; }
}

/// <summary>回传打印结果响应。</summary>
public sealed class PartyPrintResultResponse
{
    /// <summary>本次结果是否完成处理。</summary>
    public bool Ok { get; set; }

    /// <summary>该 fileId 已经上报过。</summary>
    public bool AlreadyDone { get; set; }
}

/// <summary>服务端错误结构：<c>{ok:false,code,msg}</c>。</summary>
public sealed class PartyPrintErrorEnvelope
{
    /// <summary>请求是否成功。</summary>
    public bool Ok { get; set; }

    /// <summary>服务端错误码。</summary>
    public string? Code { get; set; }

    /// <summary>错误说明。</summary>
    public string? Msg { get; set; }
}
