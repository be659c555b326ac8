namespace MIRARIO.PrintStation;

/// <summary>
/// 打印审计记录（PRD 4.8 / 5.3）。每次打印（成功/失败）一条，只追加不删；
/// (JobId, PrintSeq) 唯一键，避免同批同内容任务在审计去重中被误删（PRD 4.8）。
/// </summary>
public sealed class AuditRecord
{
    /// <summary>自增主键。</summary>
    public long Id { get; set; }

    /// <summary>批次 ID（PRD 4.8）。</summary>
    public string? JobId { get; set; }

    /// <summary>本份任务在批量中的序号（PRD 4.3.1 / 4.8）。审计去重键为 (JobId, PrintSeq)，同批次号
    /// 下每份任务序号不同，避免唯一键冲突误删审计记录（PRD 4.8 审计只追加不删）。</summary>
    public int PrintSeq { get; set; } = 1;

    /// <summary>业务单号（PRD 4.8）。</summary>
    public string? CaseNo { get; set; }

    /// <summary>模板标识（PRD 4.8）。</summary>
    public string? TemplateId { get; set; }

    /// <summary>模板版本（PRD 4.8）。</summary>
    public string? TemplateVersion { get; set; }

    /// <summary>操作人（PRD 4.8）。</summary>
    public string? Operator { get; set; }

    /// <summary>发起端客户端 ID（PRD 4.8）。</summary>
    public string? ClientHost { get; set; }

    /// <summary>工作站标识（PRD 4.8）。</summary>
    public string? Station { get; set; }

    /// <summary>打印机名称（PRD 4.8）。</summary>
    public string? Printer { get; set; }

    /// <summary>份数（PRD 4.8）。</summary>
    public int Copies { get; set; }

    /// <summary>结果：success / failed（PRD 4.8）。</summary>
    public string Result { get; set; } = string.Empty;

    /// <summary>PDF 内容摘要（PRD 4.8）。</summary>
    public string? PdfSha256 { get; set; }

    /// <summary>失败原因 / 备注（PRD 4.8）。</summary>
    public string? Detail { get; set; }

    /// <summary>记录时间 Unix 秒（PRD 4.8）。</summary>
    public long CreatedAt { get; set; }

    /// <summary>任务来源（如 party-self-service）。</summary>
    public string? Source { get; set; }
}
