/*
 * Holds the stages of the self-service print link and an immutable snapshot type for them. Callers
 * get snapshots only through the static factories, which fix the stage, the display text, the
 * Current count and the busy flag together.
 */
namespace MIRARIO.Calc.App.Services.Print;

/// <summary>自助打印链路所处环节（主界面标题栏与配置页的指示灯）。</summary>
public enum PartyPrintLinkStage
{
    Idle,
    Connecting,
    Waiting,
    Sent,
    Acknowledged,
    Transferring,
    Submitting,
    Printing,
    Done,
    Failed
}

/// <summary>自助打印链路的一次状态快照：环节、文字、补充说明与计数。</summary>
public sealed class PartyPrintLinkState
{
    /// <summary>
    /// Private, so only the factories below can pair a stage with its text.
    /// </summary>
    private PartyPrintLinkState(PartyPrintLinkStage stage, string text, string? detail = null, int current = 0, bool isBusy = false)
    {
        Stage = stage;
        Text = text;
        Detail = detail;
        Current = current;
        IsBusy = isBusy;
    }

    public PartyPrintLinkStage Stage { get; }

    public string Text { get; }

    public string? Detail { get; }

    /// <summary>等待人数或正在传输的页序号；空闲为 0。</summary>
    public int Current { get; }

    /// <summary>下载、提交、出纸过程中为 true。</summary>
    public bool IsBusy { get; }

    /// <summary>
    /// A single shared instance, while every other factory returns a new object.
    /// </summary>
    public static PartyPrintLinkState Idle { get; } = new(PartyPrintLinkStage.Idle, "待命");

    public static PartyPrintLinkState Connecting() => new(PartyPrintLinkStage.Connecting, "连接中", null, 0, true);

    /// <summary>
    /// The waiting count goes into Current, and negative seconds are clamped, so Waiting(3, -5)
    /// gives "3 人 · 剩 0 秒". The link is not marked busy while waiting.
    /// </summary>
    public static PartyPrintLinkState Waiting(int count, int remainSeconds) =>
        new(PartyPrintLinkStage.Waiting, "等待微信授权", $"{count} 人 · 剩 {Math.Max(0, remainSeconds)} 秒", count);

    /// <summary>
    /// Transferring(2, 5) gives "第 2/5 页" with Current = 2 and IsBusy = true.
    /// </summary>
    public static PartyPrintLinkState Transferring(int index, int total) =>
        new(PartyPrintLinkStage.Transferring, "传输中", $"第 {index}/{total} 页", index, true);

    public static PartyPrintLinkState Submitting() => new(PartyPrintLinkStage.Submitting, "提交打印站", null, 0, true);

    public static PartyPrintLinkState Printing(string status) => new(PartyPrintLinkStage.Printing, "出纸中", status, 0, true);

    /// <summary>
    /// Done and Failed leave IsBusy false and Current 0, which ends the busy state.
    /// </summary>
    public static PartyPrintLinkState Done(string text) => new(PartyPrintLinkStage.Done, "已出纸", text);

    public static PartyPrintLinkState Failed(string message) => new(PartyPrintLinkStage.Failed, "失败", message);
}
