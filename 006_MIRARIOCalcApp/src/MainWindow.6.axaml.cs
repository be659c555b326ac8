/*
 * Builds the window's party-details form in code: a two-column grid with a label on the left and
 * bound editors on the right for name and transport mode, liability, liability percentage and
 * damage. None of the bindings sets a source, so they resolve against the data context the grid
 * inherits once it is placed in the window. The liability, ratio and damage lists turn their
 * view-model collections into chips through the class's panel and chip factory methods. The
 * anonymous link goes around the bindings and calls ViewModel.ToggleAnonymousName directly.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using AvaloniaRichTextBox = Avalonia.Controls.TextBox;
using Avalonia.Threading;
using MIRARIO.Calc.App.Services;
using MIRARIO.Calc.App.ViewModels;
using MIRARIO.Calc.Core.Engine;
using MIRARIO.Calc.Core.Models;
using MIRARIO.Calc.Data;
using MIRARIO.Printing;

namespace MIRARIO.Calc.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// The event arguments are never inspected, so any pointer press on the link, with any button,
    /// toggles the anonymous name.
    /// </summary>
    private void OnAnonymousName(object? sender, PointerPressedEventArgs e) => ViewModel.ToggleAnonymousName();

    private Control BuildPartyForm()
    {
        // Column 0 is fixed at 88 pixels for the labels, and column 1 takes the rest of the width.
        // There are four auto-sized rows, one per field, matching the row numbers passed to
        // CreateFieldLabel.
        var grid = new Grid
        {
            Margin = new Thickness(16, 8, 16, 10),
            ColumnDefinitions = new ColumnDefinitions("88,*"),
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto,Auto"),
            RowSpacing = 8,
            ColumnSpacing = 10
        };
        // The grid gets its own name scope, so names registered below resolve from inside this
        // form and not from the window's scope. Each call creates a fresh scope, so building the
        // form again never registers a duplicate name.
        var scope = new NameScope();
        NameScope.SetNameScope(grid, scope);

        // Row 0: name and mode of transport
        grid.Children.Add(CreateFieldLabel("姓名", 0));

        var nameRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetRow(nameRow, 0);
        Grid.SetColumn(nameRow, 1);

        var nameBox = new TextBox { Width = 150 };
        nameBox.Classes.Add("field");
        // "Name" here is a view-model property path, not the control's Name property.
        nameBox.Bind(TextBox.TextProperty, new Binding("Name", BindingMode.TwoWay));
        nameRow.Children.Add(nameBox);

        var anonymousLink = CreateLink("<< 匿名");
        anonymousLink.PointerPressed += OnAnonymousName;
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
        transportBox.Bind(ItemsControl.ItemsSourceProperty, new Binding("TransportModes"));
        // The combo box shows a selection only when TransportMode holds an item that is also in
        // TransportModes.
        transportBox.Bind(ComboBox.SelectedItemProperty, new Binding("TransportMode", BindingMode.TwoWay));
        nameRow.Children.Add(transportBox);

        grid.Children.Add(nameRow);

        // Row 1: liability
        grid.Children.Add(CreateFieldLabel("事故责任", 1));

        var liabilityList = new ItemsControl
        {
            VerticalAlignment = VerticalAlignment.Center,
            ItemsPanel = new FuncTemplate<Panel?>(CreateLiabilityPanel),
            ItemTemplate = new FuncDataTemplate<ChoiceOption>((option, _) => CreateLiabilityChip(option))
        };
        Grid.SetRow(liabilityList, 1);
        Grid.SetColumn(liabilityList, 1);
        liabilityList.Bind(ItemsControl.ItemsSourceProperty, new Binding("LiabilityOptions"));
        grid.Children.Add(liabilityList);

        // Row 2: liability percentage
        grid.Children.Add(CreateFieldLabel("责任比例", 2));

        var ratioRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetRow(ratioRow, 2);
        Grid.SetColumn(ratioRow, 1);

        var ratioBox = new TextBox
        {
            Width = 58,
            Height = 30,
            TextAlignment = TextAlignment.Right
        };
        ratioBox.Classes.Add("field");
        // The percentage is bound as plain text, so this form does no parsing or range checking of
        // it.
        ratioBox.Bind(TextBox.TextProperty, new Binding("RatioText", BindingMode.TwoWay));
        ratioRow.Children.Add(ratioBox);

        var percentSign = new TextBlock
        {
            Text = "%",
            VerticalAlignment = VerticalAlignment.Center
        };
        percentSign.Classes.Add("hint");
        ratioRow.Children.Add(percentSign);

        ratioRow.Children.Add(CreateLink("<<"));

        var ratioChoices = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 0,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(6, 0, 0, 0)
        };

        var chipGroup = new Border { VerticalAlignment = VerticalAlignment.Center };
        chipGroup.Classes.Add("chipGroup");

        // The negative left margin moves the list one pixel left inside the bordered chip group.
        var ratioList = new ItemsControl
        {
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(-1, 0, 0, 0),
            ItemsPanel = new FuncTemplate<Panel?>(CreateRatioPanel),
            ItemTemplate = new FuncDataTemplate<OptionItem>((option, _) => CreateRatioChip(option))
        };
        ratioList.Bind(ItemsControl.ItemsSourceProperty, new Binding("RatioOptions"));
        chipGroup.Child = ratioList;
        ratioChoices.Children.Add(chipGroup);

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
        // In code-built trees, setting Name alone does not add the check box to the scope created
        // above. Registering it explicitly makes it findable by that name.
        scope.Register("RatioSelfOnlyBox", selfOnlyBox);
        // When CanApplyRatioToSelfOnly is false the box is hidden, but its two-way RatioSelfOnly
        // binding still stays in place.
        selfOnlyBox.Bind(Visual.IsVisibleProperty, new Binding("CanApplyRatioToSelfOnly"));
        selfOnlyBox.Bind(CheckBox.IsCheckedProperty, new Binding("RatioSelfOnly", BindingMode.TwoWay));
        // The tooltip says that when checked, the ratio is deducted only from the party's own loss
        // and is left out of the check that the ratios total 100%.
        ToolTip.SetTip(selfOnlyBox, "例如摩托车乘车人未戴安全头盔，导致本人头部受伤。\n勾选后该比例只抵扣本人损失，不参与「合计 100%」校验。");
        ratioChoices.Children.Add(selfOnlyBox);

        ratioRow.Children.Add(ratioChoices);
        grid.Children.Add(ratioRow);

        // Row 3: damage
        grid.Children.Add(CreateFieldLabel("损害情况", 3));

        var damageList = new ItemsControl
        {
            VerticalAlignment = VerticalAlignment.Center,
            ItemsPanel = new FuncTemplate<Panel?>(CreateDamagePanel),
            ItemTemplate = new FuncDataTemplate<ChoiceOption>((option, _) => CreateDamageChip(option))
        };
        Grid.SetRow(damageList, 3);
        Grid.SetColumn(damageList, 1);
        damageList.Bind(ItemsControl.ItemsSourceProperty, new Binding("DamageOptions"));
        grid.Children.Add(damageList);

        return grid;
    }

    /// <summary>
    /// The row must be one of the grid's four rows (0 to 3), or the label lands outside the defined
    /// layout.
    /// </summary>
    private static TextBlock CreateFieldLabel(string text, int row)
    {
        var label = new TextBlock { Text = text };
        Grid.SetRow(label, row);
        Grid.SetColumn(label, 0);
        label.Classes.Add("fieldLabel");
        return label;
    }

    private TextBlock CreateLink(string text)
    {
        var link = new TextBlock
        {
            Text = text,
            FontSize = 12,
            Cursor = new Cursor(StandardCursorType.Hand),
            VerticalAlignment = VerticalAlignment.Center
        };
        // The brush comes from a resource observable on the link itself, so it resolves once the
        // link joins the visual tree. It also updates if the PrimaryBrush resource changes later,
        // for example on a theme switch.
        link.Bind(TextBlock.ForegroundProperty, link.GetResourceObservable("PrimaryBrush"));
        return link;
    }
}
