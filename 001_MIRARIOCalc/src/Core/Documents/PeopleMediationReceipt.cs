/*
 * Turns a case record plus user input into a register document. `Render` builds party rows ordered
 * by `Seq`, applying per-party address and phone overrides. It generates the facts sentence from
 * the case unless an override text is supplied, and it replaces blank inputs with empty strings or
 * the default constants. Ordinals, injury wording and date text come from
 * `PeopleMediationAgreement`, and `SplitDate` separately splits a date string into year, month and
 * day cells.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using MIRARIO.Calc.Core.Model;

namespace MIRARIO.Calc.Core.Documents;

/// <summary>
/// 人民调解受理登记：与纸面表同构的字段表。
/// 纠纷简要情况可人工覆盖；当事人从案件读，可写 overrides 覆盖。
/// </summary>
public static class PeopleMediationReceipt
{
    public const string DefaultTitle = "人民调解受理登记表";
    public const string DefaultCategory = "交通事故";
    public const string DefaultOpinion = "同意受理。";

    /// <summary>纸面表当事人固定四行。</summary>
    public const int PaperPartyRowCount = 4;

    /// <summary>按当事人顺序，用案件表单上的姓名与通讯信息。</summary>
    public static IReadOnlyList<ReceiptPartyRow> BuildParties(
        CaseRecord record,
        IReadOnlyDictionary<int, PartyFieldOverride>? overrides = null)
    {
        ArgumentNullException.ThrowIfNull(record);
        // The ordinal comes from the position after sorting, not from `Seq`; for example, Seqs 3
        // and 7 get the ordinals for index 0 and index 1. A non-null override value wins even when
        // it is empty, and the result is trimmed either way.
        return record.Parties
            .OrderBy(p => p.Seq)
            .Select((p, index) =>
            {
                // Overrides are looked up by `Seq`, so they stay attached to the same party
                // whatever its printed position.
                var partyOverride = PartyFieldOverride.Read(overrides, p.Seq);
                return new ReceiptPartyRow(
                    PeopleMediationAgreement.ShortOrdinal(index),
                    p.Name ?? string.Empty,
                    p.Gender ?? string.Empty,
                    string.IsNullOrWhiteSpace(p.BirthDate)
                        ? string.Empty
                        : PeopleMediationAgreement.FormatBirthDate(p.BirthDate),
                    (partyOverride?.Address ?? p.Address ?? string.Empty).Trim(),
                    (partyOverride?.Contact ?? p.Phone ?? string.Empty).Trim());
            })
            .ToArray();
    }

    /// <summary>
    /// 按表格模板生成纠纷简要情况：
    /// 「{事故时间}许，在{地点}地方，因{姓名}发生交通事故，导致{各方损伤}。」
    /// </summary>
    public static string BuildFactsText(CaseRecord record)
    {
        ArgumentNullException.ThrowIfNull(record);
        // This uses the same `Seq` ordering as `BuildParties`, so the names and loss ordinals in
        // the sentence line up with the party rows.
        var parties = record.Parties
            .OrderBy(p => p.Seq)
            .ToArray();
        var date = PeopleMediationAgreement.FormatAccidentTime(record.AccidentTime) + "许";
        var place = NormalizePlace(record.AccidentAddress);
        // An empty party list gives a single placeholder, and each blank name gets its own
        // placeholder. The names are joined with 、, so "A" and "B" become "A、B".
        var names = parties.Length == 0
            ? "（当事人未填）"
            : string.Join("、", parties.Select(p =>
                string.IsNullOrWhiteSpace(p.Name) ? "（姓名未填）" : p.Name.Trim()));

        var sb = new StringBuilder();
        // For a time T, a place P and names A、B, the result reads "T许，在P地方，因A、B发生交通事故，导致…。".
        sb.Append(date).Append("，在").Append(place).Append("地方，因")
          .Append(names).Append("发生交通事故，导致");

        sb.Append(BuildLossPhrase(parties)).Append('。');
        return sb.ToString();
    }

    private static string BuildLossPhrase(IReadOnlyList<CasePartyRecord> parties)
    {
        if (parties.Count == 0)
            return "各方不同程度受损";

        var phrases = new List<string>(parties.Count);
        for (var i = 0; i < parties.Count; i++)
        {
            var injuryStatus = parties[i].InjuryStatus;
            // Parties with no injury status, or a status of 0, are skipped without renumbering. If
            // party 0 is uninjured and party 1 is injured, the only phrase uses the ordinal for
            // index 1. When every party is skipped, the method falls back to the generic phrase.
            if (injuryStatus is null || injuryStatus.Value == 0)
                continue;
            phrases.Add(PeopleMediationAgreement.ShortOrdinal(i) + PeopleMediationAgreement.InjuryPhrase(injuryStatus));
        }
        return phrases.Count > 0 ? string.Join("、", phrases) : "各方不同程度受损";
    }

    private static string NormalizePlace(string? address)
    {
        var place = (address ?? string.Empty).Trim();
        if (place.Length == 0)
            return "（纠纷地点未填）";
        // 避免“地方”重复。
        return place.EndsWith("地方", StringComparison.Ordinal) ? place[..^2] : place;
    }

    public static PeopleMediationReceiptDocument Render(ReceiptInput input)
    {
        ArgumentNullException.ThrowIfNull(input);
        var record = input.Case;
        var parties = BuildParties(record, input.PartyOverrides);
        // A non-blank override replaces the generated sentence entirely, and none of the
        // case-derived facts are merged into it.
        var facts = string.IsNullOrWhiteSpace(input.FactsOverride)
            ? BuildFactsText(record)
            : NormalizeOverride(input.FactsOverride);

        // The accept date is always passed through `ToChineseDateText`, even when blank, whereas
        // the notify date is converted only when it has content. Category and Opinion fall back to
        // their defaults, and the other blank fields become empty strings.
        return new PeopleMediationReceiptDocument(
            DefaultTitle,
            NullIfBlank(input.Number) ?? string.Empty,
            NullIfBlank(input.Category) ?? DefaultCategory,
            parties,
            PeopleMediationAgreement.ToChineseDateText(input.AcceptDate),
            facts,
            NullIfBlank(input.Unit) ?? string.Empty,
            NullIfBlank(input.Opinion) ?? DefaultOpinion,
            NullIfBlank(input.Handler) ?? string.Empty,
            input.Conclusion,
            NullIfBlank(input.Reason) ?? string.Empty,
            string.IsNullOrWhiteSpace(input.NotifyDate)
                ? string.Empty
                : PeopleMediationAgreement.ToChineseDateText(input.NotifyDate),
            NullIfBlank(input.NotifyText) ?? string.Empty);
    }

    /// <summary>
    /// Converting `\r\n` first matters: replacing a lone `\r` first would turn each CRLF into two
    /// line breaks.
    /// </summary>
    private static string NormalizeOverride(string text) =>
        text.Replace("\r\n", "\n", StringComparison.Ordinal)
            .Replace('\r', '\n')
            .Trim();

    /// <summary>
    /// Returning null for whitespace-only input is what lets callers apply a default with `??`; any
    /// value with content comes back trimmed.
    /// </summary>
    private static string? NullIfBlank(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value!.Trim();

    /// <summary>将可解析的日期文本拆成年、月、日三格。</summary>
    public static (string Year, string Month, string Day) SplitDate(string? dateText)
    {
        if (string.IsNullOrWhiteSpace(dateText))
            return (string.Empty, string.Empty, string.Empty);
        // The string is parsed with the invariant culture first and then with the current culture.
        // Month and day are zero-padded and the year is not, so month 5 and day 7 become "05" and
        // "07".
        if (DateTime.TryParse(dateText, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out var d)
            || DateTime.TryParse(dateText, System.Globalization.CultureInfo.CurrentCulture,
                System.Globalization.DateTimeStyles.None, out d))
        {
            return (d.Year.ToString(System.Globalization.CultureInfo.InvariantCulture),
                d.Month.ToString("00", System.Globalization.CultureInfo.InvariantCulture),
                d.Day.ToString("00", System.Globalization.CultureInfo.InvariantCulture));
        }
        // An unparseable string gives the same three empty cells as blank input.
        return (string.Empty, string.Empty, string.Empty);
    }
}
