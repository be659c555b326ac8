/*
 * These tests drive the main window headlessly through Avalonia. Each test starts a local cloud
 * host on its own data folder, points the saved settings at that host and opens a MainWindow on a
 * named database. It then takes the CaseEditorViewModel from the window's DataContext. Steps click
 * buttons, switch navigation tabs by index and answer owned dialogs through the MainUi helpers,
 * then assert on controls, the view model and the stored settings. Because the window starts
 * unlicensed, gated buttons lead to the trial offer, so the tests call view-model methods directly
 * to reach the work behind the gate. Static startup switches on MainWindow are set before a window
 * is built and cleared in finally blocks, so later tests start from the defaults.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using MIRARIO.Calc.App.Controls;
using MIRARIO.Calc.App.Features.Documents;
using MIRARIO.Calc.App.Services;
using MIRARIO.Calc.App.ViewModels;
using Xunit;

namespace MIRARIO.Calc.App.Tests;

public class MainWindowTests
{
    /// <summary>
    /// Sets up the host, the saved settings and StartupDatabase before the window is constructed,
    /// so the new window starts against this host and database. Blanking the print station and
    /// switching party print off makes every test start from the same state. The caller owns the
    /// returned host and disposes it with await using.
    /// </summary>
    private static async Task<(MainWindow Window, CaseEditorViewModel Vm, IAsyncDisposable Stub, string Url)> StartAsync(string db)
    {
        // The host's data folder is derived from the database name, so each test gets its own host
        // data on disk.
        var (app, url) = await CloudStub.CloudStubHost.StartAsync(Path.Combine(TestApp.DataRoot, "stub-" + db));
        MainUi.SaveSettings(s =>
        {
            s.ServerBaseUrl = url;
            s.ProvideBaseUrl = url;
            s.PrintStationUrl = string.Empty;
            s.PartyPrintEnabled = false;
        });
        MainWindow.StartupDatabase = Path.Combine(TestApp.DataRoot, db);
        var window = new MainWindow();
        window.Show();
        // Pump is called after every change in these tests so that the window has processed it
        // before the next assertion reads it.
        MainUi.Pump(window);
        // The cast throws if the window's DataContext is not a CaseEditorViewModel, which fails
        // the test early.
        return (window, (CaseEditorViewModel)window.DataContext!, app, url);
    }

    private static void Tab(MainWindow window, int index)
    {
        // Tab indexes as these tests use them: 0 is statistics, 1 holds the calculate button, 2 is
        // the case list, 3 is documents and 4 is the config page.
        window.FindControl<TabControl>("NavTabs")!.SelectedIndex = index;
        MainUi.Pump(window);
    }

    /// <summary>Closing asks first; "退出" closes and writes the settings.</summary>
    private static void Quit(MainWindow window)
    {
        // Close first opens a confirm dialog, so the window stays visible until the Yes button is
        // clicked; the final assert proves the close actually went through.
        window.Close();
        MainUi.Click(MainUi.Dialog<ConfirmDialogWindow>(window).FindControl<Button>("YesButton")!);
        MainUi.Pump();
        Assert.False(window.IsVisible);
    }

    /// <summary>The gate's refusal (with its reason) comes as the trial offer; "稍后再说" leaves it.</summary>
    private static void Later(Window owner)
    {
        var offer = MainUi.Dialog<TrialOfferDialogWindow>(owner);
        // Requiring the unlicensed wording in the message shows that the refusal came from the
        // licence gate and not from some other check.
        Assert.Contains("未授权", offer.FindControl<TextBlock>("MessageText")!.Text);
        MainUi.Click(offer.FindControl<Button>("LaterButton")!);
    }

    [AvaloniaFact]
    public async Task Case_editor_calculator_gates_and_case_list_are_driven_from_the_window()
    {
        var (window, vm, stub, _) = await StartAsync("main-case.db");
        await using var host = stub;
        // The window starts unlicensed, as its title and badge show; every gated action below
        // therefore stops at the trial offer.
        Assert.Contains("未授权", window.Title);
        Assert.Equal("未授权", window.FindControl<TextBlock>("EditionBadgeText")!.Text);

        MainUi.Click(window, "新建案件");
        Assert.Single(vm.Parties);
        // A party is added only once the ones before it are filled in.
        MainUi.Click(window, "添加当事人");
        // AcceptMessage returns the text of the message box it dismisses; a non-empty text proves
        // the second add was refused while the first party was still empty.
        Assert.NotEmpty(MainUi.AcceptMessage(window));
        MainUi.Fill(vm.Parties[0], "张三", "110105199003071538", 1, "70", 0m);
        MainUi.Click(window, "添加当事人");
        Assert.Equal(2, vm.Parties.Count);
        MainUi.Fill(vm.Parties[1], "李四", "440304198511200021", 3, "30", 3000m);

        // Calculator "=" fills the item row selected in the grid.
        var tabs = window.FindControl<ListBox>("PartyTabs")!;
        tabs.SelectedIndex = 0;
        MainUi.Pump(window);
        // The tab headers follow the names as they are typed.
        Assert.Contains(tabs.GetVisualDescendants().OfType<TextBlock>(), t => t.Text == "甲方（张三）");
        var grid = window.GetVisualDescendants().OfType<ListBox>().Single(l => l.Name == "ItemGrid");
        // Selecting the row for item 1 makes it the calculator's target, which CalcTargetText then
        // names.
        grid.SelectedItem = vm.Parties[0].ItemRows.First(r => r.ItemId == 1);
        MainUi.Pump(window);
        Assert.Equal("写入：" + vm.Parties[0].ItemRows.First(r => r.ItemId == 1).Title, window.FindControl<TextBlock>("CalcTargetText")!.Text);
        var calc = window.FindControl<CalculatorView>("CalcView")!;
        // A digit typed after "=" starts a new calculation.
        foreach (var key in new[] { "9", "=", "1", "2", "0", "0", "0", "=" })
        {
            MainUi.Click(calc, key);
        }
        Assert.Equal(12000m, vm.Parties[0].ItemRows.First(r => r.ItemId == 1).Amount);

        // 简单计算 stops at the licence gate (trial offer, "later"); behind it the engine runs.
        MainUi.Click(window, "简单计算");
        Later(window);
        // No ResultsWindow may open, because the gate refused the action.
        Assert.Empty(window.OwnedWindows.OfType<ResultsWindow>());
        // The gated steps are run directly on the view model in their required order: persist the
        // case, recalculate, then record the calculation. This gives the case id used below and
        // the single calculation counted on the statistics tab.
        Assert.True(vm.EnsureCasePersisted(), vm.StatusText);
        Assert.True(await vm.RecalculateAsync(), vm.StatusText);
        vm.RecordSimpleCalculation();
        var id = vm.CurrentCaseId!;

        // Documents and the statement export stop at their gates too.
        Tab(window, 3);
        MainUi.Click(window, "导出赔偿清单");
        Later(window);
        // Uses the first available document; its Caption is also the text of its button.
        MainUi.Click(window, vm.DocumentItems.First(d => d.IsAvailable).Caption);
        Later(window);
        vm.MemoText = "下周三复核";
        MainUi.Click(window, "保存便笺");
        // Saving the memo reports the case id in the status line, which confirms that the memo
        // went to the persisted case.
        Assert.Contains(id, vm.StatusText);

        // Statistics presets.
        Tab(window, 0);
        MainUi.Click(window, "本周");
        Assert.True(vm.IsStatsPresetWeek);
        // The count of 1 comes from RecordSimpleCalculation above.
        Assert.Equal(1, vm.StatCalculationCount);

        // Case list: search, page, the row menu (saved result in history mode, delete).
        Tab(window, 2);
        window.FindControl<TextBox>("SearchBox")!.Text = "张三";
        MainUi.Pump(window);
        Assert.Contains(vm.Cases, c => c.CaseId == id);
        MainUi.Click(window, "清除");
        Assert.Equal("第 1 / 1 页", vm.CasePageText);
        // There is only one page, so moving to the next page leaves CasePage at 1.
        MainUi.Click(window, "下一页");
        Assert.Equal(1, vm.CasePage);
        // The row menu is a MenuFlyout on the view button. It is shown with ShowAt before a Click
        // is raised on its items, and shown again after the results window closes.
        var menu = (MenuFlyout)MainUi.Button(window, "查看 ▾").Flyout!;
        menu.ShowAt(MainUi.Button(window, "查看 ▾"));
        MainUi.Pump(window);
        // Single throws if no item, or more than one, has the given header, so a renamed menu
        // entry fails here.
        MenuItem Item(string header) => menu.Items.OfType<MenuItem>().Single(m => (string)m.Header! == header);
        Item("计算结果").RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
        var results = MainUi.Dialog<ResultsWindow>(window);
        Assert.Contains("张三", results.FindControl<TextBox>("ContentEditor")!.Text);
        results.Close();
        MainUi.Pump(window);
        menu.ShowAt(MainUi.Button(window, "查看 ▾"));
        MainUi.Pump(window);
        // An unsaved edit of the open case does not bring the deleted case back.
        vm.AccidentAddress = "长安街口";
        Item("删除记录").RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
        MainUi.Click(MainUi.Dialog<ConfirmDialogWindow>(window).FindControl<Button>("YesButton")!);
        MainUi.AcceptMessage(window);
        Assert.DoesNotContain(vm.Cases, c => c.CaseId == id);
        // Both the repository at DatabasePath and SavedResultStore are read directly, so the
        // delete must have removed the stored case and its saved result, not just the list row.
        Assert.Null(new MIRARIO.Calc.Data.CaseRepository(vm.DatabasePath).Load(id));
        Assert.Null(SavedResultStore.Load(id));

        Quit(window);
    }

    [AvaloniaFact]
    public async Task Config_page_settings_windows_licence_card_and_update_are_reached_from_the_window()
    {
        var (window, vm, stub, url) = await StartAsync("main-config.db");
        await using var host = stub;
        MainUi.Click(window, "⚙ 配置");
        // The config button must land on tab 4.
        Assert.Equal(4, window.FindControl<TabControl>("NavTabs")!.SelectedIndex);

        // Licence card and window; the trial offer opens the licence window too.
        Assert.Equal(LicenseServiceCode(), window.FindControl<TextBlock>("MachineCodeText")!.Text);
        Assert.NotNull(window.FindControl<Image>("MiniProgramQrImage")!.Source);
        MainUi.Click(window, "授权管理");
        MainUi.Dialog<LicenseWindow>(window).Close();
        Tab(window, 1);
        MainUi.Click(window, "简单计算");
        // Choosing the trial on the offer opens the licence window.
        MainUi.Click(MainUi.Dialog<TrialOfferDialogWindow>(window).FindControl<Button>("TrialButton")!);
        MainUi.Dialog<LicenseWindow>(window).Close();
        MainUi.Pump(window);
        Tab(window, 4);

        // Standard switch.
        MainUi.Click(window.FindControl<Button>("StdToggleButton")!);
        window.FindControl<RadioButton>("StdLegacyRadio")!.IsChecked = true;
        MainUi.Pump(window);
        Assert.False(vm.UseCurrentStandard);
        Assert.Equal("历史标准", window.FindControl<TextBlock>("StdStateText")!.Text);

        // Print station: the test with no address opens the settings first; a dead address fails.
        MainUi.Click(window, "测试连接");
        // StartAsync left PrintStationUrl empty, so testing the connection opens the settings
        // window first.
        var settingsWindow = MainUi.Dialog<PrintStationSettingsWindow>(window);
        settingsWindow.FindControl<TextBox>("PrimaryUrlBox")!.Text = "http://127.0.0.1:9";
        MainUi.Click(settingsWindow, "保存");
        // The address saved above is expected to refuse connections. UntilAsync polls until the
        // status text reports the failure; the second lambda names what was being waited for if it
        // times out.
        await MainUi.UntilAsync(() => window.FindControl<TextBlock>("PrintStationStateText")!.Text!.StartsWith("连接失败"), () => "station test");
        Assert.Equal("连接异常", window.FindControl<TextBlock>("PrintStationPillText")!.Text);
        MainUi.Click(window, "模板…");
        MainUi.Dialog<PrintStationTemplatesWindow>(window).Close();
        MainUi.Pump(window);

        // Party self-print switch and session QR from the stand-in.
        MainUi.Click(window.FindControl<Button>("PartyPrintToggleButton")!);
        // The toggle writes PartyPrintEnabled to the stored settings straight away, in both
        // directions.
        Assert.True(AppSettings.Load().PartyPrintEnabled);
        MainUi.Click(window, "出码");
        // The QR window is awaited with DialogAsync instead of taken at once, because it appears
        // only after an asynchronous step.
        var qr = await MainUi.DialogAsync<CaseQrWindow>(window);
        qr.Close();
        MainUi.Click(window.FindControl<Button>("PartyPrintToggleButton")!);
        Assert.False(AppSettings.Load().PartyPrintEnabled);

        // Region style typed in, then back to the public style.
        window.FindControl<TextBox>("RegionStyleBox")!.Text = "110000";
        MainUi.Pump(window);
        Assert.Equal("110000", AppSettings.Load().RegionCode);
        // Picker index 0 is the public style, which clears the stored region code to an empty
        // string.
        window.FindControl<ComboBox>("RegionStylePicker")!.SelectedIndex = 0;
        MainUi.Pump(window);
        Assert.Equal(string.Empty, AppSettings.Load().RegionCode);

        // Results template: edit, reset to the factory text, edit again, save.
        MainUi.Click(window, "结果正文模板…");
        var template = MainUi.Dialog<ResultsTemplateWindow>(window);
        var editor = template.FindControl<TextBox>("TemplateEditor")!;
        editor.Text = "# 乱改";
        MainUi.Click(template, "恢复初始模板");
        // The reset must restore the factory text, recognised here by its [jbxx] marker, and
        // discard the edit made just before.
        Assert.Contains("[jbxx]", editor.Text);
        editor.Text += "\n本单位附注。";
        MainUi.Click(template, "保存模板");
        Assert.EndsWith("本单位附注。", ResultsTemplateStore.Load());
        // After saving, the view model holds the same template text as the store.
        Assert.Equal(ResultsTemplateStore.Load(), vm.ResultsTemplateText);

        // Document settings and unit information.
        MainUi.Click(window, "文书设置…");
        MainUi.Click(MainUi.Dialog<MediationTemplateWindow>(window), "放弃");
        MainUi.Click(window, "单位信息…");
        var unit = MainUi.Dialog<UnitInfoWindow>(window);
        unit.FindControl<TextBox>("UnitBox")!.Text = "城东人民调解委员会";
        MainUi.Click(unit, "保存");
        Assert.Equal("城东人民调解委员会", window.FindControl<TextBlock>("UnitMediationUnitText")!.Text);
        Assert.Equal("城东人民调解委员会", MediationStore.LoadSettings().Unit);

        // Document customisation: hiding it switches the entry off and lands on the config page.
        Tab(window, 3);
        MainUi.Click(window, "文书定制");
        MainUi.Click(MainUi.Dialog<DocumentCustomizationWindow>(window), "隐藏入口");
        // Hiding the entry clears the flag in both the view model and the settings, and navigates
        // to tab 4.
        Assert.False(vm.ShowDocumentCustomization);
        Assert.False(AppSettings.Load().ShowDocumentCustomization);
        Assert.Equal(4, window.FindControl<TabControl>("NavTabs")!.SelectedIndex);

        // Update window and About (with the version).
        MainUi.Click(window.FindControl<Button>("CheckUpdateButton")!);
        MainUi.Dialog<UpdateWindow>(window).Close();
        MainUi.Pump(window);
        MainUi.Press(window, window.GetVisualDescendants().OfType<TextBlock>().First(t => t.Text == "关于"));
        var about = MainUi.Dialog<AboutWindow>(window);
        // The About dialog must show the version given by DocumentStyleSyncService.AppVersion.
        Assert.Contains(Services.Styles.DocumentStyleSyncService.AppVersion, about.FindControl<TextBlock>("VersionText")!.Text);
        about.Close();

        Quit(window);
        // Settings persist between tests, so the values changed here are put back; StartAsync
        // already resets the print station URL and party print.
        MainUi.SaveSettings(s => { s.PrintStationUrl = string.Empty; s.ShowDocumentCustomization = true; s.UseCurrentStandard = true; });
    }

    private static string LicenseServiceCode() => Licensing.LicenseService.Instance.Hardware.DisplayCode;

    [AvaloniaFact]
    public async Task Start_switches_open_the_licence_window_and_run_the_self_test_on_a_scratch_database()
    {
        // --after-abort records the stopped update; the update line shows it.
        Assert.True(new Services.Update.UpdateHealthCheck().RunAfterAbort("op-abort").Ok);
        // The static switch is cleared in finally, and the update state is rewritten with the
        // result "none", so later tests see no licence window and no aborted update.
        MainWindow.StartupShowLicense = true;
        try
        {
            var (window, _, stub, _) = await StartAsync("main-license.db");
            await using var host = stub;
            MainUi.Dialog<LicenseWindow>(window).Close();
            Assert.Equal("未升级", window.FindControl<TextBlock>("UpdateRowPillText")!.Text);
            Assert.Contains("已中止", window.FindControl<TextBlock>("UpdateRowText")!.Text);
            Quit(window);
        }
        finally
        {
            MainWindow.StartupShowLicense = false;
            new Services.Update.UpdateStateStore().TryWriteState(new Services.Update.UpdateState { Result = "none" });
        }

        // The self-test writes its log to this temp file. Deleting it first stops a log left by an
        // earlier run from passing the checks.
        var log = Path.Combine(Path.GetTempPath(), "zgcalc-selftest.json");
        File.Delete(log);
        MainWindow.StartupSelfTestCalc = true;
        try
        {
            var (window, vm, stub, _) = await StartAsync("main-selftest.db");
            await using var host = stub;
            // The self-test closes the window itself when it finishes; the wait allows up to 30000
            // ms for that.
            await MainUi.UntilAsync(() => !window.IsVisible, () => "the self-test to close the window", 30000);
            var text = File.ReadAllText(log);
            Assert.Contains("parties=2", text);
            Assert.Contains("persist=True", text);
            Assert.Contains("calculated=True", text);
            Assert.Contains("tabSwitch: checked=True", text);
            Assert.DoesNotContain("EXCEPTION", text);
        }
        finally
        {
            MainWindow.StartupSelfTestCalc = false;
        }
    }
}
