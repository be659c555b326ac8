/*
 * Checks a server for a newer release. CheckAsync builds a query URL from the caller's version,
 * install id, region, channel, architecture and OS, sends a GET through one shared HttpClient and
 * deserializes the JSON into AppUpdateManifest with the source-generated AppJsonContext. Timeouts,
 * HTTP errors, network errors, bad JSON, empty bodies and server refusals all come back as an
 * AppUpdateCheckResult with a Code rather than as exceptions. Only cancellation through the
 * caller's own token propagates as an exception. CurrentArch and CurrentOs supply the arch and os
 * values.
 */
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using MIRARIO.Calc.Contracts.Update;

namespace MIRARIO.Calc.App.Services.Update;

/// <summary>一次「检查更新」的结果：服务器是否放行新版本，以及新版本的信息。</summary>
public sealed class AppUpdateCheckResult
{
    public bool Ok { get; init; }
    public string Message { get; init; } = string.Empty;
    /// <summary>失败码（error / cancelled / http_xxx …）或服务器的 reason。</summary>
    public string? Code { get; init; }
    public bool UpdateAvailable { get; init; }
    public AppUpdateRelease? Release { get; init; }

    /// <summary>
    /// Failure factory: UpdateAvailable stays false and Release stays null.
    /// </summary>
    public static AppUpdateCheckResult Fail(string message, string code) => new() { Ok = false, Message = message, Code = code };
}

/// <summary>
/// 更新服务器客户端：GET <c>/api/win/v5/app-update</c>，回 <see cref="AppUpdateManifest"/>。
/// 清单签名的公钥不在本仓库里，这里不做签名核对；升级包本身由 <see cref="UpdatePackageVerifier"/> 按大小与 SHA-256 核对。
/// </summary>
public sealed class UpdateClient
{
    private const string CheckPath = "/api/win/v5/app-update";
    /// <summary>
    /// One static client serves every UpdateClient instance, so the timeout and user agent from
    /// CreateClient apply to all checks.
    /// </summary>
    private static readonly HttpClient Http = CreateClient();
    private readonly string _baseUrl;

    public UpdateClient(string? baseUrl)
    {
        // A blank argument falls back to a built-in host; the trailing slash is trimmed because
        // CheckPath starts with '/', so "…/" + CheckPath cannot produce a double slash.
        _baseUrl = string.IsNullOrWhiteSpace(baseUrl) ? "https://update-api.example" : baseUrl.Trim().TrimEnd('/');
    }

    public async Task<AppUpdateCheckResult> CheckAsync(
        string version,
        string? installId,
        string? region,
        string channel,
        string arch,
        string os,
        CancellationToken ct = default)
    {
        // Every parameter is always sent; null becomes an empty value, and each value is escaped,
        // e.g. a channel of "beta test" is sent as "beta%20test".
        var url = $"{_baseUrl}{CheckPath}?version={Uri.EscapeDataString(version ?? string.Empty)}"
            + $"&installId={Uri.EscapeDataString(installId ?? string.Empty)}"
            + $"&region={Uri.EscapeDataString(region ?? string.Empty)}"
            + $"&channel={Uri.EscapeDataString(channel ?? string.Empty)}"
            + $"&arch={Uri.EscapeDataString(arch ?? string.Empty)}"
            + $"&os={Uri.EscapeDataString(os ?? string.Empty)}";
        try
        {
            using var response = await Http.GetAsync(url, ct).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                // Non-success statuses become a code made from the number, e.g. 503 gives
                // "http_503".
                return AppUpdateCheckResult.Fail($"更新服务器返回 {(int)response.StatusCode}，请稍后再试。", "http_" + (int)response.StatusCode);
            }

            var text = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            // A body that is the JSON literal null deserializes to null and is reported as
            // "empty".
            var manifest = JsonSerializer.Deserialize(text, AppJsonContext.Default.AppUpdateManifest);
            if (manifest is null)
            {
                return AppUpdateCheckResult.Fail("更新服务器返回内容为空。", "empty");
            }

            // The server's own Msg wins; only when it is blank is a text derived from Reason.
            var message = string.IsNullOrWhiteSpace(manifest.Msg) ? AppUpdateReasons.Describe(manifest.Reason) : manifest.Msg;
            if (!manifest.Ok)
            {
                // A refusal keeps the server's reason as the code, or "refused" when none is
                // given.
                return AppUpdateCheckResult.Fail(message, manifest.Reason ?? "refused");
            }

            return new AppUpdateCheckResult
            {
                Ok = true,
                Message = message,
                Code = manifest.Reason,
                UpdateAvailable = manifest.UpdateAvailable && manifest.Latest is not null,
                Release = manifest.Latest
            };
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // The shared client's timeout surfaces as a cancellation while the caller's token is
            // still live. A cancellation the caller asked for fails this filter and propagates.
            return AppUpdateCheckResult.Fail("连接更新服务器超时，请稍后再试。", "timeout");
        }
        catch (HttpRequestException)
        {
            return AppUpdateCheckResult.Fail("连不上更新服务器，请检查网络后重试（程序可继续使用）。", "network");
        }
        catch (JsonException ex)
        {
            // The parser's message is appended to the user text.
            return AppUpdateCheckResult.Fail("更新服务器返回无法解析：" + ex.Message, "bad_json");
        }
    }

    /// <summary>本机架构：x64 / x86 / arm64；其它返回 null。</summary>
    public static string? CurrentArch() => RuntimeInformation.OSArchitecture switch
    {
        Architecture.X64 => "x64",
        Architecture.X86 => "x86",
        Architecture.Arm64 => "arm64",
        _ => null
    };

    /// <summary>本机系统：windows / linux / macos。</summary>
    public static string CurrentOs() =>
        OperatingSystem.IsWindows() ? "windows" : OperatingSystem.IsMacOS() ? "macos" : "linux";

    private static HttpClient CreateClient()
    {
        // The 20-second limit applies to each whole request made through the shared client.
        var client = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
        client.DefaultRequestHeaders.UserAgent.ParseAdd("MIRARIO.Calc/5.0.0");
        return client;
    }
}
