/*
 * Data shapes for the update check: AppUpdateManifest is the server's answer, and Latest holds the
 * release details together with the signature fields that come with them.
 */
using System.Collections.Generic;

namespace MIRARIO.Calc.Contracts.Update;

/// <summary>服务器上一次发布的版本信息。</summary>
public sealed class AppUpdateRelease
{
    public string Version { get; set; } = string.Empty;
    public string MinVersion { get; set; } = string.Empty;
    public string Url { get; set; } = string.Empty;
    public string? SetupUrl { get; set; }
    public string Sha256 { get; set; } = string.Empty;
    public long Bytes { get; set; }
    public string PublishedAt { get; set; } = string.Empty;
    public bool Mandatory { get; set; }
    /// <summary>
    /// A new instance starts at 100 until a value is assigned.
    /// </summary>
    public int RolloutPercent { get; set; } = 100;
    public string Notes { get; set; } = string.Empty;
}

/// <summary>服务器回给客户端的检查结果。</summary>
public sealed class AppUpdateManifest
{
    public bool Ok { get; set; }
    public string? Msg { get; set; }
    public string? Current { get; set; }
    public bool UpdateAvailable { get; set; }
    public string? Reason { get; set; }
    public AppUpdateRelease? Latest { get; set; }
    public string? Signature { get; set; }
    public string? KeyId { get; set; }
    public List<string>? SignedFields { get; set; }
}
