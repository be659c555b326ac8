namespace MIRARIO.Calc.App.Services.Documents;

/// <summary>
/// 案款收据送印预览/打印共用的分页 HTML（委托 DocumentPaperHtml）。
/// </summary>
public static class ReceiptPaperHtml
{
    /// <summary>送印模板标识（与 StationPrintService 的 ReceiptTemplateId 同值）。</summary>
    public const string TemplateId = "zh-receipt-form";

    /// <summary>预览/打印用的 DPI。</summary>
    public const int PrintDpi = 300;

    /// <summary>
    /// Uses the receipt template id, which must equal StationPrintService.ReceiptTemplateId so that
    /// local and station renders share one template.
    /// </summary>
    public static bool TryBuild(object data, string title, string? regionCode, Func<string> fallback,
        out string html, out string? note)
        => DocumentPaperHtml.TryBuild(TemplateId, data, title, regionCode, fallback, out html, out note);
}
