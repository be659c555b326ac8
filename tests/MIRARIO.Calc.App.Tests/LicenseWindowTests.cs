/*
 * Opens the licence window against a CloudStub host in its own data folder and checks the
 * unlicensed path: the machine code and QR image are shown, the online fetch reports its message,
 * a well-formed typed code is refused, and clearing the local licence works through its
 * confirmation dialog.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using MIRARIO.Calc.App.Licensing;
using Xunit;

namespace MIRARIO.Calc.App.Tests;

public class LicenseWindowTests
{
    [AvaloniaFact]
    public async Task Licence_window_shows_machine_code_and_qr_refuses_codes_and_the_stand_in_and_clears()
    {
        var (app, url) = await CloudStub.CloudStubHost.StartAsync(Path.Combine(TestApp.DataRoot, "stub-licence-window"));
        // await using shuts the host down when the test ends.
        await using var host = app;
        var owner = MainUi.ShowOwner();
        var window = new LicenseWindow(url);
        // ShowDialog is not awaited, so the window stays open while the test drives it.
        _ = window.ShowDialog(owner);
        MainUi.Pump(window);

        Assert.Equal(LicenseService.Instance.Hardware.DisplayCode, window.FindControl<SelectableTextBlock>("MachineCodeText")!.Text);
        Assert.NotNull(window.FindControl<Image>("QrImage")!.Source);

        // Online fetch starts at once on an unlicensed machine; the stand-in refuses it.
        var net = window.FindControl<TextBlock>("NetText")!;
        // The online fetch starts without any click, so the test only waits for NetText to show
        // the scan prompt.
        await MainUi.UntilAsync(() => net.Text!.Contains("请用手机扫描"), () => "the stand-in's refusal");

        // A typed code of the right shape is refused: no key is made.
        foreach (var (box, part) in new[] { "Group1", "Group2", "Group3", "Group4", "Group5" }.Zip(new[] { "0000", "0000", "0000", "0000", "0000" }))
        {
            window.FindControl<TextBox>(box)!.Text = part;
        }
        MainUi.Click(window, "激活并绑定设备");
        Assert.Contains("未通过", window.FindControl<TextBlock>("MessageText")!.Text);
        Assert.Equal("未授权", window.FindControl<TextBlock>("StatusText")!.Text);

        MainUi.Click(window, "清除本机授权");
        // The confirmation may be owned by either window, so both lists are searched and exactly
        // one window with that title must exist.
        var confirm = owner.OwnedWindows.Concat(window.OwnedWindows).OfType<Window>().Single(w => w.Title == "清除本机授权");
        MainUi.Click(confirm, "确定");
        Assert.Equal(string.Empty, window.FindControl<TextBox>("Group1")!.Text);
        Assert.Contains("已清除", window.FindControl<TextBlock>("MessageText")!.Text);
        Assert.Equal(LicenseStatus.NotActivated, LicenseService.Instance.State.Status);
        window.Close();
        owner.Close();
    }
}
