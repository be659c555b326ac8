namespace MIRARIO.Calc.Core.Documents;

/// <summary>
/// 调解文书的设置。
/// </summary>
/// <param name="Title">文书标题。</param>
/// <param name="NumberTemplate">
/// 编号模板，含日期占位符 <c>{date:...}</c> 与自动序号占位符 <c>{auto:...}</c>。
/// </param>
/// <param name="Unit">人民调解委员会名称。</param>
/// <param name="PoliceUnit">交警大队名称。</param>
public sealed record MediationSettings(
    string Title = PeopleMediationAgreement.DefaultTitle,
    string NumberTemplate = PeopleMediationAgreement.DefaultNumberTemplate,
    string Unit = PeopleMediationAgreement.DefaultUnit,
    string PoliceUnit = PeopleMediationAgreement.DefaultPoliceUnit);
