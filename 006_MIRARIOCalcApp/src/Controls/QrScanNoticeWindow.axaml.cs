/*
 * Shows a notice window that first fills in a built-in agreement, then, once opened, fetches a
 * newer one in the background and swaps it in if the window is still visible. Accept closes with
 * true, while Reject or Escape closes with false. AcceptedVersion holds the version of whichever
 * agreement was last applied.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using MIRARIO.Calc.App.Services;

namespace MIRARIO.Calc.App.Controls;

/// <summary>
/// 扫码核对上传前告知：直接展示协议正文，标题/版本/更新时间为元信息随之而来；
/// 拿不到服务端版本时沿用内置说明。
/// </summary>
public partial class QrScanNoticeWindow : Window
{
    /// <summary>返回时要持久化的协议版本号；未写入时为空。</summary>
    public string AcceptedVersion { get; private set; } = string.Empty;

    public QrScanNoticeWindow()
    {
        InitializeComponent();

        // Filled before the window opens so the text is never blank while the fetch runs;
        // AcceptedVersion starts as the built-in version.
        Apply(QrScanNotice.Agreement.BuiltIn);

        KeyDown += OnWindowKeyDown;
        Opened += (_, _) =>
        {
            AcceptButton.Focus();
            // The task is discarded so the load does not block the Opened handler; its exceptions
            // are caught inside LoadAgreementAsync.
            _ = LoadAgreementAsync();
        };
    }

    private async Task LoadAgreementAsync()
    {
        try
        {
            var agreement = await QrScanNotice.LoadAsync();

            // 窗口已被关掉就不必再刷界面了
            if (!IsVisible)
            {
                return;
            }
            Apply(agreement);
        }
        catch (Exception ex)
        {
            // Only the source line changes here; title, body and AcceptedVersion keep whatever was
            // last applied.
            SourceText.Text = $"未能获取最新版本，已显示内置说明（{ex.Message}）";
        }
    }

    /// <summary>把协议内容上画布：正文原样展示。</summary>
    private void Apply(QrScanNotice.Agreement agreement)
    {
        AgreementTitle.Text = agreement.Title;
        NoticeText.Text = agreement.Body;
        AcceptedVersion = agreement.Version;

        if (!agreement.FromServer)
        {
            SourceText.Text = "当前显示内置说明";
            return;
        }

        var meta = new List<string>();
        if (agreement.Version.Length > 0)
        {
            meta.Add($"版本 {agreement.Version}");
        }
        if (agreement.Updated.Length > 0)
        {
            meta.Add($"更新于 {agreement.Updated}");
        }
        // For example, version "2" with an empty Updated gives "版本 2", and both empty gives the
        // fallback text.
        SourceText.Text = meta.Count == 0 ? "已获取最新版本" : string.Join(" · ", meta);
    }

    private void OnAccept(object? sender, RoutedEventArgs e) => Close(true);

    private void OnReject(object? sender, RoutedEventArgs e) => Close(false);

    /// <summary>Esc = 取消。</summary>
    private void OnWindowKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            e.Handled = true;
            Close(false);
        }
    }

    private void OnTitleBarPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
        {
            BeginMoveDrag(e);
        }
    }
}
