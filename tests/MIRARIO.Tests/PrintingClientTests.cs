using System.Net;
using System.Text;
using MIRARIO.Printing;

namespace MIRARIO.Tests;

public class PrintingClientTests
{
    /// <summary>Answers like the station: a fixed body per path, and records what was sent.</summary>
    private sealed class StationHandler(Dictionary<string, (HttpStatusCode Status, string Body)> routes) : HttpMessageHandler
    {
        public List<(HttpRequestMessage Request, string Body)> Seen { get; } = [];

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            var body = request.Content is null ? string.Empty : await request.Content.ReadAsStringAsync(ct);
            Seen.Add((request, body));
            var (status, answer) = routes[request.RequestUri!.AbsolutePath];
            return new HttpResponseMessage(status) { Content = new StringContent(answer, Encoding.UTF8, "application/json") };
        }
    }

    private static PrintStationClient Client(StationHandler handler) => new(
        new PrintStationOptions { PrimaryUrl = "127.0.0.1:18899", Token = "tok", ClientId = "c1", Operator = "张三" },
        new HttpClient(handler));

    [Fact]
    public async Task Calls_SerialiseRequests_AndParseStationJson()
    {
        var handler = new StationHandler(new()
        {
            ["/v1/capabilities"] = (HttpStatusCode.OK, """{"stationId":"s1","version":"1.0","paused":false,"printers":[{"name":"PDF","isDefault":true,"ready":true}],"defaultPrinter":"PDF","templates":[{"templateId":"zh-receipt-form","version":"v1","available":true,"regionStyles":["000000@v1","1101@v2"]}]}"""),
            ["/v1/print-file"] = (HttpStatusCode.OK, """{"jobId":"f1","status":"pending","acceptedAt":"2026-01-02T03:04:05+08:00","printSeq":1}"""),
            ["/v1/jobs/f1"] = (HttpStatusCode.OK, """{"jobId":"f1","status":"done","templateId":"file-print","templateVersion":"1","printer":"PDF","copies":1,"attempts":1,"printSeq":1,"createdAt":"2026-01-02T03:04:05+08:00","finishedAt":"2026-01-02T03:04:09+08:00"}"""),
        });
        using var client = Client(handler);

        var caps = await client.GetCapabilitiesAsync();
        var accepted = await client.PrintFileAsync(new PrintFileRequest
        {
            JobId = "f1",
            Pages = [new PrintFilePage { Index = 1, ImageBase64 = "AAAA" }],
            Audit = new PrintAuditInfo { Operator = "张三", Source = "party-self-service" },
        });
        var status = await client.GetJobAsync("f1");

        Assert.Equal(["000000@v1", "1101@v2"], caps.Templates[0].RegionStyles);
        Assert.True(caps.Printers[0].IsDefault);
        Assert.Equal(("f1", 1), (accepted.JobId, accepted.PrintSeq));
        Assert.True(PrintStates.IsTerminal(status.Status));
        Assert.NotNull(status.FinishedAt);

        var (request, body) = handler.Seen[1];
        Assert.Equal("http://127.0.0.1:18899/v1/print-file", request.RequestUri!.ToString());
        Assert.Contains("\"pages\":[{\"index\":1,\"imageBase64\":\"AAAA\"}]", body);
        Assert.Contains("\"source\":\"party-self-service\"", body);
        Assert.Equal("张三", request.Headers.GetValues("X-MIRARIO-Operator").Single());
        Assert.Equal("Bearer tok", request.Headers.Authorization!.ToString());
    }

    [Fact]
    public async Task StationError_BecomesTypedException()
    {
        var handler = new StationHandler(new()
        {
            ["/v1/print"] = (HttpStatusCode.Conflict, """{"code":"hash_mismatch","message":"请重新预览"}"""),
        });
        using var client = Client(handler);

        var error = await Assert.ThrowsAsync<PrintStationException>(() => client.PrintAsync(new PrintJob { JobId = "j1", RegionCode = "110105" }));

        Assert.Equal((PrintErrorCodes.HashMismatch, 409, false), (error.Code, error.StatusCode, error.IsTransport));
        Assert.Contains("\"regionCode\":\"110105\"", handler.Seen[0].Body);
    }
}
