/*
 * Shows a title and message in a window that the user closes with a key or a handler and can drag
 * by its title bar; call SetContent before showing it.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;

namespace MIRARIO.Calc.App.Controls;

public partial class MessageDialogWindow : Window
{
    public MessageDialogWindow()
    {
        InitializeComponent();
        Loaded += (_, _) => ConfirmButton.Focus();
        KeyDown += (_, e) =>
        {
            // Enter, Return, Escape and Space all dismiss the dialog.
            if (e.Key is Key.Escape or Key.Enter or Key.Return or Key.Space)
            {
                e.Handled = true;
                Close();
            }
        };
    }

    public void SetContent(string title, string message)
    {
        // Blank titles and titles over 12 characters fall back to "提示"; a 13-character title is
        // replaced.
        TitleText.Text = string.IsNullOrWhiteSpace(title) || title.Length > 12 ? "提示" : title;
        MessageText.Text = message;
    }

    private void OnClose(object? sender, RoutedEventArgs e) => Close();

    private void OnTitleBarPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Only a left-button press starts the window drag.
        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
            BeginMoveDrag(e);
    }
}
