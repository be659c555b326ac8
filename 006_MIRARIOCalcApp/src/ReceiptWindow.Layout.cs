/*
 * Builds the whole receipt-registration window in code. InitializeComponent sets the window
 * chrome, calls AddStyles, then assembles the title bar, the toolbar, a scrolling form of four
 * cards beside a 520-wide paper preview, and the footer. Every control reached by name is created
 * through the local Named helper, which registers it in one NameScope; after the tree is built,
 * the scope is attached, completed, and each field is read back from it. FieldBox text boxes and
 * the conclusion radios get their change handlers as they are built, and the static helpers at the
 * end create small styled pieces and bind brushes to resource keys.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
using MIRARIO.Calc.App.Controls;
using MIRARIO.Printing;
using MIRARIO.Calc.App.Services;
using MIRARIO.Calc.Rendering;
using QRCoder;
using Ellipse = Avalonia.Controls.Shapes.Ellipse;

namespace MIRARIO.Calc.App;

public partial class ReceiptWindow : Window
{
    // Controls built by InitializeComponent below (ReceiptWindow.cs uses them as fields).
    private TextBlock NumberBadge = null!;
    /// <summary>
    /// These fields hold the instances registered in the name scope. They are assigned with a
    /// null-forgiving Find only after scope.Complete, so reading one before InitializeComponent has
    /// run gives null.
    /// </summary>
    private TextBlock CaseBadge = null!;
    private TextBlock StateText = null!;
    private TextBlock MissingText = null!;
    private Button WebPrintButton = null!;
    private Button SaveButton = null!;
    private CalendarDatePicker AccidentDatePicker = null!;
    private TextBox AccidentClockBox = null!;
    private TextBox AccidentPlaceBox = null!;
    private TextBox CategoryBox = null!;
    private TextBox NumberBox = null!;
    private CalendarDatePicker AcceptDatePicker = null!;
    private TextBox UnitBox = null!;
    private TextBox HandlerBox = null!;
    private PartyEditorSection PartyEditor = null!;
    private TextBlock FactsStateBadge = null!;
    private Border FactsStateChip = null!;
    private TextBox FactsBox = null!;
    private TextBlock FactsCountHint = null!;
    private TextBox OpinionBox = null!;
    /// <summary>
    /// Built with IsVisible false, so the reason and notify fields stay hidden until a conclusion
    /// handler shows them.
    /// </summary>
    private Grid ConclusionExtra = null!;
    private TextBox ReasonBox = null!;
    private CalendarDatePicker NotifyDatePicker = null!;
    private TextBox NotifyTextBox = null!;
    private RadioButton ConclAccept = null!;
    private RadioButton ConclRefuse = null!;
    private RadioButton ConclFailed = null!;
    private TextBlock PaperCountText = null!;
    /// <summary>
    /// Fixed at a height of 735 with ClipToBounds, and PaperImage uses Stretch.Uniform, so the
    /// rendered page is scaled to fit the sheet rather than growing the preview.
    /// </summary>
    private Border PaperSheet = null!;
    private Image PaperImage = null!;
    private TextBlock PaperHint = null!;
    private TextBlock FooterText = null!;
    private TextBlock FooterNumberText = null!;


    // ---------------- 界面布局 ----------------

    private void InitializeComponent()
    {
        var scope = new NameScope();
        T Named<T>(string name, T control) where T : Control
        {
            control.Name = name;
            scope.Register(name, control);
            return control;
        }
        TextBox FieldBox(string name, string? placeholder = null)
        {
            var box = Named(name, new TextBox { Classes = { "field" }, PlaceholderText = placeholder });
            box.TextChanged += OnFieldChanged;
            return box;
        }
        RadioButton Conclusion(string name, string text, bool isChecked)
        {
            var radio = Named(name, new RadioButton { Classes = { "concl" }, GroupName = "concl", Content = text });
            if (isChecked) radio.IsChecked = true;
            radio.IsCheckedChanged += OnConclusionChanged;
            return radio;
        }

        Title = "人民调解受理登记表";
        Width = 1120;
        Height = 800;
        MinWidth = 900;
        MinHeight = 560;
        CanResize = true;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        WindowDecorations = WindowDecorations.None;
        TransparencyLevelHint = new[] { WindowTransparencyLevel.Transparent };
        Background = Solid(0x00FFFFFF);
        KeyDown += OnWindowKeyDown;

        AddStyles();

        // 标题栏
        var titleText = new TextBlock
        {
            Text = "人民调解受理登记表", FontSize = 15, FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
        };
        var numberBadge = Named("NumberBadge", new TextBlock { FontSize = 11.5, Text = "" });
        BindResource(numberBadge, TextBlock.ForegroundProperty, "PrimaryBrush");
        var numberBadgeBorder = new Border
        {
            Classes = { "badge" }, Margin = new Thickness(10, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center, Child = numberBadge,
        };
        Grid.SetColumn(numberBadgeBorder, 1);
        var caseBadge = Named("CaseBadge", new TextBlock
        {
            Margin = new Thickness(12, 0, 12, 0), VerticalAlignment = VerticalAlignment.Center,
            FontSize = 12, TextTrimming = TextTrimming.CharacterEllipsis,
        });
        BindResource(caseBadge, TextBlock.ForegroundProperty, "TextTertiaryBrush");
        Grid.SetColumn(caseBadge, 2);
        var closeButton = new Button { Classes = { "captionButton", "closeButton" }, Content = "✕" };
        closeButton.Click += OnClose;
        ToolTip.SetTip(closeButton, "关闭（Esc）");
        Grid.SetColumn(closeButton, 3);
        var titleGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,Auto,*,Auto"),
            VerticalAlignment = VerticalAlignment.Center,
        };
        titleGrid.Children.AddRange(new Control[] { titleText, numberBadgeBorder, caseBadge, closeButton });
        var titleBar = new Border
        {
            Padding = new Thickness(18, 0, 10, 0), BorderThickness = new Thickness(0, 0, 0, 1), Child = titleGrid,
        };
        BindResource(titleBar, Border.BackgroundProperty, "SurfaceBrush");
        BindResource(titleBar, Border.BorderBrushProperty, "BorderBrushSoft");
        titleBar.PointerPressed += OnTitleBarPointerPressed;
        Grid.SetRow(titleBar, 0);

        // 工具栏
        var stateText = Named("StateText", new TextBlock
        {
            FontSize = 12, VerticalAlignment = VerticalAlignment.Center,
            Text = "已按当前案件带入当事人与事故要素",
        });
        BindResource(stateText, TextBlock.ForegroundProperty, "TextSecondaryBrush");
        var statePanel = new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 8, VerticalAlignment = VerticalAlignment.Center,
            Children =
            {
                new Ellipse { Width = 7, Height = 7, Fill = Solid(0xFF22C55E), VerticalAlignment = VerticalAlignment.Center },
                stateText,
                Hint("·"),
                Hint("纸面按纸质样张排版，保存后可直接打印"),
            },
        };
        var missingText = Named("MissingText", new TextBlock
        {
            IsVisible = false, FontSize = 11.5, Foreground = Solid(0xFFE11D48),
            VerticalAlignment = VerticalAlignment.Center, MaxWidth = 320,
            TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(0, 0, 6, 0),
        });
        var copyButton = new Button { Classes = { "action" }, Content = "复制正文" };
        copyButton.Click += OnCopyText;
        ToolTip.SetTip(copyButton, "复制纯文本，可直接粘进 Word/WPS 排版");
        var webPrintButton = Named("WebPrintButton", new Button { Classes = { "action" }, Content = "Web打印" });
        webPrintButton.Click += OnWebPrint;
        ToolTip.SetTip(webPrintButton, "生成 A4 页面并送系统打印（必填齐全才可点）");
        var saveButton = Named("SaveButton", new Button { Classes = { "actionPrimary" }, Content = "保存并打印" });
        saveButton.Click += OnSaveAndPrint;
        ToolTip.SetTip(saveButton, "保存要素与文书 HTML，成功后才送打印");
        var actionPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 8, VerticalAlignment = VerticalAlignment.Center,
            Children = { missingText, copyButton, webPrintButton, saveButton },
        };
        Grid.SetColumn(actionPanel, 1);
        var toolGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            VerticalAlignment = VerticalAlignment.Center,
            Children = { statePanel, actionPanel },
        };
        var toolBar = new Border
        {
            Padding = new Thickness(16, 0, 16, 0), BorderThickness = new Thickness(0, 0, 0, 1), Child = toolGrid,
        };
        BindResource(toolBar, Border.BackgroundProperty, "SurfaceBrush");
        BindResource(toolBar, Border.BorderBrushProperty, "BorderBrushSoft");
        Grid.SetRow(toolBar, 1);

        // 受理要素
        var primaryDot = new Ellipse { Width = 6, Height = 6, VerticalAlignment = VerticalAlignment.Center };
        BindResource(primaryDot, Ellipse.FillProperty, "PrimaryBrush");
        var disputeGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("1.15*,0.65*,2*,0.95*"),
            ColumnSpacing = 9,
            Children =
            {
                FieldColumn(0, "纠纷日期 *", Named("AccidentDatePicker", new CalendarDatePicker { Classes = { "field" } })),
                FieldColumn(1, "时分 *", FieldBox("AccidentClockBox", "17:41")),
                FieldColumn(2, "纠纷地点 *", FieldBox("AccidentPlaceBox")),
                FieldColumn(3, "纠纷类别", FieldBox("CategoryBox")),
            },
        };
        var disputeGroup = new Border
        {
            Classes = { "group" },
            Child = new StackPanel
            {
                Spacing = 7,
                Children =
                {
                    GroupHeader(primaryDot, "纠纷信息", "决定「纠纷简要情况」的第一句"),
                    new Border { Classes = { "groupInner" }, Child = disputeGrid },
                },
            },
        };
        var acceptGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("1.2*,1*,1.4*,0.85*"),
            ColumnSpacing = 9,
            Children =
            {
                FieldColumn(0, "文书编号（可改）", FieldBox("NumberBox", "留空则纸面不出编号行")),
                FieldColumn(1, "受理（接待）时间 *", Named("AcceptDatePicker", new CalendarDatePicker { Classes = { "field" } })),
                FieldColumn(2, "承办单位 *", FieldBox("UnitBox")),
                FieldColumn(3, "承办人", FieldBox("HandlerBox", "打印在意见框右下")),
            },
        };
        var acceptGroup = new Border
        {
            Classes = { "group" },
            Child = new StackPanel
            {
                Spacing = 7,
                Children =
                {
                    GroupHeader(new Ellipse { Width = 6, Height = 6, Fill = Solid(0xFFF59E0B), VerticalAlignment = VerticalAlignment.Center },
                        "受理信息", "写进纸面抬头、接待时间与承办单位"),
                    new Border { Classes = { "groupInner" }, Child = acceptGrid },
                },
            },
        };
        var elementsCard = new Border
        {
            Classes = { "card" }, Padding = new Thickness(14, 12, 14, 12),
            Child = new StackPanel
            {
                Spacing = 9,
                Children = { SectionHeader("受理要素", "带 * 为必填；编号留空则纸面不出编号行"), disputeGroup, acceptGroup },
            },
        };

        // 当事人基本信息
        var partyCard = new Border
        {
            Classes = { "card" }, Padding = new Thickness(14, 12, 14, 12),
            Child = new StackPanel
            {
                Spacing = 8,
                Children =
                {
                    SectionHeader("当事人基本信息", "灰底为案件本体（只读）；联系方式 / 住址可在本表改（不写回案件）"),
                    Named("PartyEditor", new PartyEditorSection()),
                },
            },
        };

        // 纠纷简要情况
        var factsState = Named("FactsStateBadge", new TextBlock { FontSize = 10.5, Text = "自动生成", Foreground = Solid(0xFFB45309) });
        var factsChip = Named("FactsStateChip", new Border
        {
            Margin = new Thickness(8, 0, 0, 0), Padding = new Thickness(7, 1, 7, 1),
            CornerRadius = new CornerRadius(8), Background = Solid(0xFFDCFCE7),
            VerticalAlignment = VerticalAlignment.Center, Child = factsState,
        });
        Grid.SetColumn(factsChip, 1);
        var factsRule = Hint("不允许出现「?」");
        factsRule.Margin = new Thickness(0, 0, 8, 0);
        Grid.SetColumn(factsRule, 3);
        var regenerateButton = new Button { Classes = { "actionText" }, Content = "按要素重新生成" };
        regenerateButton.Click += OnRegenerateFacts;
        Grid.SetColumn(regenerateButton, 4);
        var factsHeader = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,Auto,*,Auto,Auto"),
            Children =
            {
                new TextBlock { Classes = { "sectionTitle" }, Text = "纠纷简要情况" },
                factsChip, factsRule, regenerateButton,
            },
        };
        var factsBox = Named("FactsBox", new TextBox
        {
            FontSize = 12.5, MinHeight = 104, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap,
            Padding = new Thickness(9, 4, 9, 4),
        });
        factsBox.TextChanged += OnFactsChanged;
        var factsCount = Named("FactsCountHint", new TextBlock
        {
            Classes = { "hint" }, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0),
            FontFamily = new FontFamily("Consolas, Microsoft YaHei UI"), Text = "0 字",
        });
        Grid.SetColumn(factsCount, 1);
        var factsFooter = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Children =
            {
                new TextBlock
                {
                    Classes = { "hint" }, TextWrapping = TextWrapping.Wrap,
                    Text = "时间 + 地点 + 当事人 + 损害情况合成；可自由润色，改写后要素变化不会覆盖你的文字。",
                },
                factsCount,
            },
        };
        var factsCard = new Border
        {
            Classes = { "card" }, Padding = new Thickness(14, 12, 14, 12),
            Child = new StackPanel { Spacing = 8, Children = { factsHeader, factsBox, factsFooter } },
        };

        // 承办人意见与处理结果
        var opinionBox = Named("OpinionBox", new TextBox
        {
            FontSize = 12.5, MinHeight = 62, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap,
            Padding = new Thickness(9, 4, 9, 4),
        });
        opinionBox.TextChanged += OnFieldChanged;
        var conclusionExtra = Named("ConclusionExtra", new Grid
        {
            IsVisible = false,
            ColumnDefinitions = new ColumnDefinitions("*,160,*"),
            ColumnSpacing = 9,
            Children =
            {
                FieldColumn(0, "原因（不予受理时打印）", FieldBox("ReasonBox", "如：不属于人民调解受理范围")),
                FieldColumn(1, "告知日期（调解不成时打印）", Named("NotifyDatePicker", new CalendarDatePicker { Classes = { "field" } })),
                FieldColumn(2, "告知事项", FieldBox("NotifyTextBox", "如：可向人民法院提起诉讼")),
            },
        });
        var opinionCard = new Border
        {
            Classes = { "card" }, Padding = new Thickness(14, 12, 14, 12),
            Child = new StackPanel
            {
                Spacing = 8,
                Children =
                {
                    new TextBlock { Classes = { "sectionTitle" }, Text = "承办人意见与处理结果" },
                    new StackPanel { Spacing = 2, Children = { FieldLabel("承办人意见 *"), opinionBox } },
                    new StackPanel
                    {
                        Orientation = Orientation.Horizontal, Spacing = 18, Margin = new Thickness(2, 2, 0, 0),
                        Children =
                        {
                            Conclusion("ConclAccept", "同意受理", true),
                            Conclusion("ConclRefuse", "不予受理", false),
                            Conclusion("ConclFailed", "调解不成", false),
                        },
                    },
                    conclusionExtra,
                },
            },
        };

        var formScroll = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = new StackPanel { Spacing = 10, Children = { elementsCard, partyCard, factsCard, opinionCard } },
        };

        // 纸面预览
        var liveChip = new Border
        {
            Margin = new Thickness(8, 0, 0, 0), Padding = new Thickness(7, 1, 7, 1),
            CornerRadius = new CornerRadius(8), Background = Solid(0xFFDCFCE7),
            VerticalAlignment = VerticalAlignment.Center,
            Child = new TextBlock { Text = "实时联动", FontSize = 10.5, Foreground = Solid(0xFF15803D) },
        };
        Grid.SetColumn(liveChip, 1);
        var paperCount = Named("PaperCountText", new TextBlock
        {
            FontSize = 11, VerticalAlignment = VerticalAlignment.Center,
            FontFamily = new FontFamily("Consolas, Microsoft YaHei UI"),
        });
        BindResource(paperCount, TextBlock.ForegroundProperty, "TextTertiaryBrush");
        Grid.SetColumn(paperCount, 3);
        var previewHeader = new Border
        {
            BorderThickness = new Thickness(0, 0, 0, 1), Padding = new Thickness(12, 0, 12, 0),
            Child = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,Auto,*,Auto"),
                Children =
                {
                    new TextBlock
                    {
                        Text = "纸面预览", FontSize = 12.5, FontWeight = FontWeight.SemiBold,
                        VerticalAlignment = VerticalAlignment.Center,
                    },
                    liveChip, paperCount,
                },
            },
        };
        BindResource(previewHeader, Border.BackgroundProperty, "SurfaceBrush");
        BindResource(previewHeader, Border.BorderBrushProperty, "BorderBrushSoft");
        var paperSheet = Named("PaperSheet", new Border
        {
            Classes = { "paper" }, Height = 735, ClipToBounds = true,
            Child = Named("PaperImage", new Image { Stretch = Stretch.Uniform }),
        });
        var paperHint = Named("PaperHint", new TextBlock
        {
            FontSize = 11, TextWrapping = TextWrapping.Wrap, IsVisible = false,
            HorizontalAlignment = HorizontalAlignment.Center,
        });
        BindResource(paperHint, TextBlock.ForegroundProperty, "TextTertiaryBrush");
        var paperScroll = new ScrollViewer
        {
            Background = Solid(0xFFE9ECF1), Padding = new Thickness(12),
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = new StackPanel { Spacing = 6, Children = { paperSheet, paperHint } },
        };
        Grid.SetRow(paperScroll, 1);
        var previewCard = new Border
        {
            Classes = { "card" }, Padding = new Thickness(0), ClipToBounds = true,
            Child = new Grid { RowDefinitions = new RowDefinitions("34,*"), Children = { previewHeader, paperScroll } },
        };
        Grid.SetColumn(previewCard, 1);

        var body = new Grid
        {
            Margin = new Thickness(14, 12, 14, 10),
            ColumnDefinitions = new ColumnDefinitions("*,520"),
            ColumnSpacing = 12,
            Children = { formScroll, previewCard },
        };
        Grid.SetRow(body, 2);

        // 底栏
        var footerText = Named("FooterText", new TextBlock
        {
            FontSize = 11.5, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis,
        });
        BindResource(footerText, TextBlock.ForegroundProperty, "TextTertiaryBrush");
        var footerNumber = Named("FooterNumberText", new TextBlock
        {
            FontSize = 11.5, Margin = new Thickness(12, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center,
            FontFamily = new FontFamily("Consolas, Microsoft YaHei UI"), Text = "",
        });
        BindResource(footerNumber, TextBlock.ForegroundProperty, "TextTertiaryBrush");
        Grid.SetColumn(footerNumber, 1);
        var footer = new Grid
        {
            Margin = new Thickness(16, 0, 16, 0),
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Children = { footerText, footerNumber },
        };
        Grid.SetRow(footer, 3);

        var layout = new Grid { RowDefinitions = new RowDefinitions("46,52,*,34") };
        layout.Children.AddRange(new Control[] { titleBar, toolBar, body, footer });

        var shell = new Border
        {
            CornerRadius = new CornerRadius(10),
            BorderBrush = Solid(0x3D000000),
            BorderThickness = new Thickness(1),
            BoxShadow = BoxShadows.Parse("0 18 48 0 #38000000"),
            Child = new Border { CornerRadius = new CornerRadius(9), ClipToBounds = true, Child = layout },
        };
        BindResource(shell, Border.BackgroundProperty, "CanvasBrush");
        Content = shell;

        NameScope.SetNameScope(this, scope);
        scope.Complete();
        NumberBadge = scope.Find<TextBlock>("NumberBadge")!;
        CaseBadge = scope.Find<TextBlock>("CaseBadge")!;
        StateText = scope.Find<TextBlock>("StateText")!;
        MissingText = scope.Find<TextBlock>("MissingText")!;
        WebPrintButton = scope.Find<Button>("WebPrintButton")!;
        SaveButton = scope.Find<Button>("SaveButton")!;
        AccidentDatePicker = scope.Find<CalendarDatePicker>("AccidentDatePicker")!;
        AccidentClockBox = scope.Find<TextBox>("AccidentClockBox")!;
        AccidentPlaceBox = scope.Find<TextBox>("AccidentPlaceBox")!;
        CategoryBox = scope.Find<TextBox>("CategoryBox")!;
        NumberBox = scope.Find<TextBox>("NumberBox")!;
        AcceptDatePicker = scope.Find<CalendarDatePicker>("AcceptDatePicker")!;
        UnitBox = scope.Find<TextBox>("UnitBox")!;
        HandlerBox = scope.Find<TextBox>("HandlerBox")!;
        PartyEditor = scope.Find<PartyEditorSection>("PartyEditor")!;
        FactsStateBadge = scope.Find<TextBlock>("FactsStateBadge")!;
        FactsStateChip = scope.Find<Border>("FactsStateChip")!;
        FactsBox = scope.Find<TextBox>("FactsBox")!;
        FactsCountHint = scope.Find<TextBlock>("FactsCountHint")!;
        OpinionBox = scope.Find<TextBox>("OpinionBox")!;
        ConclusionExtra = scope.Find<Grid>("ConclusionExtra")!;
        ReasonBox = scope.Find<TextBox>("ReasonBox")!;
        NotifyDatePicker = scope.Find<CalendarDatePicker>("NotifyDatePicker")!;
        NotifyTextBox = scope.Find<TextBox>("NotifyTextBox")!;
        ConclAccept = scope.Find<RadioButton>("ConclAccept")!;
        ConclRefuse = scope.Find<RadioButton>("ConclRefuse")!;
        ConclFailed = scope.Find<RadioButton>("ConclFailed")!;
        PaperCountText = scope.Find<TextBlock>("PaperCountText")!;
        PaperSheet = scope.Find<Border>("PaperSheet")!;
        PaperImage = scope.Find<Image>("PaperImage")!;
        PaperHint = scope.Find<TextBlock>("PaperHint")!;
        FooterText = scope.Find<TextBlock>("FooterText")!;
        FooterNumberText = scope.Find<TextBlock>("FooterNumberText")!;
    }

    /// <summary>
    /// Adds plain Style objects to this window's Styles, so they reach only controls in this
    /// window. When two styles set the same property, the later one in the collection wins. That is
    /// why each :pointerover rule follows its base rule: placed above the base rule, the base
    /// values would win while the pointer is over the control.
    /// </summary>
    private void AddStyles()
    {
        Styles.Add(Rule(x => x.OfType<Button>().Class("captionButton"),
            (Layoutable.WidthProperty, 40d),
            (Layoutable.HeightProperty, 28d),
            (Layoutable.MinHeightProperty, 0d),
            (TemplatedControl.PaddingProperty, new Thickness(0)),
            (TemplatedControl.BackgroundProperty, Solid(0x00FFFFFF)),
            (TemplatedControl.BorderThicknessProperty, new Thickness(0)),
            (TemplatedControl.CornerRadiusProperty, new CornerRadius(6)),
            (TemplatedControl.FontSizeProperty, 12d),
            (TemplatedControl.ForegroundProperty, Solid(0xFF4B5563)),
            (InputElement.CursorProperty, new Cursor(StandardCursorType.Hand)),
            (ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center),
            (ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center)));
        // Hover colours go on the template part PART_ContentPresenter rather than on the Button,
        // so these rules work only while the button template has a ContentPresenter of that name.
        Styles.Add(Rule(x => x.OfType<Button>().Class("captionButton").Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"),
            (ContentPresenter.BackgroundProperty, Solid(0x00FFFFFF)),
            (ContentPresenter.BorderThicknessProperty, new Thickness(0)),
            (ContentPresenter.CornerRadiusProperty, new CornerRadius(6))));
        Styles.Add(Rule(x => x.OfType<Button>().Class("captionButton").Class(":pointerover").Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"),
            (ContentPresenter.BackgroundProperty, Solid(0xFFE8EBF0))));
        // Listed after the generic caption hover rule, so the close button's hover background
        // overrides it while the other caption buttons keep the grey.
        Styles.Add(Rule(x => x.OfType<Button>().Class("captionButton").Class("closeButton").Class(":pointerover").Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"),
            (ContentPresenter.BackgroundProperty, Solid(0xFFE81123))));
        // Pairs with the rule above so that the glyph turns white on the hover background.
        Styles.Add(Rule(x => x.OfType<Button>().Class("captionButton").Class("closeButton").Class(":pointerover"),
            (TemplatedControl.ForegroundProperty, Solid(0xFFFFFFFF))));

        Styles.Add(Rule(x => x.OfType<Button>().Class("action"),
            (Layoutable.HeightProperty, 32d),
            (Layoutable.MinHeightProperty, 0d),
            (TemplatedControl.PaddingProperty, new Thickness(14, 0, 14, 0)),
            (TemplatedControl.CornerRadiusProperty, new CornerRadius(7)),
            (TemplatedControl.FontSizeProperty, 13d),
            (TemplatedControl.BackgroundProperty, Dyn("SurfaceBrush")),
            (TemplatedControl.BorderBrushProperty, Dyn("BorderBrushStrong")),
            (TemplatedControl.BorderThicknessProperty, new Thickness(1)),
            (TemplatedControl.ForegroundProperty, Dyn("TextSecondaryBrush")),
            (ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center),
            (ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center),
            (InputElement.CursorProperty, new Cursor(StandardCursorType.Hand))));
        // Hover swaps the background, border and text to the primary palette; the height and
        // padding stay from the base rule.
        Styles.Add(Rule(x => x.OfType<Button>().Class("action").Class(":pointerover"),
            (TemplatedControl.BackgroundProperty, Dyn("PrimarySoftBrush")),
            (TemplatedControl.BorderBrushProperty, Solid(0xFFBFDBFE)),
            (TemplatedControl.ForegroundProperty, Dyn("PrimaryBrush"))));

        Styles.Add(Rule(x => x.OfType<Button>().Class("actionText"),
            (Layoutable.HeightProperty, 26d),
            (Layoutable.MinHeightProperty, 0d),
            (TemplatedControl.PaddingProperty, new Thickness(6, 0, 6, 0)),
            (TemplatedControl.CornerRadiusProperty, new CornerRadius(6)),
            (TemplatedControl.FontSizeProperty, 11.5),
            (TemplatedControl.BackgroundProperty, Solid(0x00FFFFFF)),
            (TemplatedControl.BorderThicknessProperty, new Thickness(0)),
            (TemplatedControl.ForegroundProperty, Dyn("TextSecondaryBrush")),
            (ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center),
            (ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center),
            (InputElement.CursorProperty, new Cursor(StandardCursorType.Hand))));
        Styles.Add(Rule(x => x.OfType<Button>().Class("actionText").Class(":pointerover"),
            (TemplatedControl.BackgroundProperty, Dyn("PrimarySoftBrush")),
            (TemplatedControl.ForegroundProperty, Dyn("PrimaryBrush"))));

        // The filled main button; MinWidth 104 keeps a short caption from shrinking the button.
        Styles.Add(Rule(x => x.OfType<Button>().Class("actionPrimary"),
            (Layoutable.HeightProperty, 34d),
            (Layoutable.MinHeightProperty, 0d),
            (Layoutable.MinWidthProperty, 104d),
            (TemplatedControl.PaddingProperty, new Thickness(18, 0, 18, 0)),
            (TemplatedControl.CornerRadiusProperty, new CornerRadius(8)),
            (TemplatedControl.FontSizeProperty, 13d),
            (TemplatedControl.FontWeightProperty, FontWeight.SemiBold),
            (TemplatedControl.BackgroundProperty, Dyn("PrimaryBrush")),
            (TemplatedControl.BorderBrushProperty, Dyn("PrimaryBrush")),
            (TemplatedControl.BorderThicknessProperty, new Thickness(1)),
            (TemplatedControl.ForegroundProperty, Solid(0xFFFFFFFF)),
            (ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center),
            (ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center),
            (InputElement.CursorProperty, new Cursor(StandardCursorType.Hand))));
        Styles.Add(Rule(x => x.OfType<Button>().Class("actionPrimary").Class(":pointerover"),
            (TemplatedControl.BackgroundProperty, Dyn("PrimaryHoverBrush")),
            (TemplatedControl.BorderBrushProperty, Dyn("PrimaryHoverBrush"))));

        // Matches only boxes carrying the field class, which FieldBox always adds; the multi-line
        // facts and opinion boxes set their own size instead.
        Styles.Add(Rule(x => x.OfType<TextBox>().Class("field"),
            (Layoutable.MinHeightProperty, 30d),
            (TemplatedControl.FontSizeProperty, 13d),
            (TemplatedControl.PaddingProperty, new Thickness(8, 3, 8, 3)),
            (TextBox.VerticalContentAlignmentProperty, VerticalAlignment.Center)));
        // Height and MinHeight are both 30 so the picker lines up with the field text boxes, and
        // MinWidth 0 lets it shrink inside the star columns of the field grids.
        Styles.Add(Rule(x => x.OfType<CalendarDatePicker>().Class("field"),
            (Layoutable.MinHeightProperty, 30d),
            (Layoutable.HeightProperty, 30d),
            (TemplatedControl.FontSizeProperty, 13d),
            (TemplatedControl.PaddingProperty, new Thickness(8, 2, 8, 2)),
            (Layoutable.MinWidthProperty, 0d)));
        Styles.Add(Rule(x => x.OfType<TextBlock>().Class("fieldLabel"),
            (TextBlock.FontSizeProperty, 11.5),
            (TextBlock.ForegroundProperty, Dyn("TextTertiaryBrush")),
            (Layoutable.MarginProperty, new Thickness(2, 0, 0, 3))));
        Styles.Add(Rule(x => x.OfType<TextBlock>().Class("sectionTitle"),
            (TextBlock.FontSizeProperty, 13d),
            (TextBlock.FontWeightProperty, FontWeight.SemiBold)));

        Styles.Add(Rule(x => x.OfType<Border>().Class("group"),
            (Border.BackgroundProperty, Dyn("SubtleBrush")),
            (Border.BorderBrushProperty, Dyn("BorderBrushSoft")),
            (Border.BorderThicknessProperty, new Thickness(1)),
            (Border.CornerRadiusProperty, new CornerRadius(7)),
            (Decorator.PaddingProperty, new Thickness(9, 8, 9, 8))));
        Styles.Add(Rule(x => x.OfType<Border>().Class("groupInner"),
            (Border.BackgroundProperty, Dyn("SurfaceBrush")),
            (Border.BorderBrushProperty, Dyn("BorderBrushSoft")),
            (Border.BorderThicknessProperty, new Thickness(1)),
            (Border.CornerRadiusProperty, new CornerRadius(6)),
            (Decorator.PaddingProperty, new Thickness(9, 8, 9, 8))));
        // Applies to the three conclusion radios, which the local Conclusion helper gives the
        // concl class and the shared group name.
        Styles.Add(Rule(x => x.OfType<RadioButton>().Class("concl"),
            (TemplatedControl.FontSizeProperty, 12.5),
            (TemplatedControl.ForegroundProperty, Dyn("TextSecondaryBrush")),
            (InputElement.CursorProperty, new Cursor(StandardCursorType.Hand))));

        Styles.Add(Rule(x => x.OfType<Border>().Class("paper"),
            (Border.BackgroundProperty, Solid(0xFFFFFFFF)),
            (Border.BoxShadowProperty, BoxShadows.Parse("0 2 12 0 #1A000000")),
            (Decorator.PaddingProperty, new Thickness(14, 12, 14, 16))));
        // Reaches every TextBlock nested anywhere under a paper border and gives it a font
        // fallback list starting with SimSun.
        Styles.Add(Rule(x => x.OfType<Border>().Class("paper").Descendant().OfType<TextBlock>(),
            (TextBlock.FontFamilyProperty, new FontFamily("SimSun, 宋体, Microsoft YaHei UI"))));
        Styles.Add(Rule(x => x.OfType<TextBlock>().Class("paperTitle"),
            (TextBlock.FontSizeProperty, 16.5),
            (TextBlock.FontWeightProperty, FontWeight.Bold),
            (Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Center),
            (TextBlock.LetterSpacingProperty, 2d),
            (Layoutable.MarginProperty, new Thickness(0, 0, 0, 4))));
        Styles.Add(Rule(x => x.OfType<TextBlock>().Class("paperNo"),
            (TextBlock.FontSizeProperty, 10.5),
            (Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Center),
            (Layoutable.MarginProperty, new Thickness(0, 0, 0, 8))));
        // cell draws only its top and right edges and cellFirst only its top and left, so in a row
        // of one cellFirst followed by cells, no shared edge is drawn twice.
        Styles.Add(Rule(x => x.OfType<Border>().Class("cell"),
            (Border.BorderBrushProperty, Solid(0xFF111111)),
            (Border.BorderThicknessProperty, new Thickness(0, 1, 1, 0)),
            (Decorator.PaddingProperty, new Thickness(4, 5, 4, 5))));
        Styles.Add(Rule(x => x.OfType<Border>().Class("cellFirst"),
            (Border.BorderBrushProperty, Solid(0xFF111111)),
            (Border.BorderThicknessProperty, new Thickness(1, 1, 0, 0)),
            (Decorator.PaddingProperty, new Thickness(4, 5, 4, 5))));
        Styles.Add(Rule(x => x.OfType<Border>().Class("cellTop"),
            (Border.BorderBrushProperty, Solid(0xFF111111)),
            (Border.BorderThicknessProperty, new Thickness(0, 1, 1, 0)),
            (Decorator.PaddingProperty, new Thickness(6, 5, 6, 5))));
    }

    /// <summary>
    /// Builds one Style from a selector lambda and a list of (property, value) pairs, adding one
    /// Setter per pair in the given order. Values may be plain objects or DynamicResourceExtension
    /// instances from Dyn.
    /// </summary>
    private static Style Rule(Func<Selector?, Selector> selector, params (AvaloniaProperty Property, object? Value)[] setters)
    {
        var style = new Style(selector);
        foreach (var (property, value) in setters)
            style.Setters.Add(new Setter(property, value));
        return style;
    }

    /// <summary>
    /// Used as a setter value, so the brush is looked up by key when the style applies rather than
    /// fixed when AddStyles runs.
    /// </summary>
    private static DynamicResourceExtension Dyn(string key) => new(key);

    /// <summary>
    /// Takes the colour as 0xAARRGGBB, so 0x00FFFFFF has alpha 0 and is fully transparent, while
    /// 0xFFFFFFFF is opaque white.
    /// </summary>
    private static IBrush Solid(uint argb) => new ImmutableSolidColorBrush(argb);

    /// <summary>
    /// Binds the property to the resource observable for the key, so the property is updated
    /// whenever the resource behind that key changes.
    /// </summary>
    private static void BindResource(Control target, AvaloniaProperty property, string key)
        => target.Bind(property, target.GetResourceObservable(key));

    /// <summary>
    /// Size, colour and bottom margin come from the fieldLabel rule in AddStyles.
    /// </summary>
    private static TextBlock FieldLabel(string text)
        => new() { Classes = { "fieldLabel" }, Text = text };

    /// <summary>
    /// Carries the hint class and is vertically centred, for use inside horizontal header rows and
    /// stack panels.
    /// </summary>
    private static TextBlock Hint(string text)
        => new() { Classes = { "hint" }, VerticalAlignment = VerticalAlignment.Center, Text = text };

    /// <summary>
    /// Puts the label above the field and sets the grid column on the wrapping panel, not on the
    /// field. For example, FieldColumn(2, ...) in the dispute grid lands in its 2* column.
    /// </summary>
    private static StackPanel FieldColumn(int column, string label, Control field)
    {
        var panel = new StackPanel { Spacing = 2, Children = { FieldLabel(label), field } };
        Grid.SetColumn(panel, column);
        return panel;
    }

    /// <summary>
    /// The title fills the star column and the hint sits in the Auto column, so the hint stays at
    /// the right edge.
    /// </summary>
    private static Grid SectionHeader(string title, string hint)
    {
        var hintText = Hint(hint);
        Grid.SetColumn(hintText, 1);
        return new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Children = { new TextBlock { Classes = { "sectionTitle" }, Text = title }, hintText },
        };
    }

    /// <summary>
    /// The dot is passed in so each caller sets its fill, either through a resource binding or a
    /// fixed brush, before the title and hint are placed next to it.
    /// </summary>
    private static StackPanel GroupHeader(Ellipse dot, string title, string hint)
    {
        var titleText = new TextBlock
        {
            Text = title, FontSize = 11.5, FontWeight = FontWeight.Bold, VerticalAlignment = VerticalAlignment.Center,
        };
        BindResource(titleText, TextBlock.ForegroundProperty, "TextSecondaryBrush");
        return new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 7,
            Children = { dot, titleText, Hint(hint) },
        };
    }

}
