/*
 * Tests party self-print against the CloudStub host, with the party's phone played by raw HTTP
 * calls under /api/win/party-print. The first test opens a session, uploads a two-page file, and
 * runs one PartyPrintWatcher pass through a dry-run station. The status text, the server's file
 * status, the link stages and the pending list must all show the file printed. The second test
 * files two requests, allows one and blacklists the other through PartyPrintAuthWindow, checks the
 * server statuses and the 403 response, removes the blacklist entry in its window, and then
 * revokes and rotates the poster.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using MIRARIO.Calc.App.Licensing;
using MIRARIO.Calc.App.Services;
using MIRARIO.Calc.App.Services.Print;
using MIRARIO.CloudStub;
using MIRARIO.Tests;
using Xunit;
using static MIRARIO.Calc.App.Tests.PrintFlowTests;

namespace MIRARIO.Calc.App.Tests;

/// <summary>Party self-print against the party-print stand-in (a party's phone is played by plain HTTP calls).</summary>
public class PartyPrintTests
{
    /// <summary>
    /// Every API call below passes this machine's code.
    /// </summary>
    private static string Mchid => LicenseService.Instance.Hardware.MachineCode;

    private static async Task<JsonNode> PostAsync(HttpClient http, string route, object body, HttpStatusCode expect = HttpStatusCode.OK)
    {
        // The status code must equal expect, and the body is then parsed as JSON, so refusals must
        // carry a JSON body too.
        using var response = await http.PostAsJsonAsync("/api/win/party-print/" + route, body);
        Assert.Equal(expect, response.StatusCode);
        return JsonNode.Parse(await response.Content.ReadAsStringAsync())!;
    }

    /// <summary>
    /// ToJsonString writes without indentation, which lets the substring checks such as
    /// "printed":true match.
    /// </summary>
    private static async Task<string> StatusAsync(HttpClient http, string route) =>
        JsonNode.Parse(await http.GetStringAsync("/api/win/party-print/" + route))!.ToJsonString();

    [AvaloniaFact]
    public async Task Uploaded_file_is_printed_automatically_through_the_station()
    {
        using var station = await StationProcess.StartAsync(new JsonObject(), "--dry-run");
        // A fresh temporary folder per test keeps server state from leaking between tests.
        var (stub, url) = await CloudStubHost.StartAsync(Directory.CreateTempSubdirectory("party-stub-").FullName);
        await using var _ = stub;
        using var http = new HttpClient { BaseAddress = new Uri(url) };
        var settings = station.Settings();
        settings.ServerBaseUrl = url;
        settings.PartyPrintEnabled = true;
        var api = new PartyPrintApiClient(settings);
        var session = await api.CreateSessionAsync(Mchid, settings.RegistrationCode, "test");
        // Two copies of OnePixelPng make a two-page upload; the returned fileId is used for the
        // status check.
        var fileId = (await PostAsync(http, "upload", new { sid = session.Sid, fileName = "身份证.png", pages = new[] { OnePixelPng, OnePixelPng } }))["fileId"]!.GetValue<string>();

        // The watcher gets a factory for the print service, built over the same settings.
        using var watcher = new PartyPrintWatcher(settings, () => StationPrintService.Create(settings));
        var stages = new List<PartyPrintLinkStage>();
        // The handler is attached before RunOnceAsync so every stage is recorded.
        watcher.LinkStateChanged += (_, state) => stages.Add(state.Stage);
        await watcher.RunOnceAsync();

        // One copy is reported for the two-page file.
        Assert.Equal("已出纸 1 份", watcher.StatusText);
        Assert.Contains("\"printed\":true", await StatusAsync(http, "file-status?fileId=" + fileId));
        Assert.Contains(PartyPrintLinkStage.Transferring, stages);
        // Transferring must appear somewhere in the stages, and Done must be the last one.
        Assert.Equal(PartyPrintLinkStage.Done, stages[^1]);
        Assert.Empty((await api.PendingAsync(Mchid, settings.RegistrationCode)).Items!);
    }

    [AvaloniaFact]
    public async Task Requests_are_approved_and_denied_blacklist_is_managed_and_the_poster_revoked()
    {
        var (stub, url) = await CloudStubHost.StartAsync(Directory.CreateTempSubdirectory("party-stub-").FullName);
        await using var _ = stub;
        using var http = new HttpClient { BaseAddress = new Uri(url) };
        // No station is needed here; only the server URL and an operator name are set.
        var settings = new AppSettings { ServerBaseUrl = url, PrintOperator = "测试员" };
        var api = new PartyPrintApiClient(settings);
        var poster = await api.CreatePosterAsync(Mchid, "app-tests", "test");
        // The data folder is new, so the poster must be newly created.
        Assert.True(poster.CreatedNow);
        async Task<string> AskAsync(string openId) =>
            (await PostAsync(http, "request", new { posterId = poster.PosterId, openId }))["requestId"]!.GetValue<string>();
        var alice = await AskAsync("openid-alice-1");
        var bob = await AskAsync("openid-bob-22");
        var pending = (await api.PendingRequestsAsync(Mchid, "app-tests")).Items!;
        Assert.Equal(2, pending.Count);

        foreach (var (requestId, button) in new[] { (alice, "允许打印"), (bob, "拒绝并加入黑名单") })
        {
            var window = new PartyPrintAuthWindow(pending.Single(i => i.RequestId == requestId), settings, Mchid);
            window.Show();
            window.FindControl<TextBox>("ReasonBox")!.Text = "不是本案当事人";
            DocWindows.Click(window, button);
            // The button's server call completes asynchronously, so the test waits until the
            // window sets ResultMessage.
            await MainUi.UntilAsync(() => window.ResultMessage is not null);
        }
        Assert.Contains("\"status\":\"allowed\"", await StatusAsync(http, "request-status?requestId=" + alice));
        Assert.Contains("\"status\":\"denied\"", await StatusAsync(http, "request-status?requestId=" + bob));
        // The blacklisted openid is now refused with 403.
        await PostAsync(http, "request", new { posterId = poster.PosterId, openId = "openid-bob-22" }, HttpStatusCode.Forbidden);

        var blacklist = new PartyPrintBlacklistWindow(settings, Mchid);
        blacklist.Show();
        var rows = blacklist.FindControl<StackPanel>("ListPanel")!;
        await MainUi.UntilAsync(() => rows.Children.Count == 1);
        DocWindows.Click(blacklist, "移除");
        await MainUi.UntilAsync(() => blacklist.FindControl<Control>("EmptyPanel")!.IsVisible);
        // Once removed from the blacklist, the same openid may request again with 200.
        await AskAsync("openid-bob-22");

        var rotated = await api.RevokePosterAsync(Mchid, poster.PosterId!, rotate: true);
        // Of the requests made, exactly one is expected to be counted as revoked, and rotation
        // must return a new URL.
        Assert.Equal(1, rotated.RevokedRequests);
        Assert.NotNull(rotated.NewUrl);
        // The old posterId now answers 410.
        await PostAsync(http, "request", new { posterId = poster.PosterId, openId = "openid-carol-3" }, HttpStatusCode.Gone);
    }
}
