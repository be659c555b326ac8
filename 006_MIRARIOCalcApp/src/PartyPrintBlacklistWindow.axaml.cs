/*
 * Fetches the blacklist entries the service holds for this machine's code, shows each as a
 * bordered row, and lets the user remove an entry. A load runs when the window opens, on refresh,
 * and after a removal that returns without an exception. Each row's remove button carries its
 * entry in Tag, so one shared handler serves every row. A _loading flag drops any load that starts
 * while another is still in flight. Read failures replace the list with an error text, while
 * removal results go to a separate hint line.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using MIRARIO.Calc.App.Services;
using MIRARIO.Calc.App.Services.Print;

namespace MIRARIO.Calc.App
{
    /// <summary>
    /// 打印黑名单管理窗口。
    ///
    /// 列出被拦截的当事人，并可将其中一条从黑名单中移除。
    /// 所有数据操作均委托给 <see cref="PartyPrintApiClient"/>。
    /// </summary>
    public partial class PartyPrintBlacklistWindow : Window
    {
        private readonly AppSettings _settings;
        /// <summary>
        /// Sent with every list and remove request. A null code is stored as empty, and LoadAsync
        /// then refuses to query.
        /// </summary>
        private readonly string _machineCode;
        private readonly PartyPrintApiClient _api;
        /// <summary>
        /// True while LoadAsync runs, so loads from Opened, refresh and post-removal reloads never
        /// overlap.
        /// </summary>
        private bool _loading;

        /// <summary>
        /// Chains with default settings and an empty machine code, so a window built this way shows
        /// the missing-machine-code error instead of querying.
        /// </summary>
        public PartyPrintBlacklistWindow()
            : this(new AppSettings(), string.Empty)
        {
        }

        public PartyPrintBlacklistWindow(AppSettings settings, string machineCode)
        {
            InitializeComponent();
            _settings = settings;
            _machineCode = machineCode ?? string.Empty;
            _api = new PartyPrintApiClient(settings);

            // The first load starts once the window has opened, not during construction.
            Opened += async (_, _) => await LoadAsync();
        }

        // ---------------------------------------------------------------- 数据

        private async Task LoadAsync()
        {
            // A call made during a load returns at once without being queued, so the list reflects
            // the request already running.
            if (_loading)
            {
                return;
            }

            _loading = true;
            // Every display region is reset before the request so rows or errors from an earlier
            // load don't linger.
            SummaryText.Text = "正在读取…";
            ErrorText.IsVisible = false;
            EmptyPanel.IsVisible = false;
            ListScroller.IsVisible = false;
            ListPanel.Children.Clear();

            if (string.IsNullOrWhiteSpace(_machineCode))
            {
                ShowError("未取得本机机器码，无法读取黑名单。");
                _loading = false;
                return;
            }

            try
            {
                var response = await _api.ListBlacklistAsync(_machineCode);
                if (!response.Ok)
                {
                    ShowError("服务端拒绝了这次查询，请稍后重试。");
                    _loading = false;
                    return;
                }

                // A null item list is treated the same as an empty one.
                var items = response.Items ?? new List<PartyPrintBlacklistItem>();
                if (items.Count == 0)
                {
                    SummaryText.Text = "名单为空。";
                    EmptyPanel.IsVisible = true;
                    _loading = false;
                    return;
                }

                // For example, 5 items with 2 expired give active = 3 and the "5 records, 3 still
                // blocking" wording; with none expired, the all-blocking wording is used.
                var active = items.Count(i => !i.Expired);
                SummaryText.Text = active == items.Count
                    ? $"共 {items.Count} 人在黑名单中，扫码会被直接拦下。"
                    : $"共 {items.Count} 条记录，其中 {active} 条仍在拦截中（其余已过期）。";

                foreach (var item in items)
                {
                    ListPanel.Children.Add(BuildRow(item));
                }

                ListScroller.IsVisible = true;
            }
            catch (Exception ex) when (
                ex is PartyPrintApiException or HttpRequestException or TaskCanceledException or System.IO.IOException)
            {
                // API, network, timeout and I/O errors show their own message; any other exception
                // gets a "read failed" prefix.
                ShowError(ex.Message);
            }
            catch (Exception ex)
            {
                ShowError("读取黑名单失败：" + ex.Message);
            }
            finally
            {
                // Runs on every exit path, including exceptions, so a failed load never leaves
                // later loads blocked.
                _loading = false;
            }
        }

        /// <summary>
        /// Stacks identifier, reason and time in the left column, puts the remove button in the
        /// right column across all three rows, and wraps the grid in a border whose background
        /// differs for expired entries.
        /// </summary>
        private Control BuildRow(PartyPrintBlacklistItem item)
        {
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                RowDefinitions = new RowDefinitions("Auto,Auto,Auto")
            };

            // 第一行：被拦的标识
            var identifierText = new TextBlock
            {
                Text = string.IsNullOrWhiteSpace(item.OpenIdMasked) ? "（无标识）" : item.OpenIdMasked,
                FontSize = 13,
                FontWeight = FontWeight.SemiBold
            };
            if (item.Expired)
            {
                // Expired entries get a different identifier colour so they stand apart from
                // active ones.
                identifierText.Foreground = new SolidColorBrush(Color.Parse("#94A3B8"));
            }
            Grid.SetRow(identifierText, 0);
            Grid.SetColumn(identifierText, 0);
            grid.Children.Add(identifierText);

            // 第二行：原因
            var reason = string.IsNullOrWhiteSpace(item.Reason) ? "未填写原因" : item.Reason;
            var reasonText = new TextBlock
            {
                Text = "原因：" + reason,
                FontSize = 11.5,
                Foreground = new SolidColorBrush(Color.Parse("#6B7280")),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 2, 0, 0)
            };
            Grid.SetRow(reasonText, 1);
            Grid.SetColumn(reasonText, 0);
            grid.Children.Add(reasonText);

            // 第三行：时间
            var timeText = new TextBlock
            {
                Text = "加入于 " + FormatTime(item.Created) +
                       (item.Expired ? " · 已于 " + FormatTime(item.Expires) + " 过期" :
                        (string.IsNullOrWhiteSpace(item.Expires) ? " · 长期拦截" :
                         " · 拦截至 " + FormatTime(item.Expires))),
                FontSize = 11,
                Foreground = new SolidColorBrush(Color.Parse(item.Expired ? "#94A3B8" : "#4B5563")),
                Margin = new Thickness(0, 2, 0, 0)
            };
            // The time line reads "joined at created", then either "expired at expires",
            // "long-term block" when Expires is blank, or "blocked until expires".
            Grid.SetRow(timeText, 2);
            Grid.SetColumn(timeText, 0);
            grid.Children.Add(timeText);

            // 操作按钮
            var button = new Button
            {
                Content = "移除",
                Classes = { "blRemove" },
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(12, 0, 0, 0),
                Tag = item
            };
            // Tag carries the entry so OnRemove knows which record the clicked button belongs to.
            button.Click += OnRemove;
            Grid.SetRowSpan(button, 3);
            Grid.SetColumn(button, 1);
            grid.Children.Add(button);

            return new Border
            {
                Padding = new Thickness(12, 10),
                CornerRadius = new CornerRadius(8),
                Background = new SolidColorBrush(Color.Parse(item.Expired ? "#F8FAFC" : "#FFFFFF")),
                BorderBrush = new SolidColorBrush(Color.Parse("#E5E7EB")),
                BorderThickness = new Thickness(1),
                Child = grid
            };
        }

        /// <summary>
        /// Blank or whitespace timestamps show a dash; any other value passes through as is, with
        /// no parsing.
        /// </summary>
        private static string FormatTime(string value)
        {
            return string.IsNullOrWhiteSpace(value) ? "—" : value;
        }

        private async void OnRemove(object? sender, RoutedEventArgs e)
        {
            // Ignores events from anything other than a row button that has an entry in its Tag.
            if (sender is not Button button || button.Tag is not PartyPrintBlacklistItem item)
            {
                return;
            }

            // An entry without an id can't be sent to the service, so the user gets a hint
            // instead.
            var entryId = item.Id ?? string.Empty;
            if (entryId.Length == 0)
            {
                HintText.Text = "这条记录缺少标识，无法移除。";
                return;
            }

            // Disabled while the request is pending. It is re-enabled only on failure, because a
            // successful call rebuilds all rows.
            button.IsEnabled = false;
            try
            {
                var response = await _api.RemoveBlacklistAsync(_machineCode, entryId);
                // A removed count of zero means the server found nothing to delete, so this is
                // reported as already gone rather than as an error.
                HintText.Text = response.Removed > 0
                    ? "已移除，该当事人可以重新扫码请求授权。"
                    : "这条记录已不存在（可能已被移除）。";
                // Reloads to show the server's current list. If a load is already running, this
                // call returns immediately.
                await LoadAsync();
            }
            catch (Exception ex) when (
                ex is PartyPrintApiException or HttpRequestException or TaskCanceledException or System.IO.IOException)
            {
                HintText.Text = ex.Message;
                button.IsEnabled = true;
            }
            catch (Exception ex)
            {
                HintText.Text = "移除失败：" + ex.Message;
                button.IsEnabled = true;
            }
        }

        /// <summary>
        /// Hides both the list and the empty panel so only the message shows. It leaves _loading
        /// alone, because callers manage that flag.
        /// </summary>
        private void ShowError(string message)
        {
            SummaryText.Text = "读取失败。";
            ErrorText.Text = message;
            ErrorText.IsVisible = true;
            EmptyPanel.IsVisible = false;
            ListScroller.IsVisible = false;
        }

        // ---------------------------------------------------------------- 窗口

        private void OnTitleBarPointerPressed(object? sender, PointerPressedEventArgs e)
        {
            // Only a left-button press starts dragging the window.
            if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
            {
                BeginMoveDrag(e);
            }
        }

        private void OnWindowKeyDown(object? sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                // Marks Escape as handled before closing so the key press goes no further.
                e.Handled = true;
                Close();
            }
        }

        private void OnClose(object? sender, RoutedEventArgs e)
        {
            Close();
        }

        private void OnRefresh(object? sender, RoutedEventArgs e)
        {
            // The task is discarded. LoadAsync catches its own exceptions, and the _loading flag
            // ignores repeated clicks during a load.
            _ = LoadAsync();
        }
    }
}
