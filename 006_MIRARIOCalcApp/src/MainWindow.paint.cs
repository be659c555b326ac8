/*
 * Builds small Avalonia control trees for MainWindow: horizontal StackPanels, a themed
 * RadioButton, a clickable Border chip holding bound text, a two-column label and value Grid, and
 * a wrapping TextBlock. Each Build method takes an IServiceProvider, wraps it with CreateContext
 * in a context whose RootObject is the MainWindow, creates one new root control and returns it as
 * object. Each control is opened with BeginInit, filled with property values and bindings, and
 * closed with EndInit. Controls that resolve resources or bindings are pushed onto the context's
 * parent stack first and popped in reverse order before their EndInit. Each markup extension
 * resolves its value while ProvideTargetProperty names the property it feeds, and that target is
 * cleared right after.
 */
namespace MIRARIO.Calc.App;

public partial class MainWindow : global::Avalonia.Controls.Window
{
    private partial class XamlClosure_4
    {
        /// <summary>
        /// Returns a new horizontal StackPanel with 22 units between children; Build_26 builds an
        /// identical panel as a separate copy, so changing the spacing here does not change that
        /// one. Both values are set at Template priority, so a local value assigned to the panel
        /// later takes precedence over them.
        /// </summary>
        public static object Build_22(global::System.IServiceProvider P_)
        {
            // The context returned by CreateContext carries the root object, the parent stack and
            // the current target property that the lookups in the other Build methods rely on.
            CompiledAvaloniaXaml.XamlIlContext.Context<MainWindow> context = CreateContext(P_);
            // The new panel is recorded as IntermediateRoot, and that same object is what the
            // method returns at the end.
            context.IntermediateRoot = new global::Avalonia.Controls.StackPanel();
            // No parent is pushed here because nothing in this method resolves a resource or a
            // binding; BeginInit and EndInit only bracket the two property sets.
            object avaloniaPullWrapper_ = context.IntermediateRoot;
            ((global::System.ComponentModel.ISupportInitialize)avaloniaPullWrapper_).BeginInit();
            ((global::Avalonia.AvaloniaObject)avaloniaPullWrapper_).SetValue<global::Avalonia.Layout.Orientation>(global::Avalonia.Controls.StackPanel.OrientationProperty, global::Avalonia.Layout.Orientation.Horizontal, global::Avalonia.Data.BindingPriority.Template);
            ((global::Avalonia.AvaloniaObject)avaloniaPullWrapper_).SetValue<double>(global::Avalonia.Controls.StackPanel.SpacingProperty, (double)(22d), global::Avalonia.Data.BindingPriority.Template);
            ((global::System.ComponentModel.ISupportInitialize)avaloniaPullWrapper_).EndInit();
            return (object)avaloniaPullWrapper_;
        }

