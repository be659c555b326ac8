namespace MIRARIO.Calc.Contracts.Engine;

/// <summary>
/// 引擎统一响应信封：机读判据是嵌套的 <c>data.ok</c>。
/// </summary>
public sealed class EngineCalcEnvelope
{
    /// <summary>信封 code。</summary>
    public int Code { get; set; }

    /// <summary>信封消息。</summary>
    public string? Msg { get; set; }

    /// <summary>服务器时间戳。</summary>
    public long Timestamp { get; set; }

    /// <summary>引擎回调负载，含判据 <c>Ok</c>。</summary>
    public EngineCalcResponse? Data { get; set; }
}
