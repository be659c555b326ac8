/*
 * Fetches license codes and sends online renewals over HTTP for the activation flow, turning every
 * expected failure into a result value instead of an exception. PollAsync serializes a
 * LicensePollRequest, posts it to the license endpoint and maps the reply to a LicensePollResult.
 * Non-success replies go through TryParse and ExtractMessage to find readable text.
 * SendHeartbeatAsync posts a caller-built HeartbeatRequest and reduces the outcome to a boolean.
 * All instances share one static HttpClient, and each call appends its path to the base URL fixed
 * at construction.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using MIRARIO.Calc.App.Services;

namespace MIRARIO.Calc.App.Licensing;

/// <summary>轮询请求体。</summary>
public sealed class LicensePollRequest
{
    [JsonPropertyName("mchid")]
    public string Mchid { get; set; } = string.Empty;

    [JsonPropertyName("sid")]
    public string Sid { get; set; } = string.Empty;

    [JsonPropertyName("install_id")]
    public string InstallId { get; set; } = string.Empty;

    [JsonPropertyName("device_pub_x")]
    public string? DevicePubX { get; set; }

    [JsonPropertyName("device_pub_y")]
    public string? DevicePubY { get; set; }
}

/// <summary>在线续期体。</summary>
public sealed class HeartbeatRequest
{
    [JsonPropertyName("mchid")]
    public string Mchid { get; set; } = string.Empty;

    [JsonPropertyName("license_id")]
    public string LicenseId { get; set; } = string.Empty;

    [JsonPropertyName("install_id")]
    public string InstallId { get; set; } = string.Empty;

    [JsonPropertyName("ts")]
    public long Ts { get; set; }

    [JsonPropertyName("nonce")]
    public string Nonce { get; set; } = string.Empty;

    [JsonPropertyName("sig")]
    public string Sig { get; set; } = string.Empty;
}

public sealed class HeartbeatResponse
{
    [JsonPropertyName("ok")]
    public bool Ok { get; set; }

    [JsonPropertyName("server_time")]
    public string? ServerTime { get; set; }

    [JsonPropertyName("code")]
    public string? Code { get; set; }

    [JsonPropertyName("msg")]
    public string? Msg { get; set; }
}

public sealed class LicensePollResponse
{
    [JsonPropertyName("ok")]
    public bool Ok { get; set; }

    [JsonPropertyName("code")]
    public string? Code { get; set; }

    [JsonPropertyName("license_id")]
    public string? LicenseId { get; set; }

    [JsonPropertyName("evidence_grade")]
    public string? EvidenceGrade { get; set; }

    [JsonPropertyName("msg")]
    public string? Msg { get; set; }
}

public sealed class RegisterResponse
{
    [JsonPropertyName("ok")]
    public bool Ok { get; set; }

    [JsonPropertyName("register_id")]
    public string? RegisterId { get; set; }

    [JsonPropertyName("evidence_grade")]
    public string? EvidenceGrade { get; set; }

    [JsonPropertyName("msg")]
    public string? Msg { get; set; }
}

/// <summary>单次轮询结果。</summary>
public sealed record LicensePollResult(
    bool Ok,
    string? Code,
    string? LicenseId,
    string Message,
    string? ErrorCode = null);

public sealed class ActivationClient
{
    /// <summary>
    /// Static, so every ActivationClient instance reuses one connection pool with the 12-second
    /// timeout and user agent set in CreateClient.
    /// </summary>
    private static readonly HttpClient Http = CreateClient();
    private readonly string _baseUrl;

    /// <summary>
    /// 构造。服务器地址未传或为空时回落到默认地址。
    /// </summary>
    public ActivationClient(string? baseUrl = null)
    {
        _baseUrl = string.IsNullOrWhiteSpace(baseUrl)
            ? "https://activation.example"
            : baseUrl.TrimEnd('/');
    }

    /// <summary>当前轮询的服务器根地址（便于日志）。</summary>
    public string BaseUrl => _baseUrl;

    /// <summary>
    /// 轮询 <c>POST /provide/win/v5/license</c>。
    /// 网络错误、非 200 或业务未通过均视为「未取得」，不向 UI 抛异常。
    /// </summary>
    public async Task<LicensePollResult> PollAsync(
        string sid,
        string mchid,
        string installId,
        string? devicePubX = null,
        string? devicePubY = null,
        CancellationToken cancellationToken = default)
    {
        // Only HTTP failures, timeouts or cancellations surfacing as TaskCanceledException, and
        // malformed JSON are caught below; any other exception still reaches the caller.
        try
        {
            var body = JsonSerializer.SerializeToUtf8Bytes(
                new LicensePollRequest
                {
                    Mchid = mchid,
                    Sid = sid ?? string.Empty,
                    InstallId = installId,
                    DevicePubX = devicePubX,
                    DevicePubY = devicePubY
                },
                AppJsonContext.Default.LicensePollRequest);

            using var content = new ByteArrayContent(body);
            content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
            using var response = await Http.PostAsync(
                _baseUrl + "/provide/win/v5/license",
                content,
                cancellationToken).ConfigureAwait(false);

            // The body is read before the status check so that error replies can still supply a
            // message and code.
            var text = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                // TryParse yields null for non-JSON bodies; the message then falls back to
                // ExtractMessage, and the error code stays null.
                var err = TryParse(text);
                return new LicensePollResult(
                    false,
                    null,
                    null,
                    err?.Msg ?? ExtractMessage(text, (int)response.StatusCode),
                    err?.Code);
            }

            var payload = JsonSerializer.Deserialize(text, AppJsonContext.Default.LicensePollResponse);
            // A reply with ok true but a blank code still counts as not obtained, so callers never
            // receive Ok with an empty code.
            if (payload is null || !payload.Ok || string.IsNullOrWhiteSpace(payload.Code))
            {
                return new LicensePollResult(
                    false,
                    null,
                    null,
                    payload?.Msg ?? "尚未取得授权码。",
                    payload?.Code);
            }

            return new LicensePollResult(
                true,
                payload.Code,
                payload.LicenseId,
                payload.Msg ?? "已取得授权码。");
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            // The same "network" error code is returned when a 2xx body is not valid JSON, because
            // that JsonException is caught here too.
            return new LicensePollResult(false, null, null, "当前无法连接授权服务器（可手动输入手机上的授权码）。", "network");
        }
    }

    /// <summary>
    /// Returns null instead of throwing, so a plain-text or HTML error page can still yield a
    /// message.
    /// </summary>
    private static LicensePollResponse? TryParse(string body)
    {
        try
        {
            return JsonSerializer.Deserialize(body, AppJsonContext.Default.LicensePollResponse);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// 在线续期；网络异常只返回 false。
    /// </summary>
    public async Task<bool> SendHeartbeatAsync(HeartbeatRequest request, CancellationToken cancellationToken = default)
    {
        try
        {
            var body = JsonSerializer.SerializeToUtf8Bytes(request, AppJsonContext.Default.HeartbeatRequest);
            using var content = new ByteArrayContent(body);
            content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
            using var response = await Http.PostAsync(
                _baseUrl + "/provide/win/v5/heartbeat",
                content,
                cancellationToken).ConfigureAwait(false);
            // A non-success status returns false without reading the body.
            if (!response.IsSuccessStatusCode)
            {
                return false;
            }

            var text = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            var payload = JsonSerializer.Deserialize(text, AppJsonContext.Default.HeartbeatResponse);
            // A null payload, a missing ok field or ok false all give false.
            return payload?.Ok == true;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            return false;
        }
    }

    /// <summary>
    /// Chooses the message in this order: a nonblank msg field, then the trimmed raw body, then a
    /// status text; for example, a 502 reply with an empty body yields "授权服务器返回 502。".
    /// </summary>
    private static string ExtractMessage(string body, int statusCode)
    {
        try
        {
            var parsed = JsonSerializer.Deserialize(body, AppJsonContext.Default.LicensePollResponse);
            if (!string.IsNullOrWhiteSpace(parsed?.Msg))
            {
                return parsed!.Msg!;
            }
        }
        catch (JsonException)
        {
            // 非 JSON 响应时用原始文本兜底
        }

        return string.IsNullOrWhiteSpace(body) ? $"授权服务器返回 {statusCode}。" : body.Trim();
    }

    private static HttpClient CreateClient()
    {
        // Twelve seconds bounds each whole request; a timeout surfaces as TaskCanceledException
        // and is caught by the callers above.
        var client = new HttpClient { Timeout = TimeSpan.FromSeconds(12) };
        client.DefaultRequestHeaders.UserAgent.ParseAdd("MIRARIO.Calc/5.0.0");
        return client;
    }
}
