/*
 * Lets the user edit the print station's primary URL, standby URL, token and operator, test the
 * connection with unsaved values, and save. The constructor fills the text boxes from the settings
 * object. OnTest builds a throwaway AppSettings from the boxes and shows the result. OnSave writes
 * the trimmed box values back into that same settings object, persists it, and sets Saved before
 * closing.
 */
using System;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using MIRARIO.Calc.App.Services;
using MIRARIO.Calc.App.Services.Print;
using MIRARIO.Printing;

namespace MIRARIO.Calc.App;

/// <summary>
/// 打印站接入设置：局域网打印站地址 + 令牌 + 测试连通。
/// 核心价值：给一批电脑配「打印站地址」时省掉逐台安驱动。
///
/// 字段语义不变：令牌仍写 PrintStationToken（= station.token）；
/// 文书地区式样已迁入主界面「配置信息」页（上移语义，单一真相源），
/// 这里只留一个指向它的说明，不再提供重复的选择器。
/// </summary>
public partial class PrintStationSettingsWindow : Window
{
    private static readonly IBrush SuccessBrush = new SolidColorBrush(Color.Parse("#15803D"));
    private static readonly IBrush ErrorBrush = new SolidColorBrush(Color.Parse("#B91C1C"));
    private static readonly IBrush NeutralBrush = new SolidColorBrush(Color.Parse("#4B5563"));

    private readonly AppSettings _settings;

    /// <summary>
    /// Delegates to the main constructor with settings freshly loaded through AppSettings.Load().
    /// </summary>
    public PrintStationSettingsWindow()
        : this(AppSettings.Load())
    {
    }

    public PrintStationSettingsWindow(AppSettings settings)
    {
        // Must run first, because the named boxes only exist after the markup is loaded.
        InitializeComponent();
        _settings = settings;

        PrimaryUrlBox.Text = settings.PrintStationUrl;
        StandbyUrlBox.Text = settings.PrintStationStandbyUrl;
        TokenBox.Text = settings.PrintStationToken;
        OperatorBox.Text = settings.PrintOperator;
    }

    /// <summary>是否点了保存（调用方据此决定要不要重建打印适配器）。</summary>
    public bool Saved { get; private set; }

    /// <summary>
    /// A null box value becomes an empty string, and every value is trimmed, matching how OnTest
    /// reads the boxes.
    /// </summary>
    private void ApplyTo(AppSettings settings)
    {
        settings.PrintStationUrl = (PrimaryUrlBox.Text ?? string.Empty).Trim();
        settings.PrintStationStandbyUrl = (StandbyUrlBox.Text ?? string.Empty).Trim();
        settings.PrintStationToken = (TokenBox.Text ?? string.Empty).Trim();
        settings.PrintOperator = (OperatorBox.Text ?? string.Empty).Trim();
    }

    /// <summary>
    /// The probe copies RegionCode and RegistrationCode from the stored settings, because this
    /// window has no fields for them.
    /// </summary>
    private async void OnTest(object? sender, RoutedEventArgs e)
    {
        // 用界面上的值（含未保存的），实际调一次 capabilities
        var probe = new AppSettings
        {
            PrintStationUrl = (PrimaryUrlBox.Text ?? string.Empty).Trim(),
            PrintStationStandbyUrl = (StandbyUrlBox.Text ?? string.Empty).Trim(),
            PrintStationToken = (TokenBox.Text ?? string.Empty).Trim(),
            PrintOperator = (OperatorBox.Text ?? string.Empty).Trim(),
            RegionCode = _settings.RegionCode,
            RegistrationCode = _settings.RegistrationCode,
        };
        // A whitespace-only primary URL counts as missing, and a standby URL alone is not enough.
        if (string.IsNullOrWhiteSpace(probe.PrintStationUrl))
        {
            SetStatus("请先填主站地址。", ErrorBrush);
            return;
        }

        SetStatus("正在连接…", NeutralBrush);
        try
        {
            using var adapter = StationPrintService.Create(probe);
            var caps = await adapter.GetCapabilitiesAsync();
            // Printers "A" (ready) and "B" (not ready) display as "A、B（未就绪）".
            var printers = caps.Printers.Count == 0
                ? "没有可用打印机"
                : string.Join("、", caps.Printers.Select(p => p.Name + (p.Ready ? string.Empty : "（未就绪）")));
            var templates = caps.Templates.Count == 0
                ? "没有模板"
                : string.Join("、", caps.Templates.Select(t => t.TemplateId + "@" + t.Version));
            SetStatus(
                $"连接成功：{caps.StationId} · v{caps.Version}。\r\n打印机：{printers}\r\n模板：{templates}",
                SuccessBrush);
        }
        catch (PrintStationException ex)
        {
            // Station errors show their Code in brackets before the message, while other
            // exceptions show only the message.
            SetStatus($"连接失败：[{ex.Code}] {ex.Message}", ErrorBrush);
        }
        catch (Exception ex)
        {
            SetStatus($"连接失败：{ex.Message}", ErrorBrush);
        }
    }

    private void OnSave(object? sender, RoutedEventArgs e)
    {
        ApplyTo(_settings);
        _settings.Save();
        // Set before Close so the caller sees true once the window has closed.
        Saved = true;
        Close();
    }

    private void OnCancel(object? sender, RoutedEventArgs e)
    {
        // Leaves the settings object unchanged, and Saved stays false.
        Close();
    }

    private void SetStatus(string text, IBrush brush)
    {
        StatusText.Text = text;
        StatusText.Foreground = brush;
    }
}
