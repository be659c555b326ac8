// Left out of the build (see README): the rest of MainWindow.SelfTest.cs; its BuildRadioButtonTemplate exists nowhere.
using System;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.VisualTree;
using MIRARIO.Calc.App.Services.Calc;
using MIRARIO.Calc.App.ViewModels;

namespace MIRARIO.Calc.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// The styles below target Ellipses named PART_Ring and PART_Dot, so the template must create
    /// them under those names. Checked state only raises PART_Dot's opacity to 1.
    /// </summary>
    private static ControlTheme CreateRadioButtonTheme()
    {
        // Builds a RadioButton ControlTheme. The base setters give the size, the secondary text
        // colour, the hand cursor and the template, and the nested children add state styles keyed
        // on :pointerover and :checked. The Template() selectors reach into the template that
        // BuildRadioButtonTemplate builds, so the ring and dot restyles take effect only on parts
        // created there. Brushes come from DynamicResourceExtension keys, so they follow resource
        // changes after the theme is built. When a checked button is also hovered, both foreground
        // rules match, and the later :checked rule wins with PrimaryBrush over TextPrimaryBrush.
        return new ControlTheme(typeof(RadioButton))
        {
            Setters =
            {
                new Setter(TemplatedControl.FontSizeProperty, 13d),
                new Setter(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("TextSecondaryBrush")),
                new Setter(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand)),
                new Setter(Layoutable.MinHeightProperty, 24d),
                new Setter(TemplatedControl.TemplateProperty, new FuncControlTemplate<RadioButton>(BuildRadioButtonTemplate)),
            },
            Children =
            {
                new Style(x => x.Nesting().Class(":pointerover").Template().OfType<Ellipse>().Name("PART_Ring"))
                {
                    // Hover and checked give the ring the same PrimaryBrush stroke.
                    Setters = { new Setter(Shape.StrokeProperty, new DynamicResourceExtension("PrimaryBrush")) }
                },
                new Style(x => x.Nesting().Class(":pointerover"))
                {
                    Setters = { new Setter(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("TextPrimaryBrush")) }
                },
                new Style(x => x.Nesting().Class(":checked"))
                {
                    Setters =
                    {
                        new Setter(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("PrimaryBrush")),
                        new Setter(TemplatedControl.FontWeightProperty, FontWeight.SemiBold),
                    }
                },
                new Style(x => x.Nesting().Class(":checked").Template().OfType<Ellipse>().Name("PART_Ring"))
                {
                    Setters = { new Setter(Shape.StrokeProperty, new DynamicResourceExtension("PrimaryBrush")) }
                },
                new Style(x => x.Nesting().Class(":checked").Template().OfType<Ellipse>().Name("PART_Dot"))
                {
                    Setters = { new Setter(Avalonia.Visual.OpacityProperty, 1d) }
                },
            }
        };
    }
}
