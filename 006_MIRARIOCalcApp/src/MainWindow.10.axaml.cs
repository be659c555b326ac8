/*
 * Builds, in code rather than markup, the Avalonia templates for the window's item lists: an
 * amount-item row, a panel for sum lines and a card for each sum line. An amount row is a
 * four-column grid holding an accent strip, a title, an editable formula cell and an editable
 * amount cell, with thin separators between the columns. The templates only set up layout,
 * bindings and event wiring. Editing, focus, key presses, title double-taps and the generate click
 * are all handled by methods on this window.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using MIRARIO.Calc.Core.ViewModels;

namespace MIRARIO.Calc.App;

public partial class MainWindow : Window
{
    private IDataTemplate CreateAmountItemTemplate()
    {
        // The item argument is ignored: every row binds through its data context. Registering the
        // accent in the template's name scope, not just setting Name, is what lets a lookup by
        // "ItemAccent" on the generated row find it.
        return new FuncDataTemplate<AmountItemViewModel>((_, nameScope) =>
        {
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("2,150,*,120"),
                VerticalAlignment = VerticalAlignment.Stretch
            };

            var accent = new Border
            {
                Name = "ItemAccent",
                CornerRadius = new CornerRadius(0, 3, 3, 0)
            };
            Grid.SetColumn(accent, 0);
            nameScope.Register("ItemAccent", accent);
            grid.Children.Add(accent);

            var title = new TextBlock
            {
                FontSize = 13,
                FontWeight = FontWeight.Medium,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(16, 0, 8, 0),
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            Grid.SetColumn(title, 1);
            title.Bind(TextBlock.TextProperty, new Binding("Title"));
            title.DoubleTapped += OnItemTitleDoubleTapped;
            ToolTip.SetTip(title, "双击读出该行金额（人民币大写语音）");
            grid.Children.Add(title);

            var formula = new TextBox
            {
                Margin = new Thickness(6, 4, 6, 4),
                Padding = new Thickness(0)
            };
            formula.Classes.Add("cell");
            Grid.SetColumn(formula, 2);
            // The binding is TwoWay so that typed text flows back into Formula. Foreground is
            // bound separately so the view model can recolour the formula.
            formula.Bind(TextBox.TextProperty, new Binding("Formula") { Mode = BindingMode.TwoWay });
            formula.Bind(TextBox.ForegroundProperty, new Binding("FormulaForeground"));
            formula.KeyDown += OnCellKeyDown;
            formula.GotFocus += OnCellGotFocus;
            // Both cells share the KeyDown and GotFocus handlers, but each column has its own
            // LostFocus handler.
            formula.LostFocus += OnFormulaLostFocus;
            grid.Children.Add(formula);

            var amount = new TextBox
            {
                Margin = new Thickness(6, 4, 10, 4)
            };
            amount.Classes.Add("cellAmount");
            Grid.SetColumn(amount, 3);
            amount.Bind(TextBox.TextProperty, new Binding("AmountText") { Mode = BindingMode.TwoWay });
            amount.KeyDown += OnCellKeyDown;
            amount.GotFocus += OnCellGotFocus;
            amount.LostFocus += OnAmountLostFocus;
            grid.Children.Add(amount);

            // The separators are added after the cells, so they draw on top of them. Each is 1px
            // wide and left-aligned in its column, giving dividers at the left edge of columns 1
            // to 3 and none before the accent.
            grid.Children.Add(CreateColumnSeparator(1));
            grid.Children.Add(CreateColumnSeparator(2));
            grid.Children.Add(CreateColumnSeparator(3));

            // The 1px bottom border on the outer Border separates consecutive rows.
            return new Border
            {
                BorderBrush = new ImmutableSolidColorBrush(0xFFF1F3F7),
                BorderThickness = new Thickness(0, 0, 0, 1),
                Child = grid
            };
        });
    }

    private static Border CreateColumnSeparator(int column)
    {
        var separator = new Border
        {
            Width = 1,
            HorizontalAlignment = HorizontalAlignment.Left
        };
        Grid.SetColumn(separator, column);
        // The brush follows the "BorderBrushSoft" resource as an observable, so it resolves once
        // the separator is in the tree and updates if the resource changes.
        separator.Bind(Border.BackgroundProperty, separator.GetResourceObservable("BorderBrushSoft"));
        return separator;
    }

    private static ITemplate<Panel?> CreateSumLinesPanelTemplate()
    {
        return new FuncTemplate<Panel?>(() =>
        {
            var panel = new StackPanel();
            // Template priority lets styles or local values override the 10-pixel spacing.
            panel.SetValue(StackPanel.SpacingProperty, 10d, BindingPriority.Template);
            return panel;
        });
    }

    private IDataTemplate CreateSumLineTemplate()
    {
        return new FuncDataTemplate<SumLineViewModel>((_, _) =>
        {
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto")
            };

            var text = new TextBlock
            {
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(text, 0);
            text.Bind(TextBlock.TextProperty, new Binding("DisplayText"));
            grid.Children.Add(text);

            var generate = new Button
            {
                Margin = new Thickness(0),
                Content = "生成"
            };
            generate.Classes.Add("toolItem");
            Grid.SetColumn(generate, 1);
            // The button is enabled only while HasDocument is true.
            generate.Bind(InputElement.IsEnabledProperty, new Binding("HasDocument"));
            // Tag carries ActiveSumLineId, so the sender the shared click handler receives
            // identifies its sum line.
            generate.Bind(Control.TagProperty, new Binding("ActiveSumLineId"));
            generate.Click += OnGenerateDocument;
            grid.Children.Add(generate);

            var card = new Border
            {
                Padding = new Thickness(16),
                Child = grid
            };
            card.Classes.Add("card");
            return card;
        });
    }
}
