/*
 * Drives printing end to end against a print station process started in dry-run mode. It previews
 * and prints a Markdown results document, and it queues a job in the outbox while the configured
 * URL has nothing listening, then flushes it through a live service. It also checks the refusal of
 * the voucher print flow, the station settings and templates windows, and the preview window's
 * paging. StylePackage builds zip style packages from the bundled templates so import, server sync
 * and push can be tested together. WaitTerminalAsync and OnePixelPng are internal, so other
 * classes in this test assembly can use them.
 */
using System.IO.Compression;
using System.Text.Json.Nodes;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using MIRARIO.Calc.App.Controls;
using MIRARIO.Calc.App.Services;
using MIRARIO.Calc.App.Services.Print;
using MIRARIO.Calc.App.Services.Styles;
using MIRARIO.Printing;
using MIRARIO.Tests;
using Xunit;

namespace MIRARIO.Calc.App.Tests;

/// <summary>Printing through the real print station (the jobs behind the Print licence gate), region styles, the preview window.</summary>
public class PrintFlowTests
{
    /// <summary>
    /// Shared Markdown payload (case PT-1, a heading and a bold total) that the first two tests
    /// preview and print.
    /// </summary>
    private static readonly ResultsMarkdownPrintData Markdown = new() { CaseNo = "PT-1", Content = "# 计算结果\n\n合计 **36000** 元" };

    /// <summary>
    /// Base64 PNG payload used as the image of every page in the preview window test.
    /// </summary>
    internal const string OnePixelPng = "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNk+M9QDwADhgGAWjR9awAAAABJRU5ErkJggg==";

    /// <summary>
    /// Asks the station for the job's status every 200 ms for at most 100 rounds, so about 20
    /// seconds plus request time. It returns the first status PrintStates counts as terminal, or
    /// throws a TimeoutException carrying the job id.
    /// </summary>
    internal static async Task<PrintJobStatus> WaitTerminalAsync(StationPrintService service, string jobId)
    {
        for (var i = 0; i < 100; i++)
        {
            var status = await service.GetJobAsync(jobId);
            if (PrintStates.IsTerminal(status.Status)) return status;
            await Task.Delay(200);
        }
        throw new TimeoutException(jobId);
    }

    [Fact]
    public async Task Document_is_previewed_and_printed_to_a_finished_job()
    {
        // Each test starts its own station with an empty JSON configuration and --dry-run; the
        // using declaration ties the station's lifetime to the test.
        using var station = await StationProcess.StartAsync(new JsonObject(), "--dry-run");
        using var service = StationPrintService.Create(station.Settings());

        var preview = await service.PreviewMarkdownAsync(Markdown, false);
        Assert.True(preview.PageCount >= 1);
        // The preview obtained above is passed back into the print call together with the copies,
        // the Markdown template id and the last string argument, all as given.
        var result = await service.PrintMarkdownAsync(Markdown, preview, false, 2, StationPrintService.MarkdownTemplateId, "1");

        // Queued false means the job went straight to the station, so Accepted carries the job id
        // that is polled until it reaches "done".
        Assert.False(result.Queued);
        Assert.Equal("done", (await WaitTerminalAsync(service, result.Accepted!.JobId)).Status);
    }

    [Fact]
    public async Task Job_waits_in_the_outbox_while_the_station_is_down_and_is_flushed_when_it_is_up()
    {
        using var station = await StationProcess.StartAsync(new JsonObject(), "--dry-run");
        using var live = StationPrintService.Create(station.Settings());
        var preview = await live.PreviewMarkdownAsync(Markdown, false);

        // This second service points at a free local port where nothing listens, so its print
        // cannot reach a station and comes back Queued; the block disposes the service before the
        // live one is used.
        using (var down = StationPrintService.Create(station.Settings($"http://127.0.0.1:{StationProcess.FreePort()}")))
        {
            Assert.True((await down.PrintMarkdownAsync(Markdown, preview, false, 1)).Queued);
        }
        // The pending list read through the live service holds exactly that one job, so both
        // services share the outbox kept in this test's data folder.
        var jobId = Assert.Single(await live.ListPendingAsync()).JobId;

        var flushed = await live.FlushOutboxAsync();

        // One job submitted and none remaining shows the flush emptied the outbox.
        Assert.Equal((1, 0), (flushed.Submitted, flushed.Remaining));
        Assert.Equal("done", (await WaitTerminalAsync(live, jobId)).Status);
    }

