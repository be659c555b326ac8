/*
 * Downloads a release package to a ".part" file in the staging directory while hashing it. The
 * file is renamed to its final name only after both the byte count and the SHA-256 match the
 * release record. DownloadAsync checks the record, resolves the URL, clears leftovers, streams
 * through DownloadToFileAsync, compares the results, and maps every failure to a Fail result after
 * deleting the partial file. All instances share one static HttpClient; each instance holds only
 * its base URL and UpdatePaths.
 */
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using MIRARIO.Calc.Contracts.Update;

namespace MIRARIO.Calc.App.Services.Update;

/// <summary>升级包 下载结果。 / Result of downloading a release package.</summary>
public sealed record UpdateDownloadResult(
    bool Ok,
    string? Message,
    string? PackageFile = null,
    long Bytes = 0,
    string? Sha256 = null)
{
    /// <summary>
    /// A failed result carries only the message; PackageFile, Bytes and Sha256 keep their defaults.
    /// </summary>
    public static UpdateDownloadResult Fail(string message) => new(false, message);
}

/// <summary>
/// 下载升级包，流式计算 SHA-256 与文件大小，与清单比对。
/// 整包校验通过后*才*写入 <c>update/staging/&lt;版本&gt;/</c>（.part 临时文件原子改名）。
/// </summary>
public sealed class UpdatePackageVerifier
{
    // HttpClient 应当长期复用（文档化的惯用法）：频繁更新不能每次检查都耗尽套接字。
    private static readonly HttpClient Http = CreateClient();

    private readonly UpdatePaths _paths;
    /// <summary>
    /// Stored without a trailing slash so ResolveUrl can always insert exactly one.
    /// </summary>
    private readonly string _baseUrl;

    public UpdatePackageVerifier(string? baseUrl = null, UpdatePaths? paths = null)
    {
        // 升级包地址可能是相对路径，用这个 base 拼出完整地址。
        _baseUrl = string.IsNullOrWhiteSpace(baseUrl) ? "https://update-api.example" : baseUrl.Trim().TrimEnd('/');
        _paths = paths ?? new UpdatePaths();
    }

    /// <summary>下载 / Download.</summary>
    public async Task<UpdateDownloadResult> DownloadAsync(
        AppUpdateRelease release,
        IProgress<(long received, long total)>? progress = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(release);
        if (string.IsNullOrWhiteSpace(release.Url))
            return UpdateDownloadResult.Fail("升级包地址为空，无法下载。");
        // Both values are required because the checks after the download depend on them; a size of
        // zero or less is rejected.
        if (string.IsNullOrWhiteSpace(release.Sha256) || release.Bytes <= 0)
            return UpdateDownloadResult.Fail("升级包缺少 sha256 或大小，无法校验，已中止下载。");

        var url = ResolveUrl(release.Url);
        // staging/<version>/<文件名>
        var targetFile = BuildTargetFile(release);
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(targetFile)!);
            // 上一次失败的尝试可能留下最终文件或 .part 文件，先清掉。
            TryDelete(targetFile);
            TryDelete(targetFile + ".part");
            var partFile = targetFile + ".part";
            // release.Bytes is passed in only as the progress total when the response has no
            // usable Content-Length.
            var (bytes, sha256) = await DownloadToFileAsync(url, partFile, release.Bytes, progress, cancellationToken).ConfigureAwait(false);

