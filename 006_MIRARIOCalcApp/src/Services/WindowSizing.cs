/*
 * Extension methods that size a window to its owner's bounds and then clamp it to the working area
 * of the screen it is on. FitToOwner copies the owner's width and height only when they are
 * positive, and then always finishes with FitToScreen.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Platform;

namespace MIRARIO.Calc.App.Services;

/// <summary>根据当前屏幕工作区把窗口尺寸限制在可见范围内。</summary>
internal static class WindowSizing
{
    private const double ScreenMargin = 24;

    public static void FitToOwner(this Window window)
    {
        ArgumentNullException.ThrowIfNull(window);
        WindowBase? owner = window.Owner;
        if (owner != null)
        {
            if (owner.Bounds.Width > 0)
            {
                window.Width = owner.Bounds.Width;
            }

            if (owner.Bounds.Height > 0)
            {
                window.Height = owner.Bounds.Height;
            }
        }

        window.FitToScreen();
    }

    public static void FitToScreen(this Window window)
    {
        ArgumentNullException.ThrowIfNull(window);
        // The lookup falls back to the primary screen, and if there is no screen at all the size
        // is left unchanged.
        Screen? screen = window.Screens.ScreenFromWindow(window) ?? window.Screens.Primary;
        if (screen == null)
        {
            return;
        }

        // WorkingArea 是 Avalonia 的像素坐标；窗口尺寸使用 DIP，需按缩放换算。
        // 两者混用会在非 1:1 桌面把窗口撑得过高。
        double maxWidth = screen.WorkingArea.Width / screen.Scaling - ScreenMargin;
        double maxHeight = screen.WorkingArea.Height / screen.Scaling - ScreenMargin;
        // Example: a 1920 px working area at scaling 1.5 gives 1280 − 24 = 1256 DIP, so a
        // 1400-wide window shrinks to 1256; MinWidth wins if it is larger.
        window.Width = Math.Min(window.Width, Math.Max(window.MinWidth, maxWidth));
        window.Height = Math.Min(window.Height, Math.Max(window.MinHeight, maxHeight));
    }
}
