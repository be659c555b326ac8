using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Headless;

[assembly: AvaloniaTestApplication(typeof(MIRARIO.Calc.App.Tests.TestApp))]
// One UI thread and one process-wide %APPDATA%: the tests run one at a time, each on a fresh folder.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
[assembly: MIRARIO.Calc.App.Tests.FreshAppData]

namespace MIRARIO.Calc.App.Tests;

/// <summary>Runs the tests on the real App class (theme, brushes, styles) over the headless platform.</summary>
public static class TestApp
{
    /// <summary>Per-run folder that stands for %APPDATA% (settings, stores, licence cache), so tests never touch the user's.</summary>
    public static string DataRoot { get; private set; } = string.Empty;

    [ModuleInitializer]
    internal static void UseScratchAppData() => UseAppData(Path.Combine(Path.GetTempPath(), "mirario-app-tests-" + Environment.ProcessId));

    /// <summary>
    /// Case ids are second-resolution timestamps and the document stores are keyed by case id, so two
    /// tests creating a case within the same second would share stored documents: each test gets its own folder.
    /// </summary>
    internal static void UseAppData(string root)
    {
        DataRoot = root;
        Directory.CreateDirectory(DataRoot);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", DataRoot);
        Environment.SetEnvironmentVariable("APPDATA", DataRoot);
    }

    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>()
        .UseHeadless(new AvaloniaHeadlessPlatformOptions());
}

public sealed class FreshAppDataAttribute : Xunit.v3.BeforeAfterTestAttribute
{
    public override void Before(System.Reflection.MethodInfo methodUnderTest, Xunit.v3.IXunitTest test) =>
        TestApp.UseAppData(Path.Combine(Path.GetTempPath(), "mirario-app-tests-" + Environment.ProcessId, Guid.NewGuid().ToString("N")));
}
