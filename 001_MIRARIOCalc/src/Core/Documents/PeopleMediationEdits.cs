/*
 * Layers user edits, keyed by stable block keys, over an automatically extracted mediation
 * agreement without changing it. FingerprintOf combines a block's kind with its first twelve
 * non-whitespace characters, and NextKey appends an occurrence index so that repeated fingerprints
 * stay distinct. Describe and BuildViews each start from fresh counters over the same block order,
 * so a key shown by Describe matches the key BuildViews looks up. Apply folds the resulting views
 * back into a document, and the report lists which edits landed and which keys found no block.
 */
using System.Text;

namespace MIRARIO.Calc.Core.Documents;

/// <summary>
/// 人民调解协议书 · 人工编辑叠加。
///
/// 设计原则：
///  - 把编辑建模成「一层叠加」层叠在自动提取结果上，而不是把文档做成
///    可变、可持久化的大对象。
///  - 纯函数 + 注入字典，可在无数据库的任何环境做单测。
/// </summary>
public static class PeopleMediationEdits
{
    private const int FingerprintLength = 12;

    /// <summary>
    /// Example: if Kind casts to 2 and the trimmed text is "第一条 双方自愿达成如下协议", the space is skipped
    /// and the loop stops at twelve characters, giving "2|第一条双方自愿达成如下协".
    /// </summary>
    public static string FingerprintOf(AgreementBlock block)
    {
        var trimmed = block.TrimmedText;
        var builder = new StringBuilder();
        foreach (var ch in trimmed)
        {
            if (!char.IsWhiteSpace(ch))
            {
                builder.Append(ch);
                if (builder.Length >= FingerprintLength)
                {
                    break;
                }
            }
        }

        return $"{(int)block.Kind}|{builder}";
    }

    /// <summary>给自动提取结果的每一块派发稳定主键：同一指纹第 N 次出现 → N。</summary>
    public static IReadOnlyList<(string Key, AgreementBlock Block)> Describe(PeopleMediationDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);

        var counters = new Dictionary<string, int>(StringComparer.Ordinal);
        var result = new List<(string Key, AgreementBlock Block)>(document.Blocks.Count);
        foreach (var block in document.Blocks)
        {
            result.Add((NextKey(block, counters), block));
        }

        return result;
    }

    /// <returns>按<b>有效块</b>顺序展开的编辑后视图，与前端拿到的列表一一对应。</returns>
    public static IReadOnlyList<PeopleMediationBlockView> BuildViews(
        PeopleMediationDocument auto,
        IReadOnlyDictionary<string, string>? edits,
        out PeopleMediationEditReport report)
    {
        ArgumentNullException.ThrowIfNull(auto);

        var counters = new Dictionary<string, int>(StringComparer.Ordinal);
        var views = new List<PeopleMediationBlockView>(auto.Blocks.Count);
        var consumed = new HashSet<string>(StringComparer.Ordinal);
        var applied = 0;
        var linkedApplied = 0;

        foreach (var block in auto.Blocks)
        {
            var key = NextKey(block, counters);
            // A null dictionary means no edits: every block is kept as extracted, and the report
            // has zero counts and no orphaned keys.
            if (edits is null || !edits.TryGetValue(key, out var edited))
            {
                // AutoText 固定为自动提取出来的原始块文本
                views.Add(new PeopleMediationBlockView(key, block, false, block.Text));
                continue;
            }

            // Blank edits still count as applied and are marked consumed, so deleting a block
            // never shows up as an orphan.
            consumed.Add(key);
            applied++;
            if (block.Source == AgreementBlockSource.Linked)
            {
                linkedApplied++;
            }

            // 编辑为空白 = 删除该块：既不进入视图，也不进入导出文档。
            if (string.IsNullOrWhiteSpace(edited))
            {
                continue;
            }

            // 编辑文本若没有前导缩进，则补回原块的前导空白，保持正文整齐
            var preservedText = WithOriginalIndent(block, edited);
            views.Add(new PeopleMediationBlockView(key, block with { Text = preservedText }, true, block.Text));
        }

        var orphaned = new List<string>();
        if (edits is not null)
        {
            foreach (var key in edits.Keys)
            {
                if (!consumed.Contains(key))
                {
                    orphaned.Add(key);
                }
            }
        }

        report = new PeopleMediationEditReport(applied, linkedApplied, orphaned);
        return views;
    }

    /// <summary>把编辑层折进一份中间文档。</summary>
    public static PeopleMediationDocument Apply(
        PeopleMediationDocument auto,
        IReadOnlyDictionary<string, string>? edits,
        out PeopleMediationEditReport report)
    {
        var views = BuildViews(auto, edits, out report);
        // Title and Number come from the auto document; only the block list reflects the edits,
        // with deleted blocks dropped.
        return new PeopleMediationDocument(auto.Title, auto.Number, views.Select(v => v.Block).ToList());
    }

    private static string NextKey(AgreementBlock block, Dictionary<string, int> counters)
    {
        var fingerprint = FingerprintOf(block);
        // For a new fingerprint TryGetValue leaves seen at 0, so the first occurrence ends in #0
        // and the second in #1; the suffix depends on order among blocks that share a fingerprint.
        counters.TryGetValue(fingerprint, out var seen);
        counters[fingerprint] = seen + 1;
        return $"{fingerprint}#{seen}";
    }

    private static string WithOriginalIndent(AgreementBlock block, string text)
    {
        if (block.Text.Length == 0 || text.Length == 0)
        {
            return text;
        }

        // 如果当事人在文本框中已经手动缩进了，就不再叠加原缩进
        if (text[0] == ' ' || text[0] == '　')
        {
            return text;
        }

        int indentLen = 0;
        while (indentLen < block.Text.Length && (block.Text[indentLen] == ' ' || block.Text[indentLen] == '　'))
        {
            indentLen++;
        }

        if (indentLen > 0)
        {
            return block.Text.Substring(0, indentLen) + text;
        }

        return text;
    }
}
