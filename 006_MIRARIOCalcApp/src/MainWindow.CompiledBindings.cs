/*
 * Builds the window's item templates in code rather than markup. Two panel templates lay items out
 * in a horizontal stack, one of them spaced. Four data templates each create a fresh control per
 * item and bind it by property name to that item: radio options, ratio preset chips, label/value
 * summary rows, and warning text. Bindings are resolved by name at runtime, so each bound item
 * type must expose the named properties.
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
using Avalonia.Media.Immutable;
using Avalonia.Styling;

namespace MIRARIO.Calc.App;

public partial class MainWindow
{
    private static FuncTemplate<Panel?> CreateSpacedHorizontalPanelTemplate() =>
        new(() => new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 22
        });

    private static FuncTemplate<Panel?> CreateHorizontalPanelTemplate() =>
        new(() => new StackPanel
        {
            Orientation = Orientation.Horizontal
        });

    private FuncDataTemplate<object> CreateOptionRadioTemplate() =>
        new((_, _) =>
        {
            var radio = new RadioButton
            {
                Theme = this.FindResource("RadioDot") as ControlTheme
            };
            radio.Bind(RadioButton.GroupNameProperty, new Binding("GroupName"));
            radio.Bind(ContentControl.ContentProperty, new Binding("Label"));
            // Two-way mode writes a user's click back into the item's IsSelected, so the item's
            // state follows the selection made in the UI.
            radio.Bind(ToggleButton.IsCheckedProperty, new Binding("IsSelected") { Mode = BindingMode.TwoWay });
            return radio;
        });

    private FuncDataTemplate<object> CreateRatioPresetChipTemplate() =>
        new((_, _) =>
        {
            var chip = new Border();
            chip.Classes.Add("chipSeg");
            // Tag carries the item's Value, so the pressed chip carries its own preset value when
            // the handler receives the event.
            chip.Bind(Control.TagProperty, new Binding("Value"));
            // Direct plus Bubble lets the handler fire whether the press lands on the border
            // itself or bubbles up from the inner text block.
            chip.AddHandler(InputElement.PointerPressedEvent, OnApplyRatioPreset, RoutingStrategies.Direct | RoutingStrategies.Bubble);

            var text = new TextBlock();
            chip.Child = text;
            text.Bind(TextBlock.TextProperty, new Binding("Label"));
            return chip;
        });

    private static FuncDataTemplate<object> CreateSummaryRowTemplate() =>
        new((_, _) =>
        {
            var row = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                Margin = new Thickness(0, 2, 0, 2)
            };

            var label = new TextBlock();
            row.Children.Add(label);
            label.Bind(TextBlock.TextProperty, new Binding("Label"));
            label.FontSize = 12.5;
            // Binding to a resource observable rather than a fixed brush lets the label colour
            // follow later changes to that resource.
            label.Bind(TextBlock.ForegroundProperty, label.GetResourceObservable("TextSecondaryBrush"));
            label.TextTrimming = TextTrimming.CharacterEllipsis;

            var value = new TextBlock();
            row.Children.Add(value);
            Grid.SetColumn(value, 1);
            value.Bind(TextBlock.TextProperty, new Binding("Value"));
            value.FontSize = 12.5;
            value.FontWeight = FontWeight.SemiBold;
            return row;
        });

    private static FuncDataTemplate<object> CreateWarningTemplate() =>
        new((_, _) =>
        {
            var text = new TextBlock();
            // An empty path binds to the item itself, so each warning item is shown as the text.
            text.Bind(TextBlock.TextProperty, new Binding());
            text.FontSize = 11.5;
            text.Foreground = new ImmutableSolidColorBrush(Color.FromUInt32(0xFFB91C1C));
            text.TextWrapping = TextWrapping.Wrap;
            text.Margin = new Thickness(16, 2, 0, 0);
            return text;
        });
}