        /// <summary>
        /// Returns one RadioButton whose theme comes from the RadioDot resource and whose group
        /// name, content and checked state come from three bindings. Build_27 repeats the same
        /// steps with the same binding paths, so both must be changed together if the two buttons
        /// are to look and behave alike.
        /// </summary>
        public static object Build_23(global::System.IServiceProvider P_)
        {
            CompiledAvaloniaXaml.XamlIlContext.Context<MainWindow> context = CreateContext(P_);
            context.IntermediateRoot = new global::Avalonia.Controls.RadioButton();
            object avaloniaPullWrapper_ = context.IntermediateRoot;
            ((global::System.ComponentModel.ISupportInitialize)avaloniaPullWrapper_).BeginInit();
            // The button is pushed as parent before any extension runs, so the RadioDot lookup
            // starts from this button and walks outward; the PopParent near the end must balance
            // this push.
            global::Avalonia.Controls.RadioButton radioButton_ = (global::Avalonia.Controls.RadioButton)avaloniaPullWrapper_;
            context.PushParent(radioButton_);
            // These locals all refer to the same button; avaloniaPullWrapper_2 is the one that
            // receives EndInit and is returned.
            object avaloniaPullWrapper_2 = avaloniaPullWrapper_;
            global::Avalonia.Controls.RadioButton radioButton_2 = radioButton_;
            global::Avalonia.Controls.RadioButton radioButton_3 = radioButton_;
            // StaticResource resolves RadioDot once, while the button is being built; unlike the
            // DynamicResource brush in Build_28, the button does not follow later replacement of
            // that resource.
            global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension staticResourceExtension_12 = new global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension((object)"RadioDot");
            CompiledAvaloniaXaml.XamlIlContext.Context<MainWindow> context2 = context;
            // Setting ProvideTargetProperty tells the extension it is feeding ThemeProperty; it is
            // reset to null right after, so the next extension never sees this stale target.
            context.ProvideTargetProperty = global::Avalonia.StyledElement.ThemeProperty;
            object avaloniaPullWrapper_3 = staticResourceExtension_12.ProvideValue((global::System.IServiceProvider)(context2));
            context.ProvideTargetProperty = null;
            // ProvideValue returns object, and the resolved theme reaches the button through
            // XamlDynamicSetters.gcj.
            global::CompiledAvaloniaXaml.XamlDynamicSetters.gcj(radioButton_3, avaloniaPullWrapper_3);
            global::Avalonia.Controls.RadioButton radioButton_4 = radioButton_2;
            // GroupName is bound rather than fixed: RadioButtons that share a group name uncheck
            // each other, so the bound value decides which buttons form one mutually exclusive
            // set.
            global::Avalonia.StyledProperty<global::System.String> styledProperty_87 = global::Avalonia.Controls.RadioButton.GroupNameProperty;
            // The path is built from XamlIlHelpers.fpq with an INotifyPropertyChanged accessor, so
            // the group name follows change notifications raised by the source object.
            global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension compiledBindingExtension_13 = new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new global::Avalonia.Data.CompiledBindingPathBuilder().Property(global::CompiledAvaloniaXaml.XamlIlHelpers.fpq(), new global::System.Func<global::System.WeakReference<object>, global::Avalonia.Data.Core.IPropertyInfo, global::Avalonia.Data.Core.Plugins.IPropertyAccessor>(global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)).Build());
            CompiledAvaloniaXaml.XamlIlContext.Context<MainWindow> context3 = context;
            context.ProvideTargetProperty = global::Avalonia.Controls.RadioButton.GroupNameProperty;
            object avaloniaPullWrapper_4 = compiledBindingExtension_13.ProvideValue((global::System.IServiceProvider)(context3));
            // The binding produced by ProvideValue is attached to GroupName with Bind once the
            // target has been cleared.
            context.ProvideTargetProperty = null;
            ((global::Avalonia.AvaloniaObject)radioButton_4).Bind((global::Avalonia.AvaloniaProperty)styledProperty_87, (global::Avalonia.Data.BindingBase)avaloniaPullWrapper_4);
            global::Avalonia.Controls.RadioButton radioButton_5 = radioButton_2;
            // Content is bound through the fps path; its value is handed to gci while
            // ProvideTargetProperty names ContentControl.ContentProperty.
            global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension compiledBindingExtension_14 = new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new global::Avalonia.Data.CompiledBindingPathBuilder().Property(global::CompiledAvaloniaXaml.XamlIlHelpers.fps(), new global::System.Func<global::System.WeakReference<object>, global::Avalonia.Data.Core.IPropertyInfo, global::Avalonia.Data.Core.Plugins.IPropertyAccessor>(global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)).Build());
            CompiledAvaloniaXaml.XamlIlContext.Context<MainWindow> context4 = context;
            context.ProvideTargetProperty = global::Avalonia.Controls.ContentControl.ContentProperty;
            object avaloniaPullWrapper_5 = compiledBindingExtension_14.ProvideValue((global::System.IServiceProvider)(context4));
            context.ProvideTargetProperty = null;
            global::CompiledAvaloniaXaml.XamlDynamicSetters.gci(radioButton_5, avaloniaPullWrapper_5);
            global::Avalonia.StyledProperty<global::System.Nullable<global::System.Boolean>> styledProperty_88 = global::Avalonia.Controls.Primitives.ToggleButton.IsCheckedProperty;
            // IsChecked is the only binding here switched to TwoWay, so when a click checks the
            // button, or a sibling in the same group unchecks it, the new value is written back to
            // the source through the fpv path. The target type is bool?, so the source can hold
            // null as well as true or false.
            global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension compiledBindingExtension_15 = new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new global::Avalonia.Data.CompiledBindingPathBuilder().Property(global::CompiledAvaloniaXaml.XamlIlHelpers.fpv(), new global::System.Func<global::System.WeakReference<object>, global::Avalonia.Data.Core.IPropertyInfo, global::Avalonia.Data.Core.Plugins.IPropertyAccessor>(global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)).Build());
            ((global::Avalonia.Data.CompiledBinding)(compiledBindingExtension_15)).Mode = global::Avalonia.Data.BindingMode.TwoWay;
            // Mode was set on the extension before ProvideValue runs here, so the binding handed
            // to Bind is created with TwoWay already in place.
            CompiledAvaloniaXaml.XamlIlContext.Context<MainWindow> context5 = context;
            context.ProvideTargetProperty = global::Avalonia.Controls.Primitives.ToggleButton.IsCheckedProperty;
            object avaloniaPullWrapper_6 = compiledBindingExtension_15.ProvideValue((global::System.IServiceProvider)(context5));
            context.ProvideTargetProperty = null;
            ((global::Avalonia.AvaloniaObject)radioButton_2).Bind((global::Avalonia.AvaloniaProperty)styledProperty_88, (global::Avalonia.Data.BindingBase)avaloniaPullWrapper_6);
            // PopParent balances the push made before the theme lookup; EndInit then runs only
            // after all three bindings are attached.
            context.PopParent();
            ((global::System.ComponentModel.ISupportInitialize)avaloniaPullWrapper_2).EndInit();
            return (object)avaloniaPullWrapper_2;
        }

        /// <summary>
        /// Returns a horizontal StackPanel with no Spacing set, so its children sit edge to edge
        /// unless they carry their own margins; that missing spacing is the only difference from
        /// Build_22 and Build_26.
        /// </summary>
        public static object Build_24(global::System.IServiceProvider P_)
        {
            CompiledAvaloniaXaml.XamlIlContext.Context<MainWindow> context = CreateContext(P_);
            context.IntermediateRoot = new global::Avalonia.Controls.StackPanel();
            object avaloniaPullWrapper_ = context.IntermediateRoot;
            ((global::System.ComponentModel.ISupportInitialize)avaloniaPullWrapper_).BeginInit();
            ((global::Avalonia.AvaloniaObject)avaloniaPullWrapper_).SetValue<global::Avalonia.Layout.Orientation>(global::Avalonia.Controls.StackPanel.OrientationProperty, global::Avalonia.Layout.Orientation.Horizontal, global::Avalonia.Data.BindingPriority.Template);
            ((global::System.ComponentModel.ISupportInitialize)avaloniaPullWrapper_).EndInit();
            return (object)avaloniaPullWrapper_;
        }

        /// <summary>
        /// Returns a Border carrying the chipSeg style class and holding one TextBlock. The
        /// border's Tag and the text are both bound, and a pointer press on the border calls
        /// OnApplyRatioPreset on the MainWindow that owns the context.
        /// </summary>
        public static object Build_25(global::System.IServiceProvider P_)
        {
            CompiledAvaloniaXaml.XamlIlContext.Context<MainWindow> context = CreateContext(P_);
            context.IntermediateRoot = new global::Avalonia.Controls.Border();
            object avaloniaPullWrapper_ = context.IntermediateRoot;
            ((global::System.ComponentModel.ISupportInitialize)avaloniaPullWrapper_).BeginInit();
            global::Avalonia.Controls.Border border_ = (global::Avalonia.Controls.Border)avaloniaPullWrapper_;
            // The border is pushed so that its bindings and its child's binding resolve with the
            // border in the parent chain; it is popped last, after the child.
            context.PushParent(border_);
            object avaloniaPullWrapper_2 = avaloniaPullWrapper_;
            // The chipSeg class added next is a plain string, so style selectors must spell it
            // exactly the same for them to apply to this border.
            global::Avalonia.Controls.Border border_2 = border_;
            ((global::Avalonia.StyledElement)border_2).Classes.Add((string)"chipSeg");
            global::Avalonia.Controls.Border border_3 = border_2;
            // Tag is the only bound value on the border itself, built from the fqd path and handed
            // to gcf while TagProperty is the target; the displayed text is bound separately on
            // the child.
            global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension compiledBindingExtension_16 = new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new global::Avalonia.Data.CompiledBindingPathBuilder().Property(global::CompiledAvaloniaXaml.XamlIlHelpers.fqd(), new global::System.Func<global::System.WeakReference<object>, global::Avalonia.Data.Core.IPropertyInfo, global::Avalonia.Data.Core.Plugins.IPropertyAccessor>(global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)).Build());
            CompiledAvaloniaXaml.XamlIlContext.Context<MainWindow> context2 = context;
            context.ProvideTargetProperty = global::Avalonia.Controls.Control.TagProperty;
            object avaloniaPullWrapper_3 = compiledBindingExtension_16.ProvideValue((global::System.IServiceProvider)(context2));
            context.ProvideTargetProperty = null;
            // After this setter the pointer handler is attached for the Direct and Bubble routes
            // with handledEventsToo false: a press on the child TextBlock bubbles up and reaches
            // the border, but if an element below marks the press handled first,
            // OnApplyRatioPreset is skipped. The delegate targets context.RootObject, so it runs
            // on the MainWindow instance the context was created for.
            global::CompiledAvaloniaXaml.XamlDynamicSetters.gcf(border_3, avaloniaPullWrapper_3);
            ((global::Avalonia.Interactivity.Interactive)border_2).AddHandler<global::Avalonia.Input.PointerPressedEventArgs>(global::Avalonia.Input.InputElement.PointerPressedEvent, new global::System.EventHandler<global::Avalonia.Input.PointerPressedEventArgs>(context.RootObject.OnApplyRatioPreset), global::Avalonia.Interactivity.RoutingStrategies.Direct | global::Avalonia.Interactivity.RoutingStrategies.Bubble, false);
            global::Avalonia.Controls.Border border_4 = border_2;
            // The TextBlock starts its initialization and becomes the border's single Child before
            // its own binding is attached, so the border is already its parent when the text
            // binding is created.
            global::Avalonia.Controls.TextBlock textBlock_11 = new global::Avalonia.Controls.TextBlock();
            global::Avalonia.Controls.TextBlock textBlock_ = textBlock_11;
            ((global::System.ComponentModel.ISupportInitialize)textBlock_11).BeginInit();
            ((global::Avalonia.Controls.Decorator)border_4).Child = (global::Avalonia.Controls.Control)textBlock_11;
            global::Avalonia.Controls.TextBlock textBlock_2 = textBlock_;
            global::Avalonia.Controls.TextBlock textBlock_3 = textBlock_2;
            // Pushing the TextBlock places it above the border on the parent stack; the two
            // PopParent calls below unwind in reverse order, TextBlock first.
            context.PushParent(textBlock_3);
            global::Avalonia.Controls.TextBlock textBlock_4 = textBlock_3;
            global::Avalonia.StyledProperty<global::System.String> styledProperty_89 = global::Avalonia.Controls.TextBlock.TextProperty;
            // The chip's text is bound through the fqg path, which is separate from the fqd path
            // used for Tag, so the label shown and the value stored on the border can differ.
            global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension compiledBindingExtension_17 = new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new global::Avalonia.Data.CompiledBindingPathBuilder().Property(global::CompiledAvaloniaXaml.XamlIlHelpers.fqg(), new global::System.Func<global::System.WeakReference<object>, global::Avalonia.Data.Core.IPropertyInfo, global::Avalonia.Data.Core.Plugins.IPropertyAccessor>(global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)).Build());
            CompiledAvaloniaXaml.XamlIlContext.Context<MainWindow> context3 = context;
            context.ProvideTargetProperty = global::Avalonia.Controls.TextBlock.TextProperty;
            object avaloniaPullWrapper_4 = compiledBindingExtension_17.ProvideValue((global::System.IServiceProvider)(context3));
            context.ProvideTargetProperty = null;
            ((global::Avalonia.AvaloniaObject)textBlock_4).Bind((global::Avalonia.AvaloniaProperty)styledProperty_89, (global::Avalonia.Data.BindingBase)avaloniaPullWrapper_4);
            // Teardown order: pop the TextBlock and end its initialization, then pop the border
            // and end its own, so the child is complete before the parent finishes.
            context.PopParent();
            ((global::System.ComponentModel.ISupportInitialize)textBlock_2).EndInit();
            context.PopParent();
            ((global::System.ComponentModel.ISupportInitialize)avaloniaPullWrapper_2).EndInit();
            return (object)avaloniaPullWrapper_2;
        }

        /// <summary>
        /// Same panel as Build_22: horizontal with 22 units between children, both set at Template
        /// priority.
        /// </summary>
        public static object Build_26(global::System.IServiceProvider P_)
        {
            CompiledAvaloniaXaml.XamlIlContext.Context<MainWindow> context = CreateContext(P_);
            context.IntermediateRoot = new global::Avalonia.Controls.StackPanel();
            object avaloniaPullWrapper_ = context.IntermediateRoot;
            ((global::System.ComponentModel.ISupportInitialize)avaloniaPullWrapper_).BeginInit();
            ((global::Avalonia.AvaloniaObject)avaloniaPullWrapper_).SetValue<global::Avalonia.Layout.Orientation>(global::Avalonia.Controls.StackPanel.OrientationProperty, global::Avalonia.Layout.Orientation.Horizontal, global::Avalonia.Data.BindingPriority.Template);
            ((global::Avalonia.AvaloniaObject)avaloniaPullWrapper_).SetValue<double>(global::Avalonia.Controls.StackPanel.SpacingProperty, (double)(22d), global::Avalonia.Data.BindingPriority.Template);
            ((global::System.ComponentModel.ISupportInitialize)avaloniaPullWrapper_).EndInit();
            return (object)avaloniaPullWrapper_;
        }

        /// <summary>
        /// Same RadioButton steps as Build_23, using the same fpq, fps and fpv paths and the
        /// RadioDot theme; because the two copies are separate, an edit to one does not carry over
        /// to the other.
        /// </summary>
        public static object Build_27(global::System.IServiceProvider P_)
        {
            CompiledAvaloniaXaml.XamlIlContext.Context<MainWindow> context = CreateContext(P_);
            context.IntermediateRoot = new global::Avalonia.Controls.RadioButton();
            object avaloniaPullWrapper_ = context.IntermediateRoot;
            ((global::System.ComponentModel.ISupportInitialize)avaloniaPullWrapper_).BeginInit();
            global::Avalonia.Controls.RadioButton radioButton_ = (global::Avalonia.Controls.RadioButton)avaloniaPullWrapper_;
            context.PushParent(radioButton_);
            object avaloniaPullWrapper_2 = avaloniaPullWrapper_;
            global::Avalonia.Controls.RadioButton radioButton_2 = radioButton_;
            global::Avalonia.Controls.RadioButton radioButton_3 = radioButton_;
            // RadioDot is looked up once at build time from this button outward, as in Build_23.
            global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension staticResourceExtension_13 = new global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension((object)"RadioDot");
            CompiledAvaloniaXaml.XamlIlContext.Context<MainWindow> context2 = context;
            context.ProvideTargetProperty = global::Avalonia.StyledElement.ThemeProperty;
            object avaloniaPullWrapper_3 = staticResourceExtension_13.ProvideValue((global::System.IServiceProvider)(context2));
            context.ProvideTargetProperty = null;
            global::CompiledAvaloniaXaml.XamlDynamicSetters.gcj(radioButton_3, avaloniaPullWrapper_3);
            global::Avalonia.Controls.RadioButton radioButton_4 = radioButton_2;
            global::Avalonia.StyledProperty<global::System.String> styledProperty_90 = global::Avalonia.Controls.RadioButton.GroupNameProperty;
            global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension compiledBindingExtension_18 = new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new global::Avalonia.Data.CompiledBindingPathBuilder().Property(global::CompiledAvaloniaXaml.XamlIlHelpers.fpq(), new global::System.Func<global::System.WeakReference<object>, global::Avalonia.Data.Core.IPropertyInfo, global::Avalonia.Data.Core.Plugins.IPropertyAccessor>(global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)).Build());
            CompiledAvaloniaXaml.XamlIlContext.Context<MainWindow> context3 = context;
            context.ProvideTargetProperty = global::Avalonia.Controls.RadioButton.GroupNameProperty;
            object avaloniaPullWrapper_4 = compiledBindingExtension_18.ProvideValue((global::System.IServiceProvider)(context3));
            context.ProvideTargetProperty = null;
            ((global::Avalonia.AvaloniaObject)radioButton_4).Bind((global::Avalonia.AvaloniaProperty)styledProperty_90, (global::Avalonia.Data.BindingBase)avaloniaPullWrapper_4);
            global::Avalonia.Controls.RadioButton radioButton_5 = radioButton_2;
            global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension compiledBindingExtension_19 = new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new global::Avalonia.Data.CompiledBindingPathBuilder().Property(global::CompiledAvaloniaXaml.XamlIlHelpers.fps(), new global::System.Func<global::System.WeakReference<object>, global::Avalonia.Data.Core.IPropertyInfo, global::Avalonia.Data.Core.Plugins.IPropertyAccessor>(global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)).Build());
            CompiledAvaloniaXaml.XamlIlContext.Context<MainWindow> context4 = context;
            context.ProvideTargetProperty = global::Avalonia.Controls.ContentControl.ContentProperty;
            object avaloniaPullWrapper_5 = compiledBindingExtension_19.ProvideValue((global::System.IServiceProvider)(context4));
            context.ProvideTargetProperty = null;
            global::CompiledAvaloniaXaml.XamlDynamicSetters.gci(radioButton_5, avaloniaPullWrapper_5);
            global::Avalonia.StyledProperty<global::System.Nullable<global::System.Boolean>> styledProperty_91 = global::Avalonia.Controls.Primitives.ToggleButton.IsCheckedProperty;
            // As in Build_23, only the IsChecked binding is TwoWay, and Mode is set before
            // ProvideValue so the attached binding carries it.
            global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension compiledBindingExtension_20 = new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new global::Avalonia.Data.CompiledBindingPathBuilder().Property(global::CompiledAvaloniaXaml.XamlIlHelpers.fpv(), new global::System.Func<global::System.WeakReference<object>, global::Avalonia.Data.Core.IPropertyInfo, global::Avalonia.Data.Core.Plugins.IPropertyAccessor>(global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)).Build());
            ((global::Avalonia.Data.CompiledBinding)(compiledBindingExtension_20)).Mode = global::Avalonia.Data.BindingMode.TwoWay;
            CompiledAvaloniaXaml.XamlIlContext.Context<MainWindow> context5 = context;
            context.ProvideTargetProperty = global::Avalonia.Controls.Primitives.ToggleButton.IsCheckedProperty;
            object avaloniaPullWrapper_6 = compiledBindingExtension_20.ProvideValue((global::System.IServiceProvider)(context5));
            context.ProvideTargetProperty = null;
            ((global::Avalonia.AvaloniaObject)radioButton_2).Bind((global::Avalonia.AvaloniaProperty)styledProperty_91, (global::Avalonia.Data.BindingBase)avaloniaPullWrapper_6);
            context.PopParent();
            ((global::System.ComponentModel.ISupportInitialize)avaloniaPullWrapper_2).EndInit();
            return (object)avaloniaPullWrapper_2;
        }

        /// <summary>
        /// Returns a one-row Grid with a label on the left drawn with the TextSecondaryBrush
        /// resource and a semibold value on the right, both at font size 12.5, with 2 units of
        /// margin above and below.
        /// </summary>
        public static object Build_28(global::System.IServiceProvider P_)
        {
            CompiledAvaloniaXaml.XamlIlContext.Context<MainWindow> context = CreateContext(P_);
            context.IntermediateRoot = new global::Avalonia.Controls.Grid();
            object avaloniaPullWrapper_ = context.IntermediateRoot;
            ((global::System.ComponentModel.ISupportInitialize)avaloniaPullWrapper_).BeginInit();
            global::Avalonia.Controls.Grid grid_ = (global::Avalonia.Controls.Grid)avaloniaPullWrapper_;
            context.PushParent(grid_);
            object avaloniaPullWrapper_2 = avaloniaPullWrapper_;
            global::Avalonia.Controls.Grid grid_2 = grid_;
            global::Avalonia.Controls.Grid grid_3 = grid_;
            // Column 0 is 1* and column 1 is Auto: the grid gives column 1 the width its text
            // measures and column 0 what remains. For a grid 200 wide whose right text measures
            // 60, the label column is 140 wide, and a label needing more than 140 is cut with an
            // ellipsis. Capacity 2 matches the two definitions added.
            global::Avalonia.Controls.ColumnDefinitions columnDefinitions_2 = new global::Avalonia.Controls.ColumnDefinitions();
            ((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Controls.ColumnDefinition>)(columnDefinitions_2)).Capacity = (int)(2);
            ((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Controls.ColumnDefinition>)(columnDefinitions_2)).Add(new global::Avalonia.Controls.ColumnDefinition(new global::Avalonia.Controls.GridLength((double)(1d), global::Avalonia.Controls.GridUnitType.Star)));
            ((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Controls.ColumnDefinition>)(columnDefinitions_2)).Add(new global::Avalonia.Controls.ColumnDefinition(new global::Avalonia.Controls.GridLength((double)(0d), global::Avalonia.Controls.GridUnitType.Auto)));
            grid_3.ColumnDefinitions = (global::Avalonia.Controls.ColumnDefinitions)(columnDefinitions_2);
            ((global::Avalonia.Layout.Layoutable)(grid_2)).Margin = new global::Avalonia.Thickness((double)(0d), (double)(2d), (double)(0d), (double)(2d));
            // The first TextBlock is added without Grid.SetColumn, so it stays in the default
            // column 0, the star column.
            global::Avalonia.Controls.Controls controls_30 = ((global::Avalonia.Controls.Panel)(grid_2)).Children;
            global::Avalonia.Controls.TextBlock textBlock_5 = new global::Avalonia.Controls.TextBlock();
            global::Avalonia.Controls.TextBlock textBlock_ = textBlock_5;
            ((global::System.ComponentModel.ISupportInitialize)textBlock_5).BeginInit();
            ((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Controls.Control>)(controls_30)).Add((global::Avalonia.Controls.Control)textBlock_5);
            global::Avalonia.Controls.TextBlock textBlock_2 = textBlock_;
            global::Avalonia.Controls.TextBlock textBlock_3 = textBlock_2;
            // The label is pushed so its binding and its dynamic brush resolve with the label at
            // the top of the parent chain; textBlock_4 and textBlock_5_2 are further names for the
            // same label.
            context.PushParent(textBlock_3);
            global::Avalonia.Controls.TextBlock textBlock_4 = textBlock_3;
            global::Avalonia.Controls.TextBlock textBlock_5_2 = textBlock_3;
            global::Avalonia.StyledProperty<global::System.String> styledProperty_92 = global::Avalonia.Controls.TextBlock.TextProperty;
            // The label text is bound through the frj path with change notification, so it updates
            // when the source raises property changed.
            global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension compiledBindingExtension_21 = new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new global::Avalonia.Data.CompiledBindingPathBuilder().Property(global::CompiledAvaloniaXaml.XamlIlHelpers.frj(), new global::System.Func<global::System.WeakReference<object>, global::Avalonia.Data.Core.IPropertyInfo, global::Avalonia.Data.Core.Plugins.IPropertyAccessor>(global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)).Build());
            CompiledAvaloniaXaml.XamlIlContext.Context<MainWindow> context2 = context;
            context.ProvideTargetProperty = global::Avalonia.Controls.TextBlock.TextProperty;
            object avaloniaPullWrapper_3 = compiledBindingExtension_21.ProvideValue((global::System.IServiceProvider)(context2));
            context.ProvideTargetProperty = null;
            ((global::Avalonia.AvaloniaObject)textBlock_5_2).Bind((global::Avalonia.AvaloniaProperty)styledProperty_92, (global::Avalonia.Data.BindingBase)avaloniaPullWrapper_3);
            textBlock_4.FontSize = (double)(12.5);
            global::Avalonia.Controls.TextBlock textBlock_6 = textBlock_4;
            global::Avalonia.StyledProperty<global::Avalonia.Media.IBrush> styledProperty_93 = global::Avalonia.Controls.TextBlock.ForegroundProperty;
            // DynamicResource keeps a live link to TextSecondaryBrush, so the label's foreground
            // changes whenever that resource is replaced; ProvideValue returns a binding, which is
            // why the brush goes through Bind rather than a plain assignment.
            global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension dynamicResourceExtension_3 = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension((object)"TextSecondaryBrush");
            CompiledAvaloniaXaml.XamlIlContext.Context<MainWindow> context3 = context;
            context.ProvideTargetProperty = global::Avalonia.Controls.TextBlock.ForegroundProperty;
            object avaloniaPullWrapper_4 = dynamicResourceExtension_3.ProvideValue((global::System.IServiceProvider)(context3));
            context.ProvideTargetProperty = null;
            ((global::Avalonia.AvaloniaObject)textBlock_6).Bind((global::Avalonia.AvaloniaProperty)styledProperty_93, (global::Avalonia.Data.BindingBase)avaloniaPullWrapper_4);
            // The ellipsis only takes effect because the star column bounds the label's width;
            // text in the Auto column is given the full width it measures instead.
            textBlock_4.TextTrimming = global::Avalonia.Media.TextTrimming.CharacterEllipsis;
            context.PopParent();
            ((global::System.ComponentModel.ISupportInitialize)textBlock_2).EndInit();
            // The second TextBlock goes into the same Children collection of the same grid.
            global::Avalonia.Controls.Controls controls_2 = ((global::Avalonia.Controls.Panel)(grid_2)).Children;
            global::Avalonia.Controls.TextBlock textBlock_7 = new global::Avalonia.Controls.TextBlock();
            global::Avalonia.Controls.TextBlock textBlock_2_2 = textBlock_7;
            ((global::System.ComponentModel.ISupportInitialize)textBlock_7).BeginInit();
            ((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Controls.Control>)(controls_2)).Add((global::Avalonia.Controls.Control)textBlock_7);
            global::Avalonia.Controls.TextBlock textBlock_3_2 = textBlock_2_2;
            // textBlock_2 is reused here for the second TextBlock and no longer refers to the
            // label; the EndInit below is called on textBlock_2_2, which is this same second
            // block.
            textBlock_2 = textBlock_3_2;
            context.PushParent(textBlock_2);
            // Column 1 is the Auto column, so this value keeps its full measured width and pushes
            // the label narrower when space is short.
            global::Avalonia.Controls.Grid.SetColumn((global::Avalonia.Controls.Control)textBlock_2, (int)(1));
            global::Avalonia.Controls.TextBlock textBlock_8 = textBlock_2;
            global::Avalonia.Controls.TextBlock textBlock_9 = textBlock_8;
            global::Avalonia.StyledProperty<global::System.String> styledProperty_94 = global::Avalonia.Controls.TextBlock.TextProperty;
            // The value text is bound through the frl path, independent of the label's frj path.
            global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension compiledBindingExtension_22 = new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new global::Avalonia.Data.CompiledBindingPathBuilder().Property(global::CompiledAvaloniaXaml.XamlIlHelpers.frl(), new global::System.Func<global::System.WeakReference<object>, global::Avalonia.Data.Core.IPropertyInfo, global::Avalonia.Data.Core.Plugins.IPropertyAccessor>(global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)).Build());
            CompiledAvaloniaXaml.XamlIlContext.Context<MainWindow> context4 = context;
            context.ProvideTargetProperty = global::Avalonia.Controls.TextBlock.TextProperty;
            object avaloniaPullWrapper_5 = compiledBindingExtension_22.ProvideValue((global::System.IServiceProvider)(context4));
            context.ProvideTargetProperty = null;
            ((global::Avalonia.AvaloniaObject)textBlock_9).Bind((global::Avalonia.AvaloniaProperty)styledProperty_94, (global::Avalonia.Data.BindingBase)avaloniaPullWrapper_5);
            // The same 12.5 size as the label keeps both on one baseline height; SemiBold is what
            // sets the value apart.
            textBlock_2.FontSize = (double)(12.5);
            textBlock_2.FontWeight = global::Avalonia.Media.FontWeight.SemiBold;
            // Pops the value TextBlock and ends its initialization, then pops the grid before the
            // grid's own EndInit, balancing the three pushes in this method.
            context.PopParent();
            ((global::System.ComponentModel.ISupportInitialize)textBlock_2_2).EndInit();
            context.PopParent();
            ((global::System.ComponentModel.ISupportInitialize)avaloniaPullWrapper_2).EndInit();
            return (object)avaloniaPullWrapper_2;
        }

        /// <summary>
        /// Returns a standalone TextBlock at font size 11.5 with a fixed colour, wrapping enabled,
        /// and a margin of 16 units on the left and 2 on top.
        /// </summary>
        public static object Build_29(global::System.IServiceProvider P_)
        {
            CompiledAvaloniaXaml.XamlIlContext.Context<MainWindow> context = CreateContext(P_);
            context.IntermediateRoot = new global::Avalonia.Controls.TextBlock();
            object avaloniaPullWrapper_ = context.IntermediateRoot;
            ((global::System.ComponentModel.ISupportInitialize)avaloniaPullWrapper_).BeginInit();
            global::Avalonia.Controls.TextBlock textBlock_ = (global::Avalonia.Controls.TextBlock)avaloniaPullWrapper_;
            // The block is pushed as parent for the duration of its one binding and popped before
            // EndInit.
            context.PushParent(textBlock_);
            object avaloniaPullWrapper_2 = avaloniaPullWrapper_;
            global::Avalonia.Controls.TextBlock textBlock_2 = textBlock_;
            global::Avalonia.Controls.TextBlock textBlock_3 = textBlock_;
            global::Avalonia.StyledProperty<global::System.String> styledProperty_95 = global::Avalonia.Controls.TextBlock.TextProperty;
            // This compiled binding is created with no path, so Text takes the source object
            // itself rather than one of its properties.
            global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension compiledBindingExtension_23 = new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension();
            CompiledAvaloniaXaml.XamlIlContext.Context<MainWindow> context2 = context;
            context.ProvideTargetProperty = global::Avalonia.Controls.TextBlock.TextProperty;
            object avaloniaPullWrapper_3 = compiledBindingExtension_23.ProvideValue((global::System.IServiceProvider)(context2));
            context.ProvideTargetProperty = null;
            ((global::Avalonia.AvaloniaObject)textBlock_3).Bind((global::Avalonia.AvaloniaProperty)styledProperty_95, (global::Avalonia.Data.BindingBase)avaloniaPullWrapper_3);
            textBlock_2.FontSize = (double)(11.5);
            // The brush is an immutable colour built from a literal ARGB value, not a resource, so
            // unlike the DynamicResource brush in Build_28 it does not change when application
            // resources change.
            textBlock_2.Foreground = (global::Avalonia.Media.IBrush)new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush((uint)(0xFFB91C1Cu));
            // Wrap lets long text break onto further lines instead of widening the block; the
            // margin set next indents it 16 units from the left and 2 from the top.
            textBlock_2.TextWrapping = global::Avalonia.Media.TextWrapping.Wrap;
            ((global::Avalonia.Layout.Layoutable)(textBlock_2)).Margin = new global::Avalonia.Thickness((double)(16d), (double)(2d), (double)(0d), (double)(0d));
            // PopParent balances the single push, and EndInit completes the block only after its
            // binding and fixed properties are in place.
            context.PopParent();
            ((global::System.ComponentModel.ISupportInitialize)avaloniaPullWrapper_2).EndInit();
            return (object)avaloniaPullWrapper_2;
        }
    }
}
