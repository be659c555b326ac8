using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using MIRARIO.Calc.App.Services;

namespace MIRARIO.Calc.App.Tests;

/// <summary>The real print station (008, net10.0 build, --dry-run) started as a process on 127.0.0.1 over a temp --root.</summary>
public sealed class PrintStationProcess : IAsyncDisposable
{
    private readonly Process _process;

    private PrintStationProcess(Process process, string url, string root)
    {
        _process = process;
        Url = url;
        Root = root;
    }

    public string Url { get; }

    public string Root { get; }

    public string Token => JsonNode.Parse(File.ReadAllText(Path.Combine(Root, "station.json")))!["token"]!.GetValue<string>();

    /// <summary>App settings pointing at this station.</summary>
    public AppSettings Settings(string? primaryUrl = null) => new()
    {
        PrintStationUrl = primaryUrl ?? Url,
        PrintStationToken = Token,
        RegistrationCode = "app-tests",
        PrintOperator = "测试员"
    };

    public static async Task<PrintStationProcess> StartAsync()
    {
        var root = Directory.CreateTempSubdirectory("app-station-").FullName;
        var port = FreePort();
        File.WriteAllText(Path.Combine(root, "station.json"), new JsonObject
        {
            ["listenAddress"] = "127.0.0.1",
            ["port"] = port,
            ["stationId"] = "app-" + Guid.NewGuid().ToString("N")[..8]
        }.ToJsonString());
        var info = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var arg in new[] { Path.Combine(AppContext.BaseDirectory, "MIRARIO.PrintStation.dll"), "--root", root, "--dry-run" })
            info.ArgumentList.Add(arg);
        var process = Process.Start(info)!;
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        var url = $"http://127.0.0.1:{port}";
        using var http = new HttpClient();
        for (var i = 0; i < 150; i++)
        {
            try
            {
                if ((await http.GetAsync(url + "/ops/status")).IsSuccessStatusCode) return new PrintStationProcess(process, url, root);
            }
            catch (HttpRequestException)
            {
            }
            if (process.HasExited) throw new InvalidOperationException("station exited with " + process.ExitCode);
            await Task.Delay(200);
        }
        throw new TimeoutException("station did not start");
    }

    /// <summary>A loopback port nothing listens on.</summary>
    public static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    public ValueTask DisposeAsync()
    {
        if (!_process.HasExited) _process.Kill(entireProcessTree: true);
        _process.WaitForExit(5000);
        _process.Dispose();
        try { Directory.Delete(Root, true); } catch (IOException) { }
        return ValueTask.CompletedTask;
    }
}
