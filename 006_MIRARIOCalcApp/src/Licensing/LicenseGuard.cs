namespace MIRARIO.Calc.App.Licensing;

/// <summary>
/// The gate in front of calculation, documents and printing: only an active licence passes;
/// otherwise <c>reason</c> says why, for the caller to show.
/// </summary>
public static class LicenseGuard
{
    public static bool Ensure(LicenseCapability capability, out string reason)
    {
        var state = LicenseService.Instance.Refresh();
        if (state.Status == LicenseStatus.Active && state.Payload is not null)
        {
            reason = string.Empty;
            return true;
        }

        var job = capability switch
        {
            LicenseCapability.Calculate => "计算",
            LicenseCapability.GenerateDocument => "生成文书",
            _ => "打印",
        };
        reason = state.Status switch
        {
            LicenseStatus.NotActivated => $"本机尚未授权，暂不能{job}。请先在「授权」中激活。",
            LicenseStatus.Expired => $"授权已过期，暂不能{job}。请续费后刷新授权。",
            _ => $"授权不可用（{state.StatusText}），暂不能{job}。{state.Detail}",
        };
        return false;
    }
}
