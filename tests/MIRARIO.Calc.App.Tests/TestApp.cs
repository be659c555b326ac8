using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Headless;

[assembly: AvaloniaTestApplication(typeof(MIRARIO.Calc.App.Tests.TestApp))]

namespace MIRARIO.Calc.App.Tests;

/// <summary>Runs the tests on the real App class (theme, brushes, styles) over the headless platform.</summary>
public static class TestApp
{
    /// <summary>Per-run folder that stands for %APPDATA% (settings, stores, licence cache), so tests never touch the user's.</summary>
    public static string DataRoot { get; private set; } = string.Empty;

    [ModuleInitializer]
    internal static void UseScratchAppData()
    {
        DataRoot = Path.Combine(Path.GetTempPath(), "mirario-app-tests-" + Environment.ProcessId);
        Directory.CreateDirectory(DataRoot);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", DataRoot);
        Environment.SetEnvironmentVariable("APPDATA", DataRoot);
    }

    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>()
        .UseHeadless(new AvaloniaHeadlessPlatformOptions());
}
