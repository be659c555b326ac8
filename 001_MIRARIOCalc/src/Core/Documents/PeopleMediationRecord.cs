/*
 * Builds the mediation-record document from a case. Render sorts the parties by Seq and formats
 * the record time. It builds the party identity lines, the question-and-answer body (or a
 * normalized override) and the signature grid, then packs them into a
 * PeopleMediationRecordDocument. Each party's short name comes from
 * PeopleMediationAgreement.ShortOrdinal by its position after sorting, and every section re-sorts
 * by Seq the same way so the names match across sections. The body sums the compensation items per
 * party and adds the cost-review exchange only when the overall total is above zero. The helpers
 * keep no state and read only the clock.
 */
using System.Globalization;
using System.Text;
using MIRARIO.Calc.Core.Model;
using MIRARIO.Calc.Core.Rules;

namespace MIRARIO.Calc.Core.Documents;

/// <summary>人民调解笔录完整构造器。
/// 形态与 <see cref="PeopleMediationApplication"/>、<see cref="PeopleMediationAgreement"/>
/// 同源。它渲染以下几部分：
///   • “调 解 笔 录”抬头区；
///   • 当事人身份段（由案件当事人自动带出）；
///   • 调解过程问答正文；
///   • 确认条款、当事人签名区和见证人行。
/// 正文不含协议书抬头，直接以调解员陈述开头；调用方可用 BodyOverride 整体替换正文。
/// 当事人身份段不加“本案简称”后缀。
/// </summary>
public static class PeopleMediationRecord
{
    /// <summary>笔录抬头（直接是 调 解 笔 录）。</summary>
    public const string DefaultTitle = "调 解 笔 录";

    /// <summary>签名块前的确认条款（单据原文）。</summary>
    public const string DefaultConfirmLine = "对以上调解笔录内容是否同意，同意请签名确认。";

    /// <summary>当事人签名区的开头提示（单据原文）。</summary>
    public const string DefaultSignIntro = "当事人或代理人（签字或捺印）：";

    /// <summary>签名区下方的"其他见证人签名"行（单据原文）。</summary>
    public const string DefaultWitnessLine = "其他见证人签名：";

    /// <summary>签名块每行的当事人数。</summary>
    public const int SignaturePerRow = 3;

    /// <summary>签名下划线段。</summary>
    private const string SignatureBlank = "＿＿＿＿＿＿＿＿";

    /// <summary>场景编辑器输入的渲染入口。Time 为空时取当前时间；能解析时归一为
    /// `yyyy年MM月dd日HH时mm分`，否则原样保留。Place / Mediator / Recorder 为空时留空，供用户填写。
    /// BodyOverride 非空时替代默认正文。</summary>
    public static PeopleMediationRecordDocument Render(RecordInput input)
    {
        ArgumentNullException.ThrowIfNull(input);

        var record = input.Case;
        // This sorted copy is used only for its length, which sets the signature block;
        // BuildPartyLines and BuildBodyText each sort the parties again on their own.
        var parties = record.Parties.OrderBy(p => p.Seq).ToArray();

        // A null Place, Mediator or Recorder becomes an empty string, and each value is trimmed. A
        // BodyOverride that is only whitespace counts as absent, so the generated body is used.
        return new PeopleMediationRecordDocument(
            title: DefaultTitle,
            time: FormatRecordTime(input.Time),
            place: (input.Place ?? string.Empty).Trim(),
            mediator: (input.Mediator ?? string.Empty).Trim(),
            recorder: (input.Recorder ?? string.Empty).Trim(),
            parties: BuildPartyLines(record, input.PartyOverrides),
            body: string.IsNullOrWhiteSpace(input.BodyOverride)
                ? BuildBodyText(record)
                : NormalizeOverride(input.BodyOverride!),
            confirmLine: DefaultConfirmLine,
            signIntro: DefaultSignIntro,
            signatureBlock: BuildSignatureBlock(parties.Length),
            witnessLine: DefaultWitnessLine
        );
    }

