using System;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;

namespace MIRARIO.Calc.App;

/// <summary>关于窗口：可拖动标题栏(自绘)、运行时填版本、关于/检查更新。关闭无拦截。</summary>
public partial class AboutWindow : Window
{
    private const string OwnerName = "知广科技 Elvito";

    public AboutWindow()
    {
        InitializeComponent();
        KeyDown += OnWindowKeyDown;
        Opened += OnWindowOpened;
        CopyrightText.Text = $"© {DateTime.Now.Year} {OwnerName}";
    }

    public void SetVersion(string version)
        => VersionText.Text = $"版本 {version} · {OwnerName}";

    private void OnClose(object? sender, RoutedEventArgs e) => Close();

    /// <summary>检查更新：关闭本窗口并打开「系统更新」窗口。</summary>
    private void OnCheckUpdate(object? sender, RoutedEventArgs e)
    {
        // Owner is read before Close, and the update window is posted to the UI thread so it opens
        // after this one closes; without a MainWindow owner nothing opens.
        var host = Owner as MainWindow;
        Close();
        if (host != null) Dispatcher.UIThread.Post(() => host.ShowUpdateWindowAsync());
    }

    private void OnTitleBarPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Only the left button starts a window drag, so other clicks on the title bar do not move
        // the window.
        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) BeginMoveDrag(e);
    }

    /// <summary>回车、Esc、空格均关闭窗口。</summary>
    private void OnWindowKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key is Key.Enter or Key.Escape or Key.Space)
        {
            e.Handled = true;
            Close();
        }
    }

    private void OnWindowOpened(object? sender, EventArgs e) => Activate();

}
