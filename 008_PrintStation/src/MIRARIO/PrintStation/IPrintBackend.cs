namespace MIRARIO.PrintStation;

/// <summary>
/// 打印后端：列出打印机、把一份任务同步送到打印机。Fail 即终局；打印机缺失/未就绪由服务在 Submit 之前重试。
/// </summary>
public interface IPrintBackend
{
    /// <summary>后端名（null / cups / windows-gdi），运维页与启动日志显示。</summary>
    string Name { get; }

    /// <summary>列出打印机；<paramref name="defaultPrinter"/> 非空时标为默认，否则按系统默认。</summary>
    IReadOnlyList<MIRARIO.Printing.PrinterInfo> ListPrinters(string? defaultPrinter);

    /// <summary>打印一份任务；<paramref name="calibration"/> 为空时不做偏移与缩放。</summary>
    PrintSubmitResult Submit(PrintSubmission submission, CalibrationRecord? calibration, CancellationToken ct);
}
