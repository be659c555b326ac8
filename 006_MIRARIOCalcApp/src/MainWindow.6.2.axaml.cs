/*
 * Sets up the main calculator window and holds code-built control templates and themes. The
 * constructor takes the title from an embedded text asset, sets a 1024x720 starting size, fills
 * the window with the tree from CalcUi.BuildShell and sends Tab presses to CalcUi. The static
 * builders make a radio-button visual and themes for TabItem and ListBoxItem. Each theme's nested
 * styles find the Border named PART_Root inside its template, so the theme and the template must
 * use the same name. Most colors are dynamic resource keys, so they follow resource changes; the
 * hover backgrounds are fixed ARGB literals.
 */
using MIRARIO.Calc.App.Services;
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;

namespace MIRARIO.Calc.App;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        // Trim removes surrounding whitespace, such as a trailing newline in the asset, so the
        // title holds only the text itself.
        Title = EmbeddedAssets.LoadText("App.Name.txt").Trim();

        Width = 1024;
        Height = 720;

        // The whole visual tree comes from CalcUi.BuildShell; the window adds no layout of its
        // own.
        Content = CalcUi.BuildShell();

        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        KeyDown += OnWindowKeyDown;
    }

    private void OnWindowKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Tab)
        {
            // Handled takes the result of HandleMainWindowTab, so when that returns false Tab
            // keeps its default focus movement; other keys are not touched here.
            e.Handled = CalcUi.HandleMainWindowTab();
        }
    }

    /// <summary>
    /// Builds a radio-button visual: a 16x16 cell that stacks an outlined ring and a small dot,
    /// with the content presenter 6 pixels to its right. Each part is registered under its PART_
    /// name in the template's name scope so styles can find it by name.
    /// </summary>
    private static Control BuildRadioTemplate(INameScope scope)
    {
        var ring = new Ellipse
        {
            Name = "PART_Ring",
            Width = 16,
            Height = 16
        }.RegisterInNameScope(scope);
        ring.Bind(Shape.StrokeProperty, new DynamicResourceExtension("BorderBrushStrong"));
        ring.StrokeThickness = 1.5;
        ring.Fill = Brushes.Transparent;

        var dot = new Ellipse
        {
            Name = "PART_Dot",
            Width = 6,
            Height = 6
        }.RegisterInNameScope(scope);
        dot.Bind(Shape.FillProperty, new DynamicResourceExtension("PrimaryBrush"));
        // The dot starts fully transparent, so the checked mark shows only when something raises
        // its Opacity.
        dot.Opacity = 0;

        var presenter = new ContentPresenter
        {
            Name = "PART_ContentPresenter"
        }.RegisterInNameScope(scope);
        // TemplateBindings pass on the templated control's Content and ContentTemplate, so the
        // label follows the radio button's own content.
        presenter.Bind(ContentPresenter.ContentProperty, new TemplateBinding(ContentControl.ContentProperty));
        presenter.Bind(ContentPresenter.ContentTemplateProperty, new TemplateBinding(ContentControl.ContentTemplateProperty));
        presenter.VerticalAlignment = VerticalAlignment.Center;

        // A Transparent background, unlike a null one, lets the whole row, spacing included,
        // receive pointer input.
        return new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            Background = Brushes.Transparent,
            Children =
            {
                new Grid
                {
                    // The cell matches the 16x16 ring, so the 6x6 dot sits centered by the Grid's
                    // default alignment.
                    Width = 16,
                    Height = 16,
                    VerticalAlignment = VerticalAlignment.Center,
                    Children = { ring, dot }
                },
                presenter
            }
        };
    }

    /// <summary>
    /// The TabItem theme sets a hand cursor, at least 62 pixels of height, 8 pixels of side margin
    /// and a secondary text color, and it builds the template with BuildTabItemTemplate. Hover and
    /// selected states recolor the template's PART_Root border, and the selected state also
    /// switches the text to the primary brush in semibold.
    /// </summary>
    private static ControlTheme BuildTabItemTheme()
    {
        return new ControlTheme(typeof(TabItem))
        {
            Setters =
            {
                new Setter(Layoutable.MinHeightProperty, 62d),
                new Setter(Layoutable.MarginProperty, new Thickness(8, 3, 8, 3)),
                new Setter(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("TextSecondaryBrush")),
                new Setter(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand)),
                new Setter(TemplatedControl.TemplateProperty,
                    new FuncControlTemplate<TabItem>((_, scope) => BuildTabItemTemplate(scope)))
            },
            Children =
            {
                new Style(x => x.Nesting().Class(":pointerover").Template().OfType<Border>().Name("PART_Root"))
                {
                    // The hover color is a fixed literal, so unlike the resource-bound colors it
                    // does not change with resources.
                    Setters =
                    {
                        new Setter(Border.BackgroundProperty, new ImmutableSolidColorBrush(0xFFF1F5F9))
                    }
                },
                new Style(x => x.Nesting().Class(":selected").Template().OfType<Border>().Name("PART_Root"))
                {
                    Setters =
                    {
                        new Setter(Border.BackgroundProperty, new DynamicResourceExtension("PrimarySoftBrush"))
                    }
                },
                new Style(x => x.Nesting().Class(":selected"))
                {
                    Setters =
                    {
                        new Setter(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("PrimaryBrush")),
                        new Setter(TemplatedControl.FontWeightProperty, FontWeight.SemiBold)
                    }
                }
            }
        };
    }

    private static Control BuildTabItemTemplate(INameScope scope)
    {
        var presenter = new ContentPresenter
        {
            Name = "PART_ContentPresenter"
        }.RegisterInNameScope(scope);
        // The presenter binds Header and HeaderTemplate rather than Content, so this template
        // shows only the tab's header.
        presenter.Bind(ContentPresenter.ContentProperty, new TemplateBinding(HeaderedContentControl.HeaderProperty));
        presenter.Bind(ContentPresenter.ContentTemplateProperty, new TemplateBinding(HeaderedContentControl.HeaderTemplateProperty));
        presenter.HorizontalContentAlignment = HorizontalAlignment.Center;
        presenter.VerticalContentAlignment = VerticalAlignment.Center;

        // The theme's :pointerover and :selected styles select this Border by the name PART_Root,
        // so renaming it would drop those backgrounds.
        return new Border
        {
            Name = "PART_Root",
            Background = Brushes.Transparent,
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(0, 9, 0, 9),
            Child = presenter
        }.RegisterInNameScope(scope);
    }

    /// <summary>
    /// The ListBoxItem theme uses 12.5-point text and a hand cursor, and it builds the template
    /// with BuildListBoxItemTemplate. A right margin of -1 makes each item reach one pixel past its
    /// slot on the right.
    /// </summary>
    private static ControlTheme BuildListBoxItemTheme()
    {
        return new ControlTheme(typeof(ListBoxItem))
        {
            Setters =
            {
                new Setter(TemplatedControl.FontSizeProperty, 12.5),
                new Setter(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand)),
                new Setter(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("TextSecondaryBrush")),
                new Setter(Layoutable.MarginProperty, new Thickness(0, 0, -1, 0)),
                new Setter(TemplatedControl.TemplateProperty,
                    new FuncControlTemplate<ListBoxItem>((_, scope) => BuildListBoxItemTemplate(scope)))
            },
            Children =
            {
                new Style(x => x.Nesting().Class(":pointerover").Template().OfType<Border>().Name("PART_Root"))
                {
                    // A selected item gets SurfaceBrush with a border on the top and both sides
                    // but none at the bottom (thickness 1,1,1,0).
                    Setters =
                    {
                        new Setter(Border.BackgroundProperty, new ImmutableSolidColorBrush(0xFFE7EEF8))
                    }
                },
                new Style(x => x.Nesting().Class(":selected").Template().OfType<Border>().Name("PART_Root"))
                {
                    Setters =
                    {
                        new Setter(Border.BackgroundProperty, new DynamicResourceExtension("SurfaceBrush")),
                        new Setter(Border.BorderThicknessProperty, new Thickness(1, 1, 1, 0))
                    }
                },
                new Style(x => x.Nesting().Class(":selected"))
                {
                    Setters =
                    {
                        new Setter(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("TextPrimaryBrush")),
                        new Setter(TemplatedControl.FontWeightProperty, FontWeight.SemiBold)
                    }
                }
            }
        };
    }
}
