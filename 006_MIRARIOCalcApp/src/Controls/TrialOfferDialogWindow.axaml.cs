/*
 * Shows a dialog that offers a trial, a purchase or a later reminder, and closes with the matching
 * TrialOfferResult. Buttons, Enter and Escape all end the dialog through Close, and the trial
 * button gets focus once the dialog opens. SetContent fills in the texts, and dragging the title
 * bar moves the window.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;

namespace MIRARIO.Calc.App.Controls;

public partial class TrialOfferDialogWindow : Window
{
    public TrialOfferDialogWindow()
    {
        InitializeComponent();
        // Escape counts as Later and Enter as Trial; marking the key handled stops it reaching
        // other handlers.
        KeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape)
            {
                e.Handled = true;
                Close(TrialOfferResult.Later);
                return;
            }

            if (e.Key == Key.Enter)
            {
                e.Handled = true;
                Close(TrialOfferResult.Trial);
            }
        };
        Opened += (_, _) =>
        {
            TrialButton.Focus();
        };
    }

    public void SetContent(string title, string message, string trialText, string buyText, string laterText)
    {
        // A blank title or one longer than 12 characters is replaced by the built-in title, so a
        // 13-character title is never shown.
        TitleText.Text = string.IsNullOrWhiteSpace(title) || title.Length > 12 ? "免费试用" : title;
        MessageText.Text = message;
        TrialButton.Content = trialText;
        BuyButton.Content = buyText;
        LaterButton.Content = laterText;
    }

    private void OnTrial(object? sender, RoutedEventArgs e) => Close(TrialOfferResult.Trial);

    private void OnBuy(object? sender, RoutedEventArgs e) => Close(TrialOfferResult.Buy);

    private void OnLater(object? sender, RoutedEventArgs e) => Close(TrialOfferResult.Later);

    private void OnTitleBarPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Only a left press starts the drag.
        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
        {
            BeginMoveDrag(e);
        }
    }
}
