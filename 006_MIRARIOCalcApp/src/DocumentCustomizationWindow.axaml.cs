/*
 * Code-behind for a small dialog. The caller sets the checkbox with SetMenuEntryVisible, then
 * reads HideRequested after the window closes; both close paths set it before calling Close.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;

namespace MIRARIO.Calc.App;

/// <summary>
/// 「文书定制」：说明文书版式的定制途径，并可把本入口从菜单中隐藏。
/// 关闭时若取消了勾选（或点了「隐藏入口」），HideRequested 为 true，由主窗口关掉菜单入口。
/// </summary>
public partial class DocumentCustomizationWindow : Window
{
    public DocumentCustomizationWindow()
    {
        InitializeComponent();
    }

    /// <summary>用户要求从菜单中隐藏「文书定制」入口。</summary>
    public bool HideRequested { get; private set; }

    /// <summary>按当前菜单显隐状态设置开关。</summary>
    public void SetMenuEntryVisible(bool visible)
    {
        MenuEntryCheck.IsChecked = visible;
    }

    private void OnHide(object? sender, RoutedEventArgs e)
    {
        HideRequested = true;
        Close();
    }

    private void OnClose(object? sender, RoutedEventArgs e)
    {
        // Only an explicitly unchecked box counts as a hide request. An indeterminate (null) state
        // compares unequal to false, so the entry stays shown.
        HideRequested = MenuEntryCheck.IsChecked == false;
        Close();
    }

    private void OnWindowKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            // Marked handled so the key stops here; Esc then takes the same path as the close
            // button.
            e.Handled = true;
            OnClose(sender, e);
        }
    }

    private void OnTitleBarPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Lets the custom title bar drag the window. Only a left-button press starts the move.
        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
        {
            BeginMoveDrag(e);
        }
    }
}
