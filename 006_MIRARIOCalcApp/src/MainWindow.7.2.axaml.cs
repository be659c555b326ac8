/*
 * Builds, in code rather than markup, one row of the case list: a bordered row whose text, tag
 * visibility and highlight all bind to properties of the row's data context (IsCurrent,
 * CaseNumber, Summary, HitInAgreement, UpdatedAtText). A four-column grid holds the case number,
 * the summary with an optional tag, the update time and an action button that opens a menu.
 * CreateCaseMenuItem builds each menu entry and binds its Tag to the same data context, so one
 * shared click handler can tell which case an entry belongs to.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace MIRARIO.Calc.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Each call builds a new, unshared control tree, so the method can be called once per list
    /// item; every binding resolves against whatever DataContext the returned row receives.
    /// </summary>
    private Control BuildCaseRow()
    {
        var row = new Border();
        row.Classes.Add("caseRow");
        row.BindClass("current", new Binding("IsCurrent"), null);

        // The marker and the column grid share rowGrid's single cell, so the 3-pixel marker
        // overlays the left edge instead of taking layout width.
        var rowGrid = new Grid();
        row.Child = rowGrid;

        var currentMarker = new Border
        {
            Width = 3.0,
            HorizontalAlignment = HorizontalAlignment.Left,
            CornerRadius = new CornerRadius(0.0, 2.0, 2.0, 0.0)
        };
        // Taking the brush from a resource observable makes the marker follow later changes to
        // PrimaryBrush rather than a one-time lookup.
        currentMarker.Bind(Border.BackgroundProperty, currentMarker.GetResourceObservable("PrimaryBrush"));
        currentMarker.Bind(Visual.IsVisibleProperty, new Binding("IsCurrent"));
        rowGrid.Children.Add(currentMarker);

        // The star column gets whatever the fixed columns leave: in a row 800 wide, 800 - 32
        // margin = 768, minus 180 + 132 + 96 = 408, leaves 360 for the summary.
        var columns = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("180,*,132,96"),
            Height = 58.0,
            Margin = new Thickness(16.0, 0.0, 16.0, 0.0),
            VerticalAlignment = VerticalAlignment.Center
        };
        rowGrid.Children.Add(columns);

        var caseNumberText = new TextBlock
        {
            FontSize = 13.5,
            FontFamily = new FontFamily("Consolas, Microsoft YaHei UI"),
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        caseNumberText.Bind(TextBlock.TextProperty, new Binding("CaseNumber"));
        Grid.SetColumn(caseNumberText, 0);
        columns.Children.Add(caseNumberText);

        var summaryPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6.0,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(summaryPanel, 1);
        columns.Children.Add(summaryPanel);

        var summaryText = new TextBlock
        {
            FontSize = 14.0,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        summaryText.Bind(TextBlock.TextProperty, new Binding("Summary"));
        summaryPanel.Children.Add(summaryText);

        var agreementHitTag = new Border();
        agreementHitTag.Classes.Add("tagHit");
        // The tag takes no space unless HitInAgreement is true, so the summary text starts at the
        // same place on every row.
        agreementHitTag.Bind(Visual.IsVisibleProperty, new Binding("HitInAgreement"));
        ToolTip.SetTip(agreementHitTag, "这一行的匹配来自已生成的协议书正文");
        agreementHitTag.Child = new TextBlock
        {
            Text = "协议命中",
            FontSize = 10.5,
            Foreground = new ImmutableSolidColorBrush(0xFF7C3AED)
        };
        summaryPanel.Children.Add(agreementHitTag);

        var timeText = new TextBlock
        {
            FontSize = 12.5,
            VerticalAlignment = VerticalAlignment.Center,
            FontFamily = new FontFamily("Consolas, Cascadia Mono, Microsoft YaHei UI")
        };
        timeText.Classes.Add("hint");
        timeText.Bind(TextBlock.TextProperty, new Binding("UpdatedAtText"));
        Grid.SetColumn(timeText, 2);
        columns.Children.Add(timeText);

        var actionButton = new Button
        {
            Content = "查看 ▾",
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center
        };
        actionButton.Classes.Add("rowAction");
        Grid.SetColumn(actionButton, 3);
        columns.Children.Add(actionButton);

        // Separators split the menu into viewing entries, the recalculation entry and the delete
        // entry.
        var flyout = new MenuFlyout();
        flyout.Items.Add(CreateCaseMenuItem(
            "计算结果",
            "直接打开已保存的结果，可编辑与打印（不重新计算）",
            "menuIcon",
            "M6 3h12a2 2 0 0 1 2 2v14a2 2 0 0 1-2 2H6a2 2 0 0 1-2-2V5a2 2 0 0 1 2-2z M8 8h8 M8 12h5 M8 16h3",
            OnCaseShowResult));
        flyout.Items.Add(CreateCaseMenuItem(
            "人民调解",
            "在软件内打开该案件已生成的《人民调解协议书》，可打印",
            "menuIcon",
            "M5 4h14v11l-4 5H5z M15 20v-5h4 M9 9h6 M9 13h4",
            OnCaseShowMediation));
        flyout.Items.Add(new Separator());
        flyout.Items.Add(CreateCaseMenuItem(
            "更新核算",
            "在当事人模块载入该案件继续核算",
            "menuIcon",
            "M4 12a8 8 0 0 1 13.7-5.6L20 9 M20 4v5h-5 M20 12a8 8 0 0 1-13.7 5.6L4 15 M4 20v-5h5",
            OnCaseRecalculate));
        flyout.Items.Add(new Separator());
        flyout.Items.Add(CreateCaseMenuItem(
            "删除记录",
            "删除该案件记录（已生成的文书文件保留在磁盘上）",
            "menuIconDanger",
            "M4 7h16 M9 7V4h6v3 M6.5 7l1 13h9l1-13 M10 11.5v5.5 M14 11.5v5.5",
            OnCaseDelete));
        actionButton.Flyout = flyout;

        return row;
    }

    private static MenuItem CreateCaseMenuItem(
        string header,
        string tip,
        string iconClass,
        string iconData,
        EventHandler<RoutedEventArgs> onClick)
    {
        var item = new MenuItem { Header = header };
        // An empty Binding targets the DataContext itself, placing the whole case record in Tag,
        // where a handler can read it from the clicked item.
        item.Bind(Control.TagProperty, new Binding());
        // Each row adds its own subscription to the window's handler.
        item.Click += onClick;
        ToolTip.SetTip(item, tip);

        var icon = new Avalonia.Controls.Shapes.Path();
        // The class picks the icon styling; the delete entry passes menuIconDanger, the others
        // menuIcon.
        icon.Classes.Add(iconClass);
        // The path string is parsed while the row is built, so a malformed string throws here
        // rather than when the menu opens.
        icon.Data = Geometry.Parse(iconData);
        item.Icon = icon;

        return item;
    }
}
