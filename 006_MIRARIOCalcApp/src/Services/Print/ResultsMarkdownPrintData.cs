/*
 * Request for printing Markdown result text: a title with a default value, the case number, and
 * the body.
 */
namespace MIRARIO.Calc.App.Services.Print;

/// <summary>正文打印入参，按 Markdown 文书模板渲染。</summary>
public sealed class ResultsMarkdownPrintData
{
    public string Title { get; set; } = "交通事故损害赔偿计算结果";
    /// <summary>当前案号；可为空串。</summary>
    public string CaseNo { get; set; } = string.Empty;
    /// <summary>当前正文（Markdown）。</summary>
    public string Content { get; set; } = string.Empty;
}
