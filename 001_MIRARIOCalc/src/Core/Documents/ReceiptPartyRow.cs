/*
 * Holds one receipt party's six display strings.
 */
namespace MIRARIO.Calc.Core.Documents;

/// <summary>
/// 收据上的一方当事人（别名、姓名、性别、出生、住址、电话）。
///
/// 注意：本类是<b>显示专用</b>的瞬时值。
/// </summary>
public sealed record ReceiptPartyRow(
    string Alias,
    string Name,
    string Gender,
    string Birth,
    string Address,
    string Phone)
{
    /// <summary>
    /// A single shared instance with all six fields set to string.Empty.
    /// </summary>
    public static ReceiptPartyRow Empty { get; } = new(string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty);

    /// <summary>
    /// Returns Name as is.
    /// </summary>
    public string PaperName => Name;
}
