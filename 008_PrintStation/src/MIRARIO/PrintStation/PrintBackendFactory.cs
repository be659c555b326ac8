namespace MIRARIO.PrintStation;

public sealed record PrintSubmission(
    string JobId,
    string Printer,
    int Copies,
    MIRARIO.Printing.PrintOptions Options,
    int PageCount,
    Func<int, byte[]> LoadPage,
    byte[]? PdfBytes = null);

public sealed record PrintSubmitResult(bool Success, string? Error)
{
    public static PrintSubmitResult Ok() => new(true, null);

    public static PrintSubmitResult Fail(string error) => new(false, error);
}

public sealed class NullPrintBackend : IPrintBackend
{
    public string Name => "null";

    public IReadOnlyList<MIRARIO.Printing.PrinterInfo> ListPrinters(string? defaultPrinter)
    {
        return new[]
        {
            new MIRARIO.Printing.PrinterInfo
            {
                Name = "（试运行，不实际打印）",
                IsDefault = true,
                Ready = true,
                Status = "dry-run",
                Detail = "station.json 的 dryRun=true 或 backend=null",
            },
        };
    }

    /// <summary>
    /// Dry-run submissions always succeed, and nothing is sent to any printer.
    /// </summary>
    public PrintSubmitResult Submit(PrintSubmission submission, CalibrationRecord calibration, CancellationToken ct)
    {
        return PrintSubmitResult.Ok();
    }
}

/// <summary>
/// dryRun=true 或 backend=null / dry-run → 本地试运行后端，只回写成功、不真正发打印机。
/// backend 认 cups、windows-gdi(gdi)；留空、写 auto 或其他取值按系统自动选。
/// </summary>
public static class PrintBackendFactory
{
    public static IPrintBackend Create(StationOptions options)
    {
        // DryRun takes priority over whatever Backend says.
        if (options.DryRun) return new NullPrintBackend();

        // Matching ignores surrounding spaces and case, and a null backend means auto.
        var normalized = (options.Backend ?? "auto").Trim().ToLowerInvariant();
        // Unknown names fall through to the per-OS choice silently. Only an explicit windows-gdi
        // on another system is reported.
        return normalized switch
        {
            "null" or "dry-run" => new NullPrintBackend(),
            "cups" => new CupsPrintBackend(),
            "windows-gdi" or "gdi" => CreateWindowsBackend(),
            _ => OperatingSystem.IsWindows() ? CreateWindowsBackend() : new CupsPrintBackend(),
        };
    }

    private static IPrintBackend CreateWindowsBackend()
    {
        if (!OperatingSystem.IsWindows())
        {
            // 显式写成 windows-gdi 又跑在别的系统上，点名报一次，免得后端被悄悄换掉还不知道。
            Console.Error.WriteLine("windows-gdi 后端只能在 Windows 上使用，已改用 cups。");
            return new CupsPrintBackend();
        }
#if WINDOWS
        return new WindowsGdiPrintBackend();
#else
        // The GDI backend is built only into the Windows build.
        return new CupsPrintBackend();
#endif
    }
}