    /// <summary>当事人身份段（**禁止**"本案简称"后缀）。每行的格式如下：
    /// 当事人某某（简称甲），性别，年龄岁，民族，出生日期生，职业：职业，身份证号号码，住地址，
    /// 联系电话号码，代理人姓名，其他。
    /// 空字段整段略去。overrides 按当事人 Seq 覆写字段。</summary>
    public static IReadOnlyList<RecordPartyLine> BuildPartyLines(
        CaseRecord record, IReadOnlyDictionary<int, PartyFieldOverride>? overrides)
    {
        // Throws on a null record. The overrides may be null; they are handed to
        // PartyFieldOverride.Read for each party.
        ArgumentNullException.ThrowIfNull(record);
        var parties = record.Parties.OrderBy(p => p.Seq).ToArray();
        var list = new List<RecordPartyLine>(parties.Length);
        for (var i = 0; i < parties.Length; i++)
        {
            var p = parties[i];
            // The short name depends on the index after sorting, not on Seq itself, so parties
            // with Seq 2 and 5 get the first and second short names.
            var shortOrdinal = PeopleMediationAgreement.ShortOrdinal(i);
            // Name, gender, age, nationality, occupation, address and contact come from this row,
            // which has the Seq overrides applied. BirthDate, IdCard, Agent and Other are read
            // directly from the party, so overrides do not change them.
            var row = PeopleMediationApplication.ToRow(p, null, DateTime.Today, PartyFieldOverride.Read(overrides, p.Seq));
            var sb = new StringBuilder(96);
            sb.Append("当事人").Append(row.Name).Append("（简称").Append(shortOrdinal).Append('）');
            AppendField(sb, row.Gender);
            // The age is written with the 岁 suffix only when the row's age text is non-empty, so a
            // missing age leaves no stray suffix.
            if (row.Age.Length > 0) sb.Append('，').Append(row.Age).Append('岁');
            AppendField(sb, row.Nationality);
            if (!string.IsNullOrWhiteSpace(p.BirthDate))
            {
                // The birth clause is added only when FormatBirthDate returns text; an
                // unformattable date drops out entirely.
                var birth = PeopleMediationAgreement.FormatBirthDate(p.BirthDate!);
                if (birth.Length > 0) sb.Append('，').Append(birth).Append("生");
            }
            if (row.Occupation.Length > 0) sb.Append("，职业：").Append(row.Occupation);
            AppendField(sb, p.IdCard, "，身份证号");
            AppendField(sb, row.Address, "，住");
            AppendField(sb, row.Contact, "，联系电话");
            AppendField(sb, p.Agent, "，代理人");
            // Other uses a bare comma prefix, so its trimmed text is added as one more clause with
            // no label.
            AppendField(sb, p.Other, "，");
            // A full stop always closes the line, so a party with no optional fields still gives a
            // complete sentence: the name, the short name in parentheses, then the stop.
            sb.Append('。');
            list.Add(new RecordPartyLine(p.Seq, shortOrdinal, sb.ToString()));
        }
        return list;
    }

