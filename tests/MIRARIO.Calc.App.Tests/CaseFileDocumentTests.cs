/*
 * Drives the agreement window's case-file documents end to end in the headless UI.
 * OpenFromAgreementAsync calls the window's private menu handler by reflection, passing a MenuItem
 * whose Tag holds the document key, and then waits for the window that opens. The first test edits
 * one field per document and waits for the preview. It checks that both print buttons are refused,
 * saves through the document's store using the window's private CollectSettings, writes the
 * printable file, and reopens the document to read the value back. The other tests cover voucher
 * renumbering and printing every document through a dry-run station process.
 */
using System.Reflection;
using System.Text.Json.Nodes;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.Threading;
using MIRARIO.Calc.App.Controls;
using MIRARIO.Calc.App.Features.Documents;
using MIRARIO.Calc.App.Services.Print;
using MIRARIO.Tests;
using Xunit;

namespace MIRARIO.Calc.App.Tests;

public class CaseFileDocumentTests
{
    /// <summary>Opens a case-file document the way the agreement window's 「案卷文书」 menu does.</summary>
    internal static async Task<Window> OpenFromAgreementAsync(PeopleMediationWindow agreement, string key)
    {
        // Reflection reaches the private handler by name, with a fresh MenuItem and an empty
        // RoutedEventArgs. Renaming the handler or changing its parameters fails only at run time,
        // when GetMethod returns null or Invoke throws.
        typeof(PeopleMediationWindow).GetMethod("OnCaseFileDocumentSelected", BindingFlags.NonPublic | BindingFlags.Instance)!
            .Invoke(agreement, [new MenuItem { Tag = key }, new RoutedEventArgs()]);
        // T is Window here, so any owned window counts. A document window left open from an
        // earlier step would make the Assert.Single inside Dialog fail, which is why each loop
        // pass closes its windows.
        return await MainUi.DialogAsync<Window>(agreement);
    }

    /// <summary>
    /// The null-forgiving lookup means a misspelled control name shows up as a
    /// NullReferenceException where the control is used, not as an assertion failure.
    /// </summary>
    private static T Find<T>(Window window, string name) where T : Control => window.FindControl<T>(name)!;

