using System;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using MIRARIO.Calc.App.ViewModels;

namespace MIRARIO.Calc.App.Controls
{
    /// <summary>
    /// The 当事人 section: a tab strip (pagination over every party, at most one on
    /// screen) · a settings flyout (which rows show / are required in this book) · the current
    /// party's rows. Owns only tab-strip scrolling; the rows + validation live in the view model.
    /// </summary>
    public sealed partial class PartyEditorSection : UserControl
    {
        const double TabScrollStep = 150;

        PartyEditorViewModel? _model;

        public PartyEditorSection()
        {
            InitializeComponent();
            DataContextChanged += (_, _) => BindModel();
        }

        public PartyEditorViewModel? Model => _model;

        void BindModel()
        {
            // Unhook the previous model first, or it would keep raising Changed through this
            // section after the DataContext moves on.
            if (_model != null) _model.Changed -= OnModelChanged;
            _model = DataContext as PartyEditorViewModel;
            if (_model != null) _model.Changed += OnModelChanged;
        }

        /// <summary>
        /// Re-raised with the section as sender, so the parent form never sees the view model.
        /// </summary>
        void OnModelChanged(object? sender, EventArgs e) => Changed?.Invoke(this, EventArgs.Empty);

        /// <summary>Fires when a party's data changes (a field edited / a party added or removed) so
        /// the parent form refreshes its counts / the draft's party counter.</summary>
        public event EventHandler? Changed;

        void OnTabPressed(object? sender, PointerPressedEventArgs e)
        {
            if ((sender as Border)?.Tag is not PartyTabItem tab) return;
            if (_model == null || _model.ActiveTab == tab) return;
            _model.ActiveTab = tab;
            e.Handled = true;
        }

        void OnOpenSettings(object? sender, RoutedEventArgs e)
        {
            _model?.RebuildOptions();   // the toggles track this book's required list
        }

        // The tab row arrows step a click at a time; the wheel slides horizontally too.
        // The row's own height never changes — overflow is a scroll.
        void OnTabsLeft(object? sender, RoutedEventArgs e) => ScrollTabs(-1);
        void OnTabsRight(object? sender, RoutedEventArgs e) => ScrollTabs(1);

        void ScrollTabs(int direction)
        {
            var scroll = this.FindControl<ScrollViewer>("TabScroll");
            if (scroll == null) return;
            // Zero when the tabs fit, e.g. extent 400 in a 500 viewport gives max 0, so the offset
            // stays at 0.
            var max = Math.Max(0, scroll.Extent.Width - scroll.Viewport.Width);
            // E.g. offset 100, one right click: 250, then clamped to max.
            var target = Math.Clamp(scroll.Offset.X + direction * TabScrollStep, 0, max);
            scroll.Offset = new Avalonia.Vector(target, 0);
        }

        void OnTabsWheel(object? sender, PointerWheelEventArgs e)
        {
            if (sender is not ScrollViewer scroll) return;
            // a real vertical scroll only (the tab strip has no vertical content of its own)
            if (Math.Abs(e.Delta.Y) < 0.01) return;
            var max = Math.Max(0, scroll.Extent.Width - scroll.Viewport.Width);
            // With nothing to scroll, the wheel event is left unhandled and passes to the outer
            // form.
            if (max <= 0) return;                    // nothing to scroll horizontally
            // One wheel notch (Delta.Y 1) moves 60 px; a positive Delta.Y slides the strip left.
            var target = Math.Clamp(scroll.Offset.X - e.Delta.Y * 60, 0, max);
            scroll.Offset = new Avalonia.Vector(target, 0);
            e.Handled = true;
        }
    }
}
