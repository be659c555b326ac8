/*
 * Exercises a print station process over HTTP. StationRequests sends JSON requests and polls job
 * status. CupsStationFixture starts one CloudStubHost server and one station that prints through
 * the cups backend to the PDF queue, with its style server pointed at that host, and
 * PrintStationTests shares that station across its tests. A job goes preview first, then print,
 * where the print request repeats the preview's template id, version and content hash; it is then
 * polled until terminal, reprinted, cancelled or retried. Other tests cover the client's errors
 * and failover, region style packages, style sync, ops routes and access control on a separate
 * station.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using MIRARIO.CloudStub;
using MIRARIO.Printing;

namespace MIRARIO.Tests;

/// <summary>Requests to a started station, checked as the tests expect.</summary>
public static class StationRequests
{
    /// <summary>
    /// Sends the request with an optional JSON body, asserts the status against expect with method,
    /// url, code and body in the message, then parses the body as JSON. Every route checked this
    /// way must therefore answer with JSON, error statuses included.
    /// </summary>
    public static async Task<JsonNode> JsonAsync(this StationProcess station, HttpMethod method, string url, object? body = null, HttpStatusCode expect = HttpStatusCode.OK)
    {
        using var request = new HttpRequestMessage(method, url) { Content = body is null ? null : JsonContent.Create(body) };
        using var response = await station.Http.SendAsync(request);
        var text = await response.Content.ReadAsStringAsync();
        Assert.True(expect == response.StatusCode, $"{method} {url}: {(int)response.StatusCode} {text}");
        return JsonNode.Parse(text)!;
    }

    public static async Task<JsonNode> WaitJobAsync(this StationProcess station, string jobId, Func<JsonNode, bool> until)
    {
        // Polls up to 100 times, 200 ms apart, so a job gets about 20 seconds to satisfy until
        // before TimeoutException.
        for (var i = 0; i < 100; i++)
        {
            var status = await station.JsonAsync(HttpMethod.Get, "/v1/jobs/" + jobId);
            if (until(status)) return status;
            await Task.Delay(200);
        }
        throw new TimeoutException("job " + jobId);
    }
}

/// <summary>One station printing through CUPS (queue PDF) and syncing styles from the stand-in.</summary>
public sealed class CupsStationFixture : IAsyncLifetime
{
    /// <summary>
    /// Set in InitializeAsync; the null! initializer only covers the time before xUnit runs it.
    /// </summary>
    public StationProcess Station { get; private set; } = null!;
    /// <summary>
    /// Temporary data folder for the CloudStubHost server. The style-sync test writes packages into
    /// it.
    /// </summary>
    public string StubData { get; } = Directory.CreateTempSubdirectory("stub-").FullName;
    private WebApplication? _stub;

    public async Task InitializeAsync()
    {
        var (app, url) = await CloudStubHost.StartAsync(StubData);
        _stub = app;
        // The server starts first because the station config takes its url as styleServerUrl.
        Station = await StationProcess.StartAsync(new JsonObject { ["backend"] = "cups", ["defaultPrinter"] = "PDF", ["styleServerUrl"] = url });
    }

    public async Task DisposeAsync()
    {
        // Disposed in reverse order of start: the station first, then the server.
        Station.Dispose();
        if (_stub is not null) await _stub.DisposeAsync();
    }
}

public class PrintStationTests(CupsStationFixture fixture) : IClassFixture<CupsStationFixture>
{
    /// <summary>
    /// The {0} placeholder is filled by string.Replace, since string.Format would trip on the JSON
    /// braces.
    /// </summary>
    private const string Data = """{"title":"计算结果","caseNo":"CASE-{0}","content":"当事人张三丰\n**合计** 36000 元"}""";
    private const string OnePixelPng = "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNk+M9QDwADhgGAWjR9awAAAABJRU5ErkJggg==";
    private StationProcess Station => fixture.Station;

    /// <summary>
    /// Requests a 72 dpi preview of the markdown results template, optionally for a region code,
    /// with the case number written into the data.
    /// </summary>
    private async Task<JsonNode> PreviewAsync(string caseNo, string? region = null) =>
        await Station.JsonAsync(HttpMethod.Post, "/v1/preview", new
        {
            templateId = "zh-results-markdown",
            regionCode = region,
            data = JsonNode.Parse(Data.Replace("{0}", caseNo)),
            previewDpi = 72,
        });

    private async Task<string> SubmitAsync(JsonNode preview, string caseNo, string? printer = null)
    {
        // The job id takes the first 10 hex digits of a new Guid, so jobs on the shared station
        // don't collide.
        var jobId = "job-" + Guid.NewGuid().ToString("N")[..10];
        await Station.JsonAsync(HttpMethod.Post, "/v1/print", new
        {
            jobId,
            templateId = preview["templateId"]!.GetValue<string>(),
            templateVersion = preview["templateVersion"]!.GetValue<string>(),
            contentHash = preview["contentHash"]!.GetValue<string>(),
            printer,
            copies = 1,
            audit = new { caseNo, @operator = "李四" },
        });
        return jobId;
    }

    /// <summary>
    /// A job is finished once its status is done, failed or canceled. Any other status keeps
    /// WaitJobAsync polling.
    /// </summary>
    private static bool Terminal(JsonNode job) => job["status"]!.GetValue<string>() is "done" or "failed" or "canceled";

    [Fact]
    public async Task Capabilities_ListBundledTemplatesAndTheCupsQueue()
    {
        var caps = await Station.JsonAsync(HttpMethod.Get, "/v1/capabilities");

        // The reported version must equal the fixed expected string. The default printer must be
        // the PDF queue from the fixture config.
        Assert.Equal("3.15.1", caps["version"]!.GetValue<string>());
        Assert.Equal("PDF", caps["defaultPrinter"]!.GetValue<string>());
        var ids = caps["templates"]!.AsArray().Select(t => t!["templateId"]!.GetValue<string>()).ToList();
        Assert.Contains("zh-mediation-agreement", ids);
        Assert.Contains("zh-results-markdown", ids);
    }

    [Fact]
    public async Task PreviewPrintReprint_GoThroughCupsToDone_WithAuditRowsAndPdf()
    {
        // A random case number keeps this test's audit rows apart from the others on the shared
        // station.
        var caseNo = "C" + Guid.NewGuid().ToString("N")[..8];
        var preview = await PreviewAsync(caseNo);
        Assert.True(preview["pageCount"]!.GetValue<int>() >= 1);
        Assert.StartsWith("iVBOR", preview["pages"]![0]!["pngBase64"]!.GetValue<string>());

        var jobId = await SubmitAsync(preview, caseNo);
        var done = await Station.WaitJobAsync(jobId, Terminal);
        Assert.True("done" == done["status"]!.GetValue<string>(), done.ToJsonString());
        Assert.Equal("PDF", done["printer"]!.GetValue<string>());

        // Each reprint of the same job gets the next suffix, -r2 and then -r3, and each must
        // finish as done.
        var reprint = await Station.JsonAsync(HttpMethod.Post, $"/v1/jobs/{jobId}/reprint");
        Assert.Equal(jobId + "-r2", reprint["jobId"]!.GetValue<string>());
        Assert.Equal("done", (await Station.WaitJobAsync(jobId + "-r2", Terminal))["status"]!.GetValue<string>());
        var second = await Station.JsonAsync(HttpMethod.Post, $"/v1/jobs/{jobId}/reprint");
        Assert.Equal(jobId + "-r3", second["jobId"]!.GetValue<string>());
        Assert.Equal("done", (await Station.WaitJobAsync(jobId + "-r3", Terminal))["status"]!.GetValue<string>());

        // The print and its two reprints give three successful audit rows, whose printSeq values
        // are 1, 2 and 3 in some order.
        var audits = (await Station.JsonAsync(HttpMethod.Get, "/ops/audits?caseNo=" + caseNo)).AsArray();
        Assert.Equal(3, audits.Count);
        Assert.All(audits, a => Assert.Equal("success", a!["result"]!.GetValue<string>()));
        Assert.Equal(new[] { 1, 2, 3 }, audits.Select(a => a!["printSeq"]!.GetValue<int>()).Order());

        // cups-pdf writes the job (titled with its id) to $HOME/PDF.
        var pdfDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "PDF");
        // Waits up to 50 × 200 ms, about 10 seconds, for the last reprint's PDF. Every PDF whose
        // name starts with the job id is then deleted.
        for (var i = 0; i < 50 && !(Directory.Exists(pdfDir) && Directory.EnumerateFiles(pdfDir, jobId + "-r3*.pdf").Any()); i++) await Task.Delay(200);
        Assert.NotEmpty(Directory.EnumerateFiles(pdfDir, jobId + "-r3*.pdf"));
        var pdfs = Directory.EnumerateFiles(pdfDir, jobId + "*.pdf").ToList();
        pdfs.ForEach(File.Delete);
    }

    [Fact]
    public async Task PrintFile_PrintsUploadedPages_AsPartySelfService_AndRefusesTwoCopies()
    {
        var jobId = "file-" + Guid.NewGuid().ToString("N")[..10];
        var pages = new[] { new { index = 1, imageBase64 = OnePixelPng } };

        // Two copies are refused with 400. The refused request uses its own job id, so it cannot
        // clash with the accepted one.
        await Station.JsonAsync(HttpMethod.Post, "/v1/print-file", new { jobId = jobId + "x", pages, copies = 2 }, HttpStatusCode.BadRequest);
        var accepted = await Station.JsonAsync(HttpMethod.Post, "/v1/print-file", new { jobId, fileName = "scan.png", pages, copies = 1 });

        Assert.Equal(jobId, accepted["jobId"]!.GetValue<string>());
        var done = await Station.WaitJobAsync(jobId, Terminal);
        Assert.Equal("done", done["status"]!.GetValue<string>());
        // Uploaded pages run under the file-print template and are audited with the
        // party-self-service source.
        Assert.Equal("file-print", done["templateId"]!.GetValue<string>());
        var audits = (await Station.JsonAsync(HttpMethod.Get, "/ops/audits?source=party-self-service")).AsArray();
        Assert.Contains(audits, a => a!["jobId"]!.GetValue<string>() == jobId);
    }

    [Fact]
    public async Task MissingPrinter_KeepsJobPending_ThenCancelAndRetry()
    {
        var preview = await PreviewAsync("CANCEL");
        var jobId = await SubmitAsync(preview, "CANCEL", printer: "NoSuchQueue");

        // With an unknown queue, the job stays pending after its first attempt, with an error
        // naming the queue.
        var pending = await Station.WaitJobAsync(jobId, j => j["attempts"]!.GetValue<int>() >= 1);
        Assert.Equal("pending", pending["status"]!.GetValue<string>());
        Assert.Contains("NoSuchQueue", pending["error"]!.GetValue<string>());

        // Cancel answers canceled through both the v1 route and the ops route, so a second cancel
        // is accepted too. Retry then requeues the job, and it is cancelled again once it has made
        // an attempt.
        Assert.Equal("canceled", (await Station.JsonAsync(HttpMethod.Post, $"/v1/jobs/{jobId}/cancel"))["status"]!.GetValue<string>());
        Assert.Equal("canceled", (await Station.JsonAsync(HttpMethod.Post, $"/ops/jobs/{jobId}/cancel"))["status"]!.GetValue<string>());
        Assert.True((await Station.JsonAsync(HttpMethod.Post, $"/ops/jobs/{jobId}/retry"))["requeued"]!.GetValue<bool>());
        await Station.WaitJobAsync(jobId, j => j["attempts"]!.GetValue<int>() >= 1);
        await Station.JsonAsync(HttpMethod.Post, $"/ops/jobs/{jobId}/cancel");
        // An unknown job id gives 404, and a print whose hash matches no preview gives 409.
        await Station.JsonAsync(HttpMethod.Get, "/v1/jobs/no-such-job", expect: HttpStatusCode.NotFound);
        await Station.JsonAsync(HttpMethod.Post, "/v1/print", new { jobId = "x1", templateId = "zh-results-markdown", templateVersion = "v1", contentHash = "sha256:00" }, HttpStatusCode.Conflict);
    }

    [Fact]
    public async Task PrintingClient_TurnsAStationRefusalIntoATypedError()
    {
        using var client = new PrintStationClient(new PrintStationOptions { PrimaryUrl = Station.Url, Token = Station.Token, Operator = "李四" });

        // A hash that no preview produced must surface as PrintStationException, with
        // HashMismatch, status 409 and IsTransport false.
        var error = await Assert.ThrowsAsync<PrintStationException>(() => client.PrintAsync(new PrintJob { JobId = "x2", TemplateId = "zh-results-markdown", TemplateVersion = "v1", ContentHash = "sha256:00" }));

        Assert.Equal((PrintErrorCodes.HashMismatch, 409, false), (error.Code, error.StatusCode, error.IsTransport));

        // With the primary down, the standby that answered stays the preferred endpoint.
        using var failover = new PrintStationClient(new PrintStationOptions
        {
            PrimaryUrl = $"http://127.0.0.1:{StationProcess.FreePort()}", StandbyUrl = Station.Url, Token = Station.Token, FailoverThreshold = 1
        });
        // The primary points at a free port where nothing listens, and FailoverThreshold is 1. The
        // first failure sends the call to the standby, which then stays PreferredEndpoint.
        await failover.GetCapabilitiesAsync();
        Assert.Equal(new Uri(Station.Url), failover.PreferredEndpoint);
    }

    /// <summary>
    /// Builds a style package zip in memory from the bundled v1 layout of templateId: a manifest,
    /// plus the layout stored under version, or under region and then version. For
    /// ("zh-results-markdown", "v1", "1101") the entries are zh-results-markdown/manifest.json and
    /// zh-results-markdown/1101/v1/layout.json, with activeVersion v1 and one variant mapping 1101
    /// to v1.
    /// </summary>
    private static byte[] StylePackage(string templateId, string version, string? region)
    {
        var layout = File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "templates", templateId, "v1", "layout.json"));
        using var ms = new MemoryStream();
        // leaveOpen keeps the MemoryStream usable after the archive is disposed. Disposing the
        // archive is what finishes the zip, so ToArray runs after this block.
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, leaveOpen: true))
        {
            // A region package keeps the public v1 active and maps its region to the version.
            var variants = region is null ? "[]" : $$"""[{"region":"{{region}}","version":"{{version}}"}]""";
            using (var w = new StreamWriter(zip.CreateEntry(templateId + "/manifest.json").Open()))
                w.Write($$"""{"activeVersion":"{{(region is null ? version : "v1")}}","enabled":true,"variants":{{variants}}}""");
            using var s = zip.CreateEntry($"{templateId}/{(region is null ? "" : region + "/")}{version}/layout.json").Open();
            s.Write(layout);
        }
        return ms.ToArray();
    }

    [Fact]
    public async Task TemplatePackage_AddsRegionStyle_KeepsPublicStyle_AndRejectsNonPackages()
    {
        // The raw bytes go through Http directly, and success is read from the answer's ok field.
        using var content = new ByteArrayContent(StylePackage("zh-results-markdown", "v1", "1101"));
        var response = await Station.Http.PostAsync("/v1/templates/package", content);
        var result = JsonNode.Parse(await response.Content.ReadAsStringAsync())!;
        Assert.True(result["ok"]!.GetValue<bool>(), result.ToJsonString());
        Assert.Equal("1101", result["regions"]![0]!.GetValue<string>());

        // A preview for region 1101 must report that region as matched. The template listing must
        // show 1101@v1 and still keep an entry with the 000000@ prefix.
        var regional = await PreviewAsync("REGION", "1101");
        Assert.Equal("1101", regional["matchedRegion"]!.GetValue<string>());
        var styles = (await Station.JsonAsync(HttpMethod.Get, "/ops/templates")).AsArray()
            .Single(t => t!["templateId"]!.GetValue<string>() == "zh-results-markdown")!["regions"]!.AsArray().Select(r => r!.GetValue<string>()).ToList();
        Assert.Contains("1101@v1", styles);
        Assert.Contains(styles, s => s.StartsWith("000000@", StringComparison.Ordinal));

        using var junk = new ByteArrayContent(new byte[] { 1, 2, 3 });
        // Three bytes that form no zip are refused with 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await Station.Http.PostAsync("/v1/templates/package", junk)).StatusCode);
    }

    [Fact]
    public async Task StyleSync_InstallsNewVersionFromStandIn_OnceOnly()
    {
        // A public v2 package for the voucher template is placed in the server's doc-styles folder
        // for the station to fetch.
        Directory.CreateDirectory(Path.Combine(fixture.StubData, "doc-styles", "zh-payment-voucher"));
        File.WriteAllBytes(Path.Combine(fixture.StubData, "doc-styles", "zh-payment-voucher", "v2.zip"), StylePackage("zh-payment-voucher", "v2", null));

        var first = await Station.JsonAsync(HttpMethod.Post, "/ops/style-sync");
        Assert.True(first["ok"]!.GetValue<bool>(), first.ToJsonString());
        Assert.Equal(1, first["updated"]!.GetValue<int>());
        Assert.Equal(0, (await Station.JsonAsync(HttpMethod.Post, "/ops/style-sync"))["updated"]!.GetValue<int>());
        // A restart syncs the bundled manifest (active v1) over the installed one: the next sync installs v2 again.
        File.WriteAllText(Path.Combine(Station.Root, "templates", "zh-payment-voucher", "manifest.json"), """{"activeVersion":"v1","enabled":true}""");
        Assert.Equal(1, (await Station.JsonAsync(HttpMethod.Post, "/ops/style-sync"))["updated"]!.GetValue<int>());

        var template = (await Station.JsonAsync(HttpMethod.Get, "/ops/templates")).AsArray().Single(t => t!["templateId"]!.GetValue<string>() == "zh-payment-voucher")!;
        Assert.Equal("v2", template["version"]!.GetValue<string>());
        Assert.NotNull((await Station.JsonAsync(HttpMethod.Get, "/ops/status"))["styleSync"]!["lastRun"]);
    }

    [Fact]
    public async Task OpsRoutes_PageStatusPauseCalibrationLogClientsToken()
    {
        var page = await Station.Http.GetStringAsync("/ops");
        Assert.Contains("/ops/status", page);
        var status = await Station.JsonAsync(HttpMethod.Get, "/ops/status");
        Assert.Equal("cups", status["backend"]!.GetValue<string>());
        Assert.Contains((await Station.JsonAsync(HttpMethod.Get, "/ops/printers")).AsArray(), p => p!["name"]!.GetValue<string>() == "PDF");
        Assert.NotNull((await Station.JsonAsync(HttpMethod.Get, "/ops/jobs?limit=5")).AsArray());

        // While paused, print-file is refused with 503. Resume runs right after, so later tests on
        // the shared station can print.
        await Station.JsonAsync(HttpMethod.Post, "/ops/pause?reason=paper");
        Assert.True((await Station.JsonAsync(HttpMethod.Get, "/ops/status"))["paused"]!.GetValue<bool>());
        await Station.JsonAsync(HttpMethod.Post, "/v1/print-file", new { jobId = "paused-1", pages = new[] { new { index = 1, imageBase64 = OnePixelPng } } }, HttpStatusCode.ServiceUnavailable);
        await Station.JsonAsync(HttpMethod.Post, "/ops/resume");

        await Station.JsonAsync(HttpMethod.Put, "/ops/calibration", new { printer = "CalTest", offsetXMm = 1.5, scale = 0.98 });
        Assert.Contains((await Station.JsonAsync(HttpMethod.Get, "/ops/calibration")).AsArray(), c => c!["printer"]!.GetValue<string>() == "CalTest" && c["offsetXMm"]!.GetValue<double>() == 1.5);
        // A calibration entry without a printer name is refused with 400.
        await Station.JsonAsync(HttpMethod.Put, "/ops/calibration", new { offsetXMm = 1 }, HttpStatusCode.BadRequest);

        // The pause must have left a log line. The token route must return the station's own
        // token, and retrying an unknown job answers 409.
        Assert.Contains((await Station.JsonAsync(HttpMethod.Get, "/ops/log?lines=50")).AsArray(), l => l!.GetValue<string>().Contains("已暂停"));
        Assert.NotNull((await Station.JsonAsync(HttpMethod.Get, "/ops/clients")).AsArray());
        Assert.Equal(Station.Token, (await Station.JsonAsync(HttpMethod.Get, "/ops/token"))["token"]!.GetValue<string>());
        await Station.JsonAsync(HttpMethod.Post, "/ops/jobs/no-such-job/retry", expect: HttpStatusCode.Conflict);
    }

    [Fact]
    public async Task Access_TokenClientRegistryAndFailureLimit()
    {
        // A separate station, started with --dry-run, with anonymous local access off and three
        // auth failures allowed per minute, so the shared fixture is left untouched.
        using var station = await StationProcess.StartAsync(new JsonObject { ["allowAnonymousLocal"] = false, ["authFailureLimitPerMinute"] = 3 }, "--dry-run");
        // Returns only the status code of a capabilities request, with an optional bearer token
        // and an optional client id header.
        async Task<HttpStatusCode> Caps(string? token, string? client)
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, "/v1/capabilities");
            if (token is not null) request.Headers.Add("Authorization", "Bearer " + token);
            if (client is not null) request.Headers.Add("X-MIRARIO-Client-Id", client);
            using var response = await station.Http.SendAsync(request);
            return response.StatusCode;
        }

        // No token gives 401. A token without a client id gives 403, and a disabled client gives
        // 403 until it is enabled again.
        Assert.Equal(HttpStatusCode.Unauthorized, await Caps(null, null));
        Assert.Equal(HttpStatusCode.OK, await Caps(station.Token, "desk-1"));
        Assert.Equal(HttpStatusCode.Forbidden, await Caps(station.Token, null));
        await station.JsonAsync(HttpMethod.Post, "/ops/clients/desk-1/enabled?enabled=false");
        Assert.Equal(HttpStatusCode.Forbidden, await Caps(station.Token, "desk-1"));
        Assert.Equal("desk-1", (await station.JsonAsync(HttpMethod.Get, "/ops/clients"))[0]!["clientId"]!.GetValue<string>());
        await station.JsonAsync(HttpMethod.Post, "/ops/clients/desk-1/enabled?enabled=true");
        Assert.Equal(HttpStatusCode.OK, await Caps(station.Token, "desk-1"));

        Assert.Equal(HttpStatusCode.Unauthorized, await Caps("wrong", "desk-1"));
        Assert.Equal(HttpStatusCode.Unauthorized, await Caps("wrong", "desk-1"));
        // The tokenless request and the two wrong tokens make three failures within the minute,
        // reaching the limit of 3, so even the right token now gets 429.
        Assert.Equal(HttpStatusCode.TooManyRequests, await Caps(station.Token, "desk-1"));

        // A second start of the same station, from another login session, exits with 2.
        using var second = Process.Start(new ProcessStartInfo("setsid", ["--wait", "dotnet", Path.Combine(AppContext.BaseDirectory, "MIRARIO.PrintStation.dll"), "--root", station.Root, "--dry-run"]) { RedirectStandardError = true })!;
        Assert.True(second.WaitForExit(60_000));
        Assert.Equal(2, second.ExitCode);
    }
}
