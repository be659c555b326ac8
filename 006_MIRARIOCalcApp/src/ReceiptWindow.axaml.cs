/*
 * Builds, checks, saves and prints the mediation intake receipt for the current record, and also
 * handles moving and closing the window. Both print paths stop unless a record is loaded and the
 * licence grants the matching capability. Each path renders a fresh document from the collected
 * settings and the effective record. Web print writes HTML and hands it to the system print
 * action, falling back to the browser. Save-and-print first checks required fields, then saves
 * settings and HTML to the output folder and runs the print-station flow. Small parsers turn
 * loosely typed clock and date text into stable values.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using MIRARIO.Calc.App.Controls;
using MIRARIO.Calc.App.Features.Documents;
using MIRARIO.Calc.App.Licensing;
using MIRARIO.Calc.App.Services;
using MIRARIO.Calc.App.Services.Print;
using MIRARIO.Calc.Core.Documents;
using MIRARIO.Calc.Core.Model;

namespace MIRARIO.Calc.App;

public partial class ReceiptWindow : Window
{
    /// <summary>点「Web打印」：排好版的 HTML 送浏览器打印——快、走系统打印机驱动，原本的做法。</summary>
    private async void OnWebPrint(object? sender, RoutedEventArgs e)
    {
        if (_record is null) return;
        if (!LicenseGuard.Ensure(LicenseCapability.Print, out var denied)) { await MessageDialog.ShowAsync(this, "Web打印", denied); return; }
        var document = ReceiptStore.Render(CollectSettings(), BuildEffectiveRecord());
        try
        {
            // The file name ends with the document number, or the unnumbered label when the number
            // is empty.
            var path = PrintService.WriteHtml(BuildPrintableHtml(document), "人民调解受理登记表-" + NumberOrCase(document));
            // A successful system print ends here; otherwise the footer reports either that the
            // browser opened the file or that printing is unavailable.
            if (PrintService.TryPrint(path, out var note)) { FooterText.Text = WithHtmlNote(note); return; }
            var opened = PrintService.OpenInBrowser(path, out var openNote);
            FooterText.Text = opened ? "本机未注册 HTML 打印动作，已在浏览器中打开，请用浏览器的「打印」出纸。" : "本机打印不可用，请改用「保存并打印」（打印站），或到文书目录手动打开。";
        }
        catch (Exception ex) { FooterText.Text = "生成打印文件失败：" + ex.Message; }
    }

    /// <summary>点「保存并打印」：把同一份文书落到文件夹（人民调解台账 → 文书输出目录），再走打印站做图打印。</summary>
    private async void OnSaveAndPrint(object? sender, RoutedEventArgs e)
    {
        if (_record is null) return;
        if (!LicenseGuard.Ensure(LicenseCapability.GenerateDocument, out var denied)) { await MessageDialog.ShowAsync(this, "保存并打印", denied); return; }
        var settings = CollectSettings();
        var document = ReceiptStore.Render(settings, BuildEffectiveRecord());
        // Validation runs on the rendered document, so the check covers exactly what would be
        // printed.
        var missing = CollectMissing(document);
        if (missing.Count > 0)
        {
            await MessageDialog.ShowAsync(this, "保存并打印", "以下必填项还没填，不能出文：\n\n· " + string.Join("\n· ", missing) + "\n\n补齐后再点，避免把空白字段送进打印机。");
            return;
        }
        string file;
        try
        {
            // Settings are stored only when a case id exists; with an empty id the HTML is still
            // written.
            if (_caseId.Length > 0) ReceiptStore.Save(_caseId, settings);
            Directory.CreateDirectory(DocumentService.OutputFolder);
            file = Path.Combine(DocumentService.OutputFolder, "人民调解受理登记表-" + NumberOrCase(document) + ".html");
            // The encoding writes a byte order mark at the start of the file.
            File.WriteAllText(file, BuildPrintableHtml(document), new UTF8Encoding(true));
        }
        catch (Exception ex)
        {
            // Any failure while saving, creating the folder or writing the file stops before
            // printing.
            await MessageDialog.ShowAsync(this, "保存并打印", "保存失败：" + ex.Message);
            return;
        }
        var savedMessage = "已保存：" + file;
        FooterText.Text = WithHtmlNote(savedMessage);
        // Settings are loaded fresh, and the callback keeps the footer updated while the flow
        // runs.
        var outcome = await SimpleResultPrintFlow.PrintReceiptAsync(this, ReceiptPrintData.From(document, _caseId), AppSettings.Load(),
            note => FooterText.Text = note, // 「正在调起打印机」之类的阶段回报，让人知道那几秒不是卡死
            null, _record?.RegionCode);
        FooterText.Text = WithHtmlNote(savedMessage + "　" + outcome);
    }

    private static string NumberOrCase(PeopleMediationReceiptDocument document) => document.Number.Length > 0 ? document.Number : "未编号";

    /// <summary>时刻输入稳定化：兼容「14:30」「14：30」「14」这类写法；认不出就返回空。</summary>
    private static string NormalizeClock(string? text)
    {
        // Full-width colons are replaced so "14：30" parses like "14:30".
        var raw = (text ?? string.Empty).Trim().Replace('：', ':');
        if (raw.Length == 0) return string.Empty;
        // "14:30" gives 14 h 30 min and becomes "14:30"; a bare "14" parses as fourteen days,
        // fails the under-one-day check, and falls through to the hour branch.
        if (TimeSpan.TryParse(raw, CultureInfo.InvariantCulture, out var span) && span < TimeSpan.FromDays(1))
            return span.Hours.ToString("00", CultureInfo.InvariantCulture) + ":" + span.Minutes.ToString("00", CultureInfo.InvariantCulture);
        // Hours 0 to 23 become "HH:00", so "14" gives "14:00" and "24" gives empty.
        if (int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out var hour) && hour is >= 0 and <= 23)
            return hour.ToString("00", CultureInfo.InvariantCulture) + ":00";
        return string.Empty;
    }

    /// <summary>台账日期只存日期部分；空或解析不出来都返回空（日期本来就可以不填）。</summary>
    private static DateTime? ParseDate(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        // Invariant culture is tried before the current culture, and the time of day is dropped.
        return DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)
            || DateTime.TryParse(text, CultureInfo.CurrentCulture, DateTimeStyles.None, out d) ? d.Date : null;
    }

    /// <summary>把「2026年5月29日 14:30」拆成日期和 HH:mm；认不出就都放空。</summary>
    private static (DateTime? Date, string Clock) ParseAccidentTime(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return (null, string.Empty);
        var raw = text.Trim();
        // When the whole text parses, its time is kept as HH:mm.
        if (DateTime.TryParse(raw, CultureInfo.InvariantCulture, DateTimeStyles.None, out var whole) || DateTime.TryParse(raw, CultureInfo.CurrentCulture, DateTimeStyles.None, out whole))
            return (whole.Date, whole.ToString("HH:mm", CultureInfo.InvariantCulture));
        // Digit runs are read in order as year, month, day, hour and minute, which matches the
        // 年/月/日 layout.
        var numbers = Regex.Matches(raw, @"\d+").Select(m => int.Parse(m.Value, CultureInfo.InvariantCulture)).ToArray();
        if (numbers.Length < 3) return (null, string.Empty);
        try
        {
            var date = new DateTime(numbers[0], numbers[1], numbers[2]);
            // With only four numbers the minute is missing, so the hour is ignored as well and the
            // clock becomes "00:00".
            var clock = numbers.Length >= 5 ? numbers[3].ToString("00", CultureInfo.InvariantCulture) + ":" + numbers[4].ToString("00", CultureInfo.InvariantCulture) : "00:00";
            return (date, clock);
        }
        catch { return (null, string.Empty); }
    }

    private void OnTitleBarPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Only a left-button press starts dragging the window.
        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) BeginMoveDrag(e);
    }

    /// <summary>ESC 等价于「关闭」。</summary>
    private void OnWindowKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key is not Key.Escape) return;
        // The key is marked handled before closing so it does not travel further.
        e.Handled = true;
        Close();
    }

    private void OnClose(object? sender, RoutedEventArgs e) => Close();
}
