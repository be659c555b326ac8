/*
 * Covers the case editor view model without any windows. Fill selects a party's options by their
 * numeric values. The first test builds a two-party case, evaluates formula inputs, confirms the
 * licence gate refuses calculation while the local engine still recalculates, and then reopens the
 * database to check that names, ID numbers, ratios and formula inputs all persist. The second test
 * stores a rewritten agreement paragraph and generates every listed document except
 * trafficPoliceMediation.
 */
using Avalonia.Headless.XUnit;
using MIRARIO.Calc.App.Features.Documents;
using MIRARIO.Calc.App.Licensing;
using MIRARIO.Calc.App.ViewModels;
using MIRARIO.Calc.Core.Documents;
using Xunit;

namespace MIRARIO.Calc.App.Tests;

public class CaseFlowTests
{
    /// <summary>
    /// First throws InvalidOperationException when no option matches a value. Liability and injury
    /// are set by checking a choice, unlike MainUi.Fill, which assigns the Liability and Injury
    /// properties.
    /// </summary>
    internal static void Fill(PartyRow party, string name, string idCard, int transport, int liability, string ratio, int injury)
    {
        party.Name = name;
        party.IdCard = idCard;
        party.Transport = party.TransportOptions.First(o => o.Value == transport);
        party.LiabilityChoices.First(c => c.Value == liability).IsChecked = true;
        party.LiabilityRatioText = ratio;
        party.InjuryChoices.First(c => c.Value == injury).IsChecked = true;
    }

    [AvaloniaFact]
    public async Task Case_is_edited_saved_listed_loaded_and_calculated_by_the_local_engine()
    {
        var vm = new CaseEditorViewModel();
        vm.OpenDatabase(Path.Combine(TestApp.DataRoot, "cases-flow.db"));
        vm.StartNewCase();

        Fill(vm.Parties[0], "张三", "110105199003071538", 1, 2, "70", 1);
        // Under the standard 18-digit ID layout, digits 7–14 of 110105199003071538 give
        // 1990-03-07, and the odd 17th digit (3) gives 男.
        Assert.Equal("1990-03-07", vm.Parties[0].BirthDate);
        Assert.Equal("男", vm.Parties[0].Gender);
        Assert.False(string.IsNullOrEmpty(vm.Parties[0].Age));
        var medical = vm.Parties[0].ItemRows.First(r => r.ItemId == 1);
        medical.Input = "1200+300";
        // EvaluateFormula turns the Input text into Amount: 1200+300 = 1500.
        medical.EvaluateFormula();
        Assert.Equal(1500m, medical.Amount);

        Assert.True(vm.AddParty());
        Fill(vm.Parties[1], "李四", "440304198511200021", 3, 4, "30", 1);
        // The 17th digit of 440304198511200021 is 2, which is even, so the gender is 女.
        Assert.Equal("女", vm.Parties[1].Gender);
        // 200*40 evaluates to 8000, which is checked after reloading.
        vm.Parties[1].ItemRows.First(r => r.ItemId == 5).Input = "200*40";
        vm.Parties[1].ItemRows.First(r => r.ItemId == 5).EvaluateFormula();

        // "简单计算" sits behind the gate: on this machine it refuses with its reason; the engine
        // the app selects for an unlicensed machine is the local one.
        Assert.False(LicenseGuard.Ensure(LicenseCapability.Calculate, out var reason));
        Assert.NotEmpty(reason);
        // The case is validated, then persisted so it has an id, then recalculated. Each step's
        // StatusText becomes the failure message.
        Assert.True(vm.ValidateBeforeCalculate(), vm.StatusText);
        Assert.True(vm.EnsureCasePersisted(), vm.StatusText);
        Assert.True(await vm.RecalculateAsync(), vm.StatusText);
        Assert.Contains("张三", vm.SimpleReport);
        Assert.Contains("当事人基本信息", vm.SimpleReport);
        vm.RecordSimpleCalculation();

        var id = vm.CurrentCaseId!;
        Assert.Contains(vm.Cases, c => c.CaseId == id);
        Assert.Contains("张三", CaseEditorViewModel.LoadSavedResult(id)!.Markdown);

        // A second view model on the same DatabasePath reloads the case from storage only.
        var reopened = new CaseEditorViewModel();
        reopened.OpenDatabase(vm.DatabasePath);
        Assert.True(reopened.ActivateCase(id), reopened.StatusText);
        Assert.Equal(["张三", "李四"], reopened.Parties.Select(p => p.Name));
        Assert.Equal("440304198511200021", reopened.Parties[1].IdCard);
        Assert.Equal("30", reopened.Parties[1].LiabilityRatioText);
        var workLoss = reopened.Parties[1].ItemRows.First(r => r.ItemId == 5);
        Assert.Equal(8000m, workLoss.Amount);
        Assert.Equal("200*40", workLoss.Input);
    }

    [AvaloniaFact]
    public async Task Every_document_is_generated_and_the_agreement_keeps_the_body_edits()
    {
        var vm = await DocWindows.CalculatedCaseAsync("cases-docs.db");

        var id = vm.CurrentCaseId!;
        var auto = vm.BuildPeopleMediationDocument(vm.BuildCurrentRecord());
        // Describe pairs each block with its key. The first body block with more than 4 trimmed
        // characters is chosen, so the edit replaces a real paragraph.
        var (key, _) = PeopleMediationEdits.Describe(auto).First(b => b.Block.Kind == AgreementBlockKind.Body && b.Block.TrimmedText.Length > 4);
        var caseSettings = MediationStore.EnsureCase(id, DateTime.Now);
        // BodyEdits maps a block key to its replacement text.
        caseSettings.BodyEdits = new() { [key] = "双方同意本段由调解员改写。" };
        MediationStore.SaveCase(id, caseSettings);

        // trafficPoliceMediation is left out of generation.
        foreach (var item in vm.DocumentItems.Where(i => i.Key != "trafficPoliceMediation"))
        {
            var path = vm.GenerateDocument(item.Key);
            Assert.True(path is not null && File.Exists(path), item.Key + ": " + vm.StatusText);
            if (item.Key == "peopleMediation")
            {
                Assert.Contains("双方同意本段由调解员改写。", File.ReadAllText(path!));
            }
        }
    }
}
