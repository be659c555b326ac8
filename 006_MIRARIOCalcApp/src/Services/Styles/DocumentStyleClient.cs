/*
 * Talks to a remote document-style registry over unauthenticated HTTP GETs using one shared
 * client. `GetCatalogAsync` builds the catalog URL, optionally filtered by a normalized region. It
 * accepts either a bare catalog body or one wrapped under `data` (via `UnwrapData`) and folds
 * every failure into a `DocumentStyleCatalogResponse` with `Ok` false and a user-facing message.
 * `DownloadAsync` fetches a bundle by absolute URL or by base-relative path and returns null on
 * any failure. `Sha256Hex` gives the lowercase hex digest of downloaded bytes.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using MIRARIO.Calc.Rendering;

namespace MIRARIO.Calc.App.Services.Styles
{
    /// <summary>
    /// Registry entry for one document style from /api/win/v5/doc-styles.
    /// Decoded from the server's catalog envelope, which may carry the list under data.items.
    /// </summary>
    public sealed class DocumentStyleItem
    {
        public string TemplateId { get; set; } = string.Empty;
        public string Version { get; set; } = string.Empty;
        public string? Region { get; set; }
        public string? RegionName { get; set; }
        public string? Sha256 { get; set; }
        public long Bytes { get; set; }
        public string? UpdatedAt { get; set; }
        public string? MinAppVersion { get; set; }
        public string? Url { get; set; }
    }

    public sealed class DocumentStyleCatalogResponse
    {
        /// <summary>
        /// Defaults to true, so a successful body that has no ok field deserializes as a success.
        /// </summary>
        public bool Ok { get; set; } = true;
        public string? Msg { get; set; }
        public List<DocumentStyleItem> Items { get; set; } = new();
    }

    /// <summary>
    /// Thin client for the server's document-style registry. Unauthenticated GETs;
    /// failures are returned as results instead of being thrown.
    /// </summary>
    public sealed class DocumentStyleClient
    {
        /// <summary>
        /// One static client serves every instance, whatever its base URL, because each request
        /// passes a full URL.
        /// </summary>
        private static readonly HttpClient Http = CreateClient();
        private const string CatalogPath = "/api/win/v5/doc-styles";
        private readonly string _baseUrl;

        public DocumentStyleClient(string baseUrl)
        {
            _baseUrl = string.IsNullOrWhiteSpace(baseUrl) ? "https://styles-api.example" : baseUrl.Trim().TrimEnd('/');
        }

        public string BaseUrl => _baseUrl;

        /// <summary>Fetches the catalog for one region; an empty region asks for every region.</summary>
        public async Task<DocumentStyleCatalogResponse> GetCatalogAsync(string? regionCode, CancellationToken cancellationToken = default)
        {
            // An empty result from `NormalizeRegion` means no `region` query parameter is sent,
            // which requests the whole catalog.
            var region = TemplateStore.NormalizeRegion(regionCode);
            var url = region.Length == 0
                ? $"{_baseUrl}{CatalogPath}"
                : $"{_baseUrl}{CatalogPath}?region={Uri.EscapeDataString(region)}";
            try
            {
                using var response = await Http.GetAsync(url, cancellationToken).ConfigureAwait(false);
                // A 404 is reported separately from other non-success codes, with a message
                // pointing the user to manual style-package import.
                if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
                {
                    return new DocumentStyleCatalogResponse { Ok = false, Msg = "服务器还没有提供文书样式接口（HTTP 404）。版式更新请用「导入样式包…」。" };
                }
                if (!response.IsSuccessStatusCode)
                {
                    return new DocumentStyleCatalogResponse { Ok = false, Msg = $"服务器返回 {(int)response.StatusCode}，暂时取不到样式清单。" };
                }
                var text = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
                // The body is unwrapped first so that both the bare and the `data`-wrapped shapes
                // reach the same source-generated deserializer.
                var data = JsonSerializer.Deserialize(UnwrapData(text), AppJsonContext.Default.DocumentStyleCatalogResponse);
                if (data is null)
                {
                    return new DocumentStyleCatalogResponse { Ok = false, Msg = "样式清单内容为空。" };
                }
                // Guarantees callers a non-null `Items` list, even when the JSON carried `items:
                // null`.
                data.Items ??= new List<DocumentStyleItem>();
                return data;
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                // With the caller's token not cancelled, a cancellation here comes from the
                // client's 20-second timeout and is reported as a timeout; the filter does not
                // match caller cancellation.
                return new DocumentStyleCatalogResponse { Ok = false, Msg = "连接服务器超时，请稍后重试。" };
            }
            catch (HttpRequestException)
            {
                return new DocumentStyleCatalogResponse { Ok = false, Msg = "连不上服务器，本次跳过样式更新（本地样式不受影响）。" };
            }
            catch (Exception ex)
            {
                // Catches anything else, such as a `JsonException` from a malformed body, and
                // appends its message to the failure text.
                return new DocumentStyleCatalogResponse { Ok = false, Msg = "样式清单解析失败：" + ex.Message };
            }
        }

        /// <summary>Downloads one bundle; returns null when it cannot be fetched.</summary>
        public async Task<byte[]?> DownloadAsync(string urlOrPath, CancellationToken cancellationToken = default)
        {
            if (string.IsNullOrWhiteSpace(urlOrPath))
            {
                return null;
            }
            // A path starting with "http" (case-insensitive) is used as is; otherwise it is joined
            // to the base with one slash, so "bundles/a.zip" and "/bundles/a.zip" both become base
            // + "/bundles/a.zip".
            var url = urlOrPath.StartsWith("http", StringComparison.OrdinalIgnoreCase)
                ? urlOrPath
                : _baseUrl + (urlOrPath.StartsWith('/') ? urlOrPath : "/" + urlOrPath);
            try
            {
                using var response = await Http.GetAsync(url, cancellationToken).ConfigureAwait(false);
                if (!response.IsSuccessStatusCode)
                {
                    return null;
                }
                return await response.Content.ReadAsByteArrayAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (Exception)
            {
                // Every failure, including cancellation and timeouts, collapses to null, so
                // callers cannot tell the causes apart.
                return null;
            }
        }

        public static string Sha256Hex(byte[] bytes)
        {
            // Produces 64 lowercase hex characters, so the result compares ordinally with
            // lowercase digest strings.
            return Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
        }

        /// <summary>Unwraps ApiResult { data } when present; otherwise returns the body unchanged.</summary>
        private static string UnwrapData(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return text;
            }
            try
            {
                using var doc = JsonDocument.Parse(text);
                var root = doc.RootElement;
                if (root.ValueKind != JsonValueKind.Object)
                {
                    return text;
                }
                // A root that already has `items` (either casing) is treated as the catalog itself
                // and left alone.
                if (root.TryGetProperty("items", out _) || root.TryGetProperty("Items", out _))
                {
                    return text;
                }
                // For {"ok":true,"data":{"items":[...]}} only the inner object is returned, so the
                // outer ok and msg are dropped and `Ok` falls back to its default of true.
                if (root.TryGetProperty("data", out var data) && data.ValueKind == JsonValueKind.Object)
                {
                    if (data.TryGetProperty("items", out _) || data.TryGetProperty("Items", out _))
                    {
                        return data.GetRawText();
                    }
                }
            }
            catch (JsonException)
            {
            }
            // Malformed JSON also reaches this point unchanged, and the caller's deserialize then
            // reports it as a parse failure.
            return text;
        }

        private static HttpClient CreateClient()
        {
            var client = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
            client.DefaultRequestHeaders.UserAgent.ParseAdd("MIRARIO.Calc/5.0.0");
            client.DefaultRequestHeaders.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
            return client;
        }
    }
}
