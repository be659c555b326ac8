using System.Threading;
using System.Threading.Tasks;
using MIRARIO.Calc.Core.Model;
using MIRARIO.Calc.Core.Rules;

namespace MIRARIO.Calc.App.Services.Calc;

/// <summary>
/// 计算引擎抽象 —— 本地或远程计算共用的统一计算入口契约。
/// </summary>
public interface ICalcEngine
{
    /// <summary>是否远程计算（<c>true</c>=Server 模式 / <c>false</c>=本地）。</summary>
    bool IsRemote { get; }

    /// <summary>算法版本号。</summary>
    string AlgoVersion { get; }

    /// <summary>同步计算入口。<paramref name="standard"/> 由调用方显式传入。</summary>
    CalcEngineResult Calculate(CaseRecord record, TrafficInsuranceStandard standard);

    /// <summary>异步计算入口。</summary>
    Task<CalcEngineResult> CalculateAsync(CaseRecord record, TrafficInsuranceStandard standard, CancellationToken cancellationToken = default);
}
