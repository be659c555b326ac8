namespace MIRARIO.Calc.Core.Documents;

/// <summary>
/// 渲染给前端的“一行有效正文块”。
///
/// 只承载<b>有效</b>块（被编辑为空白的块已剔除）。
/// </summary>
/// <param name="Key">稳定主键（指纹 + 第 N 次出现），落库后仍可定位同一段。</param>
/// <param name="Block">该行当前实际生效的值：未编辑 = 自动提取值，已编辑 = 用户写的值。</param>
/// <param name="IsEdited">true = 用户覆盖；false = 沿用自动提取。</param>
/// <param name="AutoText">系统自动提取的原始文本，供对比与一键还原。</param>
public sealed record PeopleMediationBlockView(
    string Key,
    AgreementBlock Block,
    bool IsEdited,
    string AutoText);
