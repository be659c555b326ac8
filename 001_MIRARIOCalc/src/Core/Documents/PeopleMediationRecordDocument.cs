/*
 * Holds the finished text of a people's mediation record, together with two records used alongside
 * it. The constructor replaces every null argument with an empty value, so PlainText and
 * PartyLines can read every property without null checks. PlainText then lays the document out as
 * indented plain text: title, header fields, party lines, body paragraphs and the closing
 * confirmation and signature lines.
 */
using System.Text;
using MIRARIO.Calc.Core.Model;
namespace MIRARIO.Calc.Core.Documents;

/// <summary>
/// 一段“称谓化行”：Alias 是文书里具体用的称呼，Text 是完整行。
/// </summary>
public sealed record RecordPartyLine(int Seq, string Alias, string Text);

/// <summary>
/// Pairs a case record with optional time, place, mediator, recorder and body values, plus
/// per-party field overrides keyed by int. Every optional member defaults to null.
/// </summary>
public sealed record RecordInput(
    CaseRecord Case,
    string? Time = null,
    string? Place = null,
    string? Mediator = null,
    string? Recorder = null,
    string? BodyOverride = null,
    IReadOnlyDictionary<int, PartyFieldOverride>? PartyOverrides = null);

public sealed class PeopleMediationRecordDocument
{
    /// <summary>
    /// Each null string becomes string.Empty and a null party list becomes an empty array, so no
    /// property of a constructed document is ever null.
    /// </summary>
    public PeopleMediationRecordDocument(
        string title,
        string time,
        string place,
        string mediator,
        string recorder,
        IReadOnlyList<RecordPartyLine> parties,
        string body,
        string confirmLine,
        string signIntro,
        string signatureBlock,
        string witnessLine)
    {
        Title = title ?? string.Empty;
        Time = time ?? string.Empty;
        Place = place ?? string.Empty;
        Mediator = mediator ?? string.Empty;
        Recorder = recorder ?? string.Empty;
        Parties = parties ?? Array.Empty<RecordPartyLine>();
        Body = body ?? string.Empty;
        ConfirmLine = confirmLine ?? string.Empty;
        SignIntro = signIntro ?? string.Empty;
        SignatureBlock = signatureBlock ?? string.Empty;
        WitnessLine = witnessLine ?? string.Empty;
    }

    public string Title { get; }
    public string Time { get; }
    public string Place { get; }
    public string Mediator { get; }
    public string Recorder { get; }
    public IReadOnlyList<RecordPartyLine> Parties { get; }

    /// <summary>把各方称谓化行按顺序用换行拼到一起。</summary>
    public string PartyLines => string.Join("\n", Parties.Select(p => p.Text));

    public string Body { get; }
    public string ConfirmLine { get; }
    public string SignIntro { get; }
    public string SignatureBlock { get; }
    public string WitnessLine { get; }

    /// <summary>
    /// Starts with the title, one blank line, then the header lines, with mediator and recorder
    /// sharing one line. Party lines, body paragraphs and closing lines are each prefixed with two
    /// full-width spaces as indentation, and a blank line separates each section.
    /// </summary>
    public string PlainText
    {
        get
        {
            var sb = new StringBuilder();
            sb.AppendLine(Title);
            sb.AppendLine();
            sb.Append("调解时间：").AppendLine(Time);
            sb.Append("调解地点：").AppendLine(Place);
            sb.Append("调 解 员：").Append(Mediator).Append("　　　　记 录 员：").AppendLine(Recorder);
            sb.AppendLine();
            foreach (var p in Parties)
            {
                sb.Append("　　").AppendLine(p.Text);
            }

            sb.AppendLine();
            // Splitting on '\n' and trimming the end of each piece also removes a trailing '\r',
            // so CRLF text such as "a\r\nb" yields the lines "a" and "b".
            foreach (var para in Body.Split('\n'))
            {
                sb.Append("　　").AppendLine(para.TrimEnd());
            }

            sb.AppendLine();
            sb.Append("　　").AppendLine(ConfirmLine);
            sb.Append("　　").AppendLine(SignIntro);
            foreach (var line in SignatureBlock.Split('\n'))
            {
                sb.Append("　　").AppendLine(line.TrimEnd());
            }

            sb.Append("　　").AppendLine(WitnessLine);
            // The final TrimEnd removes the newline that the last AppendLine adds, so the text
            // does not end with a line break.
            return sb.ToString().TrimEnd();
        }
    }
}
