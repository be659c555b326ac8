using System;

namespace MIRARIO.Calc.App.Services;

/// <summary>
/// 当前案例会话状态。
/// </summary>
public sealed class CaseSession : ICaseSession
{
    /// <summary>
    /// 当前案例 ID。
    /// </summary>
    public string? CurrentCaseId
    {
        get;
        private set;
    }

    /// <summary>
    /// 当前案例变更事件。
    /// </summary>
    public event EventHandler<string?>? CurrentCaseChanged;

    /// <summary>
    /// 设置当前案例 ID。
    /// </summary>
    /// <param name="caseId">案例 ID</param>
    public void SetCurrentCaseId(string? caseId)
    {
        // Blank or whitespace-only IDs collapse to null, so "no case" has one form and listeners
        // never receive an empty string.
        var normalized = string.IsNullOrWhiteSpace(caseId) ? null : caseId;
        // Ordinal comparison; setting the same ID again raises no event.
        if (string.Equals(CurrentCaseId, normalized, StringComparison.Ordinal))
        {
            return;
        }

        CurrentCaseId = normalized;
        CurrentCaseChanged?.Invoke(this, normalized);
    }
}
