/*
 * Shows a yes/no confirmation window whose result comes back through Close: true from the yes
 * button or Enter, false from the no button or Escape. Callers set its text with SetContent before
 * showing it, and opening it focuses the yes button.
 */
using System;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;

namespace MIRARIO.Calc.App.Controls
{
    /// <summary>
    /// Minimal confirmation dialog.
    /// </summary>
    public partial class ConfirmDialogWindow : Window
    {
        public ConfirmDialogWindow()
        {
            InitializeComponent();
            KeyDown += OnDialogKeyDown;
            Opened += OnDialogOpened;
        }

        public void SetContent(string title, string message, string yesText, string noText)
        {
            // An empty, whitespace-only or over-12-character title is replaced by the fixed
            // default title; a 13-character title, for example, is dropped.
            TitleText.Text = string.IsNullOrWhiteSpace(title) || title.Length > 12
                ? "请确认"
                : title;
            MessageText.Text = message;
            YesButton.Content = yesText;
            NoButton.Content = noText;
        }

        private void OnYes(object? sender, RoutedEventArgs e) => Close(true);

        private void OnNo(object? sender, RoutedEventArgs e) => Close(false);

        private void OnTitleBarPointerPressed(object? sender, PointerPressedEventArgs e)
        {
            // Only a left-button press starts a window drag.
            if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
                BeginMoveDrag(e);
        }

        private void OnDialogKeyDown(object? sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                // Marking the key handled keeps it from reaching further handlers once the dialog
                // closes.
                e.Handled = true;
                Close(false);
                return;
            }

            if (e.Key == Key.Enter)
            {
                e.Handled = true;
                Close(true);
            }
        }

        private void OnDialogOpened(object? sender, EventArgs e) => YesButton.Focus();
    }
}
