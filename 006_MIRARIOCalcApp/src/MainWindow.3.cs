/*
 * Builds Avalonia visuals in code for the main window: templates for tab headers, a side tab
 * control and pill-shaped buttons, a vertical items panel, and eight solid brushes. Every template
 * value is set at BindingPriority.Template, so local values or styles on the owning control can
 * override it. Named parts are registered in the template's name scope so the owning control can
 * find them. Brushes inside the templates come from resource observables, so they follow later
 * changes to those resources.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
namespace MIRARIO.Calc.App {
    public partial class MainWindow : Window {
        /// <summary>
        /// Header template: a border with only the top corners rounded, a fixed 32 px height and 16
        /// px side padding, and the owner's content centred inside it.
        /// </summary>
        private static FuncControlTemplate<ContentControl> CreateTabHeaderTemplate() {
            return new FuncControlTemplate<ContentControl>((owner, scope) => {
                var root = new Border { Name = "PART_Root" };
                // A resource observable is used instead of a one-time lookup, so the brush updates
                // if "TabFaceBrush" changes or only resolves after the control joins the tree.
                root.Bind(Border.BackgroundProperty, root.GetResourceObservable("TabFaceBrush"), BindingPriority.Template);
                root.Bind(Border.BorderBrushProperty, root.GetResourceObservable("TabLineBrush"), BindingPriority.Template);
                root.SetValue(Border.BorderThicknessProperty, new Thickness(1d, 1d, 1d, 1d), BindingPriority.Template);
                // The radius (6,6,0,0) rounds only the top corners, so the bottom edge stays
                // square.
                root.SetValue(Border.CornerRadiusProperty, new CornerRadius(6d, 6d, 0d, 0d), BindingPriority.Template);
                root.SetValue(Layoutable.HeightProperty, 32d, BindingPriority.Template);
                root.SetValue(Decorator.PaddingProperty, new Thickness(16d, 0d, 16d, 0d), BindingPriority.Template);
                // RegisterInNameScope uses the Name already set, so "PART_Root" can be found
                // through the template scope.
                root.RegisterInNameScope(scope);

                var presenter = new ContentPresenter { Name = "PART_ContentPresenter" };
                presenter.RegisterInNameScope(scope);
                // These TemplateBindings forward the owner's Content and ContentTemplate, so the
                // header shows whatever is set on the tab item.
                presenter[!ContentPresenter.ContentProperty] = new TemplateBinding(ContentControl.ContentProperty);
                presenter[!ContentPresenter.ContentTemplateProperty] = new TemplateBinding(ContentControl.ContentTemplateProperty);
                presenter.SetValue(ContentPresenter.HorizontalContentAlignmentProperty, HorizontalAlignment.Center, BindingPriority.Template);
                presenter.SetValue(ContentPresenter.VerticalContentAlignmentProperty, VerticalAlignment.Center, BindingPriority.Template);
                root.Child = presenter;
                return root;
            });
        }

        /// <summary>
        /// Each call returns a new SolidColorBrush built from a packed ARGB value (alpha in the top
        /// byte), so callers never share one brush instance.
        /// </summary>
        private static IBrush CreateAmberDarkBrush() {
            return new SolidColorBrush { Color = Color.FromUInt32(4290007817u) };
        }

        private static IBrush CreateAmberLightBrush() {
            return new SolidColorBrush { Color = Color.FromUInt32(4294898631u) };
        }

        private static IBrush CreateAmberSoftBrush() {
            return new SolidColorBrush { Color = Color.FromUInt32(4294829706u) };
        }

        private static IBrush CreateGreenDarkBrush() {
            return new SolidColorBrush { Color = Color.FromUInt32(4279599165u) };
        }

        private static IBrush CreateGreenLightBrush() {
            return new SolidColorBrush { Color = Color.FromUInt32(4292672743u) };
        }

        private static IBrush CreateGreenSoftBrush() {
            return new SolidColorBrush { Color = Color.FromUInt32(4290508752u) };
        }

        private static IBrush CreateGrayLightBrush() {
            return new SolidColorBrush { Color = Color.FromUInt32(4293257195u) };
        }

        private static IBrush CreateGrayMidBrush() {
            return new SolidColorBrush { Color = Color.FromUInt32(4285231744u) };
        }

        /// <summary>
        /// The factory runs once per items control, so each control gets its own StackPanel laid
        /// out vertically.
        /// </summary>
        private static FuncTemplate<Panel?> CreateStackItemsPanel() {
            return new FuncTemplate<Panel?>(() => {
                var panel = new StackPanel();
                panel.SetValue(StackPanel.OrientationProperty, Orientation.Vertical, BindingPriority.Template);
                return panel;
            });
        }

        /// <summary>
        /// Two-column grid: the tab strip takes a fixed 96 px, and the selected content takes the
        /// rest as a star column. For example, at 800 px total width the content column gets 704
        /// px.
        /// </summary>
        private static FuncControlTemplate<TabControl> CreateSideTabControlTemplate() {
            return new FuncControlTemplate<TabControl>((owner, scope) => {
                var grid = new Grid();
                grid.ColumnDefinitions = new ColumnDefinitions {
                    new ColumnDefinition(new GridLength(96d, GridUnitType.Pixel)),
                    new ColumnDefinition(new GridLength(1d, GridUnitType.Star))
                };

                var strip = new Border();
                grid.Children.Add(strip);
                strip.SetValue(Grid.ColumnProperty, 0, BindingPriority.Template);
                strip.Bind(Border.BackgroundProperty, strip.GetResourceObservable("SurfaceBrush"), BindingPriority.Template);
                strip.Bind(Border.BorderBrushProperty, strip.GetResourceObservable("BorderBrushSoft"), BindingPriority.Template);
                // A 1 px border on the right edge only (0,0,1,0) separates the strip from the
                // content column.
                strip.SetValue(Border.BorderThicknessProperty, new Thickness(0d, 0d, 1d, 0d), BindingPriority.Template);

                var scroller = new ScrollViewer();
                strip.Child = scroller;
                scroller.SetValue(ScrollViewer.VerticalScrollBarVisibilityProperty, ScrollBarVisibility.Auto, BindingPriority.Template);
                // With horizontal scrolling disabled, the tab headers are measured to the strip's
                // 96 px width. Auto shows a vertical scrollbar only when the tabs are taller than
                // the strip.
                scroller.SetValue(ScrollViewer.HorizontalScrollBarVisibilityProperty, ScrollBarVisibility.Disabled, BindingPriority.Template);

                // The TabControl locates the presenter that lays out its tab items through this
                // part name.
                var itemsPresenter = new ItemsPresenter { Name = "PART_ItemsPresenter" };
                scroller.Content = itemsPresenter;
                itemsPresenter.RegisterInNameScope(scope);

                var host = new ContentPresenter();
                grid.Children.Add(host);
                host.SetValue(Grid.ColumnProperty, 1, BindingPriority.Template);
                // The Name must be set before RegisterInNameScope, because registration reads the
                // current Name.
                host.Name = "PART_SelectedContentHost";
                host.RegisterInNameScope(scope);
                // Bound to SelectedContent and SelectedContentTemplate, so changing the selected
                // tab swaps what this host shows.
                host[!ContentPresenter.ContentProperty] = new TemplateBinding(TabControl.SelectedContentProperty);
                host[!ContentPresenter.ContentTemplateProperty] = new TemplateBinding(TabControl.SelectedContentTemplateProperty);
                return grid;
            });
        }

        /// <summary>
        /// The pill's Background, BorderBrush and BorderThickness come from the owning control
        /// through TemplateBindings, so each button can set its own colours. The 9 px corner radius
        /// and 13 px side padding are fixed by the template.
        /// </summary>
        private static FuncControlTemplate<ContentControl> CreatePillButtonTemplate() {
            return new FuncControlTemplate<ContentControl>((owner, scope) => {
                var border = new Border();
                border[!Border.BackgroundProperty] = new TemplateBinding(TemplatedControl.BackgroundProperty);
                border[!Border.BorderBrushProperty] = new TemplateBinding(TemplatedControl.BorderBrushProperty);
                border[!Border.BorderThicknessProperty] = new TemplateBinding(TemplatedControl.BorderThicknessProperty);
                border.SetValue(Border.CornerRadiusProperty, new CornerRadius(9d, 9d, 9d, 9d), BindingPriority.Template);
                border.SetValue(Decorator.PaddingProperty, new Thickness(13d, 0d, 13d, 0d), BindingPriority.Template);

                var presenter = new ContentPresenter();
                border.Child = presenter;
                // The content and its template are forwarded from the owner and centred both ways
                // inside the padded border.
                presenter[!ContentPresenter.ContentProperty] = new TemplateBinding(ContentControl.ContentProperty);
                presenter[!ContentPresenter.ContentTemplateProperty] = new TemplateBinding(ContentControl.ContentTemplateProperty);
                presenter.SetValue(ContentPresenter.HorizontalContentAlignmentProperty, HorizontalAlignment.Center, BindingPriority.Template);
                presenter.SetValue(ContentPresenter.VerticalContentAlignmentProperty, VerticalAlignment.Center, BindingPriority.Template);
                return border;
            });
        }
    }
}
