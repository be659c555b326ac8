/*
 * A plain, mutable set of text fields for one case party in the applicant drop-down. Every string
 * starts empty rather than null, so DisplayText can read Name.Length without a null check.
 */
namespace MIRARIO.Calc.App;

/// <summary>调解申请书窗口里「申请人」下拉的一行：案件当事人按本书取值后的投影。</summary>
public sealed class ApplicationPartyEditRow
{
    public int Seq { get; set; }

    public string Alias { get; set; } = string.Empty;

    public string Name { get; set; } = string.Empty;

    public string Gender { get; set; } = string.Empty;

    public string Nationality { get; set; } = string.Empty;

    public string Age { get; set; } = string.Empty;

    public string Contact { get; set; } = string.Empty;

    public string Address { get; set; } = string.Empty;

    public string Occupation { get; set; } = string.Empty;

    /// <summary>下拉里显示的文字，如「甲方 张三」；姓名空着时只出代称。</summary>
    public string DisplayText => Name.Length > 0 ? Alias + " " + Name : Alias;
}
