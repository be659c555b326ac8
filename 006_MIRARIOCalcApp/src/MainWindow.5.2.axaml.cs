/*
 * The window's self-test drives the view model through two calculation scenarios and then through
 * the real party tabs and checkbox. Each step appends a key=value line to one StringBuilder. The
 * text is written to a temp file even if a step throws, and then the window closes without a
 * prompt. The class also builds a RadioButton control theme in code, with hover and checked styles
 * that reach into the named template parts.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using Avalonia.Threading;
using Avalonia.VisualTree;
using MIRARIO.Calc.App.Licensing;
using MIRARIO.Calc.App.Services.Calc;
using MIRARIO.Calc.App.ViewModels;
using MIRARIO.Printing;

namespace MIRARIO.Calc.App
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Each step depends on the state left by the steps before it, so reordering them changes
        /// what the later lines report. The results of validation, persisting and recalculation are
        /// only logged, so the run continues even when one of them reports false.
        /// </summary>
        private async Task RunSelfTest()
        {
            var sb = new StringBuilder();
            try
            {
                // Scenario A: 「全部可分摊的损失」 (RatioSelfOnly=false, default).
                _viewModel.StartNewCase();
                // StartNewCase must leave at least one party; otherwise this index throws, and the
                // exception ends up in the EXCEPTION line.
                var a = _viewModel.Parties[0];
                a.Name = "自测甲";
                a.SetTransportSilently(1);
                a.Liability = new OptionItem(1, "全部责任");
                a.LiabilityRatioText = "100";
                a.SetItemAmount(1, 10000m);
                a.SetItemAmount(3, 2000m);

                _viewModel.AddParty();
                // AddParty is expected to append, so index 1 is the new second party.
                var b = _viewModel.Parties[1];
                b.Name = "自测乙";
                b.SetTransportSilently(1);
                b.Liability = new OptionItem(4, "无责任");
                b.LiabilityRatioText = "0";

                sb.AppendLine($"parties={_viewModel.Parties.Count}");
                sb.AppendLine($"first: transport={a.Transport.Value} liability={a.Liability.Value} ratio={a.LiabilityRatioText}");
                sb.AppendLine($"second: transport={b.Transport.Value} liability={b.Liability.Value} ratio={b.LiabilityRatioText}");

                var validated = _viewModel.ValidateBeforeCalculate();
                sb.AppendLine($"validate={validated} status={_viewModel.StatusText}");

                var saved = _viewModel.EnsureCasePersisted();
                sb.AppendLine($"persist={saved} caseDisplay={_viewModel.CaseIdDisplay}");

                // RequestCount is logged right after the first calculation so the
                // requestsAfterEdit line below can show whether editing alone changed the count.
                var ok = await _viewModel.RecalculateAsync();
                sb.AppendLine($"calculated={ok}");
                sb.AppendLine($"calcRequests={RemoteCalcEngine.RequestCount}");
                sb.AppendLine($"hasSettlement={_viewModel.LastSettlement is not null}");
                sb.AppendLine($"total={_viewModel.TotalText}");
                sb.AppendLine($"status={_viewModel.StatusText}");

                sb.AppendLine($"requestJson={_viewModel.BuildSelfTestRequestJson()}");

                var s = _viewModel.LastSettlement;
                if (s is not null)
                {
                    sb.AppendLine($"settlementParties={s.Parties.Count}");
                }

                // Scenario B: 「仅针对自身的损失」 (RatioSelfOnly=true).
                // Edit a cost first to prove stale-detection marks the flag stale.
                a.SetItemAmount(1, 12000m);
                // Read straight after the edit, with no recalculation in between.
                sb.AppendLine($"staleAfterEdit={_viewModel.IsResultStale}");
                sb.AppendLine($"requestsAfterEdit={RemoteCalcEngine.RequestCount}");

                // The transport is set through the silent setter, and the line below logs whether
                // the self-only option becomes visible for that value.
                b.SetTransportSilently(411);
                sb.AppendLine($"selfOnly: transport={b.Transport.Value} visible={b.IsRatioSelfOnlyVisible}");

                b.LiabilityRatioText = "20";
                b.RatioSelfOnly = true;
                // This line validates again with the self-only flag set, so StatusText here
                // reflects the new ratio rather than scenario A.
                sb.AppendLine($"selfOnly: flag={b.RatioSelfOnly} ratioSum={_viewModel.LiabilityRatioSum} selfOnlySum={_viewModel.LiabilityRatioSelfOnlySum} validate={_viewModel.ValidateBeforeCalculate()} status={_viewModel.StatusText}");
                sb.AppendLine($"selfOnly: requestJson={_viewModel.BuildSelfTestRequestJson()}");

                await _viewModel.RecalculateAsync();

                var report = _viewModel.SimpleReport;
                // The share section is the text from the "三" heading up to, but not including, the
                // "四" heading. For example, i=50 and j=120 gives Substring(50, 70). If either
                // heading is missing or out of order, the line reads MISSING.
                var i = report.IndexOf("## 三、", StringComparison.Ordinal);
                var j = report.IndexOf("## 四、", StringComparison.Ordinal);
                if (i >= 0 && j > i)
                {
                    // The "\r" is removed before "\n" is replaced, so a CRLF pair becomes a single
                    // ⏎ and the section stays on one output line.
                    sb.AppendLine($"shareSection={report.Substring(i, j - i).Replace("\r", "").Replace("\n", "⏎")}");
                }
                else
                {
                    sb.AppendLine("shareSection=MISSING");
                }

                // Drive the real PartyTabs selection to make the card re-zip (the bug
                // repro).
                var tabs = this.FindControl<ListBox>("PartyTabs");
                // FindControl returns null when no control has that name, which leads to the
                // SKIPPED line instead.
                if (tabs is not null)
                {
                    if (NavTabs is not null)
                    {
                        NavTabs.SelectedIndex = 1;
                    }

                    tabs.SelectedIndex = 1;
                    // These fixed delays give the UI time to rebuild the party card before the
                    // visual tree is searched. They are waits, not signals that the work has
                    // finished.
                    await Task.Delay(300);

                    // The checkbox is found by its exact label text across all visual descendants,
                    // and the first match is taken. If nothing matches, box stays null and the
                    // click is skipped.
                    var box = this.GetVisualDescendants().OfType<CheckBox>()
                        .FirstOrDefault(c => c.Content as string == "仅针对自身的损失");
                    if (box is not null)
                    {
                        box.IsChecked = true;
                    }

                    await Task.Delay(200);
                    sb.AppendLine($"tabSwitch: checked={b.RatioSelfOnly}");

                    // Switching away and back recreates the card. The logged line then compares
                    // the checkbox state with the view-model flag and sums.
                    tabs.SelectedIndex = 0; // switch to party 1
                    await Task.Delay(250);
                    tabs.SelectedIndex = 1; // switch back to party 2

                    await Task.Delay(250);
                    sb.AppendLine($"tabSwitch: afterRoundTrip boxChecked={box?.IsChecked?.ToString() ?? "null"} flag={b.RatioSelfOnly} effective={b.RatioSelfOnlyEffective} transport={b.Transport.Value} selfOnlySum={_viewModel.LiabilityRatioSelfOnlySum} ratioSum={_viewModel.LiabilityRatioSum}");
                    box = null;
                }
                else
                {
                    sb.AppendLine("tabSwitch: SKIPPED(PartyTabs not found)");
                }

                // First throws if no option has the value 1. The catch below logs that as an
                // EXCEPTION line.
                b.Transport = b.TransportOptions.First(o => o.Value == 1);
                sb.AppendLine($"selfOnly: afterLeavePassenger flag={b.RatioSelfOnly} effective={b.RatioSelfOnlyEffective} selfOnlySum={_viewModel.LiabilityRatioSelfOnlySum} ratioSum={_viewModel.LiabilityRatioSum}");
            }
            catch (Exception ex)
            {
                // The stack trace is appended after the message; the file is still written below.
                sb.AppendLine($"EXCEPTION {ex.GetType().Name}: {ex.Message}");
                sb.AppendLine(ex.StackTrace);
            }

            // UTF8Encoding(false) writes no byte-order mark, and each run overwrites the same file
            // in the temp folder.
            File.WriteAllText(
                Path.Combine(Path.GetTempPath(), "zgcalc-selftest.json"),
                sb.ToString(),
                new UTF8Encoding(false));
            // Called whatever the outcome, so the window always closes once the report is written.
            CloseWithoutPrompt();
        }

        /// <summary>
        /// The styles target template Ellipses named PART_Ring and PART_Dot, so the template from
        /// CreateRadioButtonTemplate must use those names or the styles match nothing. Brushes are
        /// dynamic resources, so they follow resource changes at runtime.
        /// </summary>
        private static ControlTheme BuildRadioButtonTheme()
        {
            var theme = new ControlTheme(typeof(RadioButton));
            theme.Setters.Add(new Setter(TemplatedControl.FontSizeProperty, 13d));
            theme.Setters.Add(new Setter(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("TextSecondaryBrush")));
            theme.Setters.Add(new Setter(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand)));
            theme.Setters.Add(new Setter(Layoutable.MinHeightProperty, 24d));
            theme.Setters.Add(new Setter(TemplatedControl.TemplateProperty, CreateRadioButtonTemplate()));

            // Nesting targets the themed RadioButton itself, and Template() reaches into its
            // template parts.
            var ringHover = new Style(x => x.Nesting().Class(":pointerover").Template().OfType<Ellipse>().Name("PART_Ring"));
            ringHover.Setters.Add(new Setter(Shape.StrokeProperty, new DynamicResourceExtension("PrimaryBrush")));
            theme.Children.Add(ringHover);

            var hover = new Style(x => x.Nesting().Class(":pointerover"));
            hover.Setters.Add(new Setter(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("TextPrimaryBrush")));
            theme.Children.Add(hover);

            // This style is added after the hover style, so when a button is both hovered and
            // checked, PrimaryBrush wins as the foreground.
            var selected = new Style(x => x.Nesting().Class(":checked"));
            selected.Setters.Add(new Setter(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("PrimaryBrush")));
            selected.Setters.Add(new Setter(TemplatedControl.FontWeightProperty, FontWeight.SemiBold));
            theme.Children.Add(selected);

            var ringSelected = new Style(x => x.Nesting().Class(":checked").Template().OfType<Ellipse>().Name("PART_Ring"));
            ringSelected.Setters.Add(new Setter(Shape.StrokeProperty, new DynamicResourceExtension("PrimaryBrush")));
            theme.Children.Add(ringSelected);

            // The dot becomes fully opaque only while the button is checked.
            var dotSelected = new Style(x => x.Nesting().Class(":checked").Template().OfType<Ellipse>().Name("PART_Dot"));
            dotSelected.Setters.Add(new Setter(Visual.OpacityProperty, 1d));
            theme.Children.Add(dotSelected);

            return theme;
        }
    }
}
