// STAND-IN: one small program in place of the outside servers the desktop app and the print station
// call (licence, update, document styles, party self-print, case publish). It binds to 127.0.0.1 only,
// keeps its state in memory or in a data folder, and answers only the routes the code calls.
// Usage: dotnet run --project stubs/MIRARIO.CloudStub -- [--port 5080] [--data DIR]
namespace MIRARIO.CloudStub;

public static class CloudStubHost
{
    public static async Task Main(string[] args)
    {
        var port = 5080;
        var data = Path.Combine(Environment.CurrentDirectory, "cloudstub-data");
        for (var i = 0; i < args.Length - 1; i++)
        {
            if (args[i] == "--port") port = int.Parse(args[i + 1]);
            if (args[i] == "--data") data = args[i + 1];
        }
        var app = Build(port, data);
        await app.RunAsync();
    }

    /// <summary>Builds the stand-in bound to 127.0.0.1:port (0 = any free port) over the data folder.</summary>
    public static WebApplication Build(int port, string dataDir)
    {
        Directory.CreateDirectory(dataDir);
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        var app = builder.Build();
        StyleRoutes.Map(app, dataDir);
        PartyPrintRoutes.Map(app, dataDir);
        LicenseRoutes.Map(app, dataDir);
        CasePublishRoutes.Map(app, dataDir);
        UpdateRoutes.Map(app, dataDir);
        return app;
    }

    /// <summary>Starts the stand-in on a free loopback port and returns it with its base URL.</summary>
    public static async Task<(WebApplication App, string BaseUrl)> StartAsync(string dataDir)
    {
        var app = Build(0, dataDir);
        await app.StartAsync();
        var url = app.Urls.First().TrimEnd('/');
        return (app, url);
    }
}
