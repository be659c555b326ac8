namespace MIRARIO.PrintStation;

/// <summary>
/// 校准曲线表的一行（PRD 子文档 A.3.1 / PRD 7.1 C-05.h）。校准写独立于手动打印参数，
/// 保证校准不污染纸张设置。Printer 不存在时用默认行（Printer 为空、Scale=1）兜底（PRD 3.6.3）。
/// </summary>
public sealed class CalibrationRecord
{
    /// <summary>打印机标识（PRD 子文档 A.3.1）。空字符串为默认行（PRD 3.6.3 兜底）。</summary>
    public string Printer { get; set; } = string.Empty;

    /// <summary>X 轴偏移 mm（PRD 子文档 A.3.1）。</summary>
    public double OffsetXMm { get; set; }

    /// <summary>Y 轴偏移 mm（PRD 子文档 A.3.1）。</summary>
    public double OffsetYMm { get; set; }

    /// <summary>缩放比例（PRD 子文档 A.3.1）。</summary>
    public double Scale { get; set; } = 1;

    /// <summary>默认纸张（PRD 子文档 A.3.1）。</summary>
    public string Paper { get; set; } = "A4";

    /// <summary>纸仓（PRD 子文档 A.3.1）。</summary>
    public string Tray { get; set; } = "auto";

    /// <summary>双面打印（PRD 子文档 A.3.1）。</summary>
    public string Duplex { get; set; } = "none";

    /// <summary>更新时间 Unix 秒（PRD 子文档 A.3.1）。</summary>
    public long UpdatedAt { get; set; }
}