    [AvaloniaFact]
    public async Task Each_document_is_edited_previewed_saved_reloaded_and_written_for_print()
    {
        // Each test opens its own database file name, so cases created in one test do not appear
        // in another.
        var (agreement, _, caseVm) = await MediationWindowTests.OpenAsync("case-file.db");
        var id = caseVm.CurrentCaseId!;
        // Each row holds the document key, the name of one TextBox in that window, the text to
        // type, and a delegate. The delegate casts the collected settings to that document's
        // settings type and saves them for this case; a mismatched cast throws
        // InvalidCastException.
        var documents = new (string Key, string Box, string Value, Action<object> Save)[]
        {
            ("acceptanceForm", "UnitBox", "受理单位甲", s => ReceiptStore.Save(id, (ReceiptCaseSettings)s)),
            ("mediationApplication", "Request1Box", "请求赔偿财产损失乙", s => ApplicationStore.Save(id, (ApplicationCaseSettings)s)),
            ("mediationRecord", "PlaceBox", "东城调解室丙", s => RecordStore.Save(id, (MediationRecordCaseSettings)s)),
            ("rightsNotice", "UnitBox", "告知单位丁", s => RightsNoticeStore.Save(id, (RightsNoticeCaseSettings)s)),
        };
        foreach (var (key, box, value, save) in documents)
        {
            var window = await OpenFromAgreementAsync(agreement, key);
            Find<TextBox>(window, box).Text = value;
            // The wait ends only when the preview image has rendered and SaveButton is enabled. On
            // a timeout, the message function reports the key with the PaperHint and MissingText
            // texts, so it shows which document stalled and why.
            await MainUi.UntilAsync(() => Find<Image>(window, "PaperImage").Source is not null && Find<Button>(window, "SaveButton").IsEnabled,
                () => key + ": " + Find<TextBlock>(window, "PaperHint").Text + " " + Find<TextBlock>(window, "MissingText").Text);
            // Both print paths are checked before saving, so the store write that follows goes
            // past the gate directly rather than through these buttons.
            await DocWindows.AssertRefusedAsync(window, "Web打印");
            await DocWindows.AssertRefusedAsync(window, "保存并打印");

            // Behind the gate: the settings the window collected are stored, and the printable
            // file (A4 pages from the template) is written from them.
            save(window.GetType().GetMethod("CollectSettings", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(window, null)!);
            window.Close();
            // GenerateDocument returns the written file's path. The check only requires an inline
            // base64 PNG data URI somewhere in that file.
            Assert.Contains("data:image/png;base64,", File.ReadAllText(caseVm.GenerateDocument(key)!));

            // Reopening loads the settings that were just saved, so the box must show the typed
            // text; this proves the save round-trips through the store.
            var reopened = await OpenFromAgreementAsync(agreement, key);
            Assert.Equal(value, Find<TextBox>(reopened, box).Text);
            reopened.Close();
        }
        agreement.Close();
    }

    [AvaloniaFact]
    public async Task Vouchers_are_added_removed_and_renumbered_with_payer_and_payee_from_the_settlement()
    {
        var (agreement, _, caseVm) = await MediationWindowTests.OpenAsync("vouchers.db");
        var window = await OpenFromAgreementAsync(agreement, "paymentVoucher");
        var payer = Find<ComboBox>(window, "PayerBox");
        var payee = Find<ComboBox>(window, "PayeeBox");
        // The payer and payee lists each hold exactly one name, taken from the case that
        // MediationWindowTests.OpenAsync sets up.
        Assert.Equal(["赵六"], payer.Items.Cast<string>());
        Assert.Equal(["王五"], payee.Items.Cast<string>());
        payer.SelectedIndex = 0;
        payee.SelectedIndex = 0;
        // The wait requires AmountBox to be non-empty and the preview to be drawn, after both
        // parties have been chosen.
        await MainUi.UntilAsync(() => Find<TextBox>(window, "AmountBox").Text is { Length: > 0 } && Find<Image>(window, "PaperImage").Source is not null);

        DocWindows.Click(window, "新增一张");
        // Two clicks on top of the voucher already there give three entries.
        DocWindows.Click(window, "新增一张");
        var list = Find<ListBox>(window, "VoucherList");
        Assert.Equal(3, list.ItemCount);
        // The second voucher's number is read from the store before deletion; Ensure returns the
        // existing entries for this case.
        var secondNumber = VoucherStore.Ensure(caseVm.CurrentCaseId!, DateTime.Now).Entries[1].Number;
        list.SelectedIndex = 1;
        // Index 1 is the middle voucher, so the third one has to move up.
        DocWindows.Click(window, "删除本张");
        Assert.Equal(2, list.ItemCount);

        // The third voucher moved up and took the second number; the first keeps its payer.
        var stored = VoucherStore.Ensure(caseVm.CurrentCaseId!, DateTime.Now);
        Assert.Equal(2, stored.Entries.Count);
        // The former third voucher now sits at index 1 and carries the number the deleted one had,
        // so numbers stay consecutive.
        Assert.Equal(secondNumber, stored.Entries[1].Number);
        Assert.Equal("赵六", stored.Entries[0].Payer);
        Assert.Equal("王五", stored.Entries[0].Payee);
        window.Close();
        agreement.Close();
    }
    [AvaloniaFact]
    public async Task Agreement_and_every_case_file_document_print_at_the_station()
    {
        // What 「保存并打印」 runs behind the licence gate: preview at the station, then the print job.
        var caseVm = await DocWindows.CalculatedCaseAsync("station-docs.db");
        var id = caseVm.CurrentCaseId!;
        var record = caseVm.BuildCurrentRecord();
        // The station process starts with an empty JSON configuration and --dry-run, and its
        // Settings() feed the print service.
        using var station = await StationProcess.StartAsync(new JsonObject(), "--dry-run");
        using var service = StationPrintService.Create(station.Settings());

        // Each print payload renders that document's stored settings, created by Ensure if
        // missing, against the current case record and is tagged with the case id. The voucher
        // uses the first entry only.
        var agreement = new ResultsMarkdownPrintData { CaseNo = id, Content = caseVm.BuildPeopleMediationDocument(record).ToPrintMarkdown() };
        var receipt = ReceiptPrintData.From(ReceiptStore.Render(ReceiptStore.Ensure(id, DateTime.Now), record), id);
        var application = ApplicationPrintData.From(ApplicationStore.Render(ApplicationStore.Ensure(id, DateTime.Now), record), id);
        var minutes = RecordPrintData.From(RecordStore.Render(RecordStore.Ensure(id, DateTime.Now), record), id);
        var notice = RightsNoticePrintData.From(RightsNoticeStore.Render(RightsNoticeStore.Ensure(id, DateTime.Now), record), id);
        var voucher = PaymentVoucherPrintData.From(VoucherStore.Render(VoucherStore.Ensure(id, DateTime.Now).Entries[0]), id);
        // Each job previews first and passes the preview result to the matching print call.
        var jobs = new Func<Task<StationPrintResult>>[]
        {
            async () => await service.PrintMarkdownAsync(agreement, await service.PreviewMarkdownAsync(agreement, false, "zh-mediation-agreement"), false, 1, "zh-mediation-agreement"),
            async () => await service.PrintReceiptAsync(receipt, await service.PreviewReceiptAsync(receipt, false), false, 1),
            async () => await service.PrintApplicationAsync(application, await service.PreviewApplicationAsync(application, false), false, 1),
            async () => await service.PrintRecordAsync(minutes, await service.PreviewRecordAsync(minutes, false), false, 1),
            async () => await service.PrintNoticeAsync(notice, await service.PreviewNoticeAsync(notice, false), false, 1),
            async () => await service.PrintVoucherAsync(voucher, await service.PreviewVoucherAsync(voucher, false), false, 1),
        };
        foreach (var job in jobs)
        {
            var result = await job();
            // Accepted is null-forgiven, so a job the station does not accept fails with a
            // NullReferenceException. An accepted job must reach the terminal status "done".
            Assert.Equal("done", (await PrintFlowTests.WaitTerminalAsync(service, result.Accepted!.JobId)).Status);
        }
    }
}