            // The size is checked before the hash, so a truncated download reports as incomplete
            // rather than as a hash mismatch.
            if (bytes != release.Bytes)
            {
                TryDelete(partFile);
                return UpdateDownloadResult.Fail(
                    $"升级包下载不完整（应为 {release.Bytes:N0} 字节，实际 {bytes:N0} 字节），已删除下载内容，请重试。");
            }
            // The declared hash is trimmed and compared case-insensitively against the computed
            // lowercase hex.
            if (!string.Equals(sha256, release.Sha256.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                TryDelete(partFile);
                return UpdateDownloadResult.Fail(
                    $"升级包校验不通过：清单声明 {Short(release.Sha256)}，实际下载 {Short(sha256)}。" +
                    "已删除下载内容（可能是网络传输损坏或服务器上的包被替换）。");
            }

            // 校验通过后才原子改名到最终路径；改名之前 targetFile 一直不存在。
            File.Move(partFile, targetFile, overwrite: true);
            UpdateLog.Append(_paths, "INFO", $"升级包下载完成并校验通过：{Path.GetFileName(targetFile)} {bytes:N0} 字节 sha256={Short(sha256)}");
            return new UpdateDownloadResult(true, "升级包下载完成。", targetFile, bytes, sha256);
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // Reached when cancellation did not come from the caller's token, as with the
            // HttpClient Timeout; it must stay ahead of the general cancellation catch so timeouts
            // are reported as such.
            TryDelete(targetFile + ".part");
            return UpdateDownloadResult.Fail("下载升级包超时，请检查网络后重试。");
        }
        catch (OperationCanceledException)
        {
            TryDelete(targetFile + ".part");
            return UpdateDownloadResult.Fail("已取消下载升级包。");
        }
        catch (HttpRequestException)
        {
            TryDelete(targetFile + ".part");
            // This also covers non-success HTTP statuses, which EnsureSuccessStatusCode raises as
            // HttpRequestException.
            return UpdateDownloadResult.Fail("连不上服务器，升级包没能下载（本轮不升级，程序可继续使用）。");
        }
        catch (IOException ioex)
        {
            TryDelete(targetFile + ".part");
            return UpdateDownloadResult.Fail("写入升级包失败（磁盘空间不足或被安全软件拦截）：" + ioex.Message);
        }
        catch (UnauthorizedAccessException uex)
        {
            TryDelete(targetFile + ".part");
            return UpdateDownloadResult.Fail("没有权限写入升级缓存目录：" + uex.Message);
        }
        catch (Exception ex)
        {
            TryDelete(targetFile + ".part");
            return UpdateDownloadResult.Fail("下载升级包失败：" + ex.Message);
        }
    }

    /// <summary>构建目标文件 / Build target file.</summary>
    public string BuildTargetFile(AppUpdateRelease release)
    {
        // Example: version "1.2.3" and url "/pkg/a.zip?x=1" give StagingRoot/1.2.3/a.zip; an empty
        // version becomes "unknown".
        var version = UpdatePaths.SanitizeSegment(release.Version);
        var name = FileNameFromUrl(release.Url);
        // 链接里取不出文件名时回退到 ZGCalc-{版本}-Files.zip。
        if (name.Length == 0)
            name = "ZGCalc-" + version + "-Files.zip";
        return Path.Combine(_paths.StagingRoot, version, name);
    }

    /// <summary>解析 URL / Resolve the URL.</summary>
    public string ResolveUrl(string urlOrPath)
    {
        if (urlOrPath.StartsWith("http", StringComparison.OrdinalIgnoreCase))
            return urlOrPath;
        // Example: "files/a.zip" and "/files/a.zip" both become the base URL followed by
        // "/files/a.zip".
        return _baseUrl + (urlOrPath.StartsWith('/') ? urlOrPath : "/" + urlOrPath);
    }

    // 从链接中取最后一个路径段作为文件名；取不出安全文件名时返回空串。
    internal static string FileNameFromUrl(string urlOrPath)
    {
        if (string.IsNullOrWhiteSpace(urlOrPath))
            return string.Empty;
        // 去掉 ?query / #fragment，只取最后一个路径段。
        var path = urlOrPath;
        // The query or fragment is cut first, so slashes inside it cannot be taken as the last
        // path segment.
        var cut = path.IndexOfAny(['?', '#']);
        if (cut >= 0) path = path[..cut];
        var slash = path.LastIndexOfAny(['/', '\\']);
        var name = slash >= 0 ? path[(slash + 1)..] : path;
        // After this, a name is rejected when it is ".", ".." or one that SanitizeSegment reduces
        // to "unknown", for example "__" or the literal "unknown"; the caller then falls back to
        // the default name.
        name = name.Trim();
        // "." / ".." 不得当作文件名交给调用方；空名由调用方回退。
        if (name.Length == 0 || name is "." or "..")
            return string.Empty;
        // 只信任不含路径分隔符的安全文件名；否则让调用方回退。
        return UpdatePaths.SanitizeSegment(name) is "unknown" || name.IndexOfAny(['/', '\\']) >= 0
            ? string.Empty
            : name;
    }

    // ---------- 内部 ----------

    /// <summary>SHA-256 十六进制串 / SHA-256 hex.</summary>
    public static string Sha256Hex(byte[] bytes)
        => Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes)).ToLowerInvariant();

    /// <summary>流式下载并同时算 SHA-256（含 Content-Length 兜底）。 / Streams the package to a '.part' file while hashing, returns total bytes read + lowercase SHA-256; throws on transport failure.</summary>
    private static async Task<(long bytes, string sha256)> DownloadToFileAsync(
        string url,
        string file,
        long expectedBytes,
        IProgress<(long received, long total)>? progress,
        CancellationToken cancellationToken)
    {
        // ResponseHeadersRead returns once the headers arrive, so the body is streamed instead of
        // buffered in memory.
        using var response = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancellationToken)
            .ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        // A positive Content-Length wins; otherwise the expected size from the release record is
        // the total.
        var total = response.Content.Headers.ContentLength is > 0 and var length ? length : expectedBytes;
        await using var source = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        // FileShare.None keeps other processes from opening the part file while it is written.
        await using var destination = new FileStream(file, FileMode.Create, FileAccess.Write, FileShare.None, 81920, true);
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var buffer = new byte[81920];
        long received = 0;
        int lastReported = -1;
        while (true)
        {
            var read = await source.ReadAsync(buffer, cancellationToken).ConfigureAwait(false);
            if (read <= 0)
                break;
            await destination.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
            hash.AppendData(buffer, 0, read);
            received += read;
            // Progress is reported only when the whole percentage changes. Example: 40,960 of
            // 1,000,000 bytes gives 4, and further chunks that stay at 4 are not reported.
            var percent = total > 0 ? (int)(received * 100 / total) : 0;
            if (percent != lastReported)
            {
                lastReported = percent;
                progress?.Report((received, total));
            }
        }
        // Flushed before returning so the file on disk is complete before the caller renames it.
        await destination.FlushAsync(cancellationToken).ConfigureAwait(false);
        // Lowercase hex, the same form Sha256Hex produces.
        var digest = Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant();
        return (received, digest);
    }

    /// <summary>短码 / Short code.</summary>
    private static string Short(string? sha)
        => string.IsNullOrWhiteSpace(sha) ? "(空)" : sha.Trim()[..Math.Min(12, sha.Trim().Length)] + "…";

    /// <summary>尽力删除，绝不抛出异常 / Best-effort delete that never throws.</summary>
    private static void TryDelete(string path)
    {
        try
        {
            // Errors are ignored here because this runs inside failure paths that have already
            // chosen a message.
            if (File.Exists(path))
                File.Delete(path);
        }
        catch
        {
            // 忽略：最坏也只是留下一个部分文件，下次尝试时会被清理/覆盖。
        }
    }

    private static HttpClient CreateClient()
    {
        // One long-lived client for the whole process; the 30-minute Timeout is what can trigger
        // the timeout branch in DownloadAsync.
        var client = new HttpClient { Timeout = TimeSpan.FromMinutes(30) };
        client.DefaultRequestHeaders.UserAgent.ParseAdd("MIRARIO.Calc/5.0.0");
        return client;
    }
}
