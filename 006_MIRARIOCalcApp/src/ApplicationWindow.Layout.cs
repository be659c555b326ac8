/*
 * Builds the whole window of the mediation-application editor in code: window settings, a set of
 * class-based styles, and a control tree with a title bar, a tool bar, a two-column body (a
 * scrolling form on the left, a paper preview on the right) and a footer. Each builder creates its
 * controls and keeps the ones needed later in fields. It also registers them by name in one shared
 * NameScope and subscribes their event handlers. InitializeComponent drives the sequence: styles
 * first, then the frame, then attaching and completing the scope, so every Named call happens
 * while the scope is still open.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
using MIRARIO.Calc.App.Controls;
using MIRARIO.Calc.Contracts;
using MIRARIO.Calc.Data;

namespace MIRARIO.Calc.App;

public partial class ApplicationWindow : Window
{
    /// <summary>
    /// Handles to the controls that must be reachable after construction. Each is assigned once by
    /// its builder through Named, so all of them are null until InitializeComponent has run.
    /// </summary>
    private TextBlock RoleBadge;
    private TextBlock CaseBadge;
    private TextBlock StateText;
    private TextBlock MissingText;
    private Button WebPrintButton;
    private Button SaveButton;
    private CalendarDatePicker ApplyDatePicker;
    private ComboBox ApplicantBox;
    private CheckBox CoApplicantBox;
    private TextBox UnitBox;
    private PartyEditorSection PartyEditor;
    private Border FactsStateChip;
    private TextBlock FactsStateBadge;
    private TextBox FactsBox;
    private TextBlock FactsCountHint;
    private TextBox Request1Box;
    private TextBox Request2Box;
    private TextBox Request3Box;
    private TextBlock PaperCountText;
    private Border PaperSheet;
    private Image PaperImage;
    private TextBlock PaperHint;
    private TextBlock FooterText;
    private TextBlock FooterNumberText;

    /// <summary>
    /// With no system decorations and a zero-alpha background plus a transparency hint, only the
    /// rounded, shadowed frame from BuildFrame is visible, and the title bar built below is the
    /// only caption area. CenterOwner places the window over the owner it is shown with, and
    /// ShowInTaskbar false keeps it off the taskbar. The name scope is attached to the window only
    /// after Content exists, and Complete then seals it, so no control can be registered
    /// afterwards.
    /// </summary>
    private void InitializeComponent()
    {
        var nameScope = new NameScope();

        Title = "人民调解申请书";
        Width = 1120;
        Height = 800;
        MinWidth = 900;
        MinHeight = 560;
        CanResize = true;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        WindowDecorations = WindowDecorations.None;
        TransparencyLevelHint = new[] { WindowTransparencyLevel.Transparent };
        Background = new ImmutableSolidColorBrush(0x00FFFFFFu);
        KeyDown += OnWindowKeyDown;

        AddStyles();
        Content = BuildFrame(nameScope);

        NameScope.SetNameScope(this, nameScope);
        nameScope.Complete();
    }

    // —— 样式 ——
    private void AddStyles()
    {
        // Two brushes shared by several setters below. The first has zero alpha, so caption and
        // text buttons draw no fill until a hover rule supplies one.
        var clear = new ImmutableSolidColorBrush(0x00FFFFFFu);
        var white = new ImmutableSolidColorBrush(0xFFFFFFFFu);

        // Base look of the caption buttons: a fixed 40 by 28 size, with MinHeight reset to 0 so
        // the theme's minimum cannot stretch them, and no padding or border.
        Styles.Add(new Style(x => x.OfType<Button>().Class("captionButton"))
        {
            Setters =
            {
                new Setter(Layoutable.WidthProperty, 40d),
                new Setter(Layoutable.HeightProperty, 28d),
                new Setter(Layoutable.MinHeightProperty, 0d),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(0)),
                new Setter(TemplatedControl.BackgroundProperty, clear),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0)),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(6)),
                new Setter(TemplatedControl.FontSizeProperty, 12d),
                new Setter(TemplatedControl.ForegroundProperty, new ImmutableSolidColorBrush(0xFF4B5563u)),
                new Setter(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand)),
                new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center),
                new Setter(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center)
            }
        });
        // Reaches into the Button template's PART_ContentPresenter, which is the part that paints
        // the background and corners. Clearing it here keeps the theme's own presenter fill from
        // showing and makes the 6px radius take effect on the painted area.
        Styles.Add(new Style(x => x.OfType<Button>().Class("captionButton").Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"))
        {
            Setters =
            {
                new Setter(ContentPresenter.BackgroundProperty, clear),
                new Setter(ContentPresenter.BorderThicknessProperty, new Thickness(0)),
                new Setter(ContentPresenter.CornerRadiusProperty, new CornerRadius(6))
            }
        });
        // The hover tint for every caption button is set on the presenter rather than on the
        // Button, so it replaces the theme's pointer-over fill on that same part.
        Styles.Add(new Style(x => x.OfType<Button>().Class("captionButton").Class(":pointerover").Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"))
        {
            Setters =
            {
                new Setter(ContentPresenter.BackgroundProperty, new ImmutableSolidColorBrush(0xFFE8EBF0u))
            }
        });
        // This close-button hover selector has one class more than the general hover rule and is
        // added after it, so its fill wins on a button that carries both captionButton and
        // closeButton.
        Styles.Add(new Style(x => x.OfType<Button>().Class("captionButton").Class("closeButton").Class(":pointerover").Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"))
        {
            Setters =
            {
                new Setter(ContentPresenter.BackgroundProperty, new ImmutableSolidColorBrush(0xFFE81123u))
            }
        });
        // Switches the close button's foreground to the shared white brush while hovered. This
        // rule targets the Button itself because the glyph inherits Foreground from it.
        Styles.Add(new Style(x => x.OfType<Button>().Class("captionButton").Class("closeButton").Class(":pointerover"))
        {
            Setters =
            {
                new Setter(TemplatedControl.ForegroundProperty, white)
            }
        });

        // Secondary tool-bar buttons. Colours come through DynamicResourceExtension keys, so they
        // are looked up in the resource tree at runtime and follow later resource changes instead
        // of being fixed when the style is created.
        Styles.Add(new Style(x => x.OfType<Button>().Class("action"))
        {
            Setters =
            {
                new Setter(Layoutable.HeightProperty, 32d),
                new Setter(Layoutable.MinHeightProperty, 0d),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(14, 0, 14, 0)),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(7)),
                new Setter(TemplatedControl.FontSizeProperty, 13d),
                new Setter(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("SurfaceBrush")),
                new Setter(TemplatedControl.BorderBrushProperty, new DynamicResourceExtension("BorderBrushStrong")),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1)),
                new Setter(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("TextSecondaryBrush")),
                new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center),
                new Setter(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center),
                new Setter(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand))
            }
        });
        // Hover for action buttons sets Button-level properties, swapping to the soft and primary
        // resource pair plus a fixed border brush.
        Styles.Add(new Style(x => x.OfType<Button>().Class("action").Class(":pointerover"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("PrimarySoftBrush")),
                new Setter(TemplatedControl.BorderBrushProperty, new ImmutableSolidColorBrush(0xFFBFDBFEu)),
                new Setter(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("PrimaryBrush"))
            }
        });

        // Compact borderless text button, used for the regenerate-facts link. It has the same
        // structure as action, but it is 26 tall with a clear background and no border.
        Styles.Add(new Style(x => x.OfType<Button>().Class("actionText"))
        {
            Setters =
            {
                new Setter(Layoutable.HeightProperty, 26d),
                new Setter(Layoutable.MinHeightProperty, 0d),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(6, 0, 6, 0)),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(6)),
                new Setter(TemplatedControl.FontSizeProperty, 11.5),
                new Setter(TemplatedControl.BackgroundProperty, clear),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0)),
                new Setter(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("TextSecondaryBrush")),
                new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center),
                new Setter(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center),
                new Setter(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand))
            }
        });
        // Hover gives the text button a soft fill and the primary text colour, without adding a
        // border.
        Styles.Add(new Style(x => x.OfType<Button>().Class("actionText").Class(":pointerover"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("PrimarySoftBrush")),
                new Setter(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("PrimaryBrush"))
            }
        });

        // The emphasised button: 34 tall and SemiBold. MinWidth 104 keeps a short label from
        // shrinking it below that width, and background and border both use PrimaryBrush.
        Styles.Add(new Style(x => x.OfType<Button>().Class("actionPrimary"))
        {
            Setters =
            {
                new Setter(Layoutable.HeightProperty, 34d),
                new Setter(Layoutable.MinHeightProperty, 0d),
                new Setter(Layoutable.MinWidthProperty, 104d),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(18, 0, 18, 0)),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(8)),
                new Setter(TemplatedControl.FontSizeProperty, 13d),
                new Setter(TemplatedControl.FontWeightProperty, FontWeight.SemiBold),
                new Setter(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("PrimaryBrush")),
                new Setter(TemplatedControl.BorderBrushProperty, new DynamicResourceExtension("PrimaryBrush")),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1)),
                new Setter(TemplatedControl.ForegroundProperty, white),
                new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center),
                new Setter(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center),
                new Setter(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand))
            }
        });
        // Hover swaps background and border to PrimaryHoverBrush together, so the 1px border never
        // differs in colour from the fill.
        Styles.Add(new Style(x => x.OfType<Button>().Class("actionPrimary").Class(":pointerover"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("PrimaryHoverBrush")),
                new Setter(TemplatedControl.BorderBrushProperty, new DynamicResourceExtension("PrimaryHoverBrush"))
            }
        });

        // Shared sizing for TextBoxes with the field class. In this file those are UnitBox and the
        // three request boxes; FactsBox does not carry the class.
        Styles.Add(new Style(x => x.OfType<TextBox>().Class("field"))
        {
            Setters =
            {
                new Setter(Layoutable.MinHeightProperty, 30d),
                new Setter(TemplatedControl.FontSizeProperty, 13d),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(8, 3, 8, 3)),
                new Setter(TextBox.VerticalContentAlignmentProperty, VerticalAlignment.Center)
            }
        });
        // Date-picker counterpart. Height and MinHeight are both pinned to 30 so it lines up with
        // the 30-tall fields, and MinWidth is reset to 0 so the narrower grid column can shrink
        // it.
        Styles.Add(new Style(x => x.OfType<CalendarDatePicker>().Class("field"))
        {
            Setters =
            {
                new Setter(Layoutable.MinHeightProperty, 30d),
                new Setter(Layoutable.HeightProperty, 30d),
                new Setter(TemplatedControl.FontSizeProperty, 13d),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(8, 2, 8, 2)),
                new Setter(Layoutable.MinWidthProperty, 0d)
            }
        });
        // Small caption above an input, created by FieldLabel. The 3px bottom margin separates it
        // from the control beneath.
        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("fieldLabel"))
        {
            Setters =
            {
                new Setter(TextBlock.FontSizeProperty, 11.5),
                new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextTertiaryBrush")),
                new Setter(Layoutable.MarginProperty, new Thickness(2, 0, 0, 3))
            }
        });
        // Card and section headings, used by SectionHeader and the facts card header.
        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("sectionTitle"))
        {
            Setters =
            {
                new Setter(TextBlock.FontSizeProperty, 13d),
                new Setter(TextBlock.FontWeightProperty, FontWeight.SemiBold)
            }
        });
        // Grouping panel around the date and applicant row, on SubtleBrush with a 7px radius.
        Styles.Add(new Style(x => x.OfType<Border>().Class("group"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, new DynamicResourceExtension("SubtleBrush")),
                new Setter(Border.BorderBrushProperty, new DynamicResourceExtension("BorderBrushSoft")),
                new Setter(Border.BorderThicknessProperty, new Thickness(1)),
                new Setter(Border.CornerRadiusProperty, new CornerRadius(7)),
                new Setter(Decorator.PaddingProperty, new Thickness(9, 8, 9, 8))
            }
        });
        // Inner panel around the organisation field. It has the same padding as group, but sits on
        // SurfaceBrush with a 6px radius.
        Styles.Add(new Style(x => x.OfType<Border>().Class("groupInner"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, new DynamicResourceExtension("SurfaceBrush")),
                new Setter(Border.BorderBrushProperty, new DynamicResourceExtension("BorderBrushSoft")),
                new Setter(Border.BorderThicknessProperty, new Thickness(1)),
                new Setter(Border.CornerRadiusProperty, new CornerRadius(6)),
                new Setter(Decorator.PaddingProperty, new Thickness(9, 8, 9, 8))
            }
        });
        // Paper sheet look: a white background, a soft drop shadow and zero padding, so the
        // preview image sits edge to edge inside it.
        Styles.Add(new Style(x => x.OfType<Border>().Class("paper"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, white),
                new Setter(Border.BoxShadowProperty, BoxShadows.Parse("0 2 12 0 #1A000000")),
                new Setter(Decorator.PaddingProperty, new Thickness(0))
            }
        });
        // Every TextBlock anywhere inside a paper border gets this font family list, tried in the
        // order given.
        Styles.Add(new Style(x => x.OfType<Border>().Class("paper").Descendant().OfType<TextBlock>())
        {
            Setters =
            {
                new Setter(TextBlock.FontFamilyProperty, new FontFamily("SimSun, 宋体, Microsoft YaHei UI"))
            }
        });
    }

    /// <summary>
    /// Each builder sets Grid.Row on the control it returns, so the order of these Add calls does
    /// not decide placement. Rows are 46, 52, star and 34 pixels, so only the body grows or shrinks
    /// when the window is resized.
    /// </summary>
    private Control BuildFrame(INameScope scope)
    {
        var root = new Grid { RowDefinitions = new RowDefinitions("46,52,*,34") };
        root.Children.Add(BuildTitleBar(scope));
        root.Children.Add(BuildToolBar(scope));
        root.Children.Add(BuildBody(scope));
        root.Children.Add(BuildFooter(scope));

        // The outer border draws the 1px edge and the shadow at radius 10. The inner border uses
        // radius 9, one less so it sits inside that edge, and ClipToBounds cuts the bands to the
        // rounded corners.
        var frame = new Border
        {
            CornerRadius = new CornerRadius(10),
            BorderBrush = new ImmutableSolidColorBrush(0x3D000000u),
            BorderThickness = new Thickness(1),
            BoxShadow = BoxShadows.Parse("0 18 48 0 #38000000"),
            Child = new Border
            {
                CornerRadius = new CornerRadius(9),
                ClipToBounds = true,
                Child = root
            }
        };
        // The frame fill is bound to the CanvasBrush resource, so it follows the resource rather
        // than a literal colour.
        BindResource(frame, Border.BackgroundProperty, "CanvasBrush");
        return frame;
    }

    // —— 顶栏 ——
    private Control BuildTitleBar(INameScope scope)
    {
        // Role text starts empty. It is shown inside the badge border in column 1 of the title
        // grid.
        RoleBadge = Named(scope, "RoleBadge", new TextBlock { FontSize = 11.5, Text = "" });
        BindResource(RoleBadge, TextBlock.ForegroundProperty, "PrimaryBrush");

        // CaseBadge sits in the star column 2 with character-ellipsis trimming. A long case label
        // is therefore cut short instead of pushing the close button out of column 3.
        CaseBadge = Named(scope, "CaseBadge", new TextBlock
        {
            [Grid.ColumnProperty] = 2,
            Margin = new Thickness(12, 0, 12, 0),
            VerticalAlignment = VerticalAlignment.Center,
            FontSize = 12,
            TextTrimming = TextTrimming.CharacterEllipsis
        });
        BindResource(CaseBadge, TextBlock.ForegroundProperty, "TextTertiaryBrush");

        // The close button carries both style classes, so the general caption rules and the
        // close-specific hover rules both apply to it.
        var closeButton = new Button
        {
            [Grid.ColumnProperty] = 3,
            Classes = { "captionButton", "closeButton" },
            Content = "✕"
        };
        closeButton.Click += OnClose;
        ToolTip.SetTip(closeButton, "关闭（Esc）");

        // Title grid columns are Auto, Auto, star, Auto, holding the title, the role badge, the
        // case label and the close button. The bottom-only 1px border separates the bar from the
        // tool bar.
        var titleBar = new Border
        {
            [Grid.RowProperty] = 0,
            Padding = new Thickness(18, 0, 10, 0),
            BorderThickness = new Thickness(0, 0, 0, 1),
            Child = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,Auto,*,Auto"),
                VerticalAlignment = VerticalAlignment.Center,
                Children =
                {
                    new TextBlock
                    {
                        [Grid.ColumnProperty] = 0,
                        Text = "人民调解申请书",
                        FontSize = 15,
                        FontWeight = FontWeight.SemiBold,
                        VerticalAlignment = VerticalAlignment.Center
                    },
                    new Border
                    {
                        [Grid.ColumnProperty] = 1,
                        Classes = { "badge" },
                        Margin = new Thickness(10, 0, 0, 0),
                        VerticalAlignment = VerticalAlignment.Center,
                        Child = RoleBadge
                    },
                    CaseBadge,
                    closeButton
                }
            }
        };
        BindResource(titleBar, Border.BackgroundProperty, "SurfaceBrush");
        BindResource(titleBar, Border.BorderBrushProperty, "BorderBrushSoft");
        // Pointer presses that bubble up to the title bar go to OnTitleBarPointerPressed. With
        // WindowDecorations off, this bar takes the place of a system caption.
        titleBar.PointerPressed += OnTitleBarPointerPressed;
        return titleBar;
    }

    // —— 工具栏 ——
    private Control BuildToolBar(INameScope scope)
    {
        // The status line starts with a default message, and its colour follows
        // TextSecondaryBrush.
        StateText = Named(scope, "StateText", new TextBlock
        {
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center,
            Text = "已按当前案件带入当事人与事故要素"
        });
        BindResource(StateText, TextBlock.ForegroundProperty, "TextSecondaryBrush");

        // The missing-field warning starts hidden. MaxWidth 320 with ellipsis caps how far it can
        // widen the Auto column on the right, so a long message trims instead of crowding the
        // buttons.
        MissingText = Named(scope, "MissingText", new TextBlock
        {
            IsVisible = false,
            FontSize = 11.5,
            Foreground = new ImmutableSolidColorBrush(0xFFE11D48u),
            VerticalAlignment = VerticalAlignment.Center,
            MaxWidth = 320,
            TextTrimming = TextTrimming.CharacterEllipsis,
            Margin = new Thickness(0, 0, 6, 0)
        });

        // The copy button is neither stored in a field nor registered by name. Its only link back
        // to the class is the Click handler.
        var copyButton = new Button { Classes = { "action" }, Content = "复制正文" };
        copyButton.Click += OnCopyText;
        ToolTip.SetTip(copyButton, "复制纯文本，可直接粘进 Word/WPS 排版");

        // Unlike the copy button, these two buttons are stored in fields and registered in the
        // name scope.
        WebPrintButton = Named(scope, "WebPrintButton", new Button { Classes = { "action" }, Content = "Web打印" });
        WebPrintButton.Click += OnWebPrint;
        ToolTip.SetTip(WebPrintButton, "生成 A4 页面并送系统打印（必填齐全才可点）");

        SaveButton = Named(scope, "SaveButton", new Button { Classes = { "actionPrimary" }, Content = "保存并打印" });
        SaveButton.Click += OnSaveAndPrint;
        ToolTip.SetTip(SaveButton, "保存要素与文书 HTML，成功后才送打印");

        // The Auto column on the right is sized first, so the warning and buttons keep their full
        // width. The status row in the star column gets whatever width is left.
        var toolBar = new Border
        {
            [Grid.RowProperty] = 1,
            Padding = new Thickness(16, 0, 16, 0),
            BorderThickness = new Thickness(0, 0, 0, 1),
            Child = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                VerticalAlignment = VerticalAlignment.Center,
                Children =
                {
                    new StackPanel
                    {
                        [Grid.ColumnProperty] = 0,
                        Orientation = Orientation.Horizontal,
                        Spacing = 8,
                        VerticalAlignment = VerticalAlignment.Center,
                        Children =
                        {
                            new Ellipse
                            {
                                // A fixed 7px status dot with a literal fill, placed before
                                // StateText.
                                Width = 7,
                                Height = 7,
                                Fill = new ImmutableSolidColorBrush(0xFF22C55Eu),
                                VerticalAlignment = VerticalAlignment.Center
                            },
                            StateText,
                            new TextBlock { Text = "·", Classes = { "hint" }, VerticalAlignment = VerticalAlignment.Center },
                            new TextBlock
                            {
                                Classes = { "hint" },
                                VerticalAlignment = VerticalAlignment.Center,
                                Text = "纸面按司法部样表排版，保存后可直接打印"
                            }
                        }
                    },
                    new StackPanel
                    {
                        [Grid.ColumnProperty] = 1,
                        Orientation = Orientation.Horizontal,
                        Spacing = 8,
                        VerticalAlignment = VerticalAlignment.Center,
                        Children = { MissingText, copyButton, WebPrintButton, SaveButton }
                    }
                }
            }
        };
        BindResource(toolBar, Border.BackgroundProperty, "SurfaceBrush");
        BindResource(toolBar, Border.BorderBrushProperty, "BorderBrushSoft");
        return toolBar;
    }

    private Control BuildBody(INameScope scope)
    {
        // The form column takes the remaining width and the preview is fixed at 520. At the 900
        // minimum window width, the form gets 900 minus 2 for the frame border, minus 28 of
        // margin, minus 12 of spacing, minus 520, which is 338px.
        return new Grid
        {
            [Grid.RowProperty] = 2,
            Margin = new Thickness(14, 12, 14, 10),
            ColumnDefinitions = new ColumnDefinitions("*,520"),
            ColumnSpacing = 12,
            Children = { BuildForm(scope), BuildPreview(scope) }
        };
    }

    // —— 左侧要素表单 ——
    private Control BuildForm(INameScope scope)
    {
        // Horizontal scrolling is disabled, so the cards are measured against the column width and
        // their wrapping hints wrap instead of widening the panel.
        return new ScrollViewer
        {
            [Grid.ColumnProperty] = 0,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = new StackPanel
            {
                Spacing = 10,
                Children =
                {
                    BuildElementsCard(scope),
                    BuildPartyCard(scope),
                    BuildFactsCard(scope),
                    BuildRequestsCard(scope)
                }
            }
        };
    }

    private Control BuildElementsCard(INameScope scope)
    {
        ApplyDatePicker = Named(scope, "ApplyDatePicker", new CalendarDatePicker { Classes = { "field" } });

        // Each applicant item is drawn by BuildApplicantItem through a FuncDataTemplate typed for
        // ApplicationPartyEditRow. Only items of that type match this template.
        ApplicantBox = Named(scope, "ApplicantBox", new ComboBox
        {
            FontSize = 13,
            MinHeight = 30,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            ItemTemplate = new FuncDataTemplate<ApplicationPartyEditRow>((row, _) => BuildApplicantItem(row))
        });
        ApplicantBox.SelectionChanged += OnApplicantChanged;

        CoApplicantBox = Named(scope, "CoApplicantBox", new CheckBox
        {
            FontSize = 12.5,
            Content = "共同申请（不区分申请人与被申请人，全部按申请人列出）",
            IsChecked = true
        });
        // IsChecked is set to true in the initializer before IsCheckedChanged is subscribed, so
        // this starting value does not raise OnCoApplicantChanged.
        CoApplicantBox.IsCheckedChanged += OnCoApplicantChanged;

        UnitBox = Named(scope, "UnitBox", new TextBox
        {
            Classes = { "field" },
            PlaceholderText = "如 路桥区人民调解委员会"
        });
        // UnitBox shares OnFieldChanged with the three request boxes.
        UnitBox.TextChanged += OnFieldChanged;

        // The grid splits the width left after the 9px spacing in the ratio 0.9 to 1.6. For
        // example, 259px inside the group leaves 250, which gives 90 to the date column and 160 to
        // the applicant column.
        return Card(9,
            SectionHeader("申请要素", "带 * 为必填；申请日为纸面落款日期"),
            new Border
            {
                Classes = { "group" },
                Child = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("0.9*,1.6*"),
                    ColumnSpacing = 9,
                    Children =
                    {
                        new StackPanel
                        {
                            [Grid.ColumnProperty] = 0,
                            Spacing = 2,
                            Children = { FieldLabel("申请日期 *"), ApplyDatePicker }
                        },
                        new StackPanel
                        {
                            [Grid.ColumnProperty] = 1,
                            Spacing = 2,
                            Children = { FieldLabel("申请人"), ApplicantBox }
                        }
                    }
                }
            },
            CoApplicantBox,
            new Border
            {
                Classes = { "groupInner" },
                Child = new StackPanel
                {
                    Spacing = 2,
                    Children =
                    {
                        FieldLabel("调解组织（受理申请的调委会）"),
                        UnitBox,
                        new TextBlock
                        {
                            Classes = { "hint" },
                            TextWrapping = TextWrapping.Wrap,
                            Margin = new Thickness(2, 1, 0, 0),
                            Text = "台州路桥区（331004）式样会把「特申请……予以调解。」印在纠纷事实后面；其他地区式样不使用该字段。"
                        }
                    }
                }
            });
    }

    private Control BuildPartyCard(INameScope scope)
    {
        // PartyEditorSection is a self-contained control. This card only places a header above it
        // and registers it by name.
        PartyEditor = Named(scope, "PartyEditor", new PartyEditorSection());

        return Card(8,
            SectionHeader("当事人基本信息", "灰底为案件本体（只读）；联系方式 / 住址 / 职业可在本文书里改"),
            PartyEditor);
    }

    private Control BuildFactsCard(INameScope scope)
    {
        // Starting label and colour of the facts state chip. Both are literal brushes, not
        // resource bindings, so they do not follow theme resources.
        FactsStateBadge = Named(scope, "FactsStateBadge", new TextBlock
        {
            FontSize = 10.5,
            Text = "自动生成",
            Foreground = new ImmutableSolidColorBrush(0xFFB45309u)
        });

        FactsStateChip = Named(scope, "FactsStateChip", new Border
        {
            [Grid.ColumnProperty] = 1,
            Margin = new Thickness(8, 0, 0, 0),
            Padding = new Thickness(7, 1, 7, 1),
            CornerRadius = new CornerRadius(8),
            Background = new ImmutableSolidColorBrush(0xFFDCFCE7u),
            VerticalAlignment = VerticalAlignment.Center,
            Child = FactsStateBadge
        });

        // The button goes in the last of five header columns. Column 2 is an empty star spacer
        // that pushes the hint and this button to the right edge.
        var regenerateButton = new Button
        {
            [Grid.ColumnProperty] = 4,
            Classes = { "actionText" },
            Content = "按要素重新生成"
        };
        regenerateButton.Click += OnRegenerateFacts;

        // AcceptsReturn lets Enter insert line breaks, and wrapping keeps the text inside the form
        // width. MinHeight 104 is only a floor, so the box grows with its content.
        FactsBox = Named(scope, "FactsBox", new TextBox
        {
            FontSize = 12.5,
            MinHeight = 104,
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            Padding = new Thickness(9, 4, 9, 4)
        });
        // Facts edits go to OnFactsChanged, a separate handler from the OnFieldChanged used by the
        // other text fields.
        FactsBox.TextChanged += OnFactsChanged;

        // The count hint starts at zero and uses a monospaced-first font list, so changing digits
        // keep a steady width.
        FactsCountHint = Named(scope, "FactsCountHint", new TextBlock
        {
            [Grid.ColumnProperty] = 1,
            Classes = { "hint" },
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(8, 0, 0, 0),
            FontFamily = new FontFamily("Consolas, Microsoft YaHei UI"),
            Text = "0 字"
        });

        return Card(8,
            new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,Auto,*,Auto,Auto"),
                Children =
                {
                    new TextBlock { [Grid.ColumnProperty] = 0, Classes = { "sectionTitle" }, Text = "纠纷简要情况" },
                    FactsStateChip,
                    new TextBlock
                    {
                        [Grid.ColumnProperty] = 3,
                        Classes = { "hint" },
                        VerticalAlignment = VerticalAlignment.Center,
                        Margin = new Thickness(0, 0, 8, 0),
                        Text = "不允许出现「?」"
                    },
                    regenerateButton
                }
            },
            FactsBox,
            new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                Children =
                {
                    new TextBlock
                    {
                        // The explanation wraps in the star column, while FactsCountHint keeps its
                        // Auto width at the right.
                        [Grid.ColumnProperty] = 0,
                        Classes = { "hint" },
                        TextWrapping = TextWrapping.Wrap,
                        Text = "与受理登记表同一段口径（时间 + 地点 + 当事人 + 损害情况）；可自由润色，改写后要素变化不会覆盖你的文字。"
                    },
                    FactsCountHint
                }
            });
    }

    private Control BuildRequestsCard(INameScope scope)
    {
        // RequestBox creates, names and wires each box, so all three are 440 wide and report
        // changes to OnFieldChanged.
        Request1Box = RequestBox(scope, "Request1Box");
        Request2Box = RequestBox(scope, "Request2Box");
        Request3Box = RequestBox(scope, "Request3Box");

        return Card(8,
            SectionHeader("当事人申请事项", "纸面固定印 3 条；留空的那条留空白横线"),
            new StackPanel
            {
                Spacing = 6,
                Children =
                {
                    RequestLine("1、", Request1Box),
                    RequestLine("2、", Request2Box),
                    RequestLine("3、", Request3Box)
                }
            });
    }

    // —— 右侧纸面预览 ——
    private Control BuildPreview(INameScope scope)
    {
        // Column 3 follows the star spacer in column 2, so the count text is pinned to the
        // header's right edge. It starts with no text.
        PaperCountText = Named(scope, "PaperCountText", new TextBlock
        {
            [Grid.ColumnProperty] = 3,
            FontSize = 11,
            VerticalAlignment = VerticalAlignment.Center,
            FontFamily = new FontFamily("Consolas, Microsoft YaHei UI")
        });
        BindResource(PaperCountText, TextBlock.ForegroundProperty, "TextTertiaryBrush");

        var header = new Border
        {
            [Grid.RowProperty] = 0,
            BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(12, 0, 12, 0),
            Child = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,Auto,*,Auto"),
                Children =
                {
                    new TextBlock
                    {
                        [Grid.ColumnProperty] = 0,
                        Text = "纸面预览",
                        FontSize = 12.5,
                        FontWeight = FontWeight.SemiBold,
                        VerticalAlignment = VerticalAlignment.Center
                    },
                    new Border
                    {
                        [Grid.ColumnProperty] = 1,
                        Margin = new Thickness(8, 0, 0, 0),
                        Padding = new Thickness(7, 1, 7, 1),
                        CornerRadius = new CornerRadius(8),
                        Background = new ImmutableSolidColorBrush(0xFFDCFCE7u),
                        VerticalAlignment = VerticalAlignment.Center,
                        Child = new TextBlock
                        {
                            Text = "实时联动",
                            FontSize = 10.5,
                            Foreground = new ImmutableSolidColorBrush(0xFF15803Du)
                        }
                    },
                    PaperCountText
                }
            }
        };
        BindResource(header, Border.BackgroundProperty, "SurfaceBrush");
        BindResource(header, Border.BorderBrushProperty, "BorderBrushSoft");

        // Uniform stretch scales the page image to fit the sheet while keeping its aspect ratio.
        // The sheet height is fixed at 735, but its width follows the column. The 520 column minus
        // 12px of scroll padding on each side leaves about 496, so the tighter of the two
        // dimensions limits the image and the rest of the sheet shows its white background.
        PaperImage = Named(scope, "PaperImage", new Image { Stretch = Stretch.Uniform });
        PaperSheet = Named(scope, "PaperSheet", new Border
        {
            Classes = { "paper" },
            Height = 735,
            ClipToBounds = true,
            Child = PaperImage
        });

        // The hint starts hidden and is centred below the sheet in the same scrolling stack.
        PaperHint = Named(scope, "PaperHint", new TextBlock
        {
            FontSize = 11,
            TextWrapping = TextWrapping.Wrap,
            IsVisible = false,
            HorizontalAlignment = HorizontalAlignment.Center
        });
        BindResource(PaperHint, TextBlock.ForegroundProperty, "TextTertiaryBrush");

        // The local Padding of 0 takes precedence over any padding a card-class style sets, so the
        // 34px header runs to the panel edges. The scroll area below it has its own literal
        // background, separate from the resource brushes.
        return new Border
        {
            [Grid.ColumnProperty] = 1,
            Classes = { "card" },
            Padding = new Thickness(0),
            ClipToBounds = true,
            Child = new Grid
            {
                RowDefinitions = new RowDefinitions("34,*"),
                Children =
                {
                    header,
                    new ScrollViewer
                    {
                        [Grid.RowProperty] = 1,
                        Background = new ImmutableSolidColorBrush(0xFFE9ECF1u),
                        Padding = new Thickness(12),
                        VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                        HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                        Content = new StackPanel
                        {
                            Spacing = 6,
                            Children = { PaperSheet, PaperHint }
                        }
                    }
                }
            }
        };
    }

    // —— 底栏 ——
    private Control BuildFooter(INameScope scope)
    {
        // Footer text trims with an ellipsis in the star column, leaving FooterNumberText its full
        // Auto width.
        FooterText = Named(scope, "FooterText", new TextBlock
        {
            FontSize = 11.5,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis
        });
        BindResource(FooterText, TextBlock.ForegroundProperty, "TextTertiaryBrush");

        FooterNumberText = Named(scope, "FooterNumberText", new TextBlock
        {
            [Grid.ColumnProperty] = 1,
            FontSize = 11.5,
            Margin = new Thickness(12, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            FontFamily = new FontFamily("Consolas, Microsoft YaHei UI"),
            Text = ""
        });
        BindResource(FooterNumberText, TextBlock.ForegroundProperty, "TextTertiaryBrush");

        // Row 3 is the fixed 34px band at the bottom of the frame grid.
        return new Grid
        {
            [Grid.RowProperty] = 3,
            Margin = new Thickness(16, 0, 16, 0),
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Children = { FooterText, FooterNumberText }
        };
    }

    /// <summary>
    /// Names and registers the box under the given name, applies the field class and a fixed 440
    /// width, and routes TextChanged to OnFieldChanged.
    /// </summary>
    private TextBox RequestBox(INameScope scope, string name)
    {
        var box = Named(scope, name, new TextBox { Classes = { "field" }, Width = 440 });
        box.TextChanged += OnFieldChanged;
        return box;
    }

    /// <summary>
    /// The number label and the box sit side by side. Because the box width is fixed, the line does
    /// not stretch with the form.
    /// </summary>
    private static Control RequestLine(string number, TextBox box)
    {
        return new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Children =
            {
                new TextBlock { Text = number, FontSize = 12.5, VerticalAlignment = VerticalAlignment.Center },
                box
            }
        };
    }

    /// <summary>
    /// Children are added in argument order, which becomes their top-to-bottom order, with the
    /// given spacing. The card-class border gets a local padding of 14 horizontally and 12
    /// vertically.
    /// </summary>
    private static Border Card(double spacing, params Control[] children)
    {
        var panel = new StackPanel { Spacing = spacing };
        panel.Children.AddRange(children);
        return new Border
        {
            Classes = { "card" },
            Padding = new Thickness(14, 12, 14, 12),
            Child = panel
        };
    }

    /// <summary>
    /// The title fills the star column and the hint sits in the Auto column at the right. The hint
    /// does not wrap, so a long hint takes width away from the title.
    /// </summary>
    private static Control SectionHeader(string title, string hint)
    {
        return new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Children =
            {
                new TextBlock { [Grid.ColumnProperty] = 0, Classes = { "sectionTitle" }, Text = title },
                new TextBlock
                {
                    [Grid.ColumnProperty] = 1,
                    Classes = { "hint" },
                    VerticalAlignment = VerticalAlignment.Center,
                    Text = hint
                }
            }
        };
    }

    /// <summary>
    /// Creates a label with the fieldLabel class, so its size, colour and margin come from that
    /// style.
    /// </summary>
    private static TextBlock FieldLabel(string text)
    {
        return new TextBlock { Classes = { "fieldLabel" }, Text = text };
    }

    /// <summary>
    /// Sets Name and registers the control under the same string in the shared scope, then returns
    /// it as T so the caller can assign it in one expression. Registering a different control under
    /// a name already in use throws, and so does any registration after the scope is completed.
    /// </summary>
    private static T Named<T>(INameScope scope, string name, T control) where T : StyledElement
    {
        control.Name = name;
        scope.Register(name, control);
        return control;
    }

    /// <summary>
    /// Binds the property to the resource observable for the key. The lookup starts from this
    /// control's place in the logical tree, so the value updates when the control is attached or
    /// when the resources change.
    /// </summary>
    private static void BindResource(Control control, AvaloniaProperty property, string key)
    {
        control.Bind(property, control.GetResourceObservable(key));
    }
}
