namespace MIRARIO.PrintStation;

/// <summary>
/// 客户端在线登记（PRD 4.9 / 5.3）。每次 check 上报刷新 LastSeenAt；
/// 在线列表按 LastSeenAt 在阈值内判定（PRD 4.9）。
/// </summary>
public sealed class ClientRecord
{
    /// <summary>客户端 ID（PRD 4.9）。</summary>
    public string ClientId { get; set; } = string.Empty;

    /// <summary>主机名（PRD 4.9）。</summary>
    public string? HostName { get; set; }

    /// <summary>客户端 IP（PRD 4.9）。</summary>
    public string? Ip { get; set; }

    /// <summary>最近一次 check 时间 Unix 秒（PRD 4.9）。在线列表按此判定。</summary>
    public long? LastSeenAt { get; set; }

    /// <summary>是否允许（PRD 4.9）。管理页可禁用某客户端。</summary>
    public bool Enabled { get; set; } = true;
}
