/*
 * Client for the party self-print HTTP service. It creates print sessions and poster codes, polls
 * pending files and authorisation requests, reports results, decides requests and manages the
 * blacklist. Each public call builds a request body or query string and resolves the base address
 * from the current settings. It then goes through PostJsonAsync or GetJsonAsync to ReadAsync,
 * which either returns the deserialised response or throws PartyPrintApiException carrying the
 * HTTP status, the server's error code and a readable message. All instances share one static
 * HttpClient. DownloadAsync and ResolveExpires are static helpers for download links and session
 * expiry.
 */
using System;
using System.Globalization;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using System.Threading;
using System.Threading.Tasks;

namespace MIRARIO.Calc.App.Services.Print;

/// <summary>当事人自助打印 API 客户端：对 /api/win/party-print/… 发 JSON 请求。</summary>
public sealed class PartyPrintApiClient
{
    private const string SessionPath = "/api/win/party-print/session";
    private const string PendingPath = "/api/win/party-print/pending";
    private const string ResultPath = "/api/win/party-print/result";
    private const string PosterPath = "/api/win/party-print/poster";
    private const string PosterRevokePath = "/api/win/party-print/poster-revoke";

    // 授权审批与黑名单
    private const string PendingRequestsPath = "/api/win/party-print/pending-requests";
    private const string DecidePath = "/api/win/party-print/decide";
    private const string BlacklistPath = "/api/win/party-print/blacklist";
    private const string BlacklistRemovePath = "/api/win/party-print/blacklist-remove";

    /// <summary>
    /// One HttpClient shared by every instance; its 20-second timeout and user agent apply to every
    /// call, including DownloadAsync.
    /// </summary>
    private static readonly HttpClient Http = CreateClient();

    private readonly AppSettings _settings;

    public PartyPrintApiClient(AppSettings settings)
    {
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
    }

    /// <summary>当前配置解析出的 API 根地址。</summary>
    public string BaseUrl => ResolveBaseUrl();

    /// <summary>创建自助打印会话（出码）。</summary>
    public Task<PartyPrintSessionResponse> CreateSessionAsync(
        string mchid,
        string clientId,
        string version,
        CancellationToken ct = default)
    {
        // Null arguments become empty strings, so the session body always carries all three
        // fields.
        var body = new PartyPrintSessionRequest
        {
            Mchid = mchid ?? string.Empty,
            ClientId = clientId ?? string.Empty,
            Ver = version ?? string.Empty,
        };

        return PostJsonAsync(
            SessionPath,
            body,
            PartyPrintJsonContext.Default.PartyPrintSessionRequest,
            PartyPrintJsonContext.Default.PartyPrintSessionResponse,
            ct);
    }

    /// <summary>查询待打印的文件。</summary>
    public Task<PartyPrintPendingResponse> PendingAsync(
        string mchid,
        string clientId,
        CancellationToken ct = default)
    {
        // Each value is escaped with Uri.EscapeDataString, so characters such as & or = inside an
        // id cannot split the query string.
        string url = ResolveBaseUrl()
            + PendingPath
            + "?mchid=" + Uri.EscapeDataString(mchid ?? string.Empty)
            + "&clientId=" + Uri.EscapeDataString(clientId ?? string.Empty);

        return GetJsonAsync(
            url,
            PartyPrintJsonContext.Default.PartyPrintPendingResponse,
            ct);
    }

    /// <summary>回报一份文件的打印结果。</summary>
    public Task<PartyPrintResultResponse> ReportResultAsync(
        string fileId,
        string mchid,
        bool ok,
        string? error,
        CancellationToken ct = default)
    {
        // Blank error text is sent as null, so a successful report carries no error string.
        var body = new PartyPrintResultRequest
        {
            FileId = fileId ?? string.Empty,
            Mchid = mchid ?? string.Empty,
            Ok = ok,
            Error = string.IsNullOrWhiteSpace(error) ? null : error.Trim(),
        };

        return PostJsonAsync(
            ResultPath,
            body,
            PartyPrintJsonContext.Default.PartyPrintResultRequest,
            PartyPrintJsonContext.Default.PartyPrintResultResponse,
            ct);
    }

