/*
 * Builds the whole voucher window in code, with no XAML. InitializeComponent sets up a chromeless,
 * transparent, resizable window and calls AddStyles. It then creates every named control, stores
 * each in its field, registers it in a NameScope and hooks its events to the window's handlers.
 * Finally it places those controls into a four-row frame: title bar, toolbar, a body with the
 * entry pane on the left and the preview on the right, and a footer. Colours are either fixed hex
 * brushes or bindings to theme resource keys, and the bound ones change when the resource they
 * point to changes.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Media.Imaging;
using Avalonia.Styling;

namespace MIRARIO.Calc.App
{
    /// <summary>
    /// 交通事故经济赔偿凭证工作台：
    /// 左：凭证清单（最多 10 张）与本张要素（编号/支付时间/付款人/收款人/交款金额）；
    /// 右：纸面预览，要素实时回填。
    /// </summary>
    public partial class VoucherWindow : Window
    {
        /// <summary>
        /// These fields are assigned only inside InitializeComponent. The null! initialiser
        /// silences nullable warnings, but each field holds null until that method has run, so
        /// nothing may read them earlier.
        /// </summary>
        TextBlock RoleBadge = null!;
        TextBlock CaseBadge = null!;
        TextBlock StateText = null!;
        TextBlock MissingText = null!;
        Button WebPrintButton = null!;
        Button SaveButton = null!;
        Button AddButton = null!;
        Button RemoveButton = null!;
        ListBox VoucherList = null!;
        TextBlock ListHint = null!;
        TextBlock EntryTitleText = null!;
        TextBox NumberBox = null!;
        TextBox PayDateBox = null!;
        ComboBox PayerBox = null!;
        ComboBox PayeeBox = null!;
        TextBlock AmountUpperText = null!;
        TextBox AmountBox = null!;
        TextBlock SuggestHint = null!;
        TextBlock PaperCountText = null!;
        Border PaperSheet = null!;
        Image PaperImage = null!;
        TextBlock PaperHint = null!;
        TextBlock FooterText = null!;
        TextBlock FooterNumberText = null!;

        /// <summary>
        /// Parses an RGB string such as "#E11D48", or an ARGB string such as "#3D000000" whose
        /// first byte is alpha, into an immutable brush. A string Color.Parse cannot read fails
        /// here rather than later when drawing.
        /// </summary>
        static IBrush Hex(string color) => new ImmutableSolidColorBrush(Color.Parse(color));

        /// <summary>
        /// Binds one property to the resource observable for the key, so the value follows that
        /// resource through lookup and later changes. It returns the element itself, which lets
        /// calls be nested, as in Dyn(Dyn(border, Background…), BorderBrush…) to bind two
        /// properties on one control.
        /// </summary>
        static T Dyn<T>(T element, AvaloniaProperty property, string key) where T : StyledElement
        {
            element.Bind(property, element.GetResourceObservable(key));
            return element;
        }

        /// <summary>
        /// This is the style-setter form of Dyn. The value is a DynamicResourceExtension, so each
        /// styled control resolves the key itself instead of sharing one fixed brush.
        /// </summary>
        static Setter DynSetter(AvaloniaProperty property, string key) =>
            new Setter(property, new DynamicResourceExtension(key));

        // 必填项标签：文字后跟红色「*」
        static TextBlock RequiredLabel(string text)
        {
            // The red star follows the theme's DangerBrush.
            var star = Dyn(new Run(" *"), TextElement.ForegroundProperty, "DangerBrush");
            var label = new TextBlock { Classes = { "fieldLabel" } };
            // The inlines are the text run, a plain " ", then the star run, which has its own
            // leading space. A label of "付款人" therefore reads "付款人  *", with two spaces before the
            // star.
            label.Inlines = new InlineCollection { new Run(text), " ", star };
            return label;
        }

        /// <summary>
        /// Stacks a label above its input and places the stack in a cell of the parent Grid. The
        /// entry card passes default margins for row 0 and a top margin of 8 for row 1, which
        /// spaces the two rows apart.
        /// </summary>
        static StackPanel FieldCell(int row, int column, Thickness margin, Control label, Control input) =>
            new StackPanel
            {
                [Grid.RowProperty] = row,
                [Grid.ColumnProperty] = column,
                Spacing = 2,
                Margin = margin,
                Children = { label, input }
            };

        /// <summary>
        /// The local Named helper sets Name and registers the element in scope, so names can be
        /// looked up once the scope is attached to the window at the end. The frame rows are 46,
        /// 52, star and 34 pixels high. The body columns are "*,520", so the preview stays 520 wide
        /// and the left pane takes the rest. At the default width of 1200, the left pane is 1200 −
        /// 2 (frame border) − 28 (body margins) − 12 (column spacing) − 520 = 638. At MinWidth 900
        /// it shrinks to 338.
        /// </summary>
        void InitializeComponent()
        {
            var scope = new NameScope();
            T Named<T>(T element, string name) where T : StyledElement
            {
                element.Name = name;
                scope.Register(name, element);
                return element;
            }

            Title = "交通事故经济赔偿凭证";
            Width = 1200;
            Height = 890;
            MinWidth = 900;
            MinHeight = 560;
            CanResize = true;
            ShowInTaskbar = false;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            WindowDecorations = WindowDecorations.None;
            TransparencyLevelHint = new[] { WindowTransparencyLevel.Transparent };
            Background = Brushes.Transparent;
            KeyDown += OnWindowKeyDown;

            AddStyles();

            // ---------------- 具名控件 ----------------
            RoleBadge = Named(Dyn(new TextBlock
            {
                FontSize = 11.5,
                Text = "公共式样"
            }, TextBlock.ForegroundProperty, "PrimaryBrush"), "RoleBadge");

            CaseBadge = Named(Dyn(new TextBlock
            {
                [Grid.ColumnProperty] = 2,
                Margin = new Thickness(12, 0, 12, 0),
                VerticalAlignment = VerticalAlignment.Center,
                FontSize = 12,
                TextTrimming = TextTrimming.CharacterEllipsis
            }, TextBlock.ForegroundProperty, "TextTertiaryBrush"), "CaseBadge");

            StateText = Named(Dyn(new TextBlock
            {
                FontSize = 12,
                VerticalAlignment = VerticalAlignment.Center,
                Text = "已带入当事人与结算结果"
            }, TextBlock.ForegroundProperty, "TextSecondaryBrush"), "StateText");

            MissingText = Named(new TextBlock
            {
                IsVisible = false,
                FontSize = 11.5,
                Foreground = Hex("#E11D48"),
                VerticalAlignment = VerticalAlignment.Center,
                MaxWidth = 330,
                TextTrimming = TextTrimming.CharacterEllipsis,
                Margin = new Thickness(0, 0, 6, 0)
            }, "MissingText");

            var copyButton = new Button
            {
                Classes = { "action" },
                Content = "复制正文",
                [ToolTip.TipProperty] = "复制纯文本，可直接粘进 Word/WPS 排版"
            };
            copyButton.Click += OnCopyText;

            WebPrintButton = Named(new Button
            {
                Classes = { "action" },
                Content = "Web打印",
                [ToolTip.TipProperty] = "生成 A4 页面并送系统打印（必填齐全才可点）"
            }, "WebPrintButton");
            WebPrintButton.Click += OnWebPrint;

            SaveButton = Named(new Button
            {
                Classes = { "actionPrimary" },
                Content = "保存并打印",
                [ToolTip.TipProperty] = "保存要素与文书 HTML，成功后才送打印"
            }, "SaveButton");
            SaveButton.Click += OnSaveAndPrint;

            AddButton = Named(new Button
            {
                Classes = { "actionText" },
                Content = "新增一张",
                [ToolTip.TipProperty] = "最多 10 张"
            }, "AddButton");
            AddButton.Click += OnAddEntry;

            RemoveButton = Named(new Button
            {
                Classes = { "actionText" },
                Content = "删除本张"
            }, "RemoveButton");
            RemoveButton.Click += OnRemoveEntry;

            VoucherList = Named(new ListBox
            {
                Classes = { "voucherList" },
                Height = 118
            }, "VoucherList");
            VoucherList.SelectionChanged += OnVoucherSelected;

            ListHint = Named(new TextBlock
            {
                Classes = { "hint" },
                TextWrapping = TextWrapping.Wrap,
                Text = "编号默认「案件号-序号」；支付时间不填按今天。"
            }, "ListHint");

            EntryTitleText = Named(new TextBlock
            {
                [Grid.ColumnProperty] = 1,
                Classes = { "hint" },
                VerticalAlignment = VerticalAlignment.Center,
                Text = "凭证一"
            }, "EntryTitleText");

            NumberBox = Named(new TextBox
            {
                Classes = { "field" },
                PlaceholderText = "案件号-1"
            }, "NumberBox");
            NumberBox.TextChanged += OnFieldChanged;

            PayDateBox = Named(new TextBox
            {
                Classes = { "field" },
                PlaceholderText = "2026-11-16"
            }, "PayDateBox");
            PayDateBox.TextChanged += OnFieldChanged;

            PayerBox = Named(new ComboBox
            {
                Classes = { "field" },
                PlaceholderText = "按应付方选择"
            }, "PayerBox");
            PayerBox.SelectionChanged += OnPayerChanged;

            PayeeBox = Named(new ComboBox
            {
                Classes = { "field" },
                PlaceholderText = "按应收方选择"
            }, "PayeeBox");
            PayeeBox.SelectionChanged += OnPayeeChanged;

            AmountUpperText = Named(new TextBlock
            {
                [Grid.ColumnProperty] = 1,
                Classes = { "hint" },
                VerticalAlignment = VerticalAlignment.Center,
                Text = ""
            }, "AmountUpperText");

            AmountBox = Named(new TextBox
            {
                Classes = { "field" },
                FontSize = 14,
                PlaceholderText = "如 12000.00"
            }, "AmountBox");
            AmountBox.TextChanged += OnAmountChanged;
            AmountBox.TextInput += OnAmountTextInput;

            SuggestHint = Named(new TextBlock
            {
                Classes = { "hint" },
                TextWrapping = TextWrapping.Wrap,
                Text = "付款人与收款人都选定后，金额自动取两者收付金额中较小的那个，可手工改写。"
            }, "SuggestHint");

            PaperCountText = Named(Dyn(new TextBlock
            {
                [Grid.ColumnProperty] = 3,
                FontSize = 11,
                VerticalAlignment = VerticalAlignment.Center,
                FontFamily = new FontFamily("Consolas, Microsoft YaHei UI")
            }, TextBlock.ForegroundProperty, "TextTertiaryBrush"), "PaperCountText");

            PaperImage = Named(new Image
            {
                Stretch = Stretch.Uniform,
                StretchDirection = StretchDirection.DownOnly
            }, "PaperImage");
            RenderOptions.SetBitmapInterpolationMode(PaperImage, BitmapInterpolationMode.HighQuality);

            PaperSheet = Named(new Border
            {
                Classes = { "paper" },
                MinHeight = 420,
                ClipToBounds = true,
                Child = PaperImage
            }, "PaperSheet");

            PaperHint = Named(Dyn(new TextBlock
            {
                FontSize = 11,
                TextWrapping = TextWrapping.Wrap,
                IsVisible = false,
                HorizontalAlignment = HorizontalAlignment.Center
            }, TextBlock.ForegroundProperty, "TextTertiaryBrush"), "PaperHint");

            FooterText = Named(Dyn(new TextBlock
            {
                FontSize = 11.5,
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis
            }, TextBlock.ForegroundProperty, "TextTertiaryBrush"), "FooterText");

            FooterNumberText = Named(Dyn(new TextBlock
            {
                [Grid.ColumnProperty] = 1,
                FontSize = 11.5,
                Margin = new Thickness(12, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
                FontFamily = new FontFamily("Consolas, Microsoft YaHei UI"),
                Text = ""
            }, TextBlock.ForegroundProperty, "TextTertiaryBrush"), "FooterNumberText");

            // ---------------- 标题栏 ----------------
            var closeButton = new Button
            {
                [Grid.ColumnProperty] = 3,
                Classes = { "captionButton", "closeButton" },
                Content = "✕",
                [ToolTip.TipProperty] = "关闭（Esc）"
            };
            closeButton.Click += OnClose;

            var titleBar = Dyn(Dyn(new Border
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
                            Text = "交通事故经济赔偿凭证",
                            FontSize = 15,
                            FontWeight = FontWeight.SemiBold,
                            VerticalAlignment = VerticalAlignment.Center
                        },
                        new Border
                        {
                            [Grid.ColumnProperty] = 1,
                            Classes = { "badge" },
                            Padding = new Thickness(7, 1, 7, 1),
                            Margin = new Thickness(10, 0, 0, 0),
                            CornerRadius = new CornerRadius(8),
                            Background = Hex("#DBEAFE"),
                            VerticalAlignment = VerticalAlignment.Center,
                            Child = RoleBadge
                        },
                        CaseBadge,
                        closeButton
                    }
                }
            }, Border.BackgroundProperty, "SurfaceBrush"), Border.BorderBrushProperty, "BorderBrushSoft");
            titleBar.PointerPressed += OnTitleBarPointerPressed;

            // ---------------- 工具栏 ----------------
            var toolBar = Dyn(Dyn(new Border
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
                                    Width = 7,
                                    Height = 7,
                                    Fill = Hex("#22C55E"),
                                    VerticalAlignment = VerticalAlignment.Center
                                },
                                StateText,
                                new TextBlock
                                {
                                    Text = "·",
                                    Classes = { "hint" },
                                    VerticalAlignment = VerticalAlignment.Center
                                },
                                new TextBlock
                                {
                                    Classes = { "hint" },
                                    VerticalAlignment = VerticalAlignment.Center,
                                    Text = "一次出纸一张凭证，多张请在左侧逐个录入"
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
            }, Border.BackgroundProperty, "SurfaceBrush"), Border.BorderBrushProperty, "BorderBrushSoft");

            // ---------------- 左：凭证清单 + 本张要素 ----------------
            var listCard = new Border
            {
                Classes = { "card" },
                Padding = new Thickness(14, 12, 14, 12),
                Child = new StackPanel
                {
                    Spacing = 8,
                    Children =
                    {
                        new Grid
                        {
                            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                            Children =
                            {
                                new TextBlock
                                {
                                    [Grid.ColumnProperty] = 0,
                                    Classes = { "sectionTitle" },
                                    Text = "凭证清单"
                                },
                                new StackPanel
                                {
                                    [Grid.ColumnProperty] = 1,
                                    Orientation = Orientation.Horizontal,
                                    Spacing = 2,
                                    Children = { AddButton, RemoveButton }
                                }
                            }
                        },
                        new Border
                        {
                            Classes = { "group" },
                            Padding = new Thickness(6),
                            Child = VoucherList
                        },
                        ListHint
                    }
                }
            };

            var entryCard = new Border
            {
                Classes = { "card" },
                Padding = new Thickness(14, 12, 14, 12),
                Child = new StackPanel
                {
                    Spacing = 9,
                    Children =
                    {
                        new Grid
                        {
                            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                            Children =
                            {
                                new TextBlock
                                {
                                    [Grid.ColumnProperty] = 0,
                                    Classes = { "sectionTitle" },
                                    Text = "本张要素"
                                },
                                EntryTitleText
                            }
                        },
                        new Border
                        {
                            Classes = { "group" },
                            Child = new Grid
                            {
                                ColumnDefinitions = new ColumnDefinitions("*,*"),
                                ColumnSpacing = 9,
                                RowDefinitions = new RowDefinitions("Auto,Auto"),
                                Children =
                                {
                                    FieldCell(0, 0, default,
                                        new TextBlock { Classes = { "fieldLabel" }, Text = "编号" }, NumberBox),
                                    FieldCell(0, 1, default, RequiredLabel("支付时间"), PayDateBox),
                                    FieldCell(1, 0, new Thickness(0, 8, 0, 0), RequiredLabel("付款人"), PayerBox),
                                    FieldCell(1, 1, new Thickness(0, 8, 0, 0), RequiredLabel("收款人"), PayeeBox)
                                }
                            }
                        },
                        new Border
                        {
                            Classes = { "group" },
                            Child = new StackPanel
                            {
                                Spacing = 2,
                                Children =
                                {
                                    new Grid
                                    {
                                        ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                                        Children =
                                        {
                                            RequiredLabel("交款金额"),
                                            AmountUpperText
                                        }
                                    },
                                    AmountBox
                                }
                            }
                        },
                        SuggestHint
                    }
                }
            };

            var leftPane = new ScrollViewer
            {
                [Grid.ColumnProperty] = 0,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Content = new StackPanel
                {
                    Spacing = 10,
                    Children = { listCard, entryCard }
                }
            };

            // ---------------- 右：纸面预览 ----------------
            var previewHeader = Dyn(Dyn(new Border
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
                            Background = Hex("#DCFCE7"),
                            VerticalAlignment = VerticalAlignment.Center,
                            Child = new TextBlock
                            {
                                Text = "实时联动",
                                FontSize = 10.5,
                                Foreground = Hex("#15803D")
                            }
                        },
                        PaperCountText
                    }
                }
            }, Border.BackgroundProperty, "SurfaceBrush"), Border.BorderBrushProperty, "BorderBrushSoft");

            var previewCard = new Border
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
                        previewHeader,
                        new ScrollViewer
                        {
                            [Grid.RowProperty] = 1,
                            Background = Hex("#E9ECF1"),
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

            var body = new Grid
            {
                [Grid.RowProperty] = 2,
                Margin = new Thickness(14, 12, 14, 10),
                ColumnDefinitions = new ColumnDefinitions("*,520"),
                ColumnSpacing = 12,
                Children = { leftPane, previewCard }
            };

            // ---------------- 底栏 ----------------
            var footer = new Grid
            {
                [Grid.RowProperty] = 3,
                Margin = new Thickness(16, 0, 16, 0),
                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                Children = { FooterText, FooterNumberText }
            };

            var frame = Dyn(new Border
            {
                CornerRadius = new CornerRadius(10),
                BorderBrush = Hex("#3D000000"),
                BorderThickness = new Thickness(1),
                BoxShadow = BoxShadows.Parse("0 18 48 0 #38000000"),
                Child = new Border
                {
                    CornerRadius = new CornerRadius(9),
                    ClipToBounds = true,
                    Child = new Grid
                    {
                        RowDefinitions = new RowDefinitions("46,52,*,34"),
                        Children = { titleBar, toolBar, body, footer }
                    }
                }
            }, Border.BackgroundProperty, "CanvasBrush");

            Content = frame;

            NameScope.SetNameScope(this, scope);
            scope.Complete();
        }

        /// <summary>
        /// Registers class-based styles on the window. A control only picks a style up by listing
        /// its class in Classes, as the buttons, fields, cards and list do above.
        /// </summary>
        void AddStyles()
        {
            // One Hand cursor instance is shared by the Cursor setters of every button style
            // below.
            var hand = new Cursor(StandardCursorType.Hand);

            // Title-bar buttons are fixed at 40×28. Setting MinHeight to 0 keeps a larger minimum
            // from the theme from overriding the 28-pixel height.
            Styles.Add(new Style(x => x.OfType<Button>().Class("captionButton"))
            {
                Setters =
                {
                    new Setter(Layoutable.WidthProperty, 40d),
                    new Setter(Layoutable.HeightProperty, 28d),
                    new Setter(Layoutable.MinHeightProperty, 0d),
                    new Setter(TemplatedControl.PaddingProperty, new Thickness(0)),
                    new Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent),
                    new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0)),
                    new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(6)),
                    new Setter(TemplatedControl.FontSizeProperty, 12d),
                    new Setter(TemplatedControl.ForegroundProperty, Hex("#4B5563")),
                    new Setter(InputElement.CursorProperty, hand),
                    new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center),
                    new Setter(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center)
                }
            });

            // Targets the PART_ContentPresenter inside the button's template, so the presenter's
            // own background, border and corner radius are set as well as the button's.
            Styles.Add(new Style(x => x.OfType<Button>().Class("captionButton")
                .Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"))
            {
                Setters =
                {
                    new Setter(ContentPresenter.BackgroundProperty, Brushes.Transparent),
                    new Setter(ContentPresenter.BorderThicknessProperty, new Thickness(0)),
                    new Setter(ContentPresenter.CornerRadiusProperty, new CornerRadius(6))
                }
            });

            // The hover shade goes on the same presenter, so it shows through the transparent
            // button.
            Styles.Add(new Style(x => x.OfType<Button>().Class("captionButton").Class(":pointerover")
                .Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"))
            {
                Setters =
                {
                    new Setter(ContentPresenter.BackgroundProperty, Hex("#E8EBF0"))
                }
            });

            // A hovered close button matches both this rule and the one before. This rule has the
            // extra closeButton class and is added after it, giving that button a red hover
            // background.
            Styles.Add(new Style(x => x.OfType<Button>().Class("captionButton").Class("closeButton").Class(":pointerover")
                .Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"))
            {
                Setters =
                {
                    new Setter(ContentPresenter.BackgroundProperty, Hex("#E81123"))
                }
            });

            // Turns the close glyph white while hovered, so it stays readable on the red
            // background set just above.
            Styles.Add(new Style(x => x.OfType<Button>().Class("captionButton").Class("closeButton").Class(":pointerover"))
            {
                Setters =
                {
                    new Setter(TemplatedControl.ForegroundProperty, Brushes.White)
                }
            });

            // Secondary toolbar buttons, 32 high. Their background, border and text colours come
            // from theme keys, so they follow the theme.
            Styles.Add(new Style(x => x.OfType<Button>().Class("action"))
            {
                Setters =
                {
                    new Setter(Layoutable.HeightProperty, 32d),
                    new Setter(Layoutable.MinHeightProperty, 0d),
                    new Setter(TemplatedControl.PaddingProperty, new Thickness(14, 0, 14, 0)),
                    new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(7)),
                    new Setter(TemplatedControl.FontSizeProperty, 13d),
                    DynSetter(TemplatedControl.BackgroundProperty, "SurfaceBrush"),
                    DynSetter(TemplatedControl.BorderBrushProperty, "BorderBrushStrong"),
                    new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1)),
                    DynSetter(TemplatedControl.ForegroundProperty, "TextSecondaryBrush"),
                    new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center),
                    new Setter(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center),
                    new Setter(InputElement.CursorProperty, hand)
                }
            });

            // Hover swaps to the soft primary fill and primary text, with a fixed light-blue
            // border.
            Styles.Add(new Style(x => x.OfType<Button>().Class("action").Class(":pointerover"))
            {
                Setters =
                {
                    DynSetter(TemplatedControl.BackgroundProperty, "PrimarySoftBrush"),
                    new Setter(TemplatedControl.BorderBrushProperty, Hex("#BFDBFE")),
                    DynSetter(TemplatedControl.ForegroundProperty, "PrimaryBrush")
                }
            });

            // Borderless text buttons, 26 high, used for the add and remove buttons in the list
            // card header.
            Styles.Add(new Style(x => x.OfType<Button>().Class("actionText"))
            {
                Setters =
                {
                    new Setter(Layoutable.HeightProperty, 26d),
                    new Setter(Layoutable.MinHeightProperty, 0d),
                    new Setter(TemplatedControl.PaddingProperty, new Thickness(8, 0, 8, 0)),
                    new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(6)),
                    new Setter(TemplatedControl.FontSizeProperty, 11.5),
                    new Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent),
                    new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0)),
                    DynSetter(TemplatedControl.ForegroundProperty, "TextSecondaryBrush"),
                    new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center),
                    new Setter(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center),
                    new Setter(InputElement.CursorProperty, hand)
                }
            });

            Styles.Add(new Style(x => x.OfType<Button>().Class("actionText").Class(":pointerover"))
            {
                Setters =
                {
                    DynSetter(TemplatedControl.BackgroundProperty, "PrimarySoftBrush"),
                    DynSetter(TemplatedControl.ForegroundProperty, "PrimaryBrush")
                }
            });

            // The filled primary button is 34 high. MinWidth 104 keeps it from shrinking below
            // that width even with short content.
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
                    DynSetter(TemplatedControl.BackgroundProperty, "PrimaryBrush"),
                    DynSetter(TemplatedControl.BorderBrushProperty, "PrimaryBrush"),
                    new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1)),
                    new Setter(TemplatedControl.ForegroundProperty, Brushes.White),
                    new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center),
                    new Setter(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center),
                    new Setter(InputElement.CursorProperty, hand)
                }
            });

            // Hover only changes the fill and border brush; the text stays white from the rule
            // above.
            Styles.Add(new Style(x => x.OfType<Button>().Class("actionPrimary").Class(":pointerover"))
            {
                Setters =
                {
                    DynSetter(TemplatedControl.BackgroundProperty, "PrimaryHoverBrush"),
                    DynSetter(TemplatedControl.BorderBrushProperty, "PrimaryHoverBrush")
                }
            });

            // Text fields get a 30-pixel minimum height and the same padding as the ComboBox rule
            // below. This keeps the side-by-side cells of the entry grid level.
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

            // This matches the TextBox field rule number for number, so the payer and payee
            // pickers line up with the number and date boxes.
            Styles.Add(new Style(x => x.OfType<ComboBox>().Class("field"))
            {
                Setters =
                {
                    new Setter(Layoutable.MinHeightProperty, 30d),
                    new Setter(TemplatedControl.FontSizeProperty, 13d),
                    new Setter(TemplatedControl.PaddingProperty, new Thickness(8, 3, 8, 3)),
                    new Setter(ComboBox.VerticalContentAlignmentProperty, VerticalAlignment.Center)
                }
            });

            // Applies to plain labels such as "编号" and to RequiredLabel output alike, so starred
            // and unstarred labels share size, colour and spacing.
            Styles.Add(new Style(x => x.OfType<TextBlock>().Class("fieldLabel"))
            {
                Setters =
                {
                    new Setter(TextBlock.FontSizeProperty, 11.5),
                    DynSetter(TextBlock.ForegroundProperty, "TextTertiaryBrush"),
                    new Setter(Layoutable.MarginProperty, new Thickness(2, 0, 0, 3))
                }
            });

            // The card headings "凭证清单" and "本张要素" use this class.
            Styles.Add(new Style(x => x.OfType<TextBlock>().Class("sectionTitle"))
            {
                Setters =
                {
                    new Setter(TextBlock.FontSizeProperty, 13d),
                    new Setter(TextBlock.FontWeightProperty, FontWeight.SemiBold)
                }
            });

            // Gives group blocks a tinted panel with 9,8 padding. The border around VoucherList
            // sets Padding = 6 locally, and a local value takes priority over this style setter.
            Styles.Add(new Style(x => x.OfType<Border>().Class("group"))
            {
                Setters =
                {
                    DynSetter(Border.BackgroundProperty, "SubtleBrush"),
                    DynSetter(Border.BorderBrushProperty, "BorderBrushSoft"),
                    new Setter(Border.BorderThicknessProperty, new Thickness(1)),
                    new Setter(Border.CornerRadiusProperty, new CornerRadius(7)),
                    new Setter(Decorator.PaddingProperty, new Thickness(9, 8, 9, 8))
                }
            });

            // Clears the list's own background, border and padding so the surrounding group panel
            // shows through.
            Styles.Add(new Style(x => x.OfType<ListBox>().Class("voucherList"))
            {
                Setters =
                {
                    new Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent),
                    new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0)),
                    new Setter(TemplatedControl.PaddingProperty, new Thickness(0))
                }
            });

            // Reaches every ListBoxItem inside the voucher list, giving each item at least 28
            // pixels of height and rounded corners. Together with the list height of 118, this
            // sets how many rows are visible before scrolling.
            Styles.Add(new Style(x => x.OfType<ListBox>().Class("voucherList").Descendant().OfType<ListBoxItem>())
            {
                Setters =
                {
                    new Setter(Layoutable.MinHeightProperty, 28d),
                    new Setter(TemplatedControl.PaddingProperty, new Thickness(10, 0, 10, 0)),
                    new Setter(TemplatedControl.FontSizeProperty, 12.5),
                    new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(6)),
                    new Setter(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center)
                }
            });

            // The selected item's highlight is drawn on its template presenter, in the soft
            // primary fill with primary-coloured text.
            Styles.Add(new Style(x => x.OfType<ListBox>().Class("voucherList").Descendant().OfType<ListBoxItem>()
                .Class(":selected").Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"))
            {
                Setters =
                {
                    DynSetter(ContentPresenter.BackgroundProperty, "PrimarySoftBrush"),
                    DynSetter(ContentPresenter.ForegroundProperty, "PrimaryBrush")
                }
            });

            // The paper is a white sheet with a light shadow and no padding, so PaperImage fills
            // it edge to edge; PaperSheet also clips to its bounds.
            Styles.Add(new Style(x => x.OfType<Border>().Class("paper"))
            {
                Setters =
                {
                    new Setter(Border.BackgroundProperty, Brushes.White),
                    new Setter(Border.BoxShadowProperty, BoxShadows.Parse("0 2 12 0 #1A000000")),
                    new Setter(Decorator.PaddingProperty, new Thickness(0))
                }
            });
        }
    }
}
