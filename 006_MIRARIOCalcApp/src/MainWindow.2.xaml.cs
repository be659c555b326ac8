/*
 * Builds in code the control templates, items-panel template and solid brushes that the window
 * applies to its tabs and buttons. The tab item and rounded button templates wrap a
 * ContentPresenter in a Border and forward the templated control's Content and ContentTemplate
 * through template bindings. The tab control template places a fixed-width scrolling strip of tab
 * headers beside a host that shows the selected tab's content. The tab face, tab line, surface and
 * soft border colours are looked up by resource key at runtime, while the fixed brushes come from
 * hard-coded ARGB values, and every factory returns a fresh object on each call.
 */
using Avalonia;
using MIRARIO.Calc.Data;
using MIRARIO.Calc.Contracts;
using MIRARIO.Calc.Core;
using MIRARIO.Calc.Data.Models;
using MIRARIO.Calc.Rendering;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using MIRARIO.Printing;

namespace MIRARIO.Calc.App
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Header template for a tab item: 32 pixels tall, rounded on the top corners only so it
        /// sits flush on the content below, with 16 pixels of padding on each side.
        /// </summary>
        private static IControlTemplate CreateTabItemTemplate()
        {
            return new FuncControlTemplate<ContentControl>((item, scope) =>
            {
                var root = new Border { Name = "PART_Root" };
                // Registering the border in the template's name scope lets styles and code find it
                // as PART_Root.
                root.RegisterInNameScope(scope);
                // GetResourceObservable re-pushes the brush whenever the resource under that key
                // changes, so the tab follows a theme switch without rebuilding the template.
                root.Bind(Border.BackgroundProperty, root.GetResourceObservable("TabFaceBrush"));
                root.Bind(Border.BorderBrushProperty, root.GetResourceObservable("TabLineBrush"));
                // Values set at Template priority are defaults of the template; a local value set
                // on the part still takes precedence.
                root.SetValue(Border.BorderThicknessProperty, new Thickness(1, 1, 1, 1), BindingPriority.Template);
                root.SetValue(Border.CornerRadiusProperty, new CornerRadius(6, 6, 0, 0), BindingPriority.Template);
                root.SetValue(Layoutable.HeightProperty, 32d, BindingPriority.Template);
                root.SetValue(Decorator.PaddingProperty, new Thickness(16, 0, 16, 0), BindingPriority.Template);

                var presenter = new ContentPresenter();
                root.Child = presenter;
                presenter.Name = "PART_ContentPresenter";
                presenter.RegisterInNameScope(scope);
                // The presenter shows whatever the templated control holds as Content, laid out
                // through its ContentTemplate when one is set.
                presenter.Bind(ContentPresenter.ContentProperty, new TemplateBinding(ContentControl.ContentProperty));
                presenter.Bind(ContentPresenter.ContentTemplateProperty, new TemplateBinding(ContentControl.ContentTemplateProperty));
                presenter.SetValue(ContentPresenter.HorizontalContentAlignmentProperty, HorizontalAlignment.Center, BindingPriority.Template);
                presenter.SetValue(ContentPresenter.VerticalContentAlignmentProperty, VerticalAlignment.Center, BindingPriority.Template);
                return root;
            });
        }

        /// <summary>
        /// Each brush factory returns a new SolidColorBrush on every call, so a caller can change
        /// one brush without affecting others built by the same method.
        /// </summary>
        private static IBrush CreateAmberDarkBrush()
        {
            return new SolidColorBrush { Color = Color.FromUInt32(0xFFB45309u) };
        }

        private static IBrush CreateAmberLightBrush()
        {
            return new SolidColorBrush { Color = Color.FromUInt32(0xFFFEF3C7u) };
        }

        private static IBrush CreateAmberBorderBrush()
        {
            return new SolidColorBrush { Color = Color.FromUInt32(0xFFFDE68Au) };
        }

        private static IBrush CreateGreenDarkBrush()
        {
            return new SolidColorBrush { Color = Color.FromUInt32(0xFF15803Du) };
        }

        private static IBrush CreateGreenLightBrush()
        {
            return new SolidColorBrush { Color = Color.FromUInt32(0xFFDCFCE7u) };
        }

        private static IBrush CreateGreenBorderBrush()
        {
            return new SolidColorBrush { Color = Color.FromUInt32(0xFFBBF7D0u) };
        }

        private static IBrush CreateGrayLightBrush()
        {
            return new SolidColorBrush { Color = Color.FromUInt32(0xFFE5E7EBu) };
        }

        private static IBrush CreateGrayDarkBrush()
        {
            return new SolidColorBrush { Color = Color.FromUInt32(0xFF6B7280u) };
        }

        /// <summary>
        /// Items panel that stacks generated items top to bottom; the lambda runs once for each
        /// items control that uses the template, giving each its own StackPanel.
        /// </summary>
        private static ITemplate<Panel?> CreateVerticalItemsPanel()
        {
            return new FuncTemplate<Panel?>(() =>
            {
                var panel = new StackPanel();
                panel.SetValue(StackPanel.OrientationProperty, Orientation.Vertical, BindingPriority.Template);
                return panel;
            });
        }

        /// <summary>
        /// Tab control layout with headers in a 96-pixel left column and the selected content
        /// filling the remaining width through the star column.
        /// </summary>
        private static IControlTemplate CreateTabControlTemplate()
        {
            return new FuncControlTemplate<TabControl>((tabs, scope) =>
            {
                var grid = new Grid();
                var columns = new ColumnDefinitions();
                // Capacity is reserved for exactly the two columns added below.
                columns.Capacity = 2;
                columns.Add(new ColumnDefinition(new GridLength(96, GridUnitType.Pixel)));
                columns.Add(new ColumnDefinition(new GridLength(1, GridUnitType.Star)));
                grid.ColumnDefinitions = columns;

                var strip = new Border();
                grid.Children.Add(strip);
                strip.SetValue(Grid.ColumnProperty, 0, BindingPriority.Template);
                strip.Bind(Border.BackgroundProperty, strip.GetResourceObservable("SurfaceBrush"));
                strip.Bind(Border.BorderBrushProperty, strip.GetResourceObservable("BorderBrushSoft"));
                // Only the right edge gets a 1-pixel border, drawing a single divider between the
                // header strip and the content.
                strip.SetValue(Border.BorderThicknessProperty, new Thickness(0, 0, 1, 0), BindingPriority.Template);

                var scroller = new ScrollViewer();
                strip.Child = scroller;
                scroller.SetValue(ScrollViewer.VerticalScrollBarVisibilityProperty, ScrollBarVisibility.Auto, BindingPriority.Template);
                // Disabling horizontal scrolling limits headers to the strip's 96-pixel width, and
                // the vertical scroll bar appears only when the headers are taller than the
                // window.
                scroller.SetValue(ScrollViewer.HorizontalScrollBarVisibilityProperty, ScrollBarVisibility.Disabled, BindingPriority.Template);

                var itemsPresenter = new ItemsPresenter();
                scroller.Content = itemsPresenter;
                // The tab headers are generated into this presenter, which is registered under its
                // part name.
                itemsPresenter.Name = "PART_ItemsPresenter";
                itemsPresenter.RegisterInNameScope(scope);

                var contentHost = new ContentPresenter();
                grid.Children.Add(contentHost);
                contentHost.SetValue(Grid.ColumnProperty, 1, BindingPriority.Template);
                contentHost.Name = "PART_SelectedContentHost";
                contentHost.RegisterInNameScope(scope);
                // Binding to SelectedContent and SelectedContentTemplate makes this host swap its
                // content whenever the selected tab changes.
                contentHost.Bind(ContentPresenter.ContentProperty, new TemplateBinding(TabControl.SelectedContentProperty));
                contentHost.Bind(ContentPresenter.ContentTemplateProperty, new TemplateBinding(TabControl.SelectedContentTemplateProperty));
                return grid;
            });
        }

        /// <summary>
        /// Pill-shaped button look whose fill, border colour and border thickness come from the
        /// button itself, so setting those properties on a button restyles it.
        /// </summary>
        private static IControlTemplate CreateRoundedButtonTemplate()
        {
            return new FuncControlTemplate<ContentControl>((control, scope) =>
            {
                var border = new Border();
                border.Bind(Border.BackgroundProperty, new TemplateBinding(TemplatedControl.BackgroundProperty));
                border.Bind(Border.BorderBrushProperty, new TemplateBinding(TemplatedControl.BorderBrushProperty));
                border.Bind(Border.BorderThicknessProperty, new TemplateBinding(TemplatedControl.BorderThicknessProperty));
                // Corner radius and padding are fixed here rather than bound, so setting
                // CornerRadius or Padding on the button does not change this border.
                border.SetValue(Border.CornerRadiusProperty, new CornerRadius(9, 9, 9, 9), BindingPriority.Template);
                border.SetValue(Decorator.PaddingProperty, new Thickness(13, 0, 13, 0), BindingPriority.Template);

                var presenter = new ContentPresenter();
                border.Child = presenter;
                presenter.Bind(ContentPresenter.ContentProperty, new TemplateBinding(ContentControl.ContentProperty));
                presenter.Bind(ContentPresenter.ContentTemplateProperty, new TemplateBinding(ContentControl.ContentTemplateProperty));
                presenter.SetValue(ContentPresenter.HorizontalContentAlignmentProperty, HorizontalAlignment.Center, BindingPriority.Template);
                presenter.SetValue(ContentPresenter.VerticalContentAlignmentProperty, VerticalAlignment.Center, BindingPriority.Template);
                return border;
            });
        }
    }
}
