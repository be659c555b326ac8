namespace MIRARIO.Calc.App.Services.Update;

/// <summary>
/// preflight 评估结果分级。
/// <list type="bullet">
/// <item><see cref="Ok"/>：所有护栏 pass,可安装。</item>
/// <item><see cref="Note"/>：软性提示,不阻塞。</item>
/// <item><see cref="Warn"/>：警示。</item>
/// <item><see cref="Fail"/>：硬性阻断。</item>
/// </list>
/// </summary>
public enum UpdatePreflightLevel
{
    /// <summary>绿：可安装。</summary>
    Ok = 0,

    /// <summary>黄：软性提示但允许安装。</summary>
    Note = 1,

    /// <summary>橙：警示。</summary>
    Warn = 2,

    /// <summary>红 / strong red：阻断安装。</summary>
    Fail = 3,
}
