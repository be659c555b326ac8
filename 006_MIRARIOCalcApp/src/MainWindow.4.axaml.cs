/*
 * Builds, in code, the control for one row of the case list and its per-row action menu. Every
 * binding has a relative path, so one builder serves any row: whatever data object becomes the
 * row's data context supplies the current flag, time, parties, protocol-hit flag and amount. The
 * four menu entries share one helper, which ties each item to that same data object so the click
 * handlers can tell which case was chosen.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace MIRARIO.Calc.App;

public partial class MainWindow : Window
{
        // 案件列表中的一行：当前标记、记录时间、当事人、协议命中标签、金额与「查看」菜单
        Control BuildCaseRow()
        {
            var row = new Border();
            row.Classes.Add("caseRow");
            // Toggles the "current" style class on and off as IsCurrent changes, so row styles can
            // react without code.
            row.BindClass("current", new Binding("IsCurrent"), null!);

            // A single-cell grid stacks its children, so the accent strip and the column grid
            // overlap instead of sitting side by side.
            var layers = new Grid();
            row.Child = layers;

            // A 3-pixel strip pinned to the left edge, rounded only on its right corners so it
            // sits flush against the row's left side.
            var accent = new Border
            {
                Width = 3,
                HorizontalAlignment = HorizontalAlignment.Left,
                CornerRadius = new CornerRadius(0, 2, 2, 0)
            };
            // Binding to the resource observable lets the strip follow the "PrimaryBrush" resource
            // if it changes, rather than copying its value once.
            accent.Bind(Border.BackgroundProperty, accent.GetResourceObservable("PrimaryBrush"));
            accent.Bind(Visual.IsVisibleProperty, new Binding("IsCurrent"));
            layers.Children.Add(accent);

            // Time, amount and button columns have fixed widths (180, 132, 96), so rows line up,
            // and the parties column takes whatever width is left.
            var columns = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("180,*,132,96"),
                Height = 58,
                Margin = new Thickness(16, 0, 16, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            layers.Children.Add(columns);

            // Trimming with an ellipsis keeps long text inside the 180-pixel column.
            var recordedAt = new TextBlock
            {
                FontSize = 13.5,
                FontFamily = new FontFamily("Consolas, Microsoft YaHei UI"),
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            Grid.SetColumn(recordedAt, 0);
            recordedAt.Bind(TextBlock.TextProperty, new Binding("RecordedAt"));
            columns.Children.Add(recordedAt);

            // The horizontal panel places the protocol-hit tag right after the parties text.
            var partiesPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(partiesPanel, 1);
            columns.Children.Add(partiesPanel);

            var parties = new TextBlock
            {
                FontSize = 14,
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            parties.Bind(TextBlock.TextProperty, new Binding("Parties"));
            partiesPanel.Children.Add(parties);

            // Shown only when IsProtocolHit is true.
            var protocolHit = new Border();
            protocolHit.Classes.Add("tagHit");
            protocolHit.Bind(Visual.IsVisibleProperty, new Binding("IsProtocolHit"));
            ToolTip.SetTip(protocolHit, "这一行的匹配来自已生成的协议书正文");
            protocolHit.Child = new TextBlock
            {
                Text = "协议命中",
                FontSize = 10.5,
                Foreground = new ImmutableSolidColorBrush(0xFF7C3AED)
            };
            partiesPanel.Children.Add(protocolHit);

            var amount = new TextBlock
            {
                FontSize = 12.5,
                VerticalAlignment = VerticalAlignment.Center,
                FontFamily = new FontFamily("Consolas, Cascadia Mono, Microsoft YaHei UI")
            };
            Grid.SetColumn(amount, 2);
            amount.Bind(TextBlock.TextProperty, new Binding("Amount"));
            amount.Classes.Add("hint");
            columns.Children.Add(amount);

            // The button only opens the flyout; the actual actions are the menu items below.
            var actions = new Button
            {
                Content = "查看 ▾",
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(actions, 3);
            actions.Classes.Add("rowAction");
            columns.Children.Add(actions);

            // Each row gets its own flyout and items, so every call to this method builds a new
            // menu.
            var menu = new MenuFlyout();
            menu.Items.Add(CaseMenuItem("计算结果",
                "直接打开已保存的结果，可编辑与打印（不重新计算）",
                "menuIcon",
                "M6 3h12a2 2 0 0 1 2 2v14a2 2 0 0 1-2 2H6a2 2 0 0 1-2-2V5a2 2 0 0 1 2-2z M8 8h8 M8 12h5 M8 16h3",
                OnCaseShowResult));
            menu.Items.Add(CaseMenuItem("人民调解",
                "在软件内打开该案件已生成的《人民调解协议书》，可打印",
                "menuIcon",
                "M5 4h14v11l-4 5H5z M15 20v-5h4 M9 9h6 M9 13h4",
                OnCaseShowMediation));
            // Separators split the menu into view, recalculate and delete groups.
            menu.Items.Add(new Separator());
            menu.Items.Add(CaseMenuItem("更新核算",
                "在当事人模块载入该案件继续核算",
                "menuIcon",
                "M4 12a8 8 0 0 1 13.7-5.6L20 9 M20 4v5h-5 M20 12a8 8 0 0 1-13.7 5.6L4 15 M4 20v-5h5",
                OnCaseRecalculate));
            menu.Items.Add(new Separator());
            menu.Items.Add(CaseMenuItem("删除记录",
                "删除该案件记录（已生成的文书文件保留在磁盘上）",
                "menuIconDanger",
                "M4 7h16 M9 7V4h6v3 M6.5 7l1 13h9l1-13 M10 11.5v5.5 M14 11.5v5.5",
                OnCaseDelete));
            // Assigning the flyout makes a button click open the menu.
            actions.Flyout = menu;

            return row;
        }

        // 菜单项的 Tag 绑定到该行的数据，点击处理据此定位案件
        static MenuItem CaseMenuItem(string header, string tip, string iconClass, string iconData,
            EventHandler<RoutedEventArgs> onClick)
        {
            var item = new MenuItem { Header = header };
            // A binding with no path binds to the data context itself, so Tag holds the whole row
            // object, not one of its properties.
            item.Bind(Control.TagProperty, new Binding());
            item.Click += onClick;
            ToolTip.SetTip(item, tip);

            // The icon's data string is parsed into path geometry here, each time an item is
            // built, and the class sets how the icon is drawn.
            var icon = new Path { Data = Geometry.Parse(iconData) };
            icon.Classes.Add(iconClass);
            item.Icon = icon;
            return item;
        }
}
