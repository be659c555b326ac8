/*
 * Turns an ApplicationInput that holds a case record into a people's mediation application
 * document, then renders that document as plain text. Render sorts the parties by Seq and picks
 * the applicants. It builds each party row through ToRow with that party's overrides, chooses the
 * facts text, fills three request slots and passes everything to the document constructor.
 * PlainText then writes the title, the applicant and respondent blocks, the facts, an optional
 * unit sentence, the numbered requests, the declaration and the signature and date lines. Render
 * reads DateTime.Today once, so every computed age uses the same day.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using MIRARIO.Calc.Core.Model;

namespace MIRARIO.Calc.Core.Documents;

/// <summary>
/// 人民调解申请书的结构化文档：标题、当事人信息块、纠纷简要情况、
/// 申请事项、签署声明与申请人/日期落款。
/// </summary>
public sealed class PeopleMediationApplicationDocument
{
    public PeopleMediationApplicationDocument(
        string title,
        IReadOnlyList<ApplicationPartyRow> applicants,
        IReadOnlyList<ApplicationPartyRow> respondents,
        string facts,
        IReadOnlyList<string> requests,
        string applyDate,
        string declaration,
        string unit = "",
        bool coApplicant = false)
    {
        // Null arguments become empty strings or empty arrays, so PlainText can call Split, Length
        // and Count without null checks.
        Title = title ?? string.Empty;
        Applicants = applicants ?? Array.Empty<ApplicationPartyRow>();
        Respondents = respondents ?? Array.Empty<ApplicationPartyRow>();
        Facts = facts ?? string.Empty;
        Requests = requests ?? Array.Empty<string>();
        ApplyDate = applyDate ?? string.Empty;
        Declaration = declaration ?? string.Empty;
        Unit = unit ?? string.Empty;
        CoApplicant = coApplicant;
    }

    public string Title { get; }

    public IReadOnlyList<ApplicationPartyRow> Applicants { get; }

    public IReadOnlyList<ApplicationPartyRow> Respondents { get; }

    /// <summary>纠纷简要情况。</summary>
    public string Facts { get; }

    public IReadOnlyList<string> Requests { get; }

    /// <summary>中文日期文本，写入申请人落款。</summary>
    public string ApplyDate { get; }

    public string Declaration { get; }

    /// <summary>申请调解的单位。</summary>
    public string Unit { get; }

    /// <summary>是否所有当事人均作为共同申请人。</summary>
    public bool CoApplicant { get; }

    /// <summary>申请书纯文本。</summary>
    public string PlainText
    {
        get
        {
            // The text is rebuilt from the stored fields on every read of the property.
            var sb = new StringBuilder();
            sb.AppendLine(Title);
            sb.AppendLine();

            AppendPartyBlock(sb, "申请人", Applicants);
            AppendPartyBlock(sb, "被申请人", Respondents);

            sb.AppendLine("纠纷简要情况：");
            // Facts is split on '\n' only, and TrimEnd drops trailing whitespace, including any
            // leftover '\r'. Each line is indented by two ideographic spaces (U+3000). Empty Facts
            // still produces one indented blank line.
            foreach (string line in Facts.Split('\n'))
            {
                sb.Append("\u3000\u3000").AppendLine(line.TrimEnd());
            }

            // The sentence naming the mediating unit appears only when Unit is non-empty, so an
            // empty unit leaves no dangling sentence.
            if (Unit.Length > 0)
            {
                sb.Append("\u3000\u3000").Append("特申请").Append(Unit).AppendLine("予以调解。");
            }

            sb.AppendLine();
            sb.AppendLine("当事人申请事项：");
            // Requests are numbered from 1 with '、'. Empty slots still print their number, for
            // example "2、" followed by nothing.
            for (int i = 0; i < Requests.Count; i++)
            {
                sb.Append(i + 1).Append('、').AppendLine(Requests[i]);
            }

            sb.AppendLine();
            sb.Append("\u3000\u3000").AppendLine(Declaration);
            sb.AppendLine();
            sb.AppendLine("申请人（签名盖章或按指印）：＿＿＿＿＿＿＿＿＿＿＿＿");
            sb.AppendLine(ApplyDate);
            // TrimEnd removes the newline after the date line, and any empty lines left when
            // ApplyDate is empty.
            return sb.ToString().TrimEnd();
        }
    }

    private static void AppendPartyBlock(
        StringBuilder sb,
        string role,
        IReadOnlyList<ApplicationPartyRow> rows)
    {
        // Each party takes three lines followed by a blank line. An empty list writes nothing, so
        // a role with no parties gets no heading at all.
        foreach (ApplicationPartyRow row in rows)
        {
            sb.Append(role).Append("姓名：").Append(row.Name)
              .Append("\u3000性别：").Append(row.Gender)
              .Append("\u3000民族：").Append(row.Nationality)
              .Append("\u3000年龄：").Append(row.Age)
              .AppendLine();
            sb.Append("职业或职务：").Append(row.Occupation)
              .Append("\u3000联系方式：").Append(row.Contact)
              .AppendLine();
            sb.Append("单位或住址：").AppendLine(row.Address);
            sb.AppendLine();
        }
    }
}

/// <summary>人民调解申请书文档生成器。</summary>
public static class PeopleMediationApplication
{
    public const string DefaultTitle = "人民调解申请书";

    /// <summary>申请事项格数。</summary>
    public const int PaperRequestSlotCount = 3;

    /// <summary>首格申请事项的缺省文案。</summary>
    public const string DefaultRequest =
        "请求人民调解委员会主持调解，就本次交通事故的损害赔偿事宜达成调解协议。";

    /// <summary>告知语缺省文案。</summary>
    public const string Declaration =
        "人民调解委员会已将申请人民调解的相关规定告知我，现自愿申请人民调解委员会进行调解。";

    /// <summary>
    /// 纠纷简要情况缺省文案：复用回执单的事实拼写。
    /// </summary>
    public static string BuildFactsText(CaseRecord record) =>
        PeopleMediationReceipt.BuildFactsText(record);

    public static PeopleMediationApplicationDocument Render(ApplicationInput input)
    {
        ArgumentNullException.ThrowIfNull(input);

        CaseRecord record = input.Case;
        DateTime today = DateTime.Today;
        // Sorting by Seq makes primaryIndex and the output order follow Seq, not the record's list
        // order.
        CasePartyRecord[] parties = record.Parties.OrderBy(p => p.Seq).ToArray();

        var applicants = new List<ApplicationPartyRow>(1);
        var respondents = new List<ApplicationPartyRow>(parties.Length);
        // The primary applicant defaults to the lowest Seq. ApplicantSeq is consulted only when
        // there are two or more parties, and an unmatched Seq falls back to index 0. For example,
        // with Seqs 2, 5 and 7 and ApplicantSeq 5, found is 1, so party 5 applies and parties 2
        // and 7 become respondents.
        int primaryIndex = 0;
        if (parties.Length > 1 && input.ApplicantSeq is int applicantSeq)
        {
            int found = Array.FindIndex(parties, p => p.Seq == applicantSeq);
            if (found >= 0)
            {
                primaryIndex = found;
            }
        }

        for (int i = 0; i < parties.Length; i++)
        {
            ApplicationPartyRow row = ToRow(
                parties[i],
                input.Occupations,
                today,
                PartyFieldOverride.Read(input.PartyOverrides, parties[i].Seq));
            // With CoApplicant set, every party is an applicant and the respondent list stays
            // empty.
            if (input.CoApplicant || i == primaryIndex)
            {
                applicants.Add(row);
            }
            else
            {
                respondents.Add(row);
            }
        }

        // A whitespace-only override counts as absent, so the facts are then derived from the case
        // record.
        string facts = string.IsNullOrWhiteSpace(input.FactsOverride)
            ? BuildFactsText(record)
            : NormalizeOverride(input.FactsOverride!);

        return new PeopleMediationApplicationDocument(
            title: DefaultTitle,
            applicants: applicants,
            respondents: respondents,
            facts: facts,
            requests: BuildRequests(input),
            applyDate: PeopleMediationAgreement.ToChineseDateText(input.ApplyDate),
            declaration: Declaration,
            unit: NullIfBlank(input.Unit) ?? string.Empty,
            coApplicant: input.CoApplicant);
    }

    /// <summary>
    /// 当事人行：年龄优先沿用卷宗 Age 字段；为空且出生日期可解析时按今日推算岁数。
    /// 职业缺省为空，可经 occupations 字典按序号提供。
    /// 职业、联系方式与单位/住址在 override 非空时逐项替换。
    /// </summary>
    public static ApplicationPartyRow ToRow(
        CasePartyRecord party,
        IReadOnlyDictionary<int, string>? occupations,
        DateTime today,
        PartyFieldOverride? @override = null)
    {
        ArgumentNullException.ThrowIfNull(party);

        // A non-null Occupation on the override wins over the dictionary. A value from the
        // dictionary is trimmed, and a missing key gives an empty string.
        string occupation = @override?.Occupation ?? (occupations != null && occupations.TryGetValue(party.Seq, out string? value)
            ? (value ?? string.Empty).Trim()
            : string.Empty);

        string name = (party.Name ?? string.Empty).Trim();
        string gender = (party.Gender ?? string.Empty).Trim();
        string nationality = (party.Nation ?? string.Empty).Trim();
        string age = ResolveAge(party, today);
        // Contact and address follow the same rule: the override when non-null, otherwise the
        // record's field, otherwise empty.
        string contact = (@override?.Contact ?? party.Phone ?? string.Empty).Trim();
        string address = (@override?.Address ?? party.Address ?? string.Empty).Trim();

        return new ApplicationPartyRow(name, gender, nationality, age, occupation.Trim(), contact, address);
    }

    /// <summary>
    /// 申请事项三格：首格缺省为请求调解，其余缺省留空。
    /// </summary>
    public static IReadOnlyList<string> BuildRequests(ApplicationInput input)
    {
        ArgumentNullException.ThrowIfNull(input);
        // The list always has exactly three entries, matching PaperRequestSlotCount, so PlainText
        // always prints three numbered lines.
        return new List<string>(PaperRequestSlotCount)
        {
            NullIfBlank(input.Request1) ?? DefaultRequest,
            NullIfBlank(input.Request2) ?? string.Empty,
            NullIfBlank(input.Request3) ?? string.Empty,
        };
    }

    private static string ResolveAge(CasePartyRecord party, DateTime today)
    {
        // A stored Age text is used as is after trimming, without checking it against the birth
        // date.
        if (!string.IsNullOrWhiteSpace(party.Age))
        {
            return party.Age!.Trim();
        }

        if (string.IsNullOrWhiteSpace(party.BirthDate))
        {
            return string.Empty;
        }

        if (!TryParseBirthDate(party.BirthDate!, out DateTime birth))
        {
            return string.Empty;
        }

        // The raw year difference is reduced by one when today's month and day fall before the
        // birth month and day. For example, a difference of 24 with the birthday not yet reached
        // gives 23.
        int years = today.Year - birth.Year;
        if (today.Month < birth.Month ||
            (today.Month == birth.Month && today.Day < birth.Day))
        {
            years--;
        }

        // A birth date in the future gives a negative age, and an age of 150 or more is treated as
        // implausible. Both yield an empty age.
        return years < 0 || years >= 150
            ? string.Empty
            : years.ToString(CultureInfo.InvariantCulture);
    }

    private static bool TryParseBirthDate(string text, out DateTime date)
    {
        date = default;
        string raw = text.Trim();
        if (raw.Length == 0)
        {
            return false;
        }

        // Invariant culture is tried first, then the current culture, then a compact eight-digit
        // yyyyMMdd form.
        if (DateTime.TryParse(raw, CultureInfo.InvariantCulture, DateTimeStyles.None, out date))
        {
            return true;
        }

        if (DateTime.TryParse(raw, CultureInfo.CurrentCulture, DateTimeStyles.None, out date))
        {
            return true;
        }

        if (raw.Length == 8 && raw.All(char.IsDigit))
        {
            return DateTime.TryParseExact(
                raw,
                "yyyyMMdd",
                CultureInfo.InvariantCulture,
                DateTimeStyles.None,
                out date);
        }

        return false;
    }

    /// <summary>
    /// CRLF and lone CR both become LF, so the split on '\n' in PlainText sees every line. Leading
    /// and trailing whitespace is then trimmed.
    /// </summary>
    private static string NormalizeOverride(string text) =>
        text.Replace("\r\n", "\n", StringComparison.Ordinal).Replace('\r', '\n').Trim();

    /// <summary>
    /// The returned text is trimmed, so callers get either null or text without surrounding
    /// whitespace.
    /// </summary>
    private static string? NullIfBlank(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
