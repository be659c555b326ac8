namespace MIRARIO.Calc.Core.Documents;

/// <summary>
/// 一次编辑应用的透明度报告。
///
/// 把「哪些修改真的生效了」摊开给操作者看，杜绝“以为改了但其实没落进文档”的静默失败。
/// </summary>
/// <param name="AppliedCount">落到具体句子上的编辑条数。</param>
/// <param name="LinkedCount">其中针对来源为 Linked 的块的条数。</param>
/// <param name="OrphanedKeys">
/// 指纹在当前文档里找不到对应句子的编辑。
/// 这些编辑<b>没有被套用</b>，应该提示操作者复核，而不是静默丢弃。
/// </param>
public sealed record PeopleMediationEditReport(
    int AppliedCount,
    int LinkedCount,
    IReadOnlyList<string> OrphanedKeys);