    /// <summary>调解过程正文段（**去掉抬头**——<see cref="PeopleMediationRecordDocument"/>
    /// 已含"调 解 笔 录"抬头，本段直接以调解员陈述开头）。模板（用单据原文）：
    /// <code>
    /// 调解员：我委接受你们申请，调解[AccidentTime "许发生的交通事故"]，事先已向你们告知了权利和义务，现就本案开始进入调解，你们对此有何意见？
    /// 甲：同意调解。（逐简称一行）
    /// 调解员：当事人对调解员和记录员是否申请回避？
    /// 甲：不申请。（逐）
    /// 调解员：当事人对交通事故发生的事实和责任认定有无异议？
    /// 甲：无异议。（逐）
    /// 调解员：请各方出具本次交通事故损害赔偿的相关票据或证明，并对此加以说明。    （有损失数据才追加以下各段）
    /// 甲：我方已出具相关费用及证明，请调解员核对。 / 本方无损失。（逐）
    /// 调解员：经过核算，各方的损害赔偿费用基本如下，请各方确认并提出意见？
    /// 甲[项目名称][金额]元，……合计[合计]元。（无损失写：甲无损失。）
    /// 上述各方费用总计：[总和]元（大写：[总和大写]）。
    /// 甲：本方没意见。                       （逐）
    /// 调解员：根据《中华人民共和国道路交通安全法》第七十六条之规定，本起事故的损失应当先在交强险责任限额内予以承担，超出部分由[责任分摊段]各方是否同意？
    /// 甲：同意。                              （逐）
    /// 调解员：经调解，当事各方在充分协商之后已达成了调解协议，各方均表示遵照履行，并不再向他方主张其他权利。
    /// </code></summary>
    public static string BuildBodyText(CaseRecord record)
    {
        ArgumentNullException.ThrowIfNull(record);
        var parties = record.Parties.OrderBy(p => p.Seq).ToArray();
        var sb = new StringBuilder(1024);

        var accidentTime = PeopleMediationAgreement.FormatAccidentTime(record.AccidentTime);
        // When the formatted accident time begins with a full-width '（', the generic phrase 本次交通事故
        // replaces it; otherwise the time text is followed by 许发生的交通事故.
        var accident = accidentTime.StartsWith('（') ? "本次交通事故" : accidentTime + "许发生的交通事故";
        sb.Append("调解员：我委接受你们申请，调解").Append(accident)
          .Append("，事先已向你们告知了权利和义务，现就本案开始进入调解，你们对此有何意见？")
          .Append('\n');

        // Each party agrees in sorted order. Every body line ends with '\n' except the closing
        // statement.
        for (var i = 0; i < parties.Length; i++)
        {
            sb.Append(PeopleMediationAgreement.ShortOrdinal(i))
              .Append("：同意调解。")
              .Append('\n');
        }

        AppendQuestion(sb, parties, "调解员：当事人对调解员和记录员是否申请回避？", "不申请。");
        AppendQuestion(sb, parties, "调解员：当事人对交通事故发生的事实和责任认定有无异议？", "无异议。");

        // Only item markers from 1 to 19 with a nonzero value are counted.
        // BuildItemsSection uses the same filter, so the per-party totals match the items listed.
        var (sums, total) = SumItems(parties);
        // Item values are not checked for sign, so the cost section is skipped both when there are
        // no items and when they net to zero or less. For example, items of 500 and -500 give a
        // total of 0, and the section is left out.
        if (total > 0m)
        {
            sb.Append("调解员：请各方出具本次交通事故损害赔偿的相关票据或证明，并对此加以说明。").Append('\n');
            for (var i = 0; i < parties.Length; i++)
            {
                // A party's answer depends only on its own subtotal, so a party whose subtotal is
                // zero or negative says it has no loss even when other parties have costs.
                sb.Append(PeopleMediationAgreement.ShortOrdinal(i)).Append('：')
                  .Append(sums[i] > 0m ? "我方已出具相关费用及证明，请调解员核对。" : "本方无损失。")
                  .Append('\n');
            }
            sb.Append("调解员：经过核算，各方的损害赔偿费用基本如下，请各方确认并提出意见？").Append('\n');
            // BuildItemsSection returns text without a final newline, so one is added here before
            // the confirmation lines.
            sb.Append(BuildItemsSection(parties, sums, total)).Append('\n');
            for (var i = 0; i < parties.Length; i++)
            {
                sb.Append(PeopleMediationAgreement.ShortOrdinal(i)).Append("：本方没意见。").Append('\n');
            }
        }

        // Every clause from BuildLiabilitySharing ends with a comma, so the closing question
        // follows it directly.
        sb.Append("调解员：根据《中华人民共和国道路交通安全法》第七十六条之规定，")
          .Append("本起事故的损失应当先在交强险责任限额内予以承担，超出部分由")
          .Append(BuildLiabilitySharing(parties))
          .Append("各方是否同意？")
          .Append('\n');
        for (var i = 0; i < parties.Length; i++)
        {
            sb.Append(PeopleMediationAgreement.ShortOrdinal(i)).Append("：同意。").Append('\n');
        }

        // The closing statement has no trailing newline, so the body ends without a blank line.
        sb.Append("调解员：经调解，当事各方在充分协商之后已达成了调解协议，各方均表示遵照履行，并不再向他方主张其他权利。");
        return sb.ToString();
    }

