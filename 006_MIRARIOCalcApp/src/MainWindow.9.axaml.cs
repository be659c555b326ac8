/*
 * Builds, in code, the form section for one party's details: name, transport, accident
 * responsibility, responsibility ratio and damage. Every field is a binding path resolved against
 * the DataContext the returned grid inherits from where the caller places it, so nothing is read
 * or written here directly. The owner window is used only for the anonymous-name click handler.
 * The name scope is used only to register the self-only checkbox so it can be found by name later.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using MIRARIO.Calc.App.ViewModels;
using MIRARIO.Calc.Calculation;
using MIRARIO.Calc.Contracts;
using MIRARIO.Calc.Data;
using MIRARIO.Printing;

namespace MIRARIO.Calc.App;

public partial class MainWindow : Window
{
    private partial class PartyLayout
    {
        public static Grid BuildPartyGrid(MainWindow owner, INameScope nameScope)
        {
            // Four auto-height rows, one per field; column 0 is a fixed 88-pixel label column and
            // column 1 takes the remaining width.
            var grid = new Grid
            {
                Margin = new Thickness(16, 8, 16, 10),
                ColumnDefinitions = new ColumnDefinitions("88,1*"),
                RowDefinitions = new RowDefinitions("Auto,Auto,Auto,Auto"),
                RowSpacing = 8,
                ColumnSpacing = 10
            };

            // Local helper that captures the grid and puts a styled label in column 0 of the given
            // row; each of the four rows gets its label through it.
            void AddFieldLabel(string text, int row)
            {
                var label = new TextBlock { Text = text };
                label.Classes.Add("fieldLabel");
                Grid.SetRow(label, row);
                Grid.SetColumn(label, 0);
                grid.Children.Add(label);
            }

            AddFieldLabel("姓名", 0);

            // Row 0's value cell packs four controls left to right: the name box, the anonymous
            // link, the transport label and the transport combo.
            var nameRow = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetRow(nameRow, 0);
            Grid.SetColumn(nameRow, 1);
            grid.Children.Add(nameRow);

            var nameBox = new TextBox { Width = 150 };
            nameBox.Classes.Add("field");
            // TwoWay so typing writes back to A.Name on the inherited DataContext, not only
            // displays it.
            nameBox.Bind(TextBox.TextProperty, new Binding("A.Name") { Mode = BindingMode.TwoWay });
            nameRow.Children.Add(nameBox);

            var anonymousLink = new TextBlock
            {
                Text = "<< 匿名",
                FontSize = 12,
                Cursor = new Cursor(StandardCursorType.Hand),
                VerticalAlignment = VerticalAlignment.Center
            };
            // Foreground comes from a resource observable, so it resolves PrimaryBrush from the
            // resources around the control once it is in the tree and follows later changes to
            // that resource.
            anonymousLink.Bind(TextBlock.ForegroundProperty, anonymousLink.GetResourceObservable("PrimaryBrush"));
            // The click is routed to the owner window's OnAnonymousName handler; this is the only
            // use of owner in the method.
            anonymousLink.PointerPressed += owner.OnAnonymousName;
            nameRow.Children.Add(anonymousLink);

            var transportLabel = new TextBlock
            {
                Text = "交通方式",
                Width = 64,
                Margin = new Thickness(18, 0, 0, 0)
            };
            transportLabel.Classes.Add("fieldLabel");
            nameRow.Children.Add(transportLabel);

            var transportBox = new ComboBox
            {
                Width = 176,
                Height = 32,
                FontSize = 12.5,
                VerticalContentAlignment = VerticalAlignment.Center
            };
            transportBox.Bind(ItemsControl.ItemsSourceProperty, new Binding("TransportOptions"));
            // The selected item is two-way bound to A.Transport; the combo shows a selection only
            // when that value matches an item from TransportOptions.
            transportBox.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("A.Transport") { Mode = BindingMode.TwoWay });
            nameRow.Children.Add(transportBox);

            AddFieldLabel("事故责任", 1);

            // The item template ignores its arguments and builds a fresh control per option;
            // Avalonia sets each option as that control's DataContext, so bindings inside it are
            // relative to the ChoiceOption.
            var responsibilityList = new ItemsControl
            {
                VerticalAlignment = VerticalAlignment.Center,
                ItemsPanel = new FuncTemplate<Panel?>(BuildResponsibilityItemsPanel),
                ItemTemplate = new FuncDataTemplate<ChoiceOption>((_, _) => BuildResponsibilityItem())
            };
            responsibilityList.Bind(ItemsControl.ItemsSourceProperty, new Binding("ResponsibilityOptions"));
            Grid.SetRow(responsibilityList, 1);
            Grid.SetColumn(responsibilityList, 1);
            grid.Children.Add(responsibilityList);

            AddFieldLabel("责任比例", 2);

            var ratioRow = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetRow(ratioRow, 2);
            Grid.SetColumn(ratioRow, 1);
            grid.Children.Add(ratioRow);

            var ratioBox = new TextBox
            {
                Width = 58,
                Height = 30,
                TextAlignment = TextAlignment.Right
            };
            ratioBox.Classes.Add("field");
            // The ratio is bound as text, so parsing and validating the percentage happen behind
            // A.RatioText, not in this control.
            ratioBox.Bind(TextBox.TextProperty, new Binding("A.RatioText") { Mode = BindingMode.TwoWay });
            ratioRow.Children.Add(ratioBox);

            var percentHint = new TextBlock
            {
                Text = "%",
                VerticalAlignment = VerticalAlignment.Center
            };
            percentHint.Classes.Add("hint");
            ratioRow.Children.Add(percentHint);

            var ratioToggle = new TextBlock
            {
                Text = "<<",
                FontSize = 12,
                Cursor = new Cursor(StandardCursorType.Hand),
                VerticalAlignment = VerticalAlignment.Center
            };
            ratioToggle.Bind(TextBlock.ForegroundProperty, ratioToggle.GetResourceObservable("PrimaryBrush"));
            ratioRow.Children.Add(ratioToggle);

            // Holds the party chip group and the self-only checkbox, placed after the ratio box,
            // percent hint and toggle.
            var extraRatioOptions = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 0,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(6, 0, 0, 0)
            };
            ratioRow.Children.Add(extraRatioOptions);

            var chipGroup = new Border { VerticalAlignment = VerticalAlignment.Center };
            chipGroup.Classes.Add("chipGroup");
            extraRatioOptions.Children.Add(chipGroup);

            // Same per-item template pattern as the responsibility list, with OptionItem items
            // taken from SelfPartyOptions.
            var selfPartyList = new ItemsControl
            {
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(-1, 0, 0, 0),
                ItemsPanel = new FuncTemplate<Panel?>(BuildSelfPartyItemsPanel),
                ItemTemplate = new FuncDataTemplate<OptionItem>((_, _) => BuildSelfPartyItem())
            };
            selfPartyList.Bind(ItemsControl.ItemsSourceProperty, new Binding("SelfPartyOptions"));
            chipGroup.Child = selfPartyList;

            var selfOnlyBox = new CheckBox
            {
                Name = "RatioSelfOnlyBox",
                Content = "仅针对自身的损失",
                MinWidth = 120,
                Margin = new Thickness(10, 0, 0, 0),
                FontSize = 12,
                MinHeight = 0,
                VerticalAlignment = VerticalAlignment.Center
            };
            // Setting Name on a control built in code does not add it to a name scope; registering
            // it here lets name lookups for RatioSelfOnlyBox in that scope find it.
            nameScope.Register("RatioSelfOnlyBox", selfOnlyBox);
            // Visibility and checked state both come from A.SelfOnlyInjury; hiding the box does
            // not break the IsChecked binding.
            selfOnlyBox.Bind(Visual.IsVisibleProperty, new Binding("A.SelfOnlyInjury.IsOptionVisible"));
            selfOnlyBox.Bind(ToggleButton.IsCheckedProperty, new Binding("A.SelfOnlyInjury.IsChecked") { Mode = BindingMode.TwoWay });
            // The tooltip explains that, when checked, the ratio only offsets this party's own
            // loss and is excluded from the 100% total check.
            ToolTip.SetTip(selfOnlyBox, "例如摩托车乘车人未戴安全头盔，导致本人头部受伤。\n勾选后该比例只抵扣本人损失，不参与「合计 100%」校验。");
            extraRatioOptions.Children.Add(selfOnlyBox);

            AddFieldLabel("损害情况", 3);

            // Same per-item template pattern as the responsibility list, fed from DamageOptions.
            var damageList = new ItemsControl
            {
                VerticalAlignment = VerticalAlignment.Center,
                ItemsPanel = new FuncTemplate<Panel?>(BuildDamageItemsPanel),
                ItemTemplate = new FuncDataTemplate<ChoiceOption>((_, _) => BuildDamageItem())
            };
            damageList.Bind(ItemsControl.ItemsSourceProperty, new Binding("DamageOptions"));
            Grid.SetRow(damageList, 3);
            Grid.SetColumn(damageList, 1);
            grid.Children.Add(damageList);

            // No DataContext is set on the grid, so all the bindings above resolve once the caller
            // adds it under a control that carries the view model.
            return grid;
        }
    }
}
