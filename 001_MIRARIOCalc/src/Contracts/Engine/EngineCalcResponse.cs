namespace MIRARIO.Calc.Contracts.Engine;

/// <summary>引擎响应体。</summary>
public sealed class EngineCalcResponse
{
    /// <summary>计算是否成功。</summary>
    public bool Ok { get; set; }

    /// <summary>线上引擎版本号（<see cref="EngineCalcRequest.VersionLegacy"/> / <see cref="EngineCalcRequest.VersionCurrent"/>）。</summary>
    public string? Ver { get; set; }

    /// <summary>错误原因（<see cref="Ok"/> 为 <c>false</c> 时有值）。</summary>
    public string? Error { get; set; }

    /// <summary>成功时的计算数字负载（失败时为 <c>null</c>）。</summary>
    public EngineCalcNumbers? Numbers { get; set; }
}
