namespace MIRARIO.PrintStation;

/// <summary>一份渲染产物（按内容哈希落盘的目录）的 manifest.json。</summary>
public sealed class ArtifactManifest
{
    public string ContentHash { get; set; } = string.Empty;

    public string TemplateId { get; set; } = string.Empty;

    public string TemplateVersion { get; set; } = string.Empty;

    /// <summary>匹配的区划式样；公共式样为空。</summary>
    public string? RegionCode { get; set; }

    public int PageCount { get; set; }

    /// <summary>逐页 PNG 的分辨率。</summary>
    public int Dpi { get; set; }

    /// <summary>"sha256:…"。</summary>
    public string PdfSha256 { get; set; } = string.Empty;

    public DateTimeOffset CreatedAt { get; set; }

    public List<string> Warnings { get; set; } = new();

    public double PageWidthPt { get; set; }

    public double PageHeightPt { get; set; }
}
