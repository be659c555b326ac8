using System;

namespace MIRARIO.Calc.App.Services;

/// <summary>
/// 当前会话级的 CaseId（含未保存）。跨 Tab 共享：受理/保存后回填的当前案件。
/// 凡会话级"当前 CaseId"都从它读 / 写。
/// </summary>
public interface ICaseSession
{
    /// <summary>当前会话级 CaseId；空 / null 视为「新建空态」。</summary>
    string? CurrentCaseId { get; }

    /// <summary>
    /// Carries the new case id; null or empty signals the blank new-case state.
    /// </summary>
    event EventHandler<string?>? CurrentCaseChanged;

    /// <summary>切换会话当前案件；触发 CurrentCaseChanged 给订阅者广播。</summary>
    void SetCurrentCaseId(string? caseId);
}
