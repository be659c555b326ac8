/*
 * Runs a scripted two-party case through the view model and records each observable state as a
 * line of text, then writes that text to a file in the temp folder and closes the window. The
 * steps are ordered. It starts a new case, fills both parties, validates, persists and
 * recalculates. It then makes edits to check result staleness and the RatioSelfOnly flag,
 * including a tab round trip through the real controls. An exception stops the remaining steps,
 * but it is logged rather than rethrown, so the file is still written.
 */
using System;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.VisualTree;
using MIRARIO.Calc.App.Services.Calc;
using MIRARIO.Calc.App.ViewModels;

namespace MIRARIO.Calc.App;

public partial class MainWindow : Window
{
    private async Task RunSelfTestCalcAsync()
    {
        var log = new System.Text.StringBuilder();
        try
        {
            // Parties[0] relies on StartNewCase leaving one party, and AddParty appending the
            // second at index 1. If either is missing, the indexer throws and the catch block logs
            // it.
            _viewModel.StartNewCase();
            var a = _viewModel.Parties[0];
            a.Name = "自测甲";
            a.SetTransportSilently(1);
            a.Liability = new OptionItem(1, "全部责任");
            a.LiabilityRatioText = "100";
            a.SetItemAmount(1, 10000m);
            a.SetItemAmount(3, 2000m);

            _viewModel.AddParty();
            var b = _viewModel.Parties[1];
            b.Name = "自测乙";
            b.SetTransportSilently(1);
            b.Liability = new OptionItem(4, "无责任");
            b.LiabilityRatioText = "0";

            log.AppendLine("parties=" + _viewModel.Parties.Count);
            log.AppendLine("first: transport=" + a.Transport.Value + " liability=" + a.Liability.Value + " ratio=" + a.LiabilityRatioText);
            log.AppendLine("second: transport=" + b.Transport.Value + " liability=" + b.Liability.Value + " ratio=" + b.LiabilityRatioText);

            var ok = _viewModel.ValidateBeforeCalculate();
            log.AppendLine("validate=" + ok + " status=" + _viewModel.StatusText);

            var saved = _viewModel.EnsureCasePersisted();
            log.AppendLine("persist=" + saved + " caseDisplay=" + _viewModel.CaseIdDisplay);

            var calculated = await _viewModel.RecalculateAsync();
            log.AppendLine("calculated=" + calculated);
            // RequestCount is read here and again after the edit below. Comparing the two shows
            // whether editing an amount sends a request by itself or only marks the result stale.
            log.AppendLine("calcRequests=" + RemoteCalcEngine.RequestCount);
            log.AppendLine("hasSettlement=" + (_viewModel.LastSettlement is not null));
            log.AppendLine("total=" + _viewModel.TotalText);
            log.AppendLine("status=" + _viewModel.StatusText);
            log.AppendLine("requestJson=" + _viewModel.BuildSelfTestRequestJson());
            if (_viewModel.LastSettlement is { } settlement)
            {
                log.AppendLine("settlementParties=" + settlement.Parties.Count);
            }

            a.SetItemAmount(1, 12000m);
            log.AppendLine("staleAfterEdit=" + _viewModel.IsResultStale);
            log.AppendLine("requestsAfterEdit=" + RemoteCalcEngine.RequestCount);

            // Party b is switched to transport 411 before the ratio and flag are set, and the
            // visibility of the self-only option is logged, so the flag is tested under that
            // transport.
            b.SetTransportSilently(411);
            log.AppendLine("selfOnly: transport=" + b.Transport.Value + " visible=" + b.IsRatioSelfOnlyVisible);
            b.LiabilityRatioText = "20";
            b.RatioSelfOnly = true;
            log.AppendLine("selfOnly: flag=" + b.RatioSelfOnly + " ratioSum=" + _viewModel.LiabilityRatioSum +
                           " selfOnlySum=" + _viewModel.LiabilityRatioSelfOnlySum +
                           " validate=" + _viewModel.ValidateBeforeCalculate() + " status=" + _viewModel.StatusText);
            log.AppendLine("selfOnly: requestJson=" + _viewModel.BuildSelfTestRequestJson());
            await _viewModel.RecalculateAsync();
            var share = _viewModel.SimpleReport;
            // Only the report text between the headings "## 三、" and "## 四、" is kept. For example,
            // starts at 120 and 200 give a substring of 80 characters. CR is removed before LF
            // becomes ⏎, so a CRLF ending turns into one marker and the section fits on one log
            // line.
            var section3Start = share.IndexOf("## 三、", StringComparison.Ordinal);
            var section4Start = share.IndexOf("## 四、", StringComparison.Ordinal);
            if (section3Start >= 0 && section4Start > section3Start)
                log.AppendLine("shareSection=" + share.Substring(section3Start, section4Start - section3Start).Replace("\r", "").Replace("\n", "⏎"));
            else
                log.AppendLine("shareSection=MISSING");
            var tabs = this.FindControl<ListBox>("PartyTabs");
            if (tabs is not null)
            {
                // Both selectors are set to index 1 so the second party's editor is shown. The
                // delays give the UI time to build that content, because the checkbox search below
                // only sees controls already in the visual tree.
                if (NavTabs is not null) NavTabs.SelectedIndex = 1;
                tabs.SelectedIndex = 1;
                await Task.Delay(300);
                // The checkbox is found by its visible label and only among controls currently in
                // the visual tree. If the label is renamed, selfOnlyCheckBox stays null and the round-trip line
                // reports null.
                var selfOnlyCheckBox = Avalonia.VisualTree.VisualExtensions.GetVisualDescendants(this)
                    .OfType<CheckBox>().FirstOrDefault(c => c.Content as string == "仅针对自身的损失");
                // The box is checked through the control rather than the view model, and
                // b.RatioSelfOnly is read afterwards to see whether the binding carried the
                // change.
                selfOnlyCheckBox?.IsChecked = true;
                await Task.Delay(200);
                log.AppendLine("tabSwitch: checked=" + b.RatioSelfOnly);
                // Switching to the first party and back rebuilds or reuses the tab content, and
                // the next line logs whether the box and flag kept their state.
                tabs.SelectedIndex = 0;
                await Task.Delay(250);
                tabs.SelectedIndex = 1;
                await Task.Delay(250);
                log.AppendLine("tabSwitch: afterRoundTrip boxChecked=" + (selfOnlyCheckBox?.IsChecked?.ToString() ?? "null") +
                               " flag=" + b.RatioSelfOnly + " effective=" + b.RatioSelfOnlyEffective +
                               " transport=" + b.Transport.Value +
                               " selfOnlySum=" + _viewModel.LiabilityRatioSelfOnlySum +
                               " ratioSum=" + _viewModel.LiabilityRatioSum);
            }
            else
            {
                log.AppendLine("tabSwitch: SKIPPED(PartyTabs not found)");
            }

            // First throws if no option has value 1, and the catch block logs that. Otherwise the
            // log shows how the flag and sums react once b leaves transport 411.
            b.Transport = b.TransportOptions.First(o => o.Value == 1);
            log.AppendLine("selfOnly: afterLeavePassenger flag=" + b.RatioSelfOnly +
                           " effective=" + b.RatioSelfOnlyEffective +
                           " selfOnlySum=" + _viewModel.LiabilityRatioSelfOnlySum +
                           " ratioSum=" + _viewModel.LiabilityRatioSum);
        }
        catch (Exception ex)
        {
            log.AppendLine("EXCEPTION " + ex.GetType().Name + ": " + ex.Message);
            log.AppendLine(ex.StackTrace);
        }

        // The file name is fixed, so each run overwrites the previous log. UTF8Encoding(false)
        // writes no byte order mark.
        var path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "zgcalc-selftest.json");
        System.IO.File.WriteAllText(path, log.ToString(), new System.Text.UTF8Encoding(false));
        CloseWithoutPrompt();
    }
}
