/*
 * Exercises the results window in its two modes on the headless UI thread: latest, fed by a
 * calculated case view model, and history, fed by a result saved for that case. The first test
 * checks the report text and check rows, the edited badge and reset, the print refusals and the
 * printable HTML page. It then reopens the saved result, edits it and saves it back through
 * SavedResultStore. The second test points the settings at a local CloudStub host, uploads a
 * history result, and reads the posted text back over HTTP by the id under which the host stored
 * it.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using MIRARIO.Calc.App.Features.Documents;
using MIRARIO.Calc.App.Licensing;
using Xunit;

namespace MIRARIO.Calc.App.Tests;

public class ResultsWindowTests
{
    [AvaloniaFact]
    public async Task Latest_result_shows_report_and_checks_and_history_saves_edits_back()
    {
        // Calculated behind the Calculate gate (the main window refuses it on this machine).
        var vm = await DocWindows.CalculatedCaseAsync("results-window.db");
        vm.RecordSimpleCalculation();
        var owner = MainUi.ShowOwner();

        var latest = new ResultsWindow { DataContext = vm };
        latest.InitializeLatest();
        // ShowDialog is not awaited, because awaiting would block until the window closes; Pump
        // then runs the pending UI work so the controls are filled before they are read.
        _ = latest.ShowDialog(owner);
        MainUi.Pump(latest);
        var editor = latest.FindControl<TextBox>("ContentEditor")!;
        Assert.Contains("当事人基本信息", editor.Text);
        Assert.Contains("王五", editor.Text);
        var checks = ((IEnumerable<ResultCheckRow>)latest.FindControl<ItemsControl>("CheckList")!.ItemsSource!).ToList();
        // The total-loss row must show the settlement's TotalLoss in the grouped money format, and
        // the balancing row must pass.
        Assert.Contains(checks, c => c.Title == "各方损失总计" && c.Value == Core.Money.FormatGrouped(vm.LastSettlement!.TotalLoss));
        Assert.Contains(checks, c => c.Title == "收付抵平核对" && c.Ok);

        // Appending a line marks the content as edited; reset must then restore exactly the view
        // model's SimpleReport.
        editor.Text += "\n附：双方当场确认。";
        MainUi.Pump(latest);
        Assert.True(latest.FindControl<Border>("EditedBadge")!.IsVisible);
        MainUi.Click(latest.FindControl<Button>("ResetContentButton")!);
        Assert.Equal(vm.SimpleReport, editor.Text);

        // Both print buttons stop at the Print gate with its reason.
        MainUi.Click(latest, "Web 打印");
        Assert.Contains("未授权", MainUi.AcceptMessage(latest));
        MainUi.Click(latest, "发送打印");
        Assert.Contains("未授权", MainUi.AcceptMessage(latest));
        // Behind the gate, web print writes the printable page of the text.
        var html = PrintService.WritePrintableHtml(editor.Text!, "计算结果", "计算结果-test");
        Assert.Contains("王五", File.ReadAllText(html));
        latest.Close();

        var saved = SavedResultStore.Load(vm.CurrentCaseId!)!;
        var history = new ResultsWindow();
        // History mode takes the saved result and the party names, and its title contains 历史
        // (history).
        history.InitializeHistory(saved, "王五、赵六");
        _ = history.ShowDialog(owner);
        MainUi.Pump(history);
        Assert.Contains("历史", history.Title);
        var historyEditor = history.FindControl<TextBox>("ContentEditor")!;
        Assert.Equal(saved.Markdown, historyEditor.Text);
        historyEditor.Text = saved.Markdown + "\n调解员备注。";
        MainUi.Pump(history);
        // Saving writes the edited Markdown back, and a fresh Load sees it ending with the
        // appended note.
        MainUi.Click(history.FindControl<Button>("SaveContentButton")!);
        Assert.EndsWith("调解员备注。", SavedResultStore.Load(vm.CurrentCaseId!)!.Markdown);
        history.Close();
        owner.Close();
    }

    [AvaloniaFact]
    public async Task Scan_check_posts_the_text_to_the_case_publish_stand_in_and_shows_its_code()
    {
        var (app, url) = await CloudStub.CloudStubHost.StartAsync(Path.Combine(TestApp.DataRoot, "stub-results-publish"));
        await using var host = app;
        // The base URL is aimed at the stub and the scan notice is marked accepted, so the check
        // runs without that prompt; the finally block clears the URL again.
        MainUi.SaveSettings(s => { s.ProvideBaseUrl = url; s.QrScanNoticeAccepted = true; });
        try
        {
            var owner = MainUi.ShowOwner();
            var window = new ResultsWindow();
            window.InitializeHistory(new SavedResult("case-publish-1", "# 计算结果\n\n张三应收 8,400.00 元。", DateTime.Now), "张三");
            _ = window.ShowDialog(owner);
            MainUi.Pump(window);

            // The data check uploads the text and opens a CaseQrWindow, after which the footer
            // starts with 已上传 (uploaded).
            MainUi.Click(window.FindControl<Button>("DataCheckButton")!);
            var qr = await MainUi.DialogAsync<CaseQrWindow>(window);
            var footer = window.FindControl<TextBlock>("FooterStatusText")!.Text!;
            Assert.StartsWith("已上传", footer);

            // The stand-in serves back what was posted under the case id it issued.
            var posted = Path.GetFileNameWithoutExtension(Assert.Single(Directory.GetFiles(Path.Combine(TestApp.DataRoot, "stub-results-publish", "cases"))));
            using var http = new HttpClient();
            Assert.Contains("张三应收", await http.GetStringAsync($"{url}/win/calc/case-access?id={posted}"));
            qr.Close();
            window.Close();
            owner.Close();
        }
        finally
        {
            MainUi.SaveSettings(s => s.ProvideBaseUrl = string.Empty);
        }
    }
}
