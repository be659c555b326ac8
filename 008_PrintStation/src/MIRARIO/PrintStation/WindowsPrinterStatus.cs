/*
 * Reads a printer's status bits through the Windows spooler and turns them into a blocking verdict
 * and a readable description. Query opens the printer, asks GetPrinter for the buffer size,
 * fetches level-6 data and reads its first 32-bit value as the status. IsBlocking and Describe
 * interpret that value against the private flag enum. Every failure path returns status 0 with a
 * non-null error, so callers must check Error before treating 0 as ready.
 */
using System.Runtime.InteropServices;

namespace MIRARIO.PrintStation;

/// <summary>
/// Win32 GetPrinter 的精简封装，只取状态位而不解析完整 PRINTER_INFO_2，
/// 文档规定状态是 ULONG 位于结构起始偏移 0（winspool.h）。
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal static class WindowsPrinterStatus
{
    private const uint ErrorInsufficientBuffer = 122;

    [DllImport("winspool.drv", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "OpenPrinterW")]
    private static extern bool OpenPrinter(string printerName, out nint handle, nint defaults);

    [DllImport("winspool.drv", SetLastError = true, EntryPoint = "GetPrinter")]
    private static extern bool GetPrinter(nint handle, int level, nint buffer, int bufferSize, out int needed);

    [DllImport("winspool.drv", SetLastError = true, EntryPoint = "ClosePrinter")]
    private static extern bool ClosePrinter(nint handle);

    /// <summary>返回 (状态位, 异常说明)；打印机在线且无异常时状态位为 0。</summary>
    public static (uint Status, string? Error) Query(string printer)
    {
        var handle = nint.Zero;
        try
        {
            if (!OpenPrinter(printer, out handle, nint.Zero))
                return (0, "OpenPrinter 失败");

            // 先问所需缓冲大小，避免硬编码一个永远够用的值。
            if (!GetPrinter(handle, 6, nint.Zero, 0, out var needed)
                && (Marshal.GetLastWin32Error() != ErrorInsufficientBuffer || needed <= 0))
                return (0, "GetPrinter 失败");

            // Freed by the inner finally, including when the second call fails and returns early.
            var buffer = Marshal.AllocHGlobal(needed);
            try
            {
                if (!GetPrinter(handle, 6, buffer, needed, out needed))
                    return (0, "GetPrinter 失败");
                // Only the leading 32 bits of the returned data are read as the status word.
                return ((uint)Marshal.ReadInt32(buffer), null);
            }
            finally { Marshal.FreeHGlobal(buffer); }
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            // 非 Windows：DllImport 在调用点抛，这里兜住以免打断 UI
            return (0, "WinSpool 不可用");
        }
        finally
        {
            if (handle != nint.Zero)
                ClosePrinter(handle);
        }
    }

    /// <summary>离线/缺纸/错误这类并不会让打印 API 返回失败，驱动照样接收数据，
    /// 但纸做不出来。</summary>
    public static bool IsBlocking(uint status) =>
        (status & (uint)(
            PrinterStatus.Offline | PrinterStatus.PaperOut | PrinterStatus.PaperJam
            | PrinterStatus.DoorOpen | PrinterStatus.NoToner
            | PrinterStatus.Paused | PrinterStatus.Error | PrinterStatus.PaperProblem
            | PrinterStatus.UserIntervention)) != 0;

    /// <summary>把位掩码说成操作者看得懂的一句话；UI 不该自己背 0x80。</summary>
    public static string Describe(uint status)
    {
        if (status == 0) return "ready";
        var parts = new List<string>();
        if (Has(status, PrinterStatus.Offline)) parts.Add("脱机");
        if (Has(status, PrinterStatus.PaperOut)) parts.Add("缺纸");
        if (Has(status, PrinterStatus.PaperJam)) parts.Add("卡纸");
        if (Has(status, PrinterStatus.DoorOpen)) parts.Add("舱门打开");
        if (Has(status, PrinterStatus.NoToner)) parts.Add("缺墨粉");
        if (Has(status, PrinterStatus.TonerLow)) parts.Add("墨粉不足");
        if (Has(status, PrinterStatus.Paused)) parts.Add("已暂停");
        if (Has(status, PrinterStatus.Error)) parts.Add("错误");
        if (Has(status, PrinterStatus.UserIntervention)) parts.Add("需要人工处理");
        // Labels are appended in a fixed order and joined with slashes, so 0x90 gives "脱机/缺纸".
        // Bits without a label, such as PaperProblem alone (0x40), fall through to the hex form.
        return parts.Count > 0 ? string.Join("/", parts) : $"状态位 0x{status:X}";
    }

    private static bool Has(uint status, PrinterStatus flag) => (status & (uint)flag) != 0;

    /// <summary>
    /// Members mirror the spooler's status bits. The enum is private, so callers only ever handle
    /// raw uint values.
    /// </summary>
    [Flags]
    private enum PrinterStatus : uint
    {
        Paused = 0x00000001,
        Error = 0x00000002,
        PaperJam = 0x00000008,
        PaperOut = 0x00000010,
        PaperProblem = 0x00000040,
        Offline = 0x00000080,
        TonerLow = 0x00020000,
        DoorOpen = 0x00400000,
        NoToner = 0x00040000,
        UserIntervention = 0x00100000,
    }
}
