/*
 * Picks the calc engine from license state: local when there is no payload or server calculation
 * isn't required, otherwise a remote engine constructed with null.
 */
using MIRARIO.Calc.App.Licensing;

namespace MIRARIO.Calc.App.Services.Calc;

/// <summary>
/// 按许可证状态选择计算引擎。<br />
/// 无载荷或许可不要求服务端计算时使用本地计算引擎；否则使用远程计算引擎。
/// </summary>
internal static class CalcEngineRegistration
{
    public static ICalcEngine? TryCreate(LicenseState state)
    {
        if (state.Payload is null) return new LocalCalcEngine();
        if (!state.RequiresServerCalc) return new LocalCalcEngine();
        return new RemoteCalcEngine(null);
    }
}
