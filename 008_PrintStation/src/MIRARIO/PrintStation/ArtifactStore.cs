/*
 * Keeps rendered print artifacts on disk under one root, with one subdirectory per normalized
 * content hash holding zero-padded page PNGs, document.pdf and manifest.json. Save writes pages,
 * then the PDF, then the manifest last. Exists treats a hash as present only when its manifest
 * loads and reports at least one page, so a directory whose manifest is not yet written reads as
 * absent. Readers return null for missing files instead of throwing. Remove and Cleanup ignore IO
 * and access errors. The single-piece writers do not create the directory, so EnsureDirectory has
 * to come first.
 */
using System.Text.Json;

namespace MIRARIO.PrintStation;

/// <summary>
/// 渲染产物按内容哈希落盘：每个哈希一个目录，里面放逐页 PNG、PDF 和 manifest。
/// </summary>
public sealed class ArtifactStore
{
    private readonly string _root;

    public ArtifactStore(string rootDirectory)
    {
        // A null root throws at once; the root directory is created here so later reads and writes
        // can rely on it.
        _root = rootDirectory ?? throw new ArgumentNullException(nameof(rootDirectory));
        Directory.CreateDirectory(_root);
    }

    public string Root => _root;

    public static string NormalizeHash(string contentHash)
    {
        // Trim, strip a case-insensitive prefix, then lowercase: " SHA256:AB12" and "ab12" share
        // one directory.
        var h = contentHash.Trim();
        if (h.StartsWith("sha256:", StringComparison.OrdinalIgnoreCase)) h = h[7..];
        return h.ToLowerInvariant();
    }

    private string DirectoryFor(string contentHash)
        => Path.Combine(_root, NormalizeHash(contentHash));

    public bool Exists(string contentHash, out ArtifactManifest? manifest)
    {
        manifest = this.LoadManifest(contentHash);
        // A manifest with PageCount 0 is treated as absent even though LoadManifest returns it.
        return manifest is not null && manifest.PageCount > 0;
    }

    public ArtifactManifest? LoadManifest(string contentHash)
    {
        var path = Path.Combine(this.DirectoryFor(contentHash), "manifest.json");
        // A missing file, an IO error or malformed JSON all yield null; other exceptions
        // propagate.
        if (!File.Exists(path)) return null;
        try
        {
            return JsonSerializer.Deserialize(File.ReadAllText(path), StationJsonContext.Default.ArtifactManifest);
        }
        catch (Exception ex) when (ex is IOException or JsonException)
        {
            return null;
        }
    }

    public void Save(string contentHash, ArtifactManifest manifest, byte[] pdf, IReadOnlyList<byte[]> pagePngs)
    {
        this.EnsureDirectory(contentHash);
        for (var i = 0; i < pagePngs.Count; i++)
        {
            this.WritePage(contentHash, i, pagePngs[i]);
        }
        this.WritePdf(contentHash, pdf);
        // The manifest is written last so Exists reports the hash only after the pages and the PDF
        // are on disk.
        this.WriteManifest(contentHash, manifest);
    }

    public void EnsureDirectory(string contentHash)
        => Directory.CreateDirectory(this.DirectoryFor(contentHash));

    public void WritePage(string contentHash, int index, byte[] png)
        => File.WriteAllBytes(PagePath(this.DirectoryFor(contentHash), index), png);

    public void WritePdf(string contentHash, byte[] pdf)
        => File.WriteAllBytes(Path.Combine(this.DirectoryFor(contentHash), "document.pdf"), pdf);

    public void WriteManifest(string contentHash, ArtifactManifest manifest)
        => File.WriteAllText(
            Path.Combine(this.DirectoryFor(contentHash), "manifest.json"),
            JsonSerializer.Serialize(manifest, StationJsonContext.Default.ArtifactManifest));

    public byte[]? LoadPage(string contentHash, int index)
    {
        var path = PagePath(this.DirectoryFor(contentHash), index);
        return File.Exists(path) ? File.ReadAllBytes(path) : null;
    }

    public byte[]? LoadPdf(string contentHash)
    {
        var path = Path.Combine(this.DirectoryFor(contentHash), "document.pdf");
        return File.Exists(path) ? File.ReadAllBytes(path) : null;
    }

    public void Remove(string contentHash)
    {
        var dir = this.DirectoryFor(contentHash);
        try
        {
            // Failures are swallowed, so a locked file can leave the directory in place without
            // any signal.
            if (Directory.Exists(dir)) Directory.Delete(dir, recursive: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// 按时间清理，不按大小：超过 <paramref name="maxAge"/> 的产物目录整个删掉。
    /// </summary>
    public int Cleanup(TimeSpan maxAge, DateTimeOffset now)
    {
        var removed = 0;
        if (!Directory.Exists(_root)) return 0;
        foreach (var dir in Directory.EnumerateDirectories(_root))
        {
            try
            {
                ArtifactManifest? manifest = null;
                var manifestPath = Path.Combine(dir, "manifest.json");
                if (File.Exists(manifestPath))
                {
                    manifest = JsonSerializer.Deserialize(File.ReadAllText(manifestPath), StationJsonContext.Default.ArtifactManifest);
                }
                // Age comes from the manifest's CreatedAt, or from the directory's UTC last-write
                // time when there is no manifest. With maxAge 7 days, an entry created 8 days
                // before now is deleted.
                var age = now - (manifest?.CreatedAt ?? Directory.GetLastWriteTimeUtc(dir));
                // An entry exactly maxAge old is kept.
                if (age <= maxAge) continue;
                Directory.Delete(dir, recursive: true);
                removed++;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
            {
            }
        }
        return removed;
    }

    /// <summary>
    /// D3 sets a minimum width: index 7 becomes page-007.png, and index 1000 becomes page-1000.png.
    /// </summary>
    private static string PagePath(string dir, int index) => Path.Combine(dir, $"page-{index:D3}.png");
}
