/*
 * Sends calculation results and case documents to a print station. Each public entry point checks
 * the licence and the station address, then passes two delegates to RunStationAsync: one that
 * builds a preview and one that submits it. RunStationAsync first flushes queued offline jobs,
 * then shows a preview dialog, submits with the chosen copies and page range, and polls the job
 * until it ends. Every path returns a status string, also reports it through an optional callback,
 * and shows a dialog for errors. RunAsync adds case-editor checks before calling
 * PrintContentAsync.
 */
using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using MIRARIO.Calc.App;
using MIRARIO.Calc.App.ViewModels;

namespace MIRARIO.Calc.App.Services.Print;

/// <summary>
/// 计算结果与各类文书发往打印站的共享流程：授权检查 → 预览 → 提交 → 查询状态。
/// </summary>
public static class SimpleResultPrintFlow
{
    /// <summary>
    /// "打印"按钮的流程：先跑一遍完整校验，报错直接拦住，**绝不带着残缺数据出预览**。
    /// </summary>
    public static async Task<string> RunAsync(
        Window owner,
        CaseEditorViewModel viewModel,
        string markdownContent,
        Action<string>? report = null,
        Action? openPrintStationSettings = null)
    {
        // 未授权时不进入打印路径
        if (!Licensing.LicenseGuard.Ensure(Licensing.LicenseCapability.Print, out var licenseMessage))
        {
            await MessageDialog.ShowAsync(owner, "发送打印", licenseMessage);
            return licenseMessage;
        }

        // Validation runs before the calculation check. On failure, the view model's StatusText is
        // both shown and returned.
        if (!viewModel.ValidateBeforeCalculate())
        {
            await MessageDialog.ShowAsync(owner, "发送打印", viewModel.StatusText);
            return viewModel.StatusText;
        }

        // No settlement means no calculation has been completed yet.
        if (viewModel.LastSettlement is null)
        {
            await MessageDialog.ShowAsync(owner, "发送打印", "尚未完成计算，请先在当事人页点「简单计算」。");
            return "尚未完成计算，请先在当事人页点「简单计算」。";
        }

        // 录入在上次计算后有改动时，当前正文已过期。
        if (viewModel.IsResultStale)
        {
            await MessageDialog.ShowAsync(owner, "发送打印", "录入数据已修改，当前正文可能已过期。\n请先「恢复默认内容」载入最新结果，确认无误后再打印。");
            return "正文已过期，未打印。";
        }

        if (string.IsNullOrWhiteSpace(markdownContent))
        {
            await MessageDialog.ShowAsync(owner, "发送打印", "没有可打印的正文。");
            return "没有可打印的正文。";
        }

        // Settings are loaded fresh for each print. PrintContentAsync checks the licence again
        // because it can also be called directly.
        var settings = AppSettings.Load();
        // ConfigureAwait(true) resumes on the captured UI context, which the dialogs shown after
        // each await rely on.
        return await PrintContentAsync(
            owner,
            viewModel.CurrentCaseId ?? string.Empty,
            markdownContent,
            settings,
            report,
            openPrintStationSettings).ConfigureAwait(true);
    }

    /// <summary>
    /// 按给定正文走"预览 → 提交"。
    /// </summary>
    /// <param name="templateId">这份正文用哪份模板渲染，默认 <c>zh-results-markdown</c>。</param>
    public static async Task<string> PrintContentAsync(
        Window owner,
        string caseNo,
        string markdownContent,
        AppSettings settings,
        Action<string>? report = null,
        Action? openPrintStationSettings = null,
        string templateId = "zh-results-markdown")
    {
        // This method can be called without RunAsync, so it repeats the licence and empty-text
        // checks itself.
        if (!Licensing.LicenseGuard.Ensure(Licensing.LicenseCapability.Print, out var licenseMessage))
        {
            await MessageDialog.ShowAsync(owner, "发送打印", licenseMessage);
            return licenseMessage;
        }

        if (string.IsNullOrWhiteSpace(markdownContent))
        {
            await MessageDialog.ShowAsync(owner, "发送打印", "没有可打印的正文。");
            return "没有可打印的正文。";
        }

        // A blank station address shows a dialog and then invokes the optional settings callback,
        // so the user is taken to the form where the address is entered.
        if (string.IsNullOrWhiteSpace(settings.PrintStationUrl))
        {
            await MessageDialog.ShowAsync(owner, "发送打印", "尚未配置打印站。\n请在主界面「配置信息 › 打印站」中填写地址与令牌。");
            openPrintStationSettings?.Invoke();
            return "未配置打印站，未打印。";
        }

        // Title keeps its default. The same request and templateId go into both the preview and
        // the print delegate, so both use the same text and template.
        var request = new ResultsMarkdownPrintData
        {
            CaseNo = caseNo,
            Content = markdownContent
        };
        return await RunStationAsync(
            owner,
            settings,
            request.CaseNo,
            text => report?.Invoke(text),
            openPrintStationSettings,
            service => service.PreviewMarkdownAsync(request, false, templateId),
            (service, preview, copies, pageRange) => service.PrintMarkdownAsync(request, preview, false, copies, templateId, pageRange)).ConfigureAwait(true);
    }