    /// <summary>笔录时间文本。<br/>
    /// 如果文本能被 <c>DateTime.TryParse</c>（InvariantCulture / CurrentCulture）解析，或符合 `yyyyMMddHHmm` 格式，
    /// 就归一到 <c>yyyy年MM月dd日HH时mm分</c>。<br/>
    /// 空 / null：取当前年月日时分。其他形态的字符串（如"上午10时"、"调解当日"）
    /// 去掉首尾空白后原样返回。</summary>
    public static string FormatRecordTime(string? value)
    {
        // Null, empty or whitespace input gives the local current time, to the minute.
        if (string.IsNullOrWhiteSpace(value))
            return DateTime.Now.ToString("yyyy年MM月dd日HH时mm分", CultureInfo.InvariantCulture);

        var text = value.Trim();
        // Only parseable text is reformatted; free text such as 上午10时 is returned trimmed and
        // unchanged.
        if (TryParseDateTime(text, out var dt))
            return dt.ToString("yyyy年MM月dd日HH时mm分", CultureInfo.InvariantCulture);
        // 非解析形态：原样保留（用户自由文本）
        return text;
    }

    /// <summary>签名块。每个当事人一段，格式为“简称：＿＿＿＿＿＿＿＿”。
    /// 每行 3 段，超出时换行。</summary>
    public static string BuildSignatureBlock(int partyCount)
    {
        // Zero or a negative count gives an empty block rather than throwing.
        if (partyCount <= 0)
            return string.Empty;
        var sb = new StringBuilder(partyCount * 12);
        for (var i = 0; i < partyCount; i++)
        {
            if (i > 0)
            {
                sb.Append(i % SignaturePerRow == 0 ? '\n' : '\u3000'); // 每 3 个换行；同行之间以两个全角空格分隔
                // The second ideographic space goes only between entries on the same row, so a new
                // row never starts with a space. With four parties, entries 1 and 2 get two spaces
                // before them and entry 3 starts a new line.
                if (i % SignaturePerRow != 0) sb.Append('\u3000');
            }
            sb.Append(PeopleMediationAgreement.ShortOrdinal(i)).Append('：').Append(SignatureBlank);
        }
        return sb.ToString();
    }

    // ─── 内部子助手 ─────────────────────────────────────────────────

    private static void AppendQuestion(StringBuilder sb, IReadOnlyList<CasePartyRecord> parties, string question, string answer)
    {
        // Writes the question, then one answer line per party in the given order, each ending in
        // '\n'.
        sb.Append(question).Append('\n');
        for (var i = 0; i < parties.Count; i++)
        {
            sb.Append(PeopleMediationAgreement.ShortOrdinal(i)).Append('：').Append(answer).Append('\n');
        }
    }

    private static (decimal[] sums, decimal total) SumItems(IReadOnlyList<CasePartyRecord> parties)
    {
        var sums = new decimal[parties.Count];
        var total = 0m;
        for (var i = 0; i < parties.Count; i++)
        {
            sums[i] = parties[i].Items.Where(kv => kv.Value != 0m && kv.Key is > 0 and < 20)
                .Sum(kv => kv.Value);
            // The total is the sum of the filtered subtotals, so it always equals the sum of the
            // per-party figures shown later.
            total += sums[i];
        }
        return (sums, total);
    }

