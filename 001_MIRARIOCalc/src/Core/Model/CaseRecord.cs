namespace MIRARIO.Calc.Core.Model;

using System.Collections.Generic;
using System.Linq;

using MIRARIO.Calc.Core.Rules;

/// <summary>一条交通事故案件的领域记录。</summary>
public sealed record CaseRecord(
    string CaseId,
    string? AccidentTime,
    string? RegionCode,
    TrafficInsuranceStandard Standard,
    IReadOnlyList<CasePartyRecord> Parties,
    string? AccidentAddress = null,
    string? Description = null)
{
    /// <summary>当事人转结算输入（按当事人序号升序稳定化）。</summary>
    public IReadOnlyList<PartyLoss> ToPartyLosses() =>
        Parties.OrderBy(p => p.Seq).Select(p => p.ToPartyLoss()).ToArray();
}
