namespace MIRARIO.Calc.App.Services.Update;

/// <summary>
/// 关窗时的更新护栏决策：
/// - <see cref="Allow"/>：关窗放行,正常退出。
/// - <see cref="CancelAndAsk"/>：关窗拦截,弹对话框,用户显式选择后再处置。
/// - <see cref="CancelWithPromptPending"/>：关窗拦截 + 静默提示(已弹过 prompt,不再弹第二遍)。
/// </summary>
public enum CloseGateDecision
{
    /// <summary>
    /// Allow is 0, so an unset decision lets the window close.
    /// </summary>
    Allow,
    CancelAndAsk,
    CancelWithPromptPending,
}