    /// <summary>
    /// 收据打印：和"发送打印"同一条分发流程 —— 先预览、再提交。
    /// </summary>
    public static async Task<string> PrintReceiptAsync(
        Window owner,
        ReceiptPrintData data,
        AppSettings settings,
        Action<string>? report = null,
        Action? openPrintStationSettings = null,
        string? regionCode = null)
    {
        // The receipt, application, record, notice and voucher entries all follow this pattern:
        // licence, station address, then RunStationAsync with matching preview and print calls.
        // Unlike PrintContentAsync, they do no empty-content check.
        if (!Licensing.LicenseGuard.Ensure(Licensing.LicenseCapability.Print, out var licenseMessage))
        {
            await MessageDialog.ShowAsync(owner, "发送打印", licenseMessage);
            return licenseMessage;
        }

        if (string.IsNullOrWhiteSpace(settings.PrintStationUrl))
        {
            await MessageDialog.ShowAsync(owner, "发送打印", "尚未配置打印站。\n请在「配置信息 › 打印站」中填写地址与令牌；只想在本机出纸请点「Web打印」。");
            openPrintStationSettings?.Invoke();
            return "未配置打印站，未打印。";
        }

        // The case's region code goes to both the preview and the print job.
        return await RunStationAsync(
            owner,
            settings,
            data.CaseNo,
            text => report?.Invoke(text),
            openPrintStationSettings,
            service => service.PreviewReceiptAsync(data, false, regionCode),
            (service, preview, copies, pageRange) => service.PrintReceiptAsync(data, preview, false, copies, pageRange, regionCode)).ConfigureAwait(true);
    }

    /// <summary>
    /// 申请书打印：和收据同样先预览、再提交。
    /// </summary>
    public static async Task<string> PrintApplicationAsync(
        Window owner,
        ApplicationPrintData data,
        AppSettings settings,
        Action<string>? report = null,
        Action? openPrintStationSettings = null,
        string? regionCode = null)
    {
        if (!Licensing.LicenseGuard.Ensure(Licensing.LicenseCapability.Print, out var licenseMessage))
        {
            await MessageDialog.ShowAsync(owner, "发送打印", licenseMessage);
            return licenseMessage;
        }

        if (string.IsNullOrWhiteSpace(settings.PrintStationUrl))
        {
            await MessageDialog.ShowAsync(owner, "发送打印", "尚未配置打印站。\n请在「配置信息 › 打印站」中填写地址与令牌；只想在本机出纸请点「Web打印」。");
            openPrintStationSettings?.Invoke();
            return "未配置打印站，未打印。";
        }

        // regionCode may be null and is passed unchanged to both the preview and the print call.
        return await RunStationAsync(
            owner,
            settings,
            data.CaseNo,
            text => report?.Invoke(text),
            openPrintStationSettings,
            service => service.PreviewApplicationAsync(data, false, regionCode),
            (service, preview, copies, pageRange) => service.PrintApplicationAsync(data, preview, false, copies, pageRange, regionCode)).ConfigureAwait(true);
    }

    /// <summary>
    /// 案件记录打印：先预览、再提交。
    /// </summary>
    public static async Task<string> PrintRecordAsync(
        Window owner,
        RecordPrintData data,
        AppSettings settings,
        Action<string>? report = null,
        Action? openPrintStationSettings = null,
        string? regionCode = null)
    {
        if (!Licensing.LicenseGuard.Ensure(Licensing.LicenseCapability.Print, out var licenseMessage))
        {
            await MessageDialog.ShowAsync(owner, "发送打印", licenseMessage);
            return licenseMessage;
        }

        if (string.IsNullOrWhiteSpace(settings.PrintStationUrl))
        {
            await MessageDialog.ShowAsync(owner, "发送打印", "尚未配置打印站。\n请在「配置信息 › 打印站」中填写地址与令牌；只想在本机出纸请点「Web打印」。");
            openPrintStationSettings?.Invoke();
            return "未配置打印站，未打印。";
        }

        return await RunStationAsync(
            owner,
            settings,
            data.CaseNo,
            text => report?.Invoke(text),
            openPrintStationSettings,
            service => service.PreviewRecordAsync(data, false, regionCode),
            (service, preview, copies, pageRange) => service.PrintRecordAsync(data, preview, false, copies, pageRange, regionCode)).ConfigureAwait(true);
    }

