/*
 * Checks that MessageDialog's helpers complete their tasks from the dialog's own controls. Each
 * test starts a dialog without awaiting it, finds the dialog among the owner's windows, raises a
 * click or key event, and runs the dispatcher's jobs. It then reads the task's Result directly,
 * once the completion has been processed.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using MIRARIO.Calc.App.Controls;
using MIRARIO.Calc.App.Services;
using Xunit;

namespace MIRARIO.Calc.App.Tests;

public class DialogTests
{
    [AvaloniaFact]
    public void Trial_offer_returns_the_button_chosen_and_later_when_closed()
    {
        var owner = MainUi.ShowOwner();
        var chosen = MessageDialog.TrialOfferAsync(owner, "免费试用", "本机尚未授权", "免费领取试用", "购买授权", "稍后再说");
        var dialog = MainUi.Dialog<TrialOfferDialogWindow>(owner);
        dialog.FindControl<Button>("TrialButton")!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        // RunJobs processes the queued close so the task has its result before .Result is read on
        // this same UI thread.
        Dispatcher.UIThread.RunJobs();
        Assert.Equal(TrialOfferResult.Trial, chosen.Result);

        var closed = MessageDialog.TrialOfferAsync(owner, "免费试用", "本机尚未授权", "免费领取试用", "购买授权", "稍后再说");
        // Closing the dialog without pressing any button gives Later.
        MainUi.Dialog<TrialOfferDialogWindow>(owner).Close();
        Dispatcher.UIThread.RunJobs();
        Assert.Equal(TrialOfferResult.Later, closed.Result);
        owner.Close();
    }

    [AvaloniaFact]
    public void Confirm_returns_yes_and_false_on_escape()
    {
        var owner = MainUi.ShowOwner();
        var yes = MessageDialog.ConfirmAsync(owner, "删除案件", "确定删除？");
        var dialog = MainUi.Dialog<ConfirmDialogWindow>(owner);
        Assert.Equal("确定删除？", dialog.FindControl<TextBlock>("MessageText")!.Text);
        dialog.FindControl<Button>("YesButton")!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Dispatcher.UIThread.RunJobs();
        Assert.True(yes.Result);

        var no = MessageDialog.ConfirmAsync(owner, "删除案件", "确定删除？");
        // Escape is raised on the dialog window itself and gives false.
        MainUi.Dialog<ConfirmDialogWindow>(owner).RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = Key.Escape });
        Dispatcher.UIThread.RunJobs();
        Assert.False(no.Result);
        owner.Close();
    }
}
