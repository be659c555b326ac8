using MIRARIO.Printing;

namespace MIRARIO.Calc.App.Services.Print;

/// <summary>
/// 一次提交的结果：是否只进了离线队列、打印站受理的任务（<see cref="MIRARIO.Printing.PrintJobAccepted" />）与提示文字。
/// </summary>
public sealed record StationPrintResult(bool Queued, PrintJobAccepted? Accepted, string Message);
