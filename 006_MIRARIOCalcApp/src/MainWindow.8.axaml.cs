/*
 * Builds two progress-area controls: a horizontal stack panel and a text block bound to
 * ProgressDisplay.
 */
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;

namespace MIRARIO.Calc.App;

public partial class MainWindow : Window
{
    private static StackPanel CreateProgressItemsPanel()
    {
        var panel = new StackPanel();
        // Template priority lets a later local value still override this orientation.
        panel.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal, BindingPriority.Template);
        return panel;
    }

    private static TextBlock CreateProgressText()
    {
        var text = new TextBlock();
        // The path resolves against the text block's DataContext.
        text.Bind(TextBlock.TextProperty, new Binding("ProgressDisplay"));
        text.FontSize = 12.5;
        return text;
    }
}