    [AvaloniaFact]
    public async Task Print_flow_is_refused_by_the_licence_gate()
    {
        var owner = MainUi.ShowOwner();
        // The voucher flow is started against port 9 and is refused with a message dialog. Its
        // task completes only after that dialog is closed, and its result text contains 未授权
        // (unauthorised).
        var printed = SimpleResultPrintFlow.PrintVoucherAsync(owner, new PaymentVoucherPrintData { CaseNo = "PT-2" }, new AppSettings { PrintStationUrl = "http://127.0.0.1:9" });
        await MainUi.UntilAsync(() => owner.OwnedWindows.OfType<MessageDialogWindow>().Any());
        owner.OwnedWindows.OfType<MessageDialogWindow>().Single().Close();
        await MainUi.UntilAsync(() => printed.IsCompleted);

        Assert.Contains("未授权", printed.Result);
        owner.Close();
    }

    [AvaloniaFact]
    public async Task Station_settings_test_shows_capabilities_and_templates_are_compared_and_pushed()
    {
        using var station = await StationProcess.StartAsync(new JsonObject(), "--dry-run");
        // The connection test writes its outcome to StatusText; a success starts with 连接成功 and
        // lists the station's templates as id@version, checked here for the results template.
        var settingsWindow = new PrintStationSettingsWindow(station.Settings());
        settingsWindow.Show();
        DocWindows.Click(settingsWindow, "测试连接");
        var status = settingsWindow.FindControl<TextBlock>("StatusText")!;
        await MainUi.UntilAsync(() => status.Text!.StartsWith("连接成功"));
        Assert.Contains("zh-results-markdown@", status.Text);
        settingsWindow.Close();

        var templates = new PrintStationTemplatesWindow(station.Settings());
        templates.Show();
        var summary = templates.FindControl<TextBlock>("SummaryText")!;
        // The templates window writes a summary starting with 共 once its comparison has loaded,
        // and ListPanel must then have rows.
        await MainUi.UntilAsync(() => summary.Text!.StartsWith("共 "));
        Assert.NotEmpty(templates.FindControl<StackPanel>("ListPanel")!.Children);

        DocWindows.Click(templates, "推送式样");
        var hint = templates.FindControl<TextBlock>("HintText")!;
        // Both conditions together mark the push as finished: the hint shows the last push and the
        // push button is enabled again.
        await MainUi.UntilAsync(() => hint.Text!.Contains("上次推送") && templates.FindControl<Button>("PushButton")!.IsEnabled);
        Assert.Contains("已推送", hint.Text);
        templates.Close();
    }

    /// <summary>A style package of one bundled template, republished as another active version.</summary>
    internal static byte[] StylePackage(string templateId, string version)
    {
        var bundled = Path.Combine(TemplateLocations.BundledRoot, templateId);
        var manifest = JsonNode.Parse(File.ReadAllText(Path.Combine(bundled, "manifest.json")))!;
        // The layout is read from the bundled active version's folder before activeVersion is
        // overwritten; swapping these steps would look under the new version's folder instead.
        var layout = File.ReadAllText(Path.Combine(bundled, manifest["activeVersion"]!.GetValue<string>(), "layout.json"));
        manifest["activeVersion"] = version;
        using var buffer = new MemoryStream();
        // The archive holds templateId/manifest.json and templateId/version/layout.json. Disposing
        // the ZipArchive before ToArray writes its central directory into the buffer.
        using (var zip = new ZipArchive(buffer, ZipArchiveMode.Create))
        {
            using (var w = new StreamWriter(zip.CreateEntry($"{templateId}/manifest.json").Open())) w.Write(manifest.ToJsonString());
            using (var w = new StreamWriter(zip.CreateEntry($"{templateId}/{version}/layout.json").Open())) w.Write(layout);
        }
        return buffer.ToArray();
    }

