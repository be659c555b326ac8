using System.Collections.Generic;

namespace MIRARIO.Calc.App.Features.Documents;

/// <summary>付款凭证填报页的全部输入量，随案件落盘（案件号局部值）。</summary>
public sealed class VoucherCaseSettings
{
    /// <summary>凭证栏。</summary>
    public List<VoucherEntrySettings> Entries { get; set; } = new();
}
