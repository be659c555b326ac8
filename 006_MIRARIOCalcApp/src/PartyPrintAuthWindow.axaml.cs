/*
 * Shows one pending party self-print request and sends the mediator's allow, deny or
 * deny-and-blacklist choice to the server. When the item carries a positive RemainSeconds, the
 * constructor starts a one-second DispatcherTimer; each tick decrements _remain and passes it to
 * ShowRemain, and reaching zero marks the request expired and disables only Allow. The three
 * button handlers all run DecideAsync. It disables the buttons and awaits the server, then either
 * records ResultMessage and closes, or shows the error through ShowError, which re-enables the
 * buttons. SetButtons keeps Allow disabled once _expired is set, even after an error.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using MIRARIO.Calc.App.Services;
using MIRARIO.Calc.App.Services.Print;

namespace MIRARIO.Calc.App;

/// <summary>
/// 一条当事人自助打印授权请求：调解员在此允许、拒绝或拒绝并拉黑，
/// 决定通过 <see cref="PartyPrintApiClient.DecideAsync"/> 回写服务端。
/// </summary>
public partial class PartyPrintAuthWindow : Window
{
    private readonly PartyPrintAuthItem _item;
    private readonly AppSettings _settings;
    private readonly string _machineCode;
    private readonly PartyPrintApiClient _api;
    private readonly DispatcherTimer _countdown;
    private int _remain;
    private bool _expired;

    public PartyPrintAuthWindow()
        : this(new PartyPrintAuthItem(), new AppSettings(), string.Empty)
    {
    }

    public PartyPrintAuthWindow(PartyPrintAuthItem item, AppSettings settings, string machineCode)
    {
        InitializeComponent();
        _item = item;
        _settings = settings;
        _machineCode = machineCode ?? string.Empty;
        _api = new PartyPrintApiClient(settings);
        _remain = item.RemainSeconds;

        RequesterText.Text = "请求人：" + (string.IsNullOrWhiteSpace(item.OpenIdMasked) ? "（未知）" : item.OpenIdMasked)
            + (string.IsNullOrWhiteSpace(item.Created) ? string.Empty : " · " + item.Created);
        _countdown = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        // The pre-decrement means a start of 5 shows 4 on the first tick, and the tick that starts
        // from 1 passes 0, which expires the request.
        _countdown.Tick += (_, _) => ShowRemain(--_remain);
        // 服务端未给剩余秒数时不倒计时。
        if (_remain > 0)
        {
            ShowRemain(_remain);
            _countdown.Start();
        }
        // Stops the timer on close so that ticks no longer run ShowRemain against the closed
        // window.
        Closed += (_, _) => _countdown.Stop();
    }

    /// <summary>关闭后给主界面状态栏的一句话；未作决定时为 null。</summary>
    public string? ResultMessage { get; private set; }

    private void ShowRemain(int seconds)
    {
        if (seconds > 0)
        {
            RemainText.Text = $"{seconds} 秒内未处理，请求自动失效";
            return;
        }
        // 过期后只能关闭，服务端已不再受理。
        _countdown.Stop();
        _expired = true;
        RemainText.Text = "请求已过期";
        AllowButton.IsEnabled = false;
    }

    private async Task DecideAsync(bool allow, bool blacklist)
    {
        SetButtons(false);
        ErrorText.IsVisible = false;
        try
        {
            var response = await _api.DecideAsync(
                _item.RequestId, _machineCode, allow, blacklist, allow ? null : ReasonBox.Text, _settings.PrintOperator);
            if (!response.Ok)
            {
                ShowError(string.IsNullOrWhiteSpace(response.Msg) ? "服务端未受理这次决定。" : response.Msg);
                return;
            }

            ResultMessage = allow ? "已允许当事人自助打印"
                : blacklist ? "已拒绝并加入黑名单" : "已拒绝当事人的打印请求";
            Close();
        }
        catch (Exception ex)
        {
            // The listed API, transport and cancellation exceptions show their own message, and
            // any other exception gets the 提交失败 prefix. In both cases ShowError brings the buttons
            // back.
            ShowError(ex is PartyPrintApiException or HttpRequestException or TaskCanceledException or IOException
                ? ex.Message
                : "提交失败：" + ex.Message);
        }
    }

    private void ShowError(string message)
    {
        ErrorText.Text = message;
        ErrorText.IsVisible = true;
        SetButtons(true);
    }

    private void SetButtons(bool enabled)
    {
        AllowButton.IsEnabled = enabled && !_expired;
        DenyButton.IsEnabled = enabled;
        BlacklistButton.IsEnabled = enabled;
    }

    private async void OnAllow(object? sender, RoutedEventArgs e) => await DecideAsync(true, false);

    private async void OnDeny(object? sender, RoutedEventArgs e) => await DecideAsync(false, false);

    private async void OnDenyAndBlacklist(object? sender, RoutedEventArgs e) => await DecideAsync(false, true);

    private void OnTitleBarPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
        {
            BeginMoveDrag(e);
        }
    }

    private void OnWindowKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            e.Handled = true;
            Close();
        }
    }
}
