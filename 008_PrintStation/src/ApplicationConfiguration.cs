/*
 * Sets process-wide WinForms defaults (visual styles, GDI+ text rendering, system-aware DPI) and
 * must run before any window is created.
 */
#pragma warning disable CA1416 // Visibility / HighDpiMode 只在 net10.0-windows 可用

internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.SetHighDpiMode(HighDpiMode.SystemAware);
    }
}
