/*
 * Tracks how the main window may close, using five flags. The first close request is cancelled and
 * opens a prompt. Further requests are cancelled while that prompt is pending.
 * CompleteExitPrompt(true), AllowSilentClose or TryBeginUpdateExit each let later requests
 * through.
 */
namespace MIRARIO.Calc.App.Services.Update;

/// <summary>
/// 主窗口关闭护栏（只在界面线程使用）：退出确认、静默关闭、升级退出与收尾各只发生一次。
/// </summary>
public sealed class UpdateExitGate
{
    private bool _silentClose;
    private bool _promptPending;
    private bool _promptConfirmed;
    private bool _updateExit;
    private bool _finalized;

    /// <summary>每次关闭请求都先问这里。</summary>
    public CloseGateDecision OnCloseRequested()
    {
        // Any one of these flags lets the close go ahead without asking.
        if (_silentClose || _promptConfirmed || _updateExit)
        {
            return CloseGateDecision.Allow;
        }

        if (_promptPending)
        {
            return CloseGateDecision.CancelWithPromptPending;
        }

        // Marked before returning, so a second close request during the prompt gets
        // CancelWithPromptPending instead of opening a second prompt.
        _promptPending = true;
        return CloseGateDecision.CancelAndAsk;
    }

    /// <summary>退出确认框关闭：confirmed=true 放行下一次关闭。</summary>
    public void CompleteExitPrompt(bool confirmed)
    {
        _promptPending = false;
        // A declined prompt sets this back to false, so the next close request asks again.
        _promptConfirmed = confirmed;
    }

    /// <summary>下一次关闭不再弹确认（更新程序要求退出等）。</summary>
    public void AllowSilentClose() => _silentClose = true;

    /// <summary>开始为升级退出；已开始过返回 false。</summary>
    public bool TryBeginUpdateExit()
    {
        if (_updateExit)
        {
            return false;
        }

        _updateExit = true;
        return true;
    }

    /// <summary>升级脚本没起来：撤回升级退出，收尾可以再做一次。</summary>
    public void AbortUpdateExit()
    {
        _updateExit = false;
        // Also clears _finalized, so the next TryBeginFinalize returns true again.
        _finalized = false;
    }

    /// <summary>退出收尾只做一次。</summary>
    public bool TryBeginFinalize()
    {
        if (_finalized)
        {
            return false;
        }

        _finalized = true;
        return true;
    }
}
