/*
 * Two-value enum naming the source the result window reads.
 */
namespace MIRARIO.Calc.App;

/// <summary>结果窗口的两种模式：最新计算（Latest）与已保存的历史快照（History）。</summary>
public enum ResultWindowMode
{
    Latest,
    History,
}
