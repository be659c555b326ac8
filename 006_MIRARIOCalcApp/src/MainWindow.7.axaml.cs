/*
 * Builds the row, panel and card templates in code rather than markup. Each row is a bordered
 * four-column grid with an accent strip, a title, a formula box and an amount box. These controls
 * bind to the row's data context and pass double-tap, key and focus events to handlers elsewhere
 * in MainWindow. The generate card binds its caption, button state and button Tag to its item, so
 * one click handler can serve every card.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace MIRARIO.Calc.App;

public partial class MainWindow : Window
{
    // ------------------------------------------------------------
    // 模板：计算项行 / 列表面板 / 生成单据卡片
    // ------------------------------------------------------------

    private IDataTemplate CreateItemRowTemplate()
        => new FuncDataTemplate<object>((_, scope) => BuildItemRow(scope));

    /// <summary>
    /// Each call returns a new StackPanel, so the calculation rows stack vertically with 10 units
    /// between them.
    /// </summary>
    private static ITemplate<Panel?> CreateItemsPanelTemplate()
        => new FuncTemplate<Panel?>(() => new StackPanel { Spacing = 10 });

    /// <summary>
    /// Both template arguments are discarded, so the card gets its values only through bindings on
    /// its data context.
    /// </summary>
    private IDataTemplate CreateGenerateCardTemplate()
        => new FuncDataTemplate<object>((_, _) => BuildGenerateCard());

    private Control BuildItemRow(INameScope scope)
    {
        var root = new Border
        {
            BorderBrush = new ImmutableSolidColorBrush(0xFFF1F3F7),
            BorderThickness = new Thickness(0, 0, 0, 1)
        };

        // Column layout "2,150,*,120": a 2-pixel accent strip, a 150-pixel title, a formula cell
        // that takes all remaining width, and a 120-pixel amount cell.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("2,150,*,120"),
            VerticalAlignment = VerticalAlignment.Stretch
        };
        root.Child = grid;

        // 左侧强调条
        var accent = new Border
        {
            Name = "ItemAccent",
            CornerRadius = new CornerRadius(0, 3, 3, 0)
        };
        Grid.SetColumn(accent, 0);
        // Registering the strip in the template's name scope lets it be found by the name
        // "ItemAccent" within each generated row.
        scope.Register("ItemAccent", accent);
        grid.Children.Add(accent);

        // 标题：双击读出金额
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

        // 公式单元格
        var formula = new TextBox
        {
            Margin = new Thickness(6, 4, 6, 4),
            Padding = new Thickness(0)
        };
        formula.Classes.Add("cell");
        Grid.SetColumn(formula, 2);
        // Two-way binding writes edits back to Formula, and the text colour follows
        // FormulaForeground.
        formula.Bind(TextBox.TextProperty, new Binding("Formula") { Mode = BindingMode.TwoWay });
        formula.Bind(TextBox.ForegroundProperty, new Binding("FormulaForeground"));
        // The formula and amount cells share the key-down and got-focus handlers and differ only
        // in their lost-focus handler.
        formula.KeyDown += OnCellKeyDown;
        formula.GotFocus += OnCellGotFocus;
        formula.LostFocus += OnFormulaLostFocus;
        grid.Children.Add(formula);

        // 金额单元格
        var amount = new TextBox
        {
            Margin = new Thickness(6, 4, 10, 4)
        };
        amount.Classes.Add("cellAmount");
        Grid.SetColumn(amount, 3);
        amount.Bind(TextBox.TextProperty, new Binding("Amount") { Mode = BindingMode.TwoWay });
        amount.KeyDown += OnCellKeyDown;
        amount.GotFocus += OnCellGotFocus;
        amount.LostFocus += OnAmountLostFocus;
        grid.Children.Add(amount);

        // 列分隔线
        grid.Children.Add(CreateColumnSeparator(1));
        grid.Children.Add(CreateColumnSeparator(2));
        grid.Children.Add(CreateColumnSeparator(3));

        return root;
    }

    private static Border CreateColumnSeparator(int column)
    {
        var separator = new Border
        {
            Width = 1,
            HorizontalAlignment = HorizontalAlignment.Left
        };
        Grid.SetColumn(separator, column);
        // A resource observable, unlike a one-time lookup, updates the background whenever
        // BorderBrushSoft resolves or changes.
        separator.Bind(Border.BackgroundProperty, separator.GetResourceObservable("BorderBrushSoft"));
        return separator;
    }

    private Control BuildGenerateCard()
    {
        var card = new Border
        {
            Padding = new Thickness(16)
        };
        card.Classes.Add("card");

        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto")
        };
        card.Child = grid;

        var caption = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(caption, 0);
        caption.Bind(TextBlock.TextProperty, new Binding("Title"));
        grid.Children.Add(caption);

        var generate = new Button
        {
            Margin = new Thickness(0),
            Content = "生成"
        };
        generate.Classes.Add("toolItem");
        Grid.SetColumn(generate, 1);
        // The button is enabled only while the item's CanGenerate is true.
        generate.Bind(Button.IsEnabledProperty, new Binding("CanGenerate"));
        // Tag carries the item's Code, so OnGenerateDocument can tell from the sender which
        // document to generate.
        generate.Bind(Button.TagProperty, new Binding("Code"));
        generate.Click += OnGenerateDocument;
        grid.Children.Add(generate);

        return card;
    }
}
