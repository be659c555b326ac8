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
using MIRARIO.Calc.Contracts.Models;
using MIRARIO.Calc.Core.Models;
using MIRARIO.Calc.Core.Services;
using MIRARIO.Calc.App.Services;
using MIRARIO.Calc.Rendering;
using QRCoder;
using Ellipse = Avalonia.Controls.Shapes.Ellipse;

namespace MIRARIO.Calc.App;

public partial class ReceiptWindow : Window
{
    private particle.Avalonia.Launcher? _printLauncher;

    public ReceiptWindow()
    {
        InitializeComponent();
    }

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
    }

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
        Styles.Add(Rule(x => x.OfType<Button>().Class("captionButton").Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"),
            (ContentPresenter.BackgroundProperty, Solid(0x00FFFFFF)),
            (ContentPresenter.BorderThicknessProperty, new Thickness(0)),
            (ContentPresenter.CornerRadiusProperty, new CornerRadius(6))));
        Styles.Add(Rule(x => x.OfType<Button>().Class("captionButton").Class(":pointerover").Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"),
            (ContentPresenter.BackgroundProperty, Solid(0xFFE8EBF0))));
        Styles.Add(Rule(x => x.OfType<Button>().Class("captionButton").Class("closeButton").Class(":pointerover").Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"),
            (ContentPresenter.BackgroundProperty, Solid(0xFFE81123))));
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

        Styles.Add(Rule(x => x.OfType<TextBox>().Class("field"),
            (Layoutable.MinHeightProperty, 30d),
            (TemplatedControl.FontSizeProperty, 13d),
            (TemplatedControl.PaddingProperty, new Thickness(8, 3, 8, 3)),
            (TextBox.VerticalContentAlignmentProperty, VerticalAlignment.Center)));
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
        Styles.Add(Rule(x => x.OfType<RadioButton>().Class("concl"),
            (TemplatedControl.FontSizeProperty, 12.5),
            (TemplatedControl.ForegroundProperty, Dyn("TextSecondaryBrush")),
            (InputElement.CursorProperty, new Cursor(StandardCursorType.Hand))));

        Styles.Add(Rule(x => x.OfType<Border>().Class("paper"),
            (Border.BackgroundProperty, Solid(0xFFFFFFFF)),
            (Border.BoxShadowProperty, BoxShadows.Parse("0 2 12 0 #1A000000")),
            (Decorator.PaddingProperty, new Thickness(14, 12, 14, 16))));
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

    private static Style Rule(Func<Selector?, Selector> selector, params (AvaloniaProperty Property, object? Value)[] setters)
    {
        var style = new Style(selector);
        foreach (var (property, value) in setters)
            style.Setters.Add(new Setter(property, value));
        return style;
    }

    private static DynamicResourceExtension Dyn(string key) => new(key);

    private static IBrush Solid(uint argb) => new ImmutableSolidColorBrush(argb);

    private static void BindResource(Control target, AvaloniaProperty property, string key)
        => target.Bind(property, target.GetResourceObservable(key));

    private static TextBlock FieldLabel(string text)
        => new() { Classes = { "fieldLabel" }, Text = text };

    private static TextBlock Hint(string text)
        => new() { Classes = { "hint" }, VerticalAlignment = VerticalAlignment.Center, Text = text };

    private static StackPanel FieldColumn(int column, string label, Control field)
    {
        var panel = new StackPanel { Spacing = 2, Children = { FieldLabel(label), field } };
        Grid.SetColumn(panel, column);
        return panel;
    }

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

    protected override void OnLoaded(RoutedEventArgs e)
    {
        base.OnLoaded(e);

        // 案件上下文：结果行 + 当事人 + 要素预填
        if (FindControl<TextBlock>("MissingText") is { } missing && AccidentCaseContext.Instance.Session is { } s)
        {
            missing.Text = s.ResultRows.Count > 0
                ? "📌 已识别：" + (s.ResultRows.Count <= 5
                    ? string.Join("；", s.ResultRows.Select(r => r.Name))
                    : string.Join("；", s.ResultRows.Take(5).Select(r => r.Name)) + $" 等 {s.ResultRows.Count} 项")
                : "📌 已识别案件";
            missing.IsVisible = true;
        }

        _party = FindControl<PartyEditorSection>("PartyEditor");
        if (_party is not null && AccidentCaseContext.Instance is { Session: { } cs, Profiles: { } p })
        {
            _party.Initialize(cs, p.PartyAContinueStatement,
                __ => { RecomputeFacts(); UpdateState(); });
        }

        var saved = AccidentReceiptStore.Load();
        if (saved is not null) ApplySavedFields(saved);

        RecomputeFacts();
        UpdateState();
        _ = RenderAsync();
    }

    private string? _lastFactsAuto;
    private Dictionary<(string SideKey, int PersonIndex), PartyEditorSection.PartyValueSet>? _savedPersonFields;
    private PartyEditorSection? _party;

    // ---------------- 表单 → 模型 ----------------

    private AccidentReceipt? ReadReceipt()
    {
        var s = AccidentCaseContext.Instance.Session; if (s is null) return null;
        string g(string n) => FindControl<TextBox>(n)?.Text?.Trim() ?? "";
        string opinion = g("OpinionBox");
        string handler = g("HandlerBox");
        if (opinion.Length == 0 || handler.Length == 0) return null;

        var facts = FindControl<TextBox>("FactsBox")?.Text ?? "";
        if (facts.Trim().Length == 0) return null;
        // "?" 防线
        if (Regex.IsMatch(facts, @"[?？]")
         || Regex.IsMatch(facts, @"第\s*二?\s*方") // "第二方"（段尾正文约定）
         || Regex.IsMatch(facts, @"[_＿]{4,}") || Regex.IsMatch(facts, @"\*")) return null;

        var conclusion = ReceiptConclusion.Accepted;
        string reason = "", notifyDate = "", notifyMatter = "";
        if (FindControl<RadioButton>("ConclFailed")?.IsChecked == true)
        {
            conclusion = ReceiptConclusion.MediationFailed;
            var notifyDay = FindControl<CalendarDatePicker>("NotifyDatePicker")?.SelectedDate ?? DateTime.Today;
            notifyDate = string.Format(CultureInfo.InvariantCulture,
                "{0:yyyy}年{0:%M}月{0:%d}日", notifyDay);
            notifyMatter = StringOrF(FindControl<TextBox>("NotifyTextBox")?.Text?.Trim());
            if (notifyMatter.Length == 0)
                notifyMatter = "可向人民法院提起诉讼";
        }
        if (FindControl<RadioButton>("ConclRefuse")?.IsChecked == true)
        {
            conclusion = ReceiptConclusion.Refused;
            reason = g("ReasonBox");
        }

        var d = FindControl<CalendarDatePicker>("AccidentDatePicker");
        DateTime? date = d?.SelectedDate?.Date;
        if (date is null) return null;
        var acceptDateRaw = FindControl<CalendarDatePicker>("AcceptDatePicker")?.SelectedDate;
        var acceptDate = (acceptDateRaw ?? DateTime.Today).Date;

        // 时分：可空；格式不对则不出纸面
        TimeOnly? accidentTime = null;
        var clockText = FindControl<TextBox>("AccidentClockBox")?.Text?.Trim();
        if (!string.IsNullOrWhiteSpace(clockText))
        {
            if (!TimeOnly.TryParseExact(clockText, "HH:mm", CultureInfo.InvariantCulture,
                    DateTimeStyles.None, out var tz))
                return null;
            accidentTime = tz;
        }

        string ptA = s.PartyA.DisplayName;
        string ptB = s.PartyB.DisplayName;

        // 承办单位 / 承办人
        var profiles = ReceiptGlobalSettings.Load();
        var unit = StringOrF(FindControl<TextBox>("UnitBox")?.Text, profiles.DefaultHandlingUnit.Trim());
        var handlerName = FindControl<TextBox>("HandlerBox")?.Text?.Trim() ?? "";
        var handlerWithUnit = (handlerName.Length == 0) ? unit : unit + handlerName;

        var number = StringOrF(FindControl<TextBox>("NumberBox")?.Text);

        return new AccidentReceipt
        {
            BatchId = AccidentCaseContext.Instance.CurrentBatchId,
            Number = number, HandlerName = handlerWithUnit,
            // 受理（接待）时间：只取日期、独立于纠纷日期
            AcceptDate = acceptDate,
            AccidentDate = date.Value, AccidentTime = accidentTime,
            AccidentPlace = g("AccidentPlaceBox"),
            Category = g("CategoryBox"),
            PartyA = ptA, PartyB = ptB,
            AddressA = "", PhoneA = "", AddressB = "", PhoneB = "",
            Facts = facts, HandlerOpinion = opinion,
            Conclusion = conclusion,
            RejectReason = reason, NotifyDate = notifyDate,
            NotifyMatter = notifyMatter,
            PersonFields = ReadPersonFields(),
        };
    }

    // ---------------- 事件 ----------------

    public void OnFieldChanged(object? sender, TextChangedEventArgs e)
    {
        UpdateState();
    }

    public void OnConclusionChanged(object? sender, RoutedEventArgs e)
    {
        if (FindControl<Grid>("ConclusionExtra") is { } ce)
            ce.IsVisible = FindControl<RadioButton>("ConclAccept")?.IsChecked != true;
        UpdateState();
    }

    public void OnRegenerateFacts(object? sender, RoutedEventArgs e) => RecomputeFacts();

    // 任一当事人字段变更就重算要素
    private void OnPartyChanged(object? _) { RecomputeFacts(); UpdateState(); }

    public void OnFactsChanged(object? sender, TextChangedEventArgs e)
    {
        var box = FindControl<TextBox>("FactsBox");
        if (box is null) return;
        var text = box.Text ?? "";

        if (FindControl<TextBlock>("FactsCountHint") is { } hint)
            hint.Text = text.Length + " 字";

        var generated = ReceiptTextBuilder.GenerateFacts(BuildFactsInitial());
        SetState("FactsStateBadge", string.Equals(text.Trim(), generated.Trim(), StringComparison.Ordinal)
            ? ("自动生成", 0xFF8FA187)
            : ("已润色", 0xFFC46A25));
        UpdateState();
    }

    public async void OnSaveAndPrint(object? sender, RoutedEventArgs e)
    {
        var receipt = ReadReceipt(); if (receipt is null) return;
        if (FindControl<Button>("SaveButton") is { } b) b.IsEnabled = false;
        try
        {
            AccidentReceiptStore.Save(receipt);
            var writer = new ReceiptWriter(AccidentCaseContext.Instance.Session);
            var paths = await writer.WriteAsync(AccidentCaseContext.Instance.CurrentBatchId, receipt);
            System.Diagnostics.Process.Start(
                new System.Diagnostics.ProcessStartInfo(paths.HtmlPath) { UseShellExecute = true });
            SetText("StateText", paths.Changed ? "已生成（内容变化）" : "已生成");
            if (receipt.Conclusion is ReceiptConclusion.Refused or ReceiptConclusion.MediationFailed)
            {
                try
                {
                    string pdfPath;
#if WINDOWS
                    pdfPath = System.IO.Path.ChangeExtension(paths.HtmlPath, ".pdf");
#else
                    pdfPath = System.IO.Path.Combine(System.IO.Path.GetTempPath(),
                        System.IO.Path.GetFileNameWithoutExtension(paths.HtmlPath) + "_print.pdf");
#endif
                    Window? printParent = null;
                    Window? beforePrintWin = null;
                    try { 
                        beforePrintWin = this;
                        this.Hide(); 
                        printParent = App.MainWin;
                        printParent.ShowActivated = false;
                        printParent.Activate();
                    } catch {}
                    try { await AccidentPdfService.GeneratePdfViaChromeAsync(paths.HtmlPath, pdfPath); } catch {}
                    try { _printLauncher = new particle.Avalonia.Launcher(printParent?.TryGetPlatformHandle() ?? null!); } catch {}
                    try { await _printLauncher!.PrintFileAsync(new FileInfo(pdfPath), printParent?.TryGetPlatformHandle() ?? null!, new Especial(){ Bin = "1"} ); } catch {
                    };
                    if (printParent != null) {
                        printParent.ShowActivated = true;
                        try { printParent.Activate(); } catch {}
                    }
                    if (beforePrintWin != null) {
                        try { beforePrintWin.Show(); beforePrintWin.Activate(); } catch {}
                    }
                }
                catch
                {
                    System.Diagnostics.Process.Start(
                        new System.Diagnostics.ProcessStartInfo(paths.HtmlPath) { UseShellExecute = true });
                }
            }
            _ = RenderAsync();
        }
        catch { if (FindControl<Button>("SaveButton") is { } b2) b2.IsEnabled = true; UpdateState(); }
    }

    public async void OnWebPrint(object? sender, RoutedEventArgs e)
    {
        var receipt = ReadReceipt(); if (receipt is null) return;
        if (FindControl<Button>("WebPrintButton") is { } b) b.IsEnabled = false;
        try
        {
            AccidentReceiptStore.Save(receipt);
            var writer = new ReceiptWriter(AccidentCaseContext.Instance.Session);
            var paths = await writer.WriteAsync(AccidentCaseContext.Instance.CurrentBatchId, receipt);
            var html = await File.ReadAllTextAsync(paths.HtmlPath);
            var doc = ExtractText(html, "doc-body");
            var fields = ExtractText(html, "field-table");
            var footer = ExtractText(html, "doc-footer");
            var content = $"<h1 style=\"text-align:center; font-size:22px; margin-bottom:20px;\">人民调解受理登记表</h1>{fields}{doc}{footer}";
            var archive = Path.Combine(Path.GetDirectoryName(paths.HtmlPath)!, $"{AccidentCaseContext.Instance.CurrentBatchId}-美化打印文档.html");
            await WebPrintHelper.WriteAndLaunchAsync(archive, content);
            SetText("StateText", "Web打印已送达");
        }
        catch { if (FindControl<Button>("WebPrintButton") is { } b2) b2.IsEnabled = true; }
        finally { if (FindControl<Button>("WebPrintButton") is { } b3) b3.IsEnabled = true; }
    }
    private static string ExtractText(string html, string classId)
    {
        var idx = html.IndexOf($"class=\"{classId}\"", StringComparison.Ordinal);
        if (idx < 0) return "";
        var start = html.LastIndexOf('<', idx);
        if (start < 0) return "";
        var closeDiv = html.IndexOf("</div>", idx, StringComparison.Ordinal);
        if (closeDiv < 0) return "";
        return html[start..(closeDiv + 6)];
    }

    public void OnTitleBarPointerPressed(object? sender, Avalonia.Input.PointerPressedEventArgs e)
    {
        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
            BeginMoveDrag(e);
    }

    public async void OnCopyText(object? sender, RoutedEventArgs e)
    {
        var receipt = ReadReceipt(); if (receipt is null) return;
        string plain = ReceiptPlainTextBuilder.Build(receipt);
        if (sender is Button cb) cb.IsEnabled = false;
        try
        {
#pragma warning disable CS0619
            var clip = Clipboard;
            if (clip is not null) await clip.SetTextAsync(plain);
#pragma warning restore CS0619
            SetText("StateText", "已复制");
        }
        catch { }
        finally { if (sender is Button cb2) cb2.IsEnabled = true; }
    }

    public void OnClose(object? sender, RoutedEventArgs e) => Close();
    public void OnWindowKeyDown(object? sender, KeyEventArgs e)
    { if (e.Key == Key.Escape) { e.Handled = true; Close(); } }

    // ---------------- 纸面渲染 ----------------

    private Task RenderAsync()
    {
        var r = ReadReceipt();
        var image = FindControl<Image>("PaperImage");
        var hint = FindControl<TextBlock>("PaperHint");
        if (r is null)
        {
            if (image is not null) image.Source = null;
            if (hint is not null) hint.IsVisible = true;
            return Task.CompletedTask;
        }
        var profiles = ReceiptGlobalSettings.Load();
        var data = new ReceiptFormData
        {
            Content        = ReceiptContentBuilder.Build(r.Facts, r.HandlerOpinion, r.Conclusion,
                                   r.RejectReason, r.NotifyDate, r.NotifyMatter),
            Footer         = ReceiptContentBuilder.FooterText(r.HandlerName, r.AcceptDate),
            NumberText     = ReceiptContentBuilder.NumberText(r.Number),
            PartiesTop     = ReceiptContentBuilder.PartiesTopText(r.PartyA, r.PartyB),
            Category       = ReceiptContentBuilder.FormatCategoryLine(r.Category),
            PersonIntro    = ReceiptContentBuilder.PersonIntro(r.PartyA, r.PartyB),
            Date           = ReceiptContentBuilder.FormatChineseDate(r.AccidentDate),
            Time           = ReceiptContentBuilder.FormatTime(r.AccidentTime),
            Place          = ReceiptContentBuilder.FormatPlace(r.AccidentPlace),
            SignerA        = ReceiptContentBuilder.OrFallback(r.PartyA),
            SignerB        = ReceiptContentBuilder.OrFallback(r.PartyB),
            FontAssetsPath = ReceiptFontLoader.FontRoot,
        };
        var svg = ReceiptSvgComposer.Build(data);
        int pages = ReceiptPaging.Compute(svg).Total;
        try
        {
            if (image is not null) image.Source = ReceiptBitmapProvider.Paper(svg);
            if (hint is not null) hint.IsVisible = false;
        }
        catch
        {
            if (image is not null) image.Source = null;
            if (hint is not null) hint.IsVisible = true;
        }
        SetText("PaperCountText", $"渲染规范 {ReceiptPaging.SpecVersion} · 共 {pages} 页");
        if (AccidentCaseContext.Instance.Session is { } s)
            SetText("FooterNumberText", (r.Number ?? "").Length == 0
                ? $"{s.Identifier.CaseNumber} · 号未填"
                : $"{s.Identifier.CaseNumber}号" + (pages > 1 ? $" / {pages}" : ""));
        return Task.CompletedTask;
    }

    private void UpdateState()
    {
        var col = FindControl<Grid>("ConclusionExtra");
        if (col is not null)
            col.IsVisible = !(FindControl<RadioButton>("ConclAccept")?.IsChecked ?? true);

        var opinion = FindControl<TextBox>("OpinionBox")?.Text?.Trim() ?? "";
        var handler = FindControl<TextBox>("HandlerBox")?.Text?.Trim() ?? "";
        var unit = FindControl<TextBox>("UnitBox")?.Text?.Trim() ?? "";
        var accDate = FindControl<CalendarDatePicker>("AccidentDatePicker")?.SelectedDate;
        var accPlace = FindControl<TextBox>("AccidentPlaceBox")?.Text?.Trim() ?? "";
        var category = FindControl<TextBox>("CategoryBox")?.Text?.Trim() ?? "";
        var facts = FindControl<TextBox>("FactsBox")?.Text?.Trim() ?? "";

        bool isRefuse = FindControl<RadioButton>("ConclRefuse")?.IsChecked == true;
        var reasonText = FindControl<TextBox>("ReasonBox")?.Text?.Trim() ?? "";
        bool infoOk = !isRefuse || reasonText.Length > 0;

        bool filled = handler.Length >= 2 && opinion.Length >= 2
                   && unit.Length >= 2 && facts.Length >= 5
                   && accDate is not null && accPlace.Length > 0
                   && category.Length > 0 && infoOk;
        // 填写满度
        int filledCells =
            (handler.Length >= 2 ? 1 : 0)
            + (opinion.Length >= 2 ? 1 : 0)
            + (unit.Length >= 2 ? 1 : 0)
            + (facts.Length >= 5 ? 1 : 0)
            + (accDate is not null ? 1 : 0)
            + (accPlace.Length > 0 ? 1 : 0)
            + (category.Length > 0 ? 1 : 0)
            + (infoOk ? 1 : 0);
        const int fillTotal = 8;
        var fillText = filled ? "" : $"  {filledCells}/{fillTotal}";

        if (FindControl<Button>("SaveButton") is { } b1) b1.IsEnabled = filled;
        if (FindControl<Button>("WebPrintButton") is { } b2) b2.IsEnabled = filled;

        var missing = new List<string>();
        if (handler.Length < 2) missing.Add("承办人");
        if (opinion.Length < 2) missing.Add("承办人意见");
        if (unit.Length < 2) missing.Add("承办单位");
        if (accDate is null) missing.Add("纠纷日期");
        if (accPlace.Length == 0) missing.Add("纠纷地点");
        if (category.Length == 0) missing.Add("纠纷类别");
        if (isRefuse && reasonText.Length == 0) missing.Add("原因");
        if (facts.Length < 5) missing.Add("纠纷简要情况");

        SetText("FooterText", missing.Count > 0
            ? "还差：" + string.Join("、", missing) + fillText
            : "必填项已齐全，可保存并打印");
    }

    private static string StringOrF(string? raw, string fallback = "")
        => string.IsNullOrWhiteSpace(raw) ? fallback : raw.Trim();
}
