/*
 * Maps compensation item ids 1–19 to display names and to the compulsory-insurance category each
 * falls under. NameOf checks the range, so an unknown id gives an empty string, and CategoryOf
 * sorts ids into fixed ranges.
 */
namespace MIRARIO.Calc.Core.Rules;

/// <summary>赔偿类目（ItemId 1–19）：名称与交强险分类。</summary>
public static class CompensationItems
{
    /// <summary>
    /// Indexed directly by item id, so slot 0 is a placeholder and the array holds 20 entries.
    /// NameOf(19) returns the last name, and NameOf(0) or NameOf(20) return empty.
    /// </summary>
    private static readonly string[] Names =
    [
        "", "医疗费", "后续治疗费", "住院伙食补助费", "护理费", "误工费", "残疾赔偿金", "康复费",
        "残疾辅助器具费", "被扶养人生活费", "死亡赔偿金", "丧葬费", "住宿费", "交通费", "精神损害抚慰金", "必要的营养费",
        "车辆损失费", "施救费", "其它财产损失费", "交强险项目外费用",
    ];

    /// <summary>可录入的类目 1–19。</summary>
    public static IReadOnlyList<int> EditableIds { get; } = Enumerable.Range(1, 19).ToArray();

    /// <summary>类目名称；未知类目返回空串。</summary>
    public static string NameOf(int itemId) =>
        itemId > 0 && itemId < Names.Length ? Names[itemId] : string.Empty;

    /// <summary>某伤害情况下可录入的类目（全部类目，已录金额不丢失）。</summary>
    public static IEnumerable<int> ItemIdsFor(int injuryStatus) => EditableIds;

    /// <summary>交强险分类：医疗 1–3、15；死亡伤残 4–14；财产 16–18；其余不属交强险。</summary>
    public static CompensationCategory CategoryOf(int itemId) => itemId switch
    {
        (> 0 and < 4) or 15 => CompensationCategory.Medical,
        > 3 and < 15 => CompensationCategory.DisabilityDeath,
        > 15 and < 19 => CompensationCategory.Property,
        _ => CompensationCategory.Excluded,
    };
}