    /// <summary>生成海报码。</summary>
    public Task<PartyPrintPosterResponse> CreatePosterAsync(
        string mchid,
        string clientId,
        string version,
        string? title = null,
        CancellationToken ct = default)
    {
        // Unlike the optional error and reason fields, the title is never null: a missing title is
        // sent as an empty string.
        var body = new PartyPrintPosterRequest
        {
            Mchid = mchid ?? string.Empty,
            ClientId = clientId ?? string.Empty,
            Ver = version ?? string.Empty,
            Title = (title ?? string.Empty).Trim(),
        };

        return PostJsonAsync(
            PosterPath,
            body,
            PartyPrintJsonContext.Default.PartyPrintPosterRequest,
            PartyPrintJsonContext.Default.PartyPrintPosterResponse,
            ct);
    }

    /// <summary>作废海报码：rotate 换新 / disable 停用。</summary>
    public Task<PartyPrintPosterRevokeResponse> RevokePosterAsync(
        string mchid,
        string posterId,
        bool rotate,
        CancellationToken ct = default)
    {
        var body = new PartyPrintPosterRevokeRequest
        {
            Mchid = mchid ?? string.Empty,
            PosterId = posterId ?? string.Empty,
            Mode = rotate ? "rotate" : "disable",
        };

        return PostJsonAsync(
            PosterRevokePath,
            body,
            PartyPrintJsonContext.Default.PartyPrintPosterRevokeRequest,
            PartyPrintJsonContext.Default.PartyPrintPosterRevokeResponse,
            ct);
    }

    /// <summary>按 mchid 查询待审批申请。</summary>
    public Task<PartyPrintAuthPendingResponse> PendingRequestsAsync(
        string mchid,
        string clientId,
        CancellationToken ct = default)
    {
        string url = ResolveBaseUrl()
            + PendingRequestsPath
            + "?mchid=" + Uri.EscapeDataString(mchid ?? string.Empty)
            + "&clientId=" + Uri.EscapeDataString(clientId ?? string.Empty);

        return GetJsonAsync(
            url,
            PartyPrintJsonContext.Default.PartyPrintAuthPendingResponse,
            ct);
    }

    /// <summary>批/拒申请（allow/deny），可选 blacklist。</summary>
    public Task<PartyPrintDecideResponse> DecideAsync(
        string requestId,
        string mchid,
        bool allow,
        bool blacklist,
        string? reason,
        string? operatorName,
        CancellationToken ct = default)
    {
        // Reason and operator name follow the same rule as the report error: blank becomes null,
        // other text is trimmed.
        var body = new PartyPrintDecideRequest
        {
            RequestId = requestId ?? string.Empty,
            Mchid = mchid ?? string.Empty,
            Allow = allow,
            Blacklist = blacklist,
            Reason = string.IsNullOrWhiteSpace(reason) ? null : reason.Trim(),
            OperatorName = string.IsNullOrWhiteSpace(operatorName) ? null : operatorName.Trim(),
        };

        return PostJsonAsync(
            DecidePath,
            body,
            PartyPrintJsonContext.Default.PartyPrintDecideRequest,
            PartyPrintJsonContext.Default.PartyPrintDecideResponse,
            ct);
    }

    /// <summary>按 mchid 拉黑名单。</summary>
    public Task<PartyPrintBlacklistListResponse> ListBlacklistAsync(
        string mchid,
        CancellationToken ct = default)
    {
        string url = ResolveBaseUrl()
            + BlacklistPath
            + "?mchid=" + Uri.EscapeDataString(mchid ?? string.Empty);

        return GetJsonAsync(
            url,
            PartyPrintJsonContext.Default.PartyPrintBlacklistListResponse,
            ct);
    }

    /// <summary>按 mchid+id 删黑名单条目。</summary>
    public Task<PartyPrintBlacklistRemoveResponse> RemoveBlacklistAsync(
        string mchid,
        string id,
        CancellationToken ct = default)
    {
        var body = new PartyPrintBlacklistRemoveRequest
        {
            Mchid = mchid ?? string.Empty,
            Id = id ?? string.Empty,
        };

        return PostJsonAsync(
            BlacklistRemovePath,
            body,
            PartyPrintJsonContext.Default.PartyPrintBlacklistRemoveRequest,
            PartyPrintJsonContext.Default.PartyPrintBlacklistRemoveResponse,
            ct);
    }

