namespace MIRARIO.Calc.Core.Documents;

/// <summary>
/// 模板清单的分组：每份模板都声明它属于哪一类。
/// </summary>
public enum DocumentCategory
{
    /// <summary>简易计算。</summary>
    SimpleCalculation,

    /// <summary>人民调解。</summary>
    PeopleMediation,

    /// <summary>交警调解。</summary>
    TrafficPoliceMediation,
}
