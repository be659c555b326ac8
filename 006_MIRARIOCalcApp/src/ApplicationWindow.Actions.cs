/*
 * Handlers behind the mediation application window's print, save and close actions. Both print
 * paths return silently without a loaded record, check a license capability, render the current
 * settings against the record, and write the result as printable HTML. Web print hands the file to
 * the system print action and falls back to a browser. Save-and-print first blocks on missing
 * required fields, then saves settings and the HTML file before running the print-station flow.
 * Helpers build the file label, parse dates, drag the borderless window and close it.
 */
using System;
using System.IO;
using System.Text;
using Avalonia.Controls;
using Avalonia.Input;
using MIRARIO.Calc.App.Controls;
using MIRARIO.Calc.App.Features.Documents;
using MIRARIO.Calc.App.Licensing;
using MIRARIO.Calc.App.Services;
using MIRARIO.Calc.App.Services.Print;
using MIRARIO.Calc.Core.Documents;
using MIRARIO.Calc.Core.Model;

namespace MIRARIO.Calc.App;

// 人民调解申请书：事实+请求 → 文书。
public partial class ApplicationWindow : Window
{
    private async void OnWebPrint(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (_record is null)
        {
            return;
        }

        if (!LicenseGuard.Ensure(LicenseCapability.Print, out var licenseMessage))
        {
            await MessageDialog.ShowAsync(this, "Web打印", licenseMessage);
            return;
        }

        // Rendering sits outside the try, so a failure here is not turned into a footer message
        // like the file and print failures below.
        var document = ApplicationStore.Render(CollectSettings(), _record);
        try
        {
            var filePath = PrintService.WriteHtml(
                BuildPrintableHtml(document),
                $"人民调解申请书-{CaseLabel()}");
            // When the system has no print action for the file, the browser fallback tells the
            // user to print from the browser, or to use save-and-print if opening failed too.
            if (PrintService.TryPrint(filePath, out var printHint))
            {
                FooterText.Text = WithHtmlNote(printHint);
            }
            else
            {
                var opened = PrintService.OpenInBrowser(filePath, out var openHint);
                FooterText.Text = opened
                    ? "本机未注册 HTML 打印动作，已在浏览器中打开，请用浏览器的「打印」出纸。"
                    : "本机打印不可用，请改用「保存并打印」（打印站），或到文书目录手动打开。";
            }
        }
        catch (Exception ex)
        {
            FooterText.Text = "生成打印文件失败：" + ex.Message;
        }
    }

    // 保存文书 + 走打印站一键打印
    private async void OnSaveAndPrint(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (_record is null)
        {
            return;
        }

        // This path checks document generation rather than print permission, since it saves the
        // document before printing it.
        if (!LicenseGuard.Ensure(LicenseCapability.GenerateDocument, out var licenseMessage))
        {
            await MessageDialog.ShowAsync(this, "保存并打印", licenseMessage);
            return;
        }

        var settings = CollectSettings();
        var document = ApplicationStore.Render(settings, _record);
        var missing = CollectMissing(document);
        // Nothing is saved or written when fields are missing, so a blocked attempt leaves no
        // partial file behind.
        if (missing.Count > 0)
        {
            await MessageDialog.ShowAsync(this, "保存并打印",
                "以下必填项还没填，不能出文：\n\n· " + string.Join("\n· ", missing) + "\n\n补齐后再点，避免把空白字段送进打印机。");
            return;
        }

        string savedPath;
        try
        {
            // An empty case id skips saving settings to the store but still writes the HTML file,
            // named after the applicant or the fallback label.
            if (_caseId.Length > 0)
            {
                ApplicationStore.Save(_caseId, settings);
            }

            Directory.CreateDirectory(DocumentService.OutputFolder);
            savedPath = Path.Combine(DocumentService.OutputFolder, $"人民调解申请书-{CaseLabel()}.html");
            // Passing true makes the encoder write a byte-order mark, which helps a browser
            // opening the local file detect UTF-8 for the Chinese text.
            File.WriteAllText(savedPath, BuildPrintableHtml(document), new UTF8Encoding(true));
        }
        catch (Exception ex)
        {
            await MessageDialog.ShowAsync(this, "保存并打印", "保存失败：" + ex.Message);
            return;
        }

        var savedMessage = "已保存：" + savedPath;
        // The saved path is shown before awaiting the print flow, whose callback overwrites the
        // footer with progress, so the final line restores it and appends the print result after a
        // full-width space.
        FooterText.Text = WithHtmlNote(savedMessage);

        var printHint = await SimpleResultPrintFlow.PrintApplicationAsync(
            this, ApplicationPrintData.From(document, _caseId), AppSettings.Load(),
            text => FooterText.Text = text, null, _record?.RegionCode);
        FooterText.Text = WithHtmlNote(savedMessage + "\u3000" + printHint);
    }

    private string CaseLabel()
    {
        if (_caseId.Length > 0)
        {
            return _caseId;
        }

        // Falls back to the selected applicant's name, then to a fixed placeholder when none is
        // selected or the name is empty.
        return ApplicantBox.SelectedItem is ApplicationPartyEditRow row && !string.IsNullOrEmpty(row.Name)
            ? row.Name
            : "未编号";
    }

    private static DateTime? ParseDate(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }

        // Invariant culture is tried before the user's culture. The time part is dropped, so only
        // the calendar date is kept.
        if (DateTime.TryParse(text, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out var date)
            || DateTime.TryParse(text, System.Globalization.CultureInfo.CurrentCulture,
                System.Globalization.DateTimeStyles.None, out date))
        {
            return date.Date;
        }

        return null;
    }

    private void OnTitleBarPointerPressed(object? sender, Avalonia.Input.PointerPressedEventArgs e)
    {
        // Only a left-button press starts a window drag.
        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
        {
            BeginMoveDrag(e);
        }
    }

    private void OnWindowKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            // The key is marked handled before closing so it is not routed any further.
            e.Handled = true;
            Close();
        }
    }

    private void OnClose(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        Close();
    }
}
