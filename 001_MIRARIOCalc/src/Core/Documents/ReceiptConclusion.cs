/*
 * Three possible outcomes when a receipt is handled: accept, refuse or failed.
 */
namespace MIRARIO.Calc.Core.Documents;

/// <summary>凭证的处理结论。</summary>
public enum ReceiptConclusion
{
    Accept,
    Refuse,
    Failed,
}