    private static string BuildItemsSection(IReadOnlyList<CasePartyRecord> parties, IReadOnlyList<decimal> sums, decimal total)
    {
        var sb = new StringBuilder(256);
        for (var i = 0; i < parties.Count; i++)
        {
            // Items are sorted by marker so each party's clauses appear in marker order whatever
            // the dictionary order.
            var items = parties[i].Items.Where(kv => kv.Value != 0m && kv.Key is > 0 and < 20)
                .OrderBy(kv => kv.Key).ToArray();
            // A party with no qualifying items gets a single 无损失 line instead of an empty 合计
            // clause.
            if (items.Length == 0)
            {
                sb.Append(PeopleMediationAgreement.ShortOrdinal(i)).Append("无损失。").Append('\n');
                continue;
            }
            sb.Append(PeopleMediationAgreement.ShortOrdinal(i));
            foreach (var (marker, value) in items)
            {
                // For a party with markers 1 → 1000 and 3 → 200.5, two item clauses are written,
                // then 合计 with the subtotal 1200.5; the amounts are formatted by Money.Format.
                sb.Append(CompensationItems.NameOf(marker)).Append(Money.Format(value)).Append("元，");
            }
            sb.Append("合计").Append(Money.Format(sums[i])).Append("元。").Append('\n');
        }
        // The grand total is written twice: in digits and in Chinese uppercase from
        // Money.ToChineseUpper.
        sb.Append("上述各方费用总计：").Append(Money.Format(total)).Append("元（大写：")
          .Append(Money.ToChineseUpper(total)).Append("）。");
        return sb.ToString();
    }

    private static string BuildLiabilitySharing(IReadOnlyList<CasePartyRecord> parties)
    {
        // With no parties, a generic sharing phrase keeps the liability sentence grammatical.
        if (parties.Count == 0)
            return "各方按各自责任分担，";
        var sb = new StringBuilder(parties.Count * 16);
        for (var i = 0; i < parties.Count; i++)
        {
            var ordinal = PeopleMediationAgreement.ShortOrdinal(i);
            var ratio = parties[i].LiabilityRatio;
            // A null or zero ratio is written as bearing no liability. Other ratios use format
            // "0.##", so 70 prints as 70 and 33.333 as 33.33.
            if (ratio is null or 0m) sb.Append(ordinal).Append("不承担责任赔偿，");
            else sb.Append(ordinal).Append("承担")
                .Append(ratio.Value.ToString("0.##", CultureInfo.InvariantCulture))
                .Append("%的责任赔偿，");
        }
        return sb.ToString();
    }

    private static void AppendField(StringBuilder sb, string? value, string prefix = "，")
    {
        // Null or whitespace values add nothing, including their prefix; other values are trimmed
        // before they are added.
        if (string.IsNullOrWhiteSpace(value)) return;
        sb.Append(prefix).Append(value.Trim());
    }

    /// <summary>
    /// The parsers are tried in order: invariant culture, then current culture, then the exact
    /// 12-digit year-month-day-hour-minute form. The first success wins.
    /// </summary>
    private static bool TryParseDateTime(string text, out DateTime value)
        => DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.None, out value)
           || DateTime.TryParse(text, CultureInfo.CurrentCulture, DateTimeStyles.None, out value)
           || DateTime.TryParseExact(text, "yyyyMMddHHmm", CultureInfo.InvariantCulture, DateTimeStyles.None, out value);

    /// <summary>
    /// CRLF and lone CR both become LF, and the text is trimmed, so each line is separated by a
    /// single '\n'.
    /// </summary>
    private static string NormalizeOverride(string text)
        => text.Replace("\r\n", "\n", StringComparison.Ordinal).Replace('\r', '\n').Trim();
}
