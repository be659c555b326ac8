/*
 * Helpers for the headless tests, all running on the UI thread. Queued UI work runs only when a
 * helper runs dispatcher jobs, so Click, Press and Dialog pump after acting, and any window opened
 * in reply already exists when the next line looks for it. UntilAsync adds a timed poll for work
 * that finishes asynchronously, and DialogAsync builds on it.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using MIRARIO.Calc.App.Services;
using MIRARIO.Calc.App.ViewModels;
using Xunit;

namespace MIRARIO.Calc.App.Tests;

/// <summary>Small helpers to drive the app's windows through their own controls.</summary>
internal static class MainUi
{
    public static void Pump(Window? window = null)
    {
        // Jobs run before layout so queued changes are applied. Layout can queue further work, so
        // jobs run a second time.
        Dispatcher.UIThread.RunJobs();
        window?.UpdateLayout();
        Dispatcher.UIThread.RunJobs();
    }

    public static async Task UntilAsync(Func<bool> condition, Func<string>? what = null, int timeoutMs = 15000)
    {
        // With the 15000 ms default and 25 ms delays, the loop polls up to about 600 times.
        var until = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        while (!condition())
        {
            // Assert.Fail throws and ends the wait; the description is built only on a timeout.
            if (DateTime.UtcNow >= until) Assert.Fail("timed out waiting for " + what?.Invoke());
            // Jobs run on every pass so UI-thread work posted by the code under test keeps moving
            // while the test waits.
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(25);
        }
    }

    /// <summary>The single modal window of type T the owner has open.</summary>
    public static T Dialog<T>(Window owner) where T : Window
    {
        Pump(owner);
        // Assert.Single fails when there are no owned windows of type T or more than one.
        var dialog = Assert.Single(owner.OwnedWindows.OfType<T>());
        dialog.UpdateLayout();
        return dialog;
    }

    public static Task<T> DialogAsync<T>(Window owner) where T : Window =>
        UntilAsync(() => owner.OwnedWindows.OfType<T>().Any(), () => typeof(T).Name)
            .ContinueWith(_ => Dialog<T>(owner), TaskScheduler.FromCurrentSynchronizationContext());

    public static Button Button(Visual root, string content) =>
        root.GetVisualDescendants().OfType<Button>().First(b => b.IsEffectivelyVisible && Equals(b.Content, content));

    public static void Click(Button button)
    {
        button.RaiseEvent(new RoutedEventArgs(Avalonia.Controls.Button.ClickEvent));
        // The pump covers the button's own window, found through its top level.
        Pump(TopLevel.GetTopLevel(button) as Window);
    }

    public static void Click(Visual root, string content) => Click(Button(root, content));

    /// <summary>Presses the left mouse button on a control (for handlers wired to PointerPressed).</summary>
    public static void Press(Window window, Control control)
    {
        // Each press uses a new pointer id.
        var pointer = new Pointer(Pointer.GetNextFreeId(), PointerType.Mouse, true);
        var properties = new PointerPointProperties(RawInputModifiers.LeftMouseButton, PointerUpdateKind.LeftButtonPressed);
        // The press lands at (3,3), close to the control's top-left corner.
        control.RaiseEvent(new PointerPressedEventArgs(control, pointer, window, new Point(3, 3), 0, properties, KeyModifiers.None));
        Pump(window);
    }

    /// <summary>Answers the message dialog the owner shows and returns its text.</summary>
    public static string AcceptMessage(Window owner)
    {
        var dialog = Dialog<Controls.MessageDialogWindow>(owner);
        var text = dialog.FindControl<TextBlock>("MessageText")!.Text ?? string.Empty;
        // The text is read before the click closes the dialog.
        Click(dialog.FindControl<Button>("ConfirmButton")!);
        return text;
    }

    public static Window ShowOwner()
    {
        var owner = new Window();
        owner.Show();
        return owner;
    }

    public static void SaveSettings(Action<AppSettings> change)
    {
        var settings = AppSettings.Load();
        change(settings);
        settings.Save();
    }

    public static void Fill(PartyRow party, string name, string idCard, int transport, string ratio, decimal medical)
    {
        party.Name = name;
        party.IdCard = idCard;
        party.Transport = party.TransportOptions.First(o => o.Value == transport);
        // A ratio of "70" selects liability value 2 and any other ratio selects 4. Injury is
        // always value 1, and the medical amount goes to item 1.
        party.Liability = party.LiabilityOptions.First(o => o.Value == (ratio == "70" ? 2 : 4));
        party.Injury = party.InjuryOptions.First(o => o.Value == 1);
        party.LiabilityRatioText = ratio;
        party.SetItemAmount(1, medical);
    }
}
