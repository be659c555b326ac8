/*
 * Builds in code, not markup, the view for one party in the mediation window: a tab strip over a
 * card of input fields, with nearly every value bound by name to a PeopleMediationInfo data
 * context. The tab and the optional toggle bind their Tag to the whole context, so the two
 * handlers get the party back from the sender without holding any reference to it. A press on the
 * tab calls Focus with that party. The toggle flips OptionalsExpanded, which the optional panel's
 * visibility is bound to. Field, FieldBox and WithResource are small helpers that place a labelled
 * input in a grid column, make a two-way bound text box, and bind a property to a named resource.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace MIRARIO.Calc.App;

public partial class PeopleMediationWindow : Window
{
    private void OnPartyTabPressed(object? sender, PointerPressedEventArgs e)
    {
        // Tag holds the data context through a path-less Binding, so this match recovers the
        // party. A sender that is not a Control, or whose Tag is some other type, is ignored.
        if (sender is Control { Tag: Models.PeopleMediationInfo info })
            Focus(info);
    }

    private void OnToggleOptional(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (sender is Control { Tag: Models.PeopleMediationInfo info })
        {
            // The optional panel's IsVisible is bound to this flag, so flipping it shows or hides
            // the age, ethnicity, ID and note row.
            info.OptionalsExpanded = !info.OptionalsExpanded;
            // Focus is sent to "OptAge" only when the panel opens. Collapsing it leaves focus
            // where it is.
            if (info.OptionalsExpanded)
                Q(() => Focus(info, "OptAge"), 0);
        }
    }

    private Control BuildPartyItem()
    {
        var root = new StackPanel();

        // Tab strip: party tab on the left, status and optional toggle on the right
        var tabStrip = new Panel { ZIndex = 2, Margin = new Thickness(0, 0, 0, -1) };
        // The three columns Auto,*,Auto put the tab on the left and the status on the right. The
        // stretching middle column stays empty.
        var header = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            VerticalAlignment = VerticalAlignment.Bottom
        };

        // Background, border and title colours come from the party, so each tab can look active or
        // inactive on its own.
        var tab = new Border
        {
            Classes = { "partyTab" },
            [!Border.BackgroundProperty] = new Binding("TabBackground"),
            [!Border.BorderBrushProperty] = new Binding("TabBorderBrush"),
            [!Control.TagProperty] = new Binding()
        };
        Grid.SetColumn(tab, 0);
        // Bubble routing is included so that presses landing on the inner TextBlock or accent bar
        // still reach this handler.
        tab.AddHandler(InputElement.PointerPressedEvent, OnPartyTabPressed, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        ToolTip.SetTip(tab, "点这里激活该方，并把光标送进姓名");
        tab.Child = new Panel
        {
            Children =
            {
                new Border
                {
                    // This 2-pixel accent bar appears only while IsActive is true. Its -16 side
                    // margins make it extend 16 pixels past the panel on each side.
                    Height = 2,
                    Background = new ImmutableSolidColorBrush(Color.FromUInt32(0xFF2563EB)),
                    [!Visual.IsVisibleProperty] = new Binding("IsActive"),
                    VerticalAlignment = VerticalAlignment.Top,
                    Margin = new Thickness(-16, 0, -16, 0),
                    CornerRadius = new CornerRadius(8, 8, 0, 0)
                },
                new TextBlock
                {
                    [!TextBlock.TextProperty] = new Binding("TabTitle"),
                    FontSize = 12.5,
                    FontWeight = FontWeight.SemiBold,
                    VerticalAlignment = VerticalAlignment.Center,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    [!TextBlock.ForegroundProperty] = new Binding("TabForeground")
                }
            }
        };
        header.Children.Add(tab);

        var status = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 9,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 0, 5)
        };
        Grid.SetColumn(status, 2);
        // The foreground follows the "TextSecondaryBrush" resource through WithResource instead of
        // a fixed colour, so it updates when the resource changes.
        status.Children.Add(WithResource(new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("Summary"),
            FontSize = 11.5
        }, TextBlock.ForegroundProperty, "TextSecondaryBrush"));
        // A 1×11 vertical divider between the summary and the required-field status.
        status.Children.Add(WithResource(new Border { Width = 1, Height = 11 }, Border.BackgroundProperty, "BorderBrushStrong"));
        status.Children.Add(new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 4,
            Children =
            {
                new TextBlock
                {
                    // The "必填" label is fixed text, but both it and the status text use
                    // RequiredBrush, so they change colour together.
                    Text = "必填",
                    FontSize = 11.5,
                    [!TextBlock.ForegroundProperty] = new Binding("RequiredBrush")
                },
                new TextBlock
                {
                    [!TextBlock.TextProperty] = new Binding("RequiredStatus"),
                    FontSize = 11.5,
                    FontWeight = FontWeight.SemiBold,
                    [!TextBlock.ForegroundProperty] = new Binding("RequiredBrush")
                }
            }
        });
        status.Children.Add(WithResource(new Border { Width = 1, Height = 11 }, Border.BackgroundProperty, "BorderBrushStrong"));
        // The toggle uses the same Tag trick as the tab so OnToggleOptional can find its party.
        // Its caption comes from OptionalToggleText.
        var toggle = new Button
        {
            Classes = { "actionText" },
            [!Control.TagProperty] = new Binding(),
            [!ContentControl.ContentProperty] = new Binding("OptionalToggleText")
        };
        toggle.AddHandler(Button.ClickEvent, OnToggleOptional, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        status.Children.Add(toggle);
        header.Children.Add(status);

        tabStrip.Children.Add(header);
        // The strip's ZIndex of 2 and its -1 bottom margin make it overlap the card below by one
        // pixel and draw on top of it.
        root.Children.Add(tabStrip);

        // Party card
        var body = new StackPanel { Spacing = 8 };

        // Columns 1 and 3 are 10-pixel gaps, so fields go in columns 0, 2 and 4. In a 760-pixel
        // row, the name column gets 760 − 370 = 390 pixels.
        var firstRow = new Grid { ColumnDefinitions = new ColumnDefinitions("*,10,200,10,150") };
        firstRow.Children.Add(Field(0, "姓名 *", FieldBox("Name")));
        firstRow.Children.Add(Field(2, "性别 *", new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 16,
            Height = 30,
            VerticalAlignment = VerticalAlignment.Center,
            Children =
            {
                new RadioButton
                {
                    // GroupName is bound, not fixed, so each party can supply its own group. Radio
                    // buttons that share a name are mutually exclusive, even across parties.
                    Classes = { "gender" },
                    Content = "男",
                    [!RadioButton.GroupNameProperty] = new Binding("GenderGroup"),
                    [!RadioButton.IsCheckedProperty] = new Binding("IsMale") { Mode = BindingMode.TwoWay }
                },
                new RadioButton
                {
                    Classes = { "gender" },
                    Content = "女",
                    [!RadioButton.GroupNameProperty] = new Binding("GenderGroup"),
                    [!RadioButton.IsCheckedProperty] = new Binding("IsFemale") { Mode = BindingMode.TwoWay }
                }
            }
        }));
        // Dates show as yyyy-MM-dd, and SelectedDate is written back to BirthDate.
        firstRow.Children.Add(Field(4, "出生日期 *", new CalendarDatePicker
        {
            Classes = { "field" },
            SelectedDateFormat = CalendarDatePickerFormat.Custom,
            CustomDateFormatString = "yyyy-MM-dd",
            PlaceholderText = "选择日期",
            [!CalendarDatePicker.SelectedDateProperty] = new Binding("BirthDate") { Mode = BindingMode.TwoWay }
        }));
        body.Children.Add(firstRow);

        var secondRow = new Grid { ColumnDefinitions = new ColumnDefinitions("*,10,200,10,150") };
        secondRow.Children.Add(Field(0, "住址 *", FieldBox("Address")));
        secondRow.Children.Add(Field(2, "联系电话 *", FieldBox("Phone")));
        secondRow.Children.Add(Field(4, "代理人", FieldBox("Agent", "没有可留空")));
        body.Children.Add(secondRow);

        var optionals = new StackPanel
        {
            Spacing = 7,
            [!Visual.IsVisibleProperty] = new Binding("OptionalsExpanded")
        };
        optionals.Children.Add(WithResource(new Border
        {
            Height = 1,
            BorderThickness = new Thickness(0),
            Opacity = 0.6
        }, Border.BackgroundProperty, "BorderBrushStrong"));
        optionals.Children.Add(new TextBlock { Classes = { "hint" }, Text = "选填信息 · 只影响文书的当事人表述，不影响金额" });

        // The star weights 0.8, 1, 1.2 and 1 add up to 4 and share what is left after three
        // 9-pixel gaps. For 427 pixels, that leaves 400, split as 80, 100, 120 and 100.
        var optionalRow = new Grid { ColumnDefinitions = new ColumnDefinitions("0.8*,9,*,9,1.2*,9,*") };
        // Age is read-only and shown from AgeText. Its background follows the "SubtleBrush"
        // resource to mark it as not editable.
        optionalRow.Children.Add(Field(0, "年龄", WithResource(new TextBox
        {
            Classes = { "field" },
            IsReadOnly = true,
            [!TextBox.TextProperty] = new Binding("AgeText")
        }, TextBox.BackgroundProperty, "SubtleBrush")));
        // The box is editable and Text is two-way, so typed text not in EthnicityOptions still
        // reaches Ethnicity.
        optionalRow.Children.Add(Field(2, "民族", new ComboBox
        {
            Classes = { "field" },
            IsEditable = true,
            [!ItemsControl.ItemsSourceProperty] = new Binding("EthnicityOptions"),
            [!ComboBox.TextProperty] = new Binding("Ethnicity") { Mode = BindingMode.TwoWay },
            PlaceholderText = "可搜索，如：汉族"
        }));
        optionalRow.Children.Add(Field(4, "身份证号", FieldBox("IdNumber", "18 位可自动带出生日期与性别")));
        optionalRow.Children.Add(Field(6, "其他", FieldBox("OtherNote", "如：听力障碍")));
        optionals.Children.Add(optionalRow);
        body.Children.Add(optionals);

        root.Children.Add(new Border { Classes = { "party" }, Child = body });

        return root;
    }

    /// <summary>
    /// Stacks a label above the input and sets the Grid column on the wrapper. The column only
    /// takes effect when the wrapper is added to a Grid.
    /// </summary>
    private static StackPanel Field(int column, string label, Control input)
    {
        var field = new StackPanel
        {
            Spacing = 0,
            Children =
            {
                new TextBlock { Classes = { "fieldLabel" }, Text = label },
                input
            }
        };
        Grid.SetColumn(field, column);
        return field;
    }

    /// <summary>
    /// A two-way binding on the given path. A null placeholder shows no hint.
    /// </summary>
    private static TextBox FieldBox(string path, string? placeholder = null) => new TextBox
    {
        Classes = { "field" },
        [!TextBox.TextProperty] = new Binding(path) { Mode = BindingMode.TwoWay },
        PlaceholderText = placeholder
    };

    private static T WithResource<T>(T control, AvaloniaProperty property, string key) where T : Control
    {
        // GetResourceObservable looks up the key from this control and pushes new values when the
        // resource changes. The same control is returned so the call can be used inline in an
        // initializer.
        control.Bind(property, control.GetResourceObservable(key));
        return control;
    }
}
