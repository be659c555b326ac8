/*
 * Wraps three dialog windows behind static calls that each create the window, pass the texts
 * through SetContent and show it modally over the owner. The returned task completes when the
 * dialog closes and, for the confirm and trial-offer dialogs, carries the value the window closed
 * with.
 */
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Layout;
using MIRARIO.Calc.App.Controls;

namespace MIRARIO.Calc.App.Services;

/// <summary>
/// 应用内容式对话框封装，避免方法名遮蔽 Avalonia 平台类型。
/// </summary>
public static class MessageDialog
{
    /// <summary>
    /// 显示确认对话框。
    /// </summary>
    public static Task ShowAsync(Window owner, string title, string message)
    {
        // The title is set on the window itself and also passed to SetContent along with the
        // message.
        var dialog = new MessageDialogWindow { Title = title };
        dialog.SetContent(title, message);
        return dialog.ShowDialog(owner);
    }

    /// <summary>
    /// 显示确认/取消对话框。
    /// </summary>
    public static Task<bool> ConfirmAsync(Window owner, string title, string message, string yesText = "继续", string noText = "取消")
    {
        var dialog = new ConfirmDialogWindow { Title = title };
        dialog.SetContent(title, message, yesText, noText);
        // The boolean result is whatever the confirm window closes with; callers await it before
        // acting on the choice.
        return dialog.ShowDialog<bool>(owner);
    }

    /// <summary>
    /// 试用邀请对话框：领取试用 / 购买授权 / 稍后再说（关闭窗口即稍后再说）。
    /// </summary>
    public static Task<TrialOfferResult> TrialOfferAsync(Window owner, string title, string message, string trialText, string buyText, string laterText)
    {
        var dialog = new TrialOfferDialogWindow { Title = title };
        dialog.SetContent(title, message, trialText, buyText, laterText);
        return dialog.ShowDialog<TrialOfferResult>(owner);
    }
}
