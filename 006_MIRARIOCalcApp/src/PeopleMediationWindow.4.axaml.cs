using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Threading;
using MIRARIO.Calc.App.UI.People;
using MIRARIO.Calc.Contracts;
using MIRARIO.Calc.Core;
using MIRARIO.Calc.Data;

namespace MIRARIO.Calc.App;

/// <summary>
/// People, Mediation and Absence: record rows plus section chips that switch which area shows.
/// </summary>
public partial class PeopleMediationWindow : Window
{
    /// <summary>A record row: fixed columns either side of one stretching column, the amount right-most.</summary>
    private static Grid BuildRecordRow()
    {
        var row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("52,*,66,56,68,96"),
            Margin = new Thickness(8, 4, 8, 4),
        };
        row.Children.Add(BuildRowCell(0, "Code"));
        row.Children.Add(BuildRowCell(1, "Person.DisplayName"));
        row.Children.Add(BuildRowCell(2, "Section.DisplayName"));
        row.Children.Add(BuildRowCell(3, "Date"));
        row.Children.Add(BuildRowCell(4, "Status.DisplayName"));
        var amount = BuildRowCell(5, "Amount");
        // The class lets styles pick out the amount cell apart from the other cells.
        amount.Classes.Add("amount");
        row.Children.Add(amount);
        return row;
    }

    /// <summary>One text cell of a record row, bound to the given path.</summary>
    private static TextBlock BuildRowCell(int column, string path)
    {
        var cell = new TextBlock { FontSize = 12.5 };
        Grid.SetColumn(cell, column);
        // Paths resolve against each row's DataContext, so dotted paths reach nested members.
        cell.Bind(TextBlock.TextProperty, new Binding(path));
        return cell;
    }

    /// <summary>Layout for the section chips: a wrapping row when not stacked.</summary>
    private static Panel BuildWrapPanel() => new WrapPanel { Orientation = Orientation.Horizontal };

    /// <summary>A section chip: a bordered label with its own tint and tooltip.</summary>
    private static Border BuildSectionChip()
    {
        var chip = new Border { Classes = { "chip" } };
        chip.Bind(Border.BackgroundProperty, new Binding("ChipBackground"));
        chip.Bind(Border.BorderBrushProperty, new Binding("ChipBorderBrush"));
        // ToolTip.Tip is an attached property, so it is bound through the indexer form on the
        // chip.
        chip[!ToolTip.TipProperty] = new Binding("ChipTooltip");
        var label = new TextBlock { FontSize = 11 };
        label.Bind(TextBlock.TextProperty, new Binding("ChipLabel"));
        label.Bind(TextBlock.ForegroundProperty, new Binding("ChipForeground"));
        chip.Child = label;
        return chip;
    }

    /// <summary>Sections stacked ("mobile") on a narrow window.</summary>
    private static Panel BuildStackedPanel() => new StackPanel { Spacing = 9 };
}
