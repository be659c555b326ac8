/*
 * Builds, entirely in code, one row of a people list: a round avatar with initials, a title and
 * subtitle stacked beside it, and a date on the right. Content and avatar colours come from
 * bindings, and the secondary text colours come from theme resources.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace MIRARIO.Calc.App
{
    /// <summary>
    /// PeopleMediationWindow
    /// </summary>
    public partial class PeopleMediationWindow : Window
    {
        /// <summary>
        /// Each call creates a fresh control tree. The bindings have no explicit source, so they
        /// resolve against whatever DataContext the returned grid inherits.
        /// </summary>
        private static Control BuildPersonRow()
        {
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("24,*,Auto")
            };

            var avatarBorder = new Border
            {
                Width = 22,
                Height = 22,
                CornerRadius = new CornerRadius(11),
                VerticalAlignment = VerticalAlignment.Center
            };
            avatarBorder.Bind(Border.BackgroundProperty, new Binding("Background"));

            var avatarText = new TextBlock
            {
                FontSize = 11,
                FontWeight = FontWeight.Bold,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            avatarText.Bind(TextBlock.TextProperty, new Binding("Avatar"));
            avatarText.Bind(TextBlock.ForegroundProperty, new Binding("AvatarForeground"));
            avatarBorder.Child = avatarText;
            grid.Children.Add(avatarBorder);

            var textPanel = new StackPanel
            {
                Margin = new Thickness(9, 0, 0, 0)
            };
            // The avatar sets no column and therefore sits in column 0 by default.
            Grid.SetColumn(textPanel, 1);

            var titleText = new TextBlock
            {
                FontSize = 13
            };
            titleText.Bind(TextBlock.TextProperty, new Binding("Title"));
            textPanel.Children.Add(titleText);

            var subtitleText = new TextBlock
            {
                FontSize = 11,
                TextWrapping = TextWrapping.Wrap
            };
            subtitleText.Bind(TextBlock.TextProperty, new Binding("Subtitle"));
            // A resource observable, unlike a fixed brush, updates the colour when the resource
            // changes, for example on a theme switch.
            subtitleText.Bind(TextBlock.ForegroundProperty, subtitleText.GetResourceObservable("TextTertiaryBrush"));
            textPanel.Children.Add(subtitleText);
            grid.Children.Add(textPanel);

            var dateText = new TextBlock
            {
                FontSize = 11.5,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(dateText, 2);
            dateText.Bind(TextBlock.TextProperty, new Binding("Date"));
            dateText.Bind(TextBlock.ForegroundProperty, dateText.GetResourceObservable("TextSecondaryBrush"));
            grid.Children.Add(dateText);

            return grid;
        }
    }
}
