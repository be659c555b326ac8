namespace MIRARIO.Calc.App.Features.Documents;

/// <summary>
/// party 字段数据来源枚举。
/// </summary>
public enum PartyFieldSource
{
    /// <summary>来自 caseRecord.party(立案架构:固定立案字段,不可改写为别值)。</summary>
    Case,

    /// <summary>来自 caseRecord.party.overrides 命中(人工可改写的覆盖层)。</summary>
    Overridable,

    /// <summary>来自 ctx.document*(填此次文书条目独有字段)。</summary>
    Document,

    /// <summary>无落库数据时的降级值(如"被保险人" fallback)。</summary>
    Derived,
}