    [Fact]
    public async Task Region_style_package_is_imported_synced_from_the_style_server_and_pushed_to_the_station()
    {
        // A v7 package of zh-receipt-form is written into the test's data folder and imported,
        // which must leave a user override for that template.
        var zip = Path.Combine(TestApp.DataRoot, "zh-receipt-form.zip");
        File.WriteAllBytes(zip, StylePackage("zh-receipt-form", "v7"));
        Assert.True(RegionStyleService.ImportPackage(zip, out var message), message);
        Assert.True(TemplateLocations.HasUserOverride("zh-receipt-form"));

        // The cloud stub serves a v8 package of zh-rights-notice from
        // doc-styles/<template>/<version>.zip. The first sync for region 110000 updates exactly
        // one template, and the repeat sync updates none.
        var stubData = Directory.CreateTempSubdirectory("style-stub-").FullName;
        Directory.CreateDirectory(Path.Combine(stubData, "doc-styles", "zh-rights-notice"));
        File.WriteAllBytes(Path.Combine(stubData, "doc-styles", "zh-rights-notice", "v8.zip"), StylePackage("zh-rights-notice", "v8"));
        var (stub, stubUrl) = await MIRARIO.CloudStub.CloudStubHost.StartAsync(stubData);
        await using (stub)
        {
            var sync = await DocumentStyleSyncService.SyncAsync(stubUrl, "110000");
            Assert.True(sync.Ok && sync.Updated == 1, sync.Message);
            Assert.Equal(0, (await DocumentStyleSyncService.SyncAsync(stubUrl, "110000")).Updated);
        }

        // Pushing every template to a fresh station and reading its capabilities must show the
        // imported v7 and the synced v8 as the station's versions.
        using var station = await StationProcess.StartAsync(new JsonObject(), "--dry-run");
        var pushed = await TemplatePushService.PushAllAsync(station.Settings());
        Assert.True(pushed.Pushed, pushed.Message);
        using var service = StationPrintService.Create(station.Settings());
        var versions = (await service.GetCapabilitiesAsync()).Templates.ToDictionary(t => t.TemplateId, t => t.Version);
        Assert.Equal(("v7", "v8"), (versions["zh-receipt-form"], versions["zh-rights-notice"]));
    }

    [AvaloniaFact]
    public void Preview_window_pages_and_returns_copies_and_page_range()
    {
        // Three pages share the same image. The window is built with case PT-3 and the number 2,
        // passed as given.
        var pages = Enumerable.Range(1, 3).Select(i => new PreviewPage { Index = i, PngBase64 = OnePixelPng }).ToList();
        var window = new PrintPreviewWindow(new PreviewResponse { TemplateId = "zh-results-markdown", Pages = pages, PageCount = 3 }, "PT-3", 2);
        window.Show();
        var indicator = window.FindControl<TextBlock>("PageIndicator")!;
        Assert.Equal("第 1 / 3 页", indicator.Text);
        // Two Next clicks move from page 1 to page 3, and on the last page NextButton is disabled.
        window.FindControl<Button>("NextButton")!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        window.FindControl<Button>("NextButton")!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Assert.Equal("第 3 / 3 页", indicator.Text);
        Assert.False(window.FindControl<Button>("NextButton")!.IsEnabled);

        window.FindControl<NumericUpDown>("CopiesBox")!.Value = 3;
        // The range is typed with surrounding spaces and comes back trimmed as "1-2", next to the
        // copy count of 3 set in CopiesBox.
        window.FindControl<TextBox>("PageRangeBox")!.Text = " 1-2 ";
        DocWindows.Click(window, "确认打印");

        Assert.True(window.Confirmed);
        Assert.Equal((3, "1-2"), (window.Copies, window.PageRange));
    }
}
