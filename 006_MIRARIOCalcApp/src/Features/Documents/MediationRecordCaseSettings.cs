/*
 * Holds the optional per-case text fields of a mediation record, each left null when nothing was
 * saved.
 */
namespace MIRARIO.Calc.App.Features.Documents;

/// <summary>笔录的本案覆盖项，与其它文书的案件设定并列存放。</summary>
public sealed class MediationRecordCaseSettings
{
    public string? Time { get; set; }
    public string? Place { get; set; }
    public string? Mediator { get; set; }
    public string? Recorder { get; set; }
    public string? BodyText { get; set; }
}
