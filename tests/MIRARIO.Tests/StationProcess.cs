using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;

namespace MIRARIO.Tests;

/// <summary>
/// The real print station (net10.0 build) started as a process on 127.0.0.1 over a temp --root.
/// Also compiled into the desktop app tests (linked file), so it uses no test framework.
/// </summary>
public sealed class StationProcess : IDisposable
{
    private readonly Process _process;

    private StationProcess(Process process, string root, string url, HttpClient http)
    {
        _process = process;
        Root = root;
        Url = url;
        Http = http;
    }

    public string Root { get; }

    public string Url { get; }

    public HttpClient Http { get; }

    /// <summary>
    /// Re-reads station.json from Root on every access and throws if the file has no "token"
    /// string.
    /// </summary>
    public string Token => JsonNode.Parse(File.ReadAllText(Path.Combine(Root, "station.json")))!["token"]!.GetValue<string>();

    public static async Task<StationProcess> StartAsync(JsonObject settings, params string[] args)
    {
        var root = Directory.CreateTempSubdirectory("station-").FullName;
        var port = FreePort();
        settings["listenAddress"] = "127.0.0.1";
        settings["port"] = port;
        // Suffix is the first 8 hex digits of a new GUID, so each run gets a distinct id.
        settings["stationId"] = "test-" + Guid.NewGuid().ToString("N")[..8];
        File.WriteAllText(Path.Combine(root, "station.json"), settings.ToJsonString());

        var info = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "MIRARIO.PrintStation.dll"));
        info.ArgumentList.Add("--root");
        info.ArgumentList.Add(root);
        foreach (var arg in args) info.ArgumentList.Add(arg);
        var process = Process.Start(info)!;
        // Async reading drains the redirected pipes so the child cannot stall on a full output
        // buffer.
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();

        var url = $"http://127.0.0.1:{port}";
        var http = new HttpClient { BaseAddress = new Uri(url) };
        // 150 polls with a 200 ms delay give roughly 30 seconds, plus request time, before the
        // TimeoutException.
        for (var i = 0; i < 150; i++)
        {
            try
            {
                if ((await http.GetAsync("/ops/status")).IsSuccessStatusCode) return new StationProcess(process, root, url, http);
            }
            catch (HttpRequestException)
            {
            }
            // A failed poll on a dead process fails at once instead of waiting out the loop.
            if (process.HasExited) throw new InvalidOperationException("station exited with " + process.ExitCode);
            await Task.Delay(200);
        }
        throw new TimeoutException("station did not start");
    }

    /// <summary>A loopback port nothing listens on.</summary>
    public static int FreePort()
    {
        // Port 0 makes the OS assign an unused loopback port, which is read back and released.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    public void Dispose()
    {
        if (!_process.HasExited) _process.Kill(entireProcessTree: true);
        _process.WaitForExit(5000);
        _process.Dispose();
        Http.Dispose();
        // An IOException, such as a still-locked file, leaves the temp root behind rather than
        // failing disposal.
        try { Directory.Delete(Root, true); } catch (IOException) { }
    }
}