    /// <summary>直接拉后端给出的绝对地址；不加工请求路径。</summary>
    public static async Task<byte[]> DownloadAsync(string url, CancellationToken ct = default)
    {
        // Checked before any request, so a missing link gives a readable message instead of an
        // argument error from HttpClient.
        if (string.IsNullOrWhiteSpace(url))
        {
            throw new InvalidOperationException("页面地址为空。");
        }

        HttpResponseMessage response = await Http.GetAsync(url, ct).ConfigureAwait(false);
        // The response is disposed after the body is read, on the success path and on the failure
        // path alike.
        using (response)
        {
            if (!response.IsSuccessStatusCode)
            {
                // Download failures throw InvalidOperationException, not PartyPrintApiException,
                // so a caller catching only the latter will miss them.
                throw new InvalidOperationException($"下载页面失败（HTTP {(int)response.StatusCode}），链接可能已过期，请重新出码。");
            }
            return await response.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false);
        }
    }

    /// <summary>优先解析 Expires（ISO 8601）；解析不了就用 RemainSeconds（缺省 600 秒）加当前时间。</summary>
    public static DateTimeOffset ResolveExpires(PartyPrintSessionResponse response)
    {
        // A null or unparsable Expires makes TryParse return false and falls through to the
        // seconds fallback; invariant culture keeps the parse independent of the machine locale.
        if (DateTimeOffset.TryParse(
            response.Expires,
            CultureInfo.InvariantCulture,
            DateTimeStyles.None,
            out DateTimeOffset when))
        {
            return when;
        }
        // Example: a RemainSeconds of 0 or less uses 600, so the code counts as valid for ten
        // minutes from now; a RemainSeconds of 120 gives now plus two minutes.
        int remain = response.RemainSeconds > 0 ? response.RemainSeconds : 600;
        return DateTimeOffset.Now.AddSeconds(remain);
    }

    // ==================================================================
    // 内部：HTTP 请求
    // ==================================================================

    private async Task<TResponse> PostJsonAsync<TRequest, TResponse>(
        string path,
        TRequest body,
        JsonTypeInfo<TRequest> requestInfo,
        JsonTypeInfo<TResponse> responseInfo,
        CancellationToken ct)
    {
        string url = ResolveBaseUrl() + path;
        // Serialisation uses the generated type info passed in, so each request type must be
        // registered in PartyPrintJsonContext.
        string json = JsonSerializer.Serialize(body, requestInfo);

        using var content = new StringContent(json, Encoding.UTF8, "application/json");
        using HttpResponseMessage response = await Http.PostAsync(url, content, ct).ConfigureAwait(false);
        // The response is disposed when this method returns, after ReadAsync has read the whole
        // body.
        return await ReadAsync(response, responseInfo, ct).ConfigureAwait(false);
    }

    private async Task<TResponse> GetJsonAsync<TResponse>(
        string url,
        JsonTypeInfo<TResponse> responseInfo,
        CancellationToken ct)
    {
        using HttpResponseMessage response = await Http.GetAsync(url, ct).ConfigureAwait(false);
        return await ReadAsync(response, responseInfo, ct).ConfigureAwait(false);
    }

    private static async Task<TResponse> ReadAsync<TResponse>(
        HttpResponseMessage response,
        JsonTypeInfo<TResponse> responseInfo,
        CancellationToken ct)
    {
        // The body is read before the status is checked, because both the error code and the
        // failure message come from it.
        string text = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);

        if (!response.IsSuccessStatusCode)
        {
            // Example: a 429 whose envelope has Code rate_limited and an empty Msg throws with
            // code rate_limited and the fixed 429 text.
            throw new PartyPrintApiException(
                (int)response.StatusCode,
                ReadErrorCode(text),
                DescribeFailure((int)response.StatusCode, text));
        }

        if (string.IsNullOrWhiteSpace(text))
        {
            // An empty body on a success status is treated as an error with code empty rather than
            // producing a default object.
            throw new PartyPrintApiException((int)response.StatusCode, "empty", "服务端返回了空响应。");
        }

        try
        {
            TResponse? value = JsonSerializer.Deserialize(text, responseInfo);
            if (value is null)
            {
                // This exception is not a JsonException, so it passes through the catch below
                // unchanged.
                throw new PartyPrintApiException((int)response.StatusCode, "empty", "服务端返回的内容为空。");
            }
            return value;
        }
        catch (JsonException)
        {
            // Only the body's first line is appended to the message; it is cut at 160 characters
            // and dropped entirely if it looks like HTML.
            throw new PartyPrintApiException(
                (int)response.StatusCode, "bad_json", "服务端返回无法解析。" + FirstLine(text));
        }
    }

    // ==================================================================
    // 失败说明：只给人看，不带接口路径。
    // ==================================================================

    /// <summary>把失败翻成一句话：优先用服务端 msg，其次按 HTTP 状态码给出固定说明。</summary>
    private static string DescribeFailure(int statusCode, string? text)
    {
        // A message from the server takes precedence over every status-based text.
        string? msg = TryReadEnvelope(text)?.Msg;
        if (!string.IsNullOrWhiteSpace(msg))
        {
            return msg.Trim();
        }

        // 503 is matched before the general 500-and-above arm, so it gets its own text; 401 and
        // 402 read the same as the default arm.
        return statusCode switch
        {
            400 => "这次请求被服务端拒绝了，请重新出码后再试。",
            401 or 402 => $"自助打印请求失败（HTTP {statusCode}）。",
            403 => "这台机器无权处理该任务。",
            404 => "任务不存在或已失效，请重新出码。",
            410 => "二维码已过期，请重新出码。",
            429 => "今天的自助打印次数已用完，或操作过于频繁。",
            503 => "自助打印功能暂未开放。",
            _ when statusCode >= 500 => $"服务端暂时不可用（HTTP {statusCode}），请稍后再试。",
            _ => $"自助打印请求失败（HTTP {statusCode}）。",
        };
    }

    /// <summary>服务端 envelope 里的 code（如 rate_limited）；取不到返回 null。</summary>
    private static string? ReadErrorCode(string? text) => TryReadEnvelope(text)?.Code is { } code && !string.IsNullOrWhiteSpace(code) ? code.Trim() : null;

    /// <summary>
    /// Used by both ReadErrorCode and DescribeFailure, so the body of a failed response is parsed
    /// twice.
    /// </summary>
    private static PartyPrintErrorEnvelope? TryReadEnvelope(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }

        string trimmed = text.Trim();
        // Only bodies that begin with { are parsed, so plain-text and HTML error pages skip the
        // JSON attempt.
        if (!trimmed.StartsWith('{'))
        {
            return null;
        }

        try
        {
            // A parse failure yields null, and failure descriptions then fall back to the status
            // code.
            return JsonSerializer.Deserialize(trimmed, PartyPrintJsonContext.Default.PartyPrintErrorEnvelope);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static string FirstLine(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return string.Empty;
        }
        string line = text.Trim();
        int newline = line.IndexOfAny(['\r', '\n']);
        // After Trim the text cannot start with a line break, so any newline that is found cuts
        // the line at that point.
        if (newline > 0)
        {
            line = line[..newline];
        }
        // HTML 失败页不把源码显示给用户。
        if (line.StartsWith('<'))
        {
            return string.Empty;
        }
        if (line.Length > 160)
        {
            line = line[..160] + "…";
        }
        // The leading space lets the result be appended directly after the preceding sentence; an
        // empty result appends nothing.
        return string.IsNullOrWhiteSpace(line) ? string.Empty : " " + line.Trim();
    }

    /// <summary>BaseUrl 优先用 ProvideBaseUrl，无则 ServerBaseUrl，都没配就用默认地址。</summary>
    private string ResolveBaseUrl()
    {
        // Whichever setting is used is trimmed and loses its trailing slashes, so appending a path
        // that starts with / yields exactly one slash.
        if (!string.IsNullOrWhiteSpace(_settings.ProvideBaseUrl))
        {
            return _settings.ProvideBaseUrl.Trim().TrimEnd('/');
        }
        if (!string.IsNullOrWhiteSpace(_settings.ServerBaseUrl))
        {
            return _settings.ServerBaseUrl.Trim().TrimEnd('/');
        }
        // Fallback root used when neither setting is filled in.
        return "https://party-print-api.example";
    }

    private static HttpClient CreateClient()
    {
        var client = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(20),
        };
        client.DefaultRequestHeaders.UserAgent.ParseAdd("MIRARIO.Calc/5.0.0");
        return client;
    }
}

/// <summary>自助打印 API 的业务失败视图：携 HTTP 状态码 + 服务端错误码。</summary>
public sealed class PartyPrintApiException(int statusCode, string? code, string message) : Exception(message)
{
    /// <summary>
    /// For failed responses this is the HTTP status; for an empty or unparsable body it is the
    /// success status that came with it.
    /// </summary>
    public int StatusCode { get; } = statusCode;
    /// <summary>
    /// Holds the server's error code, or the empty and bad_json codes set by ReadAsync; a null code
    /// is stored as an empty string.
    /// </summary>
    public string Code { get; } = code ?? string.Empty;
}
