/*
 * Drives the mediation-agreement windows headlessly against a calculated two-party case.
 * DocWindows builds and recalculates that case, clicks buttons by their caption and checks licence
 * refusals. MediationWindowTests opens PeopleMediationWindow on the case, fills contact and
 * address on every party tab and waits for the rendered document before editing, copying, saving
 * and reopening it. The settings test changes the title, number template and body template through
 * MediationTemplateWindow, then writes the earlier settings back. The cloud test starts
 * CloudStubHost on a data folder, accepts the QR notice and reads the case file the server wrote.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using MIRARIO.Calc.App.Controls;
using MIRARIO.Calc.App.Features.Documents;
using MIRARIO.Calc.App.Services;
using MIRARIO.Calc.App.ViewModels;
using MIRARIO.Calc.Core.Documents;
using Xunit;

namespace MIRARIO.Calc.App.Tests;

/// <summary>Steps the document-window tests share: a calculated two-party case, clicks, waits.</summary>
internal static class DocWindows
{
    /// <summary>
    /// Builds the case every window test starts from: a new case in the named database under
    /// TestApp.DataRoot, two parties filled through CaseFlowTests.Fill, 6000 on item 16 of the
    /// first party, and an accident time and place. Adding the party, persisting and recalculating
    /// each assert success with StatusText as the message, so a failed step stops here and not
    /// inside a window.
    /// </summary>
    public static async Task<CaseEditorViewModel> CalculatedCaseAsync(string database)
    {
        var vm = new CaseEditorViewModel();
        vm.OpenDatabase(Path.Combine(TestApp.DataRoot, database));
        vm.StartNewCase();
        CaseFlowTests.Fill(vm.Parties[0], "王五", "110105199003071538", 1, 3, "50", 4);
        vm.Parties[0].ItemRows.First(r => r.ItemId == 16).SetAmount(6000m);
        Assert.True(vm.AddParty());
        CaseFlowTests.Fill(vm.Parties[1], "赵六", "440304198511200021", 1, 3, "50", 4);
        vm.AccidentTime = "2024-05-03 14:30:00";
        vm.AccidentAddress = "东城区人民路口";
        // Persisting runs before recalculation. Later steps read CurrentCaseId and the saved
        // agreement path of this case.
        Assert.True(vm.EnsureCasePersisted(), vm.StatusText);
        Assert.True(await vm.RecalculateAsync(), vm.StatusText);
        return vm;
    }

    /// <summary>
    /// Raises ClickEvent on the first Button in the logical tree whose Content equals the caption,
    /// without any pointer input. First throws if no such button exists, and a button whose content
    /// is not that string never matches.
    /// </summary>
    public static void Click(Control root, string content) =>
        root.GetLogicalDescendants().OfType<Button>().First(b => Equals(b.Content, content))
            .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    /// <summary>A gated button answers with the licence message and nothing else happens.</summary>
    public static async Task AssertRefusedAsync(Window window, string button)
    {
        Click(window, button);
        var dialog = await MainUi.DialogAsync<MessageDialogWindow>(window);
        Assert.Contains("未授权", dialog.FindControl<TextBlock>("MessageText")!.Text);
        dialog.Close();
        // Running the queued dispatcher jobs lets the close be processed before the caller goes
        // on.
        Dispatcher.UIThread.RunJobs();
    }

    /// <summary>
    /// Writes the field on every tab, switching ActiveTab first because Fields is read after the
    /// switch. Each value gets the tab's Entry.Seq appended, so "1380000000" on the tab with Seq 1
    /// becomes "13800000001", the phone the agreement test expects on the first party.
    /// </summary>
    public static void Fill(PartyEditorViewModel party, string key, string value)
    {
        foreach (var tab in party.Tabs)
        {
            party.ActiveTab = tab;
            party.Fields.First(f => f.Key == key).Value = value + tab.Entry.Seq;
        }
    }
}

public class MediationWindowTests
{
    /// <summary>The agreement window on a case, once its first document is rendered.</summary>
    private static async Task<(PeopleMediationWindow Window, MediationWindowViewModel Vm)> ShowAsync(CaseEditorViewModel caseVm)
    {
        var window = new PeopleMediationWindow();
        window.Initialize(caseVm);
        window.Show();
        var vm = (MediationWindowViewModel)window.DataContext!;
        await MainUi.UntilAsync(() => vm.Document is not null && !vm.IsInitializing);
        return (window, vm);
    }

    /// <summary>
    /// Opens the agreement window on a freshly calculated case and fills what the agreement
    /// requires: contact and address on every party tab, the mediating unit, and an accident
    /// address different from the case's own. The wait ends when nothing required is missing and
    /// the rendered text already holds the new address. The second lambda reports the missing
    /// fields and the current text if the wait fails.
    /// </summary>
    internal static async Task<(PeopleMediationWindow Window, MediationWindowViewModel Vm, CaseEditorViewModel Case)> OpenAsync(string database)
    {
        var caseVm = await DocWindows.CalculatedCaseAsync(database);
        var (window, vm) = await ShowAsync(caseVm);
        Assert.False(vm.HasInitError, vm.InitErrorText);
        var party = (PartyEditorViewModel)window.FindControl<PartyEditorSection>("PartyEditor")!.DataContext!;
        DocWindows.Fill(party, "contact", "1380000000");
        DocWindows.Fill(party, "address", "北京市东城区");
        vm.Unit = "东城区人民调解委员会";
        vm.AccidentAddress = "西城区长安街口";
        await MainUi.UntilAsync(() => !vm.HasMissingRequired && vm.Document!.PlainText.Contains("西城区长安街口"),
            () => string.Join("、", vm.MissingRequired) + " | " + vm.Document?.PlainText);
        return (window, vm, caseVm);
    }

    [AvaloniaFact]
    public async Task Agreement_is_edited_copied_and_the_saved_file_carries_the_edits()
    {
        var (window, vm, caseVm) = await OpenAsync("agreement.db");
        Assert.Equal("13800000001", caseVm.Parties[0].Phone);
        Assert.Contains("王五", vm.Document!.PlainText);

        // Picks the first body block with more than eight trimmed characters, so the edit lands on
        // a real paragraph.
        var body = vm.PreviewRows.First(r => r.Block.Kind == AgreementBlockKind.Body && r.Block.TrimmedText.Length > 8);
        Assert.True(vm.SetBlockText(body.Key, "双方同意本段由调解员改写。"));
        vm.SupplementText = "另：赵六于七日内付清。";

        vm.FactsText = "手写的纠纷事实。";
        Assert.True(vm.IsFactsEdited);
        // Both the regenerate button and the restore button clear the edited mark. After
        // restoring, the hand-typed facts no longer appear in the document.
        DocWindows.Click(window, "按要素重新生成");
        Assert.False(vm.IsFactsEdited);
        vm.FactsText = "再次手写。";
        DocWindows.Click(window, "恢复自动稿");
        Assert.False(vm.IsFactsEdited);
        Assert.DoesNotContain("再次手写。", vm.Document!.PlainText);

        DocWindows.Click(window, "复制正文");
        // The footer message is awaited before the clipboard is read, so the comparison sees what
        // the copy command put there.
        await MainUi.UntilAsync(() => window.FindControl<TextBlock>("FooterText")!.Text!.Contains("已复制"));
        Assert.Equal(vm.Document!.PlainText, await window.Clipboard!.TryGetTextAsync());

        await DocWindows.AssertRefusedAsync(window, "Web打印");
        await DocWindows.AssertRefusedAsync(window, "保存并打印");

        // Behind the gate: what the two buttons run.
        var web = PrintService.WriteHtml(PeopleMediationHtml.ToPrintableHtml(vm.Document!), "人民调解协议书-" + vm.Document!.Number);
        Assert.Contains("双方同意本段由调解员改写。", File.ReadAllText(web));
        // A title changed in the document settings after the number was taken reaches the file as it does the window.
        MediationStore.SaveSettings(MediationStore.LoadSettings() with { Title = "道路交通事故人民调解协议书" });
        // Generate returns the saved file path, or null with message explaining why. The file must
        // hold the edited block, the supplement, the window's accident address and the title saved
        // just above.
        var saved = vm.Generate(out var message);
        Assert.True(saved is not null && File.Exists(saved), message);
        var text = File.ReadAllText(saved!);
        Assert.Contains("双方同意本段由调解员改写。", text);
        Assert.Contains("另：赵六于七日内付清。", text);
        Assert.Contains("西城区长安街口", text);
        Assert.Contains("道路交通事故人民调解协议书", text);
        // Facts written by hand and saved are still the manual draft when the window opens again.
        vm.FactsText = "手写的纠纷事实。";
        Assert.True(vm.Generate(out message) is not null, message);
        window.Close();
        var (reopened, reopenedVm) = await ShowAsync(caseVm);
        Assert.True(reopenedVm.IsFactsEdited);
        Assert.Contains("手写的纠纷事实。", reopenedVm.Document!.PlainText);
        reopened.Close();

        // The case list's 「查看协议书」 opens the stored file; its documents menu reaches the vouchers too.
        var id = caseVm.CurrentCaseId!;
        var stored = new SavedMediationWindow();
        stored.Initialize(id, "王五、赵六", CaseEditorViewModel.GetSavedMediationPath(id)!, caseVm.LoadRecordSnapshot(id));
        stored.Show();
        var preview = stored.FindControl<AgreementPreviewView>("Preview")!;
        // Preview blocks may hold their text in Run inlines or in Text, so both are joined before
        // searching for the edited paragraph.
        Assert.Contains(preview.GetLogicalDescendants().OfType<TextBlock>(),
            t => string.Concat(t.Inlines?.OfType<Avalonia.Controls.Documents.Run>().Select(r => r.Text) ?? [t.Text]).Contains("双方同意本段由调解员改写。"));
        // The documents-menu handler is private, so it is called by reflection with a MenuItem
        // whose Tag names the payment voucher. A VoucherWindow dialog must open in response.
        typeof(SavedMediationWindow).GetMethod("OnCaseFileDocumentSelected", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!
            .Invoke(stored, [new MenuItem { Tag = "paymentVoucher" }, new RoutedEventArgs()]);
        (await MainUi.DialogAsync<VoucherWindow>(stored)).Close();
        stored.Close();
    }

    [AvaloniaFact]
    public async Task Document_settings_change_title_number_and_body_template()
    {
        // The stored settings are kept here and saved back at the end, together with a template
        // reset.
        var before = MediationStore.LoadSettings();
        var owner = MainUi.ShowOwner();
        var window = new MediationTemplateWindow();
        window.Load();
        // ShowDialog is started but not awaited yet. Its result is awaited only after the save
        // button, which must close the dialog with true.
        var result = window.ShowDialog<bool>(owner);
        window.FindControl<TextBox>("TitleBox")!.Text = "道路交通事故人民调解协议书";
        window.FindControl<TextBox>("NumberTemplateBox")!.Text = "东调字{date:yyyy}第{auto:3-0}号";
        Dispatcher.UIThread.RunJobs();
        // After RunJobs the preview must start with the prefix and today's year, so {date:yyyy} is
        // filled from the current date.
        Assert.StartsWith("东调字" + DateTime.Today.Year + "第", window.FindControl<TextBlock>("NumberPreview")!.Text);
        var editor = window.FindControl<TextBox>("TemplateEditor")!;
        editor.Text += "\n[tjdw]（盖章）";
        DocWindows.Click(window, "保存设置");
        Assert.True(await result);

        var saved = MediationStore.LoadSettings();
        Assert.Equal("道路交通事故人民调解协议书", saved.Title);
        Assert.Equal("东调字{date:yyyy}第{auto:3-0}号", saved.NumberTemplate);
        Assert.EndsWith("[tjdw]（盖章）", MediationStore.LoadTemplate().TrimEnd());

        MediationStore.SaveSettings(before);
        MediationStore.ResetTemplate();
        owner.Close();
    }

    [AvaloniaFact]
    public async Task Cloud_preview_posts_the_agreement_to_the_stand_in_and_shows_its_qr()
    {
        var dataDir = Path.Combine(TestApp.DataRoot, "stub-publish");
        Directory.CreateDirectory(Path.Combine(dataDir, "articles"));
        File.WriteAllText(Path.Combine(dataDir, "articles", "qr-scan-notice.json"),
            """{"title":"扫码须知","html":"<p>上传后当事人可扫码查看本案协议。</p>","version":"7"}""");
        var (app, url) = await MIRARIO.CloudStub.CloudStubHost.StartAsync(dataDir);
        await using var _ = app;
        var settings = AppSettings.Load();
        settings.ProvideBaseUrl = url;
        // With the accepted flag cleared, the notice dialog must come before the QR window.
        settings.QrScanNoticeAccepted = false;

        var (window, vm, _) = await OpenAsync("publish.db");
        DocWindows.Click(window, "文书云预览");
        var notice = await MainUi.DialogAsync<QrScanNoticeWindow>(window);
        await MainUi.UntilAsync(() => notice.FindControl<TextBlock>("NoticeText")!.Text!.Contains("上传后当事人可扫码查看本案协议"));
        notice.FindControl<Button>("AcceptButton")!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

        var qr = await MainUi.DialogAsync<CaseQrWindow>(window);
        await MainUi.UntilAsync(() => qr.FindControl<Image>("QrImage")!.Source is not null);
        // Exactly one case file must exist under cases. Its docId must be the case id, and its
        // content must include the first party's name.
        var posted = System.Text.Json.Nodes.JsonNode.Parse(File.ReadAllText(Assert.Single(Directory.GetFiles(Path.Combine(dataDir, "cases")))))!;
        Assert.Equal(vm.Case.CurrentCaseId, (string?)posted["docId"]);
        Assert.Contains("王五", (string?)posted["content"]);
        Assert.Equal("7", AppSettings.Load().QrScanNoticeVersion);
        qr.Close();
        window.Close();
    }
}