    /// <summary>
    /// 权利义务告知书打印：先预览、再提交。
    /// </summary>
    public static async Task<string> PrintNoticeAsync(
        Window owner,
        RightsNoticePrintData data,
        AppSettings settings,
        Action<string>? report = null,
        Action? openPrintStationSettings = null,
        string? regionCode = null)
    {
        if (!Licensing.LicenseGuard.Ensure(Licensing.LicenseCapability.Print, out var licenseMessage))
        {
            await MessageDialog.ShowAsync(owner, "发送打印", licenseMessage);
            return licenseMessage;
        }

        if (string.IsNullOrWhiteSpace(settings.PrintStationUrl))
        {
            await MessageDialog.ShowAsync(owner, "发送打印", "尚未配置打印站。\n请在「配置信息 › 打印站」中填写地址与令牌；只想在本机出纸请点「Web打印」。");
            openPrintStationSettings?.Invoke();
            return "未配置打印站，未打印。";
        }

        return await RunStationAsync(
            owner,
            settings,
            data.CaseNo,
            text => report?.Invoke(text),
            openPrintStationSettings,
            service => service.PreviewNoticeAsync(data, false, regionCode),
            (service, preview, copies, pageRange) => service.PrintNoticeAsync(data, preview, false, copies, pageRange, regionCode)).ConfigureAwait(true);
    }

    /// <summary>
    /// 缴费凭证打印：先预览、再提交。
    /// </summary>
    public static async Task<string> PrintVoucherAsync(
        Window owner,
        PaymentVoucherPrintData data,
        AppSettings settings,
        Action<string>? report = null,
        Action? openPrintStationSettings = null,
        string? regionCode = null)
    {
        if (!Licensing.LicenseGuard.Ensure(Licensing.LicenseCapability.Print, out var licenseMessage))
        {
            await MessageDialog.ShowAsync(owner, "发送打印", licenseMessage);
            return licenseMessage;
        }

        if (string.IsNullOrWhiteSpace(settings.PrintStationUrl))
        {
            await MessageDialog.ShowAsync(owner, "发送打印", "尚未配置打印站。\n请在「配置信息 › 打印站」中填写地址与令牌；只想在本机出纸请点「Web打印」。");
            openPrintStationSettings?.Invoke();
            return "未配置打印站，未打印。";
        }

        return await RunStationAsync(
            owner,
            settings,
            data.CaseNo,
            text => report?.Invoke(text),
            openPrintStationSettings,
            service => service.PreviewVoucherAsync(data, false, regionCode),
            (service, preview, copies, pageRange) => service.PrintVoucherAsync(data, preview, false, copies, pageRange, regionCode)).ConfigureAwait(true);
    }

