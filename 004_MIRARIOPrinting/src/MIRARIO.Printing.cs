/*
 * Wraps the print station's HTTP API for business code. Each typed call builds a path and hands it
 * to SendCoreAsync; the zip upload runs its own copy of the same loop. That loop tries each
 * endpoint from PrintStationOptions.ResolveEndpoints in turn, starting at the preferred one, and
 * sends the same token and client headers on every attempt. Successes and failures update two
 * counters shared across calls, so later calls start on the endpoint that last answered, or move
 * on after repeated failures. Error responses become a PrintStationException whose code comes from
 * the station's JSON body or, failing that, from the HTTP status.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using System.Threading;
using System.Threading.Tasks;

namespace MIRARIO.Printing;

/// <summary>
/// 打印站 v1 合同的客户端实现。业务端使用 HttpClient 直接调用打印站 HTTP API。
/// </summary>
public sealed class PrintStationClient : IDisposable
{
    /// <summary>
    /// Used for every request; Dispose releases it only when this constructor created it.
    /// </summary>
    private readonly HttpClient _http;
    private readonly bool _ownsHttp;
    /// <summary>
    /// Guards the two counters below against concurrent calls. MarkFailure takes it for every
    /// update, while MarkSuccess takes it only when moving the preferred endpoint.
    /// </summary>
    private readonly SemaphoreSlim _endpointGate = new(1, 1);
    /// <summary>
    /// Index where each call starts. MarkFailure only ever increments it, so it can grow past the
    /// list, and every reader clamps it with Math.Min(value, count - 1). Example: with two
    /// endpoints, a value of 3 reads as index 1.
    /// </summary>
    private int _preferredEndpoint;
    /// <summary>
    /// Failures counted across calls since the last success or the last switch of endpoint.
    /// </summary>
    private int _consecutiveFailures;

    public PrintStationClient(PrintStationOptions options, HttpClient? http = null)
    {
        Options = options ?? throw new ArgumentNullException(nameof(options));
        // Ownership is recorded before the fallback below replaces a null client.
        _ownsHttp = http is null;
        // The operator name is often Chinese: header values go out as UTF-8 (the station's Kestrel
        // reads them as UTF-8), where the default handler refuses anything outside ASCII.
        _http = http ?? new HttpClient(new SocketsHttpHandler { RequestHeaderEncodingSelector = (_, _) => Encoding.UTF8 });
    }

    public PrintStationOptions Options { get; }

    /// <summary>
    /// 无状态客户端的当前入口：连续失败达到阈值后切到下一条地址，备路径成功后保持在备路径。
    /// 进程重开后仍从主路径重新验证，而不是永久卡在备路径。
    /// </summary>
    public Uri? PreferredEndpoint
    {
        get
        {
            // Resolved on every read, so edits to the option URLs after construction take effect.
            IReadOnlyList<Uri> endpoints = Options.ResolveEndpoints();
            return endpoints.Count == 0 ? null : endpoints[Math.Min(_preferredEndpoint, endpoints.Count - 1)];
        }
    }

    /// <summary>
    /// A GET has no body: TRequest is object? and requestInfo is null, so SendCoreAsync attaches no
    /// content.
    /// </summary>
    public Task<StationCapabilities> GetCapabilitiesAsync(CancellationToken ct = default)
        => SendCoreAsync<object?, StationCapabilities>(
            HttpMethod.Get,
            "/v1/capabilities",
            null,
            null,
            PrintApiJsonContext.Default.StationCapabilities,
            ct);

    public Task<PreviewResponse> PreviewAsync(PreviewRequest request, CancellationToken ct = default)
        => SendCoreAsync<PreviewRequest, PreviewResponse>(
            HttpMethod.Post,
            "/v1/preview",
            request,
            PrintApiJsonContext.Default.PreviewRequest,
            PrintApiJsonContext.Default.PreviewResponse,
            ct);

    public Task<PrintJobAccepted> PrintAsync(PrintJob job, CancellationToken ct = default)
        => SendCoreAsync<PrintJob, PrintJobAccepted>(
            HttpMethod.Post,
            "/v1/print",
            job,
            PrintApiJsonContext.Default.PrintJob,
            PrintApiJsonContext.Default.PrintJobAccepted,
            ct);

    /// <summary>
    /// The id is percent-escaped, so a slash or space in it stays inside one path segment.
    /// </summary>
    public Task<PrintJobStatus> GetJobAsync(string jobId, CancellationToken ct = default)
        => SendCoreAsync<object?, PrintJobStatus>(
            HttpMethod.Get,
            $"/v1/jobs/{Uri.EscapeDataString(jobId)}",
            null,
            null,
            PrintApiJsonContext.Default.PrintJobStatus,
            ct);

    /// <summary>
    /// A POST with no body; the station answers with the job's updated status.
    /// </summary>
    public Task<PrintJobStatus> CancelAsync(string jobId, CancellationToken ct = default)
        => SendCoreAsync<object?, PrintJobStatus>(
            HttpMethod.Post,
            $"/v1/jobs/{Uri.EscapeDataString(jobId)}/cancel",
            null,
            null,
            PrintApiJsonContext.Default.PrintJobStatus,
            ct);

    /// <summary>
    /// Same shape as CancelAsync, but posts to the reprint path of the job.
    /// </summary>
    public Task<PrintJobStatus> ReprintAsync(string jobId, CancellationToken ct = default)
        => SendCoreAsync<object?, PrintJobStatus>(
            HttpMethod.Post,
            $"/v1/jobs/{Uri.EscapeDataString(jobId)}/reprint",
            null,
            null,
            PrintApiJsonContext.Default.PrintJobStatus,
            ct);

    public Task<PrintJobAccepted> PrintFileAsync(PrintFileRequest request, CancellationToken ct = default)
        => SendCoreAsync<PrintFileRequest, PrintJobAccepted>(
            HttpMethod.Post,
            "/v1/print-file",
            request,
            PrintApiJsonContext.Default.PrintFileRequest,
            PrintApiJsonContext.Default.PrintJobAccepted,
            ct);

    /// <summary>
    /// 向打印站上传模板包（application/zip），返回打印站给出的提示消息。
    /// </summary>
    public async Task<string> PushTemplatePackageAsync(byte[] zip, CancellationToken ct = default)
    {
        // Sends the raw bytes as application/zip and returns only the reply's "message" text, not
        // a typed response.
        ArgumentNullException.ThrowIfNull(zip);
        IReadOnlyList<Uri> endpoints = Options.ResolveEndpoints();
        if (endpoints.Count == 0) throw new PrintStationException("not_configured", "尚未配置打印站地址。");

        // Clamped the same way as in PreferredEndpoint.
        int start = Math.Min(_preferredEndpoint, endpoints.Count - 1);
        PrintStationException? lastError = null;
        for (int offset = 0; offset < endpoints.Count; offset++)
        {
            // Wraps around the list: with two endpoints and a start of 1, the order is index 1,
            // then index 0.
            Uri endpoint = endpoints[(start + offset) % endpoints.Count];
            Uri target = new(
                endpoint.AbsoluteUri.TrimEnd('/') + "/v1/templates/package");
            try
            {
                using HttpRequestMessage request = new(HttpMethod.Post, target);
                if (!string.IsNullOrEmpty(Options.Token))
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", Options.Token);
                if (!string.IsNullOrEmpty(Options.ClientId))
                    request.Headers.TryAddWithoutValidation("X-MIRARIO-Client-Id", Options.ClientId);
                if (!string.IsNullOrEmpty(Options.ClientHost))
                    request.Headers.TryAddWithoutValidation("X-MIRARIO-Client-Host", Options.ClientHost);
                if (!string.IsNullOrEmpty(Options.Operator))
                    request.Headers.TryAddWithoutValidation("X-MIRARIO-Operator", Options.Operator);
                request.Content = new ByteArrayContent(zip);
                request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/zip");

                using CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
                // One timeout per attempt, linked to the caller's token, covering both the send
                // and the body read.
                timeout.CancelAfter(Options.RequestTimeout);
                using HttpResponseMessage response = await _http
                    .SendAsync(request, HttpCompletionOption.ResponseContentRead, timeout.Token)
                    .ConfigureAwait(false);
                string payload = await response.Content
                    .ReadAsStringAsync(timeout.Token)
                    .ConfigureAwait(false);
                if (response.IsSuccessStatusCode)
                {
                    MarkSuccess(start + offset, endpoints.Count);
                    return ExtractMessage(payload);
                }
                PrintApiError error = TryParseError(payload, response.StatusCode);
                // Only a 5xx with another endpoint left moves on; a 4xx, or a 5xx from the last
                // endpoint, is thrown at once.
                if ((int)response.StatusCode >= 500 && offset + 1 < endpoints.Count)
                {
                    lastError = new PrintStationException(error.Code, error.Message, (int)response.StatusCode);
                    MarkFailure();
                    continue;
                }
                throw new PrintStationException(error.Code, error.Message, (int)response.StatusCode);
            }
            catch (PrintStationException)
            {
                // Typed errors go straight to the caller and end the loop without trying further
                // endpoints.
                throw;
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                lastError = new PrintStationException(
                    "transport",
                    $"打印站 {endpoint} 响应超时。");
                MarkFailure();
            }
            catch (Exception ex) when (ex is HttpRequestException or IOException)
            {
                lastError = new PrintStationException(
                    "transport",
                    $"无法连接打印站 {endpoint}：{ex.Message}",
                    inner: ex);
                MarkFailure();
            }
        }
        throw lastError
            ?? new PrintStationException("transport", "所有打印站地址都不可用。");
    }

    /// <summary>
    /// Returns the string "message" property of the reply, or an empty string when the payload is
    /// not valid JSON or has no string message.
    /// </summary>
    private static string ExtractMessage(string payload)
    {
        try
        {
            using JsonDocument document = JsonDocument.Parse(payload);
            if (document.RootElement.TryGetProperty("message", out JsonElement msg)
                && msg.ValueKind == JsonValueKind.String)
                return msg.GetString() ?? string.Empty;
        }
        catch (JsonException)
        {
        }
        return string.Empty;
    }

    private async Task<TResponse> SendCoreAsync<TRequest, TResponse>(
        HttpMethod method,
        string path,
        TRequest? body,
        JsonTypeInfo<TRequest>? requestInfo,
        JsonTypeInfo<TResponse> responseInfo,
        CancellationToken ct)
        where TResponse : class
    {
        // Resolved once per call, so every attempt in this loop uses the same list.
        IReadOnlyList<Uri> endpoints = Options.ResolveEndpoints();
        if (endpoints.Count == 0)
            throw new PrintStationException("not_configured", "尚未配置打印站地址。");

        int start = Math.Min(_preferredEndpoint, endpoints.Count - 1);
        PrintStationException? lastError = null;

        for (int offset = 0; offset < endpoints.Count; offset++)
        {
            Uri endpoint = endpoints[(start + offset) % endpoints.Count];
            // The path is appended to the endpoint, so a prefix kept by ResolveEndpoints stays
            // part of the target.
            Uri target = new Uri(endpoint.AbsoluteUri.TrimEnd('/') + path);
            try
            {
                using HttpRequestMessage request = new(method, target);
                if (!string.IsNullOrEmpty(Options.Token))
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", Options.Token);
                if (!string.IsNullOrEmpty(Options.ClientId))
                    request.Headers.TryAddWithoutValidation("X-MIRARIO-Client-Id", Options.ClientId);
                if (!string.IsNullOrEmpty(Options.ClientHost))
                    request.Headers.TryAddWithoutValidation("X-MIRARIO-Client-Host", Options.ClientHost);
                if (!string.IsNullOrEmpty(Options.Operator))
                    request.Headers.TryAddWithoutValidation("X-MIRARIO-Operator", Options.Operator);

                // Content is attached only when both are given, so the GET helpers, which pass
                // null, send no body.
                if (body is not null && requestInfo is not null)
                {
                    string json = JsonSerializer.Serialize(body, requestInfo);
                    // Produces the content type application/json with a UTF-8 charset.
                    request.Content = new StringContent(json, Encoding.UTF8, "application/json");
                }

                using CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
                timeout.CancelAfter(Options.RequestTimeout);
                using HttpResponseMessage response = await _http
                    .SendAsync(request, HttpCompletionOption.ResponseContentRead, timeout.Token)
                    .ConfigureAwait(false);
                string payload = await response.Content
                    .ReadAsStringAsync(timeout.Token)
                    .ConfigureAwait(false);

                // The endpoint is counted as answering before the body is read, so MarkSuccess
                // runs even if deserialization then fails.
                if (response.IsSuccessStatusCode)
                {
                    MarkSuccess(start + offset, endpoints.Count);
                    // A malformed body throws JsonException, which none of the catch clauses below
                    // handle, so it reaches the caller.
                    TResponse? parsed = JsonSerializer.Deserialize(payload, responseInfo);
                    // A literal JSON null body deserializes to null and is reported as
                    // station_error.
                    if (parsed is null)
                        throw new PrintStationException(PrintErrorCodes.StationError, "打印站返回了空响应。");
                    return parsed;
                }

                PrintApiError error = TryParseError(payload, response.StatusCode);
                if ((int)response.StatusCode >= 500 && offset + 1 < endpoints.Count)
                {
                    lastError = new PrintStationException(
                        error.Code,
                        error.Message,
                        (int)response.StatusCode);
                    MarkFailure();
                    continue;
                }
                throw new PrintStationException(error.Code, error.Message, (int)response.StatusCode);
            }
            catch (PrintStationException)
            {
                throw;
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                lastError = new PrintStationException("transport", $"打印站 {endpoint} 响应超时。");
                MarkFailure();
            }
            catch (Exception ex) when (ex is HttpRequestException or IOException)
            {
                lastError = new PrintStationException(
                    "transport",
                    $"无法连接打印站 {endpoint}：{ex.Message}",
                    inner: ex);
                MarkFailure();
            }
        }

        // lastError is always set when the loop ends, because the 5xx path only continues
        // while another endpoint remains. The fallback message covers any other exit.
        throw lastError
            ?? new PrintStationException("transport", "所有打印站地址都不可用。");
    }

    /// <summary>
    /// answeredIndex is start + offset before wrapping, so it can equal endpointCount.
    /// </summary>
    private void MarkSuccess(int answeredIndex, int endpointCount)
    {
        _consecutiveFailures = 0;
        // Zero means the first try from index 0 succeeded, so nothing moves; with a single
        // endpoint there is nothing to switch to.
        if (answeredIndex > 0 && endpointCount > 1)
        {
            _endpointGate.Wait();
            // The call's start plus its offset is wrapped, so the result always lands on the
            // endpoint that actually answered. Example: with two endpoints, a start of 1 and an
            // offset of 1, it becomes (1 + 1) % 2 = 0.
            try { _preferredEndpoint = answeredIndex % endpointCount; }
            finally { _endpointGate.Release(); }
        }
    }

    /// <summary>
    /// Example: with a threshold of 3, the third failure in a row, counted across calls, advances
    /// the preferred index and resets the count. Math.Max makes a threshold of zero or less act as
    /// 1.
    /// </summary>
    private void MarkFailure()
    {
        _endpointGate.Wait();
        try
        {
            _consecutiveFailures++;
            if (_consecutiveFailures >= Math.Max(1, Options.FailoverThreshold))
            {
                _preferredEndpoint++;
                _consecutiveFailures = 0;
            }
        }
        finally { _endpointGate.Release(); }
    }

    /// <summary>
    /// The station's JSON error is used only when it carries a non-blank message; otherwise an
    /// error is built from the status and the raw text.
    /// </summary>
    private static PrintApiError TryParseError(string payload, HttpStatusCode status)
    {
        try
        {
            PrintApiError? parsed = JsonSerializer.Deserialize(
                payload,
                PrintApiJsonContext.Default.PrintApiError);
            if (parsed is not null && !string.IsNullOrWhiteSpace(parsed.Message))
                return parsed;
        }
        catch (JsonException)
        {
            // 某些旧版 Agent 可以返回纯文本；不让它吞掉 HTTP 失败。
        }

        // Example: a 502 with an empty body gives station_error with "打印站返回 HTTP 502。"; a 400 with
        // a 500-character text body gives bad_request with its first 300 characters.
        return new PrintApiError
        {
            Code = (int)status >= 500 ? PrintErrorCodes.StationError : PrintErrorCodes.BadRequest,
            Message = string.IsNullOrWhiteSpace(payload)
                ? $"打印站返回 HTTP {(int)status}。"
                : payload.Length > 300 ? payload[..300] : payload,
        };
    }

    /// <summary>
    /// The semaphore is always disposed; the HttpClient only when this class created it.
    /// </summary>
    public void Dispose()
    {
        _endpointGate.Dispose();
        if (_ownsHttp) _http.Dispose();
    }
}

public sealed class PrintStationOptions
{
    /// <summary>主打印站地址。</summary>
    public string? PrimaryUrl { get; set; }

    /// <summary>备用打印站地址。</summary>
    public string? StandbyUrl { get; set; }

    /// <summary>
    /// Only the primary address counts; a standby address alone does not make the client
    /// configured.
    /// </summary>
    public bool IsConfigured => !string.IsNullOrWhiteSpace(PrimaryUrl);

    public string Token { get; set; } = string.Empty;
    public string ClientId { get; set; } = string.Empty;
    /// <summary>
    /// Defaults to the current machine and user, sent as the X-MIRARIO client headers when
    /// non-empty.
    /// </summary>
    public string ClientHost { get; set; } = Environment.MachineName;
    public string Operator { get; set; } = Environment.UserName;
    /// <summary>
    /// Applies per attempt, so a call that tries both endpoints can take up to twice this long.
    /// </summary>
    public TimeSpan RequestTimeout { get; set; } = TimeSpan.FromSeconds(30);

    /// <summary>多少次连接失败后让后续请求改用另一条地址。</summary>
    public int FailoverThreshold { get; set; } = 3;

    /// <summary>
    /// Returns the primary first, then the standby, skipping blank, unparsable or duplicate values;
    /// the result can be empty.
    /// </summary>
    public IReadOnlyList<Uri> ResolveEndpoints()
    {
        List<Uri> endpoints = new(capacity: 2);
        Add(PrimaryUrl);
        Add(StandbyUrl);
        return endpoints;

        void Add(string? raw)
        {
            if (string.IsNullOrWhiteSpace(raw)) return;
            string value = raw.Trim();
            if (!value.Contains("://", StringComparison.Ordinal)) value = "http://" + value;
            if (!Uri.TryCreate(value, UriKind.Absolute, out Uri? uri)) return;
            // Keep an explicit path prefix for hosted scenarios; remove only a trailing slash.
            uri = new Uri(uri.GetLeftPart(UriPartial.Path).TrimEnd('/'), UriKind.Absolute);
            // Compared with Uri equality, so a standby identical to the primary is listed once,
            // leaving failover a single endpoint.
            if (!endpoints.Contains(uri)) endpoints.Add(uri);
        }
    }
}

/// <summary>面向业务端的类型化异常，避免业务层到处解析 HTTP 文本。</summary>
public sealed class PrintStationException : Exception
{
    /// <summary>
    /// A statusCode of 0 means no HTTP response was involved, as for transport or not_configured
    /// errors.
    /// </summary>
    public PrintStationException(
        string code,
        string message,
        int statusCode = 0,
        Exception? inner = null)
        : base(message, inner)
    {
        Code = code;
        StatusCode = statusCode;
    }

    public string Code { get; }
    public int StatusCode { get; }
    /// <summary>
    /// Timeouts, connection failures and any 5xx count as transport; not_configured, with status 0,
    /// does not.
    /// </summary>
    public bool IsTransport => Code == "transport" || StatusCode >= 500;
    /// <summary>
    /// Example output: "transport (0): " followed by the message.
    /// </summary>
    public override string ToString() => $"{Code} ({StatusCode}): {Message}";
}

/// <summary>
/// The client itself assigns only StationError and BadRequest; the other values can reach Code only
/// through an error body parsed by TryParseError.
/// </summary>
public static class PrintErrorCodes
{
    public const string Unauthorized = "unauthorized";
    public const string Forbidden = "forbidden";
    public const string NotFound = "not_found";
    public const string Conflict = "conflict";
    public const string HashMismatch = "hash_mismatch";
    public const string Expired = "expired";
    public const string Paused = "paused";
    public const string TemplateMissing = "template_missing";
    public const string PrinterUnavailable = "printer_unavailable";
    public const string BadRequest = "bad_request";
    public const string RateLimited = "rate_limited";
    public const string StationError = "station_error";
}
