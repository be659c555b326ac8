namespace MIRARIO.PrintStation;

/// <summary>
/// 打印任务模型（PRD 4.2.1）。一份任务严格对应一份 PDF 和发起端的一次操作。
/// 批量打印时多份任务共享同一个 BatchId，由桌面主程序生成并下发（PRD 4.3.1 / 4.8）。
/// </summary>
public sealed class PrintTask
{
    /// <summary>批量打印批次号（PRD 4.3.1）。桌面主程序生成并下发；浏览器路径由
    /// PrintStation 自动分配，同一批次内连续打印共享同一个批次号。单任务打印可为空。
    /// </summary>
    public string? BatchId { get; set; }

    /// <summary>批次内序号（PRD 4.3.1），来自桌面 BatchPrintService 的 SeqInBatch。
    /// 单任务打印为 null。持久化保证了崩溃重启后 Register/Complete/Fail 能按正确序号
    /// 落审计 Detail。</summary>
    public int? SeqInBatch { get; set; }

    /// <summary>批次总数（PRD 4.3.1），来自 BatchPrintService 的 TotalCount。
    /// 与 SeqInBatch 配套持久化，重启后审计记录仍能重构 [序号/总数]。单任务为 null.</summary>
    public int? SeqTotal { get; set; }

    /// <summary>业务单号（PRD 4.2.1）。</summary>
    public string CaseNo { get; set; } = string.Empty;

    /// <summary>服务端生成的任务 ID（PRD 4.2.1），对应请求体的 RequestId。</summary>
    public string JobId { get; set; } = string.Empty;

    /// <summary>模板标识（PRD 4.2.1）。</summary>
    public string TemplateId { get; set; } = string.Empty;

    /// <summary>模板版本（PRD 4.2.1）。</summary>
    public string TemplateVersion { get; set; } = string.Empty;

    /// <summary>打印内容哈希（PRD 4.2.1）。</summary>
    public string ContentHash { get; set; } = string.Empty;

    /// <summary>份数（PRD 4.2.1 / 4.5）。</summary>
    public int Copies { get; set; } = 1;

    /// <summary>操作人（PRD 4.2.1）。</summary>
    public string? Operator { get; set; }

    /// <summary>客户端机器名（PRD 4.2.1）。</summary>
    public string? ClientHost { get; set; }

    /// <summary>数据载荷（PRD 3.2.1 本机打印持久化载荷：payload 与 pdf 必须同时捕获）。</summary>
    public string PayloadJson { get; set; } = "{}";

    // ----- 调度/决策字段 -----

    /// <summary>任务状态（PRD 4.2.1）：pending / printing / done / failed。</summary>
    public string Status { get; set; } = "pending";

    /// <summary>打印全流程超时截止时间 Unix 秒（PRD 4.2.1 / 6.5.3）。</summary>
    public long? ExpireAt { get; set; }

    /// <summary>入队重试次数（PRD 6.5.2）。重启恢复后 pending 任务按 RetryCount 自然续走重试计数。</summary>
    public int RetryCount { get; set; }

    /// <summary>指定打印机（PRD 4.11 / 6.4）。未指定表示用系统默认。</summary>
    public string? Printer { get; set; }

    /// <summary>最大重试次数（PRD 6.5.2 / 8.4）。</summary>
    public int MaxRetry { get; set; } = 3;

    /// <summary>下次允许重试时间 Unix 秒（PRD 6.5.2）。null 表示可立即取出。</summary>
    public long? NextRetryAt { get; set; }

    /// <summary>本份任务在批量中的序号（PRD 4.3.1）。审计记录按此区分同 BatchId 下的多份任务，
    /// 避免唯一键冲突（PRD 4.8）。</summary>
    public int PrintSeq { get; set; } = 1;

    /// <summary>开始打印 Unix 秒（PRD 3.6.1 / 4.2.1）。到此阶段才点数（PRD 6.5.1）。</summary>
    public long? StartedAt { get; set; }

    /// <summary>失败原因（PRD 8.4）。</summary>
    public string? ErrorMessage { get; set; }

    /// <summary>创建时间 Unix 秒（PRD 4.2.1）。</summary>
    public long CreatedAt { get; set; }

    /// <summary>完成时间 Unix 秒（PRD 4.2.1）。</summary>
    public long? FinishedAt { get; set; }

    /// <summary>匹配的区划式样（6 位区划码）；公共式样为 null。</summary>
    public string? RegionCode { get; set; }

    /// <summary>任务来源（如 party-self-service），取自 PrintAuditInfo.Source。</summary>
    public string? Source { get; set; }
}