    /// <summary>
    /// 预览和提交都走打印站；提交后若已被受理，则查询任务状态直到结束或超时。
    /// </summary>
    private static async Task<string> RunStationAsync(
        Window owner,
        AppSettings settings,
        string caseNo,
        Action<string>? report,
        Action? openPrintStationSettings,
        Func<StationPrintService, Task<Printing.PreviewResponse>> preview,
        Func<StationPrintService, Printing.PreviewResponse, int, string, Task<StationPrintResult>> print)
    {
        // Local wrapper so the nullable callback can be called at each step without repeating the
        // null check.
        void Report(string text) => report?.Invoke(text);

        // One service instance handles the flush, preview, submission and polling, and it is
        // disposed when the method returns.
        using var service = StationPrintService.Create(settings);
        try
        {
            // 先补发之前离线时排队的打印稿；打印站连不上时忽略，留待下次。
            try
            {
                // Only PrintStationException is ignored here. Any other exception from the flush
                // aborts the print through the general catch below.
                await service.FlushOutboxAsync();
            }
            catch (Printing.PrintStationException)
            {
            }

            Report("正在生成打印预览…");
            var previewResponse = await preview(service).ConfigureAwait(true);
            // The dialog opens with the saved copy count, raised to at least 1; for example, a
            // stored 0 opens as 1.
            var previewWindow = new PrintPreviewWindow(
                previewResponse,
                caseNo,
                Math.Max(1, settings.PrintCopies));
            await previewWindow.ShowDialog(owner);
            // Cancelling returns before settings are saved or anything is submitted.
            if (!previewWindow.Confirmed)
            {
                Report("已取消打印。");
                return "已取消打印。";
            }

            // The chosen copy count is saved before submitting, so it is kept even if the
            // submission then fails.
            settings.PrintCopies = previewWindow.Copies;
            settings.Save();

            // The preview response itself is passed to the print call, together with the copies
            // and page range chosen in the dialog.
            var result = await print(service, previewResponse, previewWindow.Copies, previewWindow.PageRange)
                .ConfigureAwait(true);
            Report(result.Message);
            // A job that only went into the offline queue, or a result with no accepted job, has
            // no job id to poll. Its message is therefore the final result.
            if (result.Queued || result.Accepted is null)
            {
                return result.Message;
            }

            return await PollAsync(service, result.Accepted.JobId, Report);
        }
        catch (Printing.PrintStationException ex)
        {
            // Station errors are returned as "打印失败：[code] message". The dialog adds a hint for
            // known codes ahead of the raw message and code.
            var errorCode = ex.Code;
            var failureMessage = "打印失败：["
                + errorCode
                + "] "
                + ex.Message;
            Report(failureMessage);

            var hint = BuildErrorHint(errorCode);
            await MessageDialog.ShowAsync(
                owner,
                "发送打印",
                hint
                + "打印站返回错误：\r\n"
                + ex.Message
                + "\r\n\r\n错误码："
                + errorCode);
            return failureMessage;
        }
        catch (Exception ex)
        {
            // Any other failure is reported with the plain message, without a code or hint.
            var message = "打印失败：" + ex.Message;
            Report(message);
            await MessageDialog.ShowAsync(owner, "发送打印", "打印失败：" + ex.Message);
            return message;
        }
    }

    /// <summary>把打印站的错误码翻成可操作的下一步。</summary>
    private static string BuildErrorHint(string code) => code switch
    {
        "template_missing" => "打印站缺少这份文书的模板。\n"
            + "请升级打印站，或把对应 templates/<模板 ID> 部署到打印站的模板目录后重试。\n\n",
        "hash_mismatch" => "预览已过期或正文被改动，请重新点「发送打印」生成新的预览。\n\n",
        "paused" => "打印站当前处于暂停状态（换纸 / 维修），请在运维页恢复后再试。\n\n",
        "conflict" => "打印站模板版本与预览不一致，请重新预览后再打印。\n\n",
        "printer_unavailable" => "打印站没有可用打印机，请在运维页检查打印机状态。\n\n",
        _ => string.Empty
    };

    private static async Task<string> PollAsync(
        StationPrintService service,
        string jobId,
        Action<string> report)
    {
        // 每秒查询一次，最多 60 次。
        const int maxAttempts = 60;
        // Makes at most 60 status requests, with a one-second pause after each non-terminal
        // answer, so waiting lasts about a minute plus request time.
        for (var attempt = 0; attempt < maxAttempts; attempt++)
        {
            try
            {
                var status = await service.GetJobAsync(jobId).ConfigureAwait(true);
                var text = "打印任务 " + status.JobId + "：" + Printing.PrintStates.ToText(status.Status);
                report(text);
                // A terminal state ends the loop. Only the status "failed" becomes an error
                // message; any other terminal state returns the status text.
                if (Printing.PrintStates.IsTerminal(status.Status))
                {
                    if (status.Status == "failed")
                    {
                        var msg = "打印失败：" + status.Error;
                        report(msg);
                        return msg;
                    }

                    return text;
                }
            }
            catch (Printing.PrintStationException ex) when (ex.IsTransport)
            {
                // A transport error stops polling at once. Other PrintStationException codes are
                // not caught here and reach RunStationAsync's handler, which shows the error
                // dialog.
                var transportMessage = "打印已提交，但暂时查不到状态（打印站未响应）。";
                report(transportMessage);
                return transportMessage;
            }

            await Task.Delay(1000);
        }

        // Reached only when all 60 answers were non-terminal, so the job may still finish on the
        // station.
        var timeoutMessage = "打印任务已提交，等待超时；可在打印站运维页查看结果。";
        report(timeoutMessage);
        return timeoutMessage;
    }
}
