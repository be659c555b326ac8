/*
 * Chooses whether calculations run in this process or through the calculation service.
 */
namespace MIRARIO.Calc.App.Licensing;

public enum CalcMode
{
    /// <summary>本机进程内计算。</summary>
    Local,

    /// <summary>调用计算服务完成计算。</summary>
    Server,
}
