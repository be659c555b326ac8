/*
 * Keeps per-case settings for the mediation registration form as one JSON file per case in the
 * application-data folder. Render combines them with the case record and the party roster to
 * produce the form. Ensure creates a file filled with defaults on first use, or fills gaps in a
 * loaded one. Render copies the settings into a ReceiptInput and swaps in any accident time and
 * place typed on the form, along with the roster's overrides for this form. Conclusions are stored
 * as accept, refuse or failed, and anything else is read as accept.
 */
using System.IO;
using System.Text.Json;
using MIRARIO.Calc.App.Services;
using MIRARIO.Calc.Core.Documents;
using MIRARIO.Calc.Core.Model;

namespace MIRARIO.Calc.App.Features.Documents;

/// <summary>登记表的本案覆盖项，与其它文书的案件设定并列存放。</summary>
/// <remarks>
/// 各项都允许留空；当事人一栏不在此存，永远现算自名册。
/// </remarks>
public sealed class ReceiptCaseSettings
{
    public string? Number { get; set; }
    /// <summary>案件类型：交通事故 / 民事纠纷 / 劳动争议 / 消费者权益纠纷 / 物业纠纷 等。</summary>
    public string? Category { get; set; }
    /// <summary>
    /// Ensure fills this in yyyy-MM-dd form.
    /// </summary>
    public string? AcceptDate { get; set; }
    /// <summary>事故日期，填写后覆盖案件里的事故时间。</summary>
    public string? AccidentDate { get; set; }
    /// <summary>事故时刻，只在填了事故日期时拼在日期之后。</summary>
    public string? AccidentClock { get; set; }
    /// <summary>事故地点，填写后覆盖案件里的事故地址。</summary>
    public string? AccidentPlace { get; set; }
    /// <summary>
    /// Ensure defaults this to the unit in the global mediation settings.
    /// </summary>
    public string? Unit { get; set; }
    public string? Handler { get; set; }
    public string? Opinion { get; set; }
    /// <summary>受理结论：accept | refuse | failed。未保存时默认受理。</summary>
    public string? Conclusion { get; set; }
    public string? Reason { get; set; }
    public string? NotifyDate { get; set; }
    public string? NotifyText { get; set; }
    /// <summary>当事人一栏里自拼的情况介绍，整段覆盖自动推导的句式。</summary>
    public string? FactsText { get; set; }
}

/// <summary>调解登记表设定的持久化——保存位置约定见 <see cref="MediationStore"/>。</summary>
public static class ReceiptStore
{
    private static string Root => Path.Combine(
        System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), "MIRARIO.Calc");

    public static string CaseFolder => Path.Combine(Root, "receipt");

    /// <summary>读取某案的设定；案件号为空或文件尚未建立时返回 null。</summary>
    public static ReceiptCaseSettings? TryLoad(string? caseId)
    {
        if (string.IsNullOrWhiteSpace(caseId)) return null;
        try
        {
            var path = CasePath(caseId);
            // A file holding just null deserializes to null and is reported like a missing file;
            // any exception also gives null.
            return !File.Exists(path) ? null
                : JsonSerializer.Deserialize(File.ReadAllText(path, System.Text.Encoding.UTF8), AppJsonContext.Default.ReceiptCaseSettings);
        }
        catch { return null; }
    }

    public static void Save(string caseId, ReceiptCaseSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        // A blank id throws, so Ensure with a blank id fails at its first-time Save.
        if (string.IsNullOrWhiteSpace(caseId)) throw new ArgumentException("案件号不能为空。", nameof(caseId));
        Directory.CreateDirectory(CaseFolder);
        File.WriteAllText(CasePath(caseId),
            JsonSerializer.Serialize(settings, AppJsonContext.Default.ReceiptCaseSettings),
            new System.Text.UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
    }

    /// <summary>某案首次进入登记表时建出带默认值的设定文件；已有文件时补齐空缺的默认项。</summary>
    public static ReceiptCaseSettings Ensure(string caseId, DateTime now)
    {
        var existing = TryLoad(caseId);
        if (existing is not null)
        {
            // Only a null date is filled, so an empty string saved earlier is kept. Category,
            // opinion and conclusion are replaced whenever blank, while the unit is filled only
            // when null.
            existing.AcceptDate ??= now.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
            existing.Category = NullIfBlank(existing.Category) ?? "交通事故";
            existing.Unit ??= NullIfBlank(MediationStore.LoadSettings().Unit);
            existing.Opinion = NullIfBlank(existing.Opinion) ?? "同意受理。";
            existing.Conclusion = NullIfBlank(existing.Conclusion) ?? ConclusionKey(ReceiptConclusion.Accept);
            // Gaps filled in a loaded file are returned but not written back; only the first-time
            // path saves.
            return existing;
        }

        var settings = MediationStore.LoadSettings();
        var created = new ReceiptCaseSettings
        {
            Number = string.Empty,
            Category = "交通事故",
            AcceptDate = now.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
            Unit = NullIfBlank(settings.Unit),
            Handler = string.Empty,
            Opinion = "同意受理。",
            Conclusion = ConclusionKey(ReceiptConclusion.Accept),
            Reason = string.Empty,
            NotifyDate = string.Empty,
            NotifyText = string.Empty,
            FactsText = null,
        };
        Save(caseId, created);
        return created;
    }

    /// <summary>
    /// Any value other than Refuse or Failed maps to accept. ParseConclusion reverses this and
    /// turns null or unknown text into Accept.
    /// </summary>
    public static string ConclusionKey(ReceiptConclusion conclusion) => conclusion switch
    {
        ReceiptConclusion.Refuse => "refuse",
        ReceiptConclusion.Failed => "failed",
        _ => "accept",
    };

    public static ReceiptConclusion ParseConclusion(string? text) => text switch
    {
        "refuse" => ReceiptConclusion.Refuse,
        "failed" => ReceiptConclusion.Failed,
        _ => ReceiptConclusion.Accept,
    };

    /// <summary>按当前全局/案件设定渲染登记表；当事人只读自名册，永远现算。</summary>
    public static PeopleMediationReceiptDocument Render(ReceiptCaseSettings settings, CaseRecord record)
        => Render(settings, record, PartyStore.Ensure(record.CaseId));

    /// <summary>渲染登记表，并套用当事人名册里的逐人覆盖值。</summary>
    public static PeopleMediationReceiptDocument Render(ReceiptCaseSettings settings, CaseRecord record, PartyCaseSettings party)
    {
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(record);
        // Party overrides come from the roster under the template id zh-receipt-form; the other
        // settings pass through as stored, blanks included.
        return PeopleMediationReceipt.Render(new ReceiptInput(
            Case: WithAccidentOverrides(settings, record),
            Number: settings.Number,
            Category: settings.Category,
            AcceptDate: settings.AcceptDate,
            Unit: settings.Unit,
            Handler: settings.Handler,
            Opinion: settings.Opinion,
            Conclusion: ParseConclusion(settings.Conclusion),
            Reason: settings.Reason,
            NotifyDate: settings.NotifyDate,
            NotifyText: settings.NotifyText,
            FactsOverride: settings.FactsText,
            PartyOverrides: PartyStore.RenderOverrides(party, "zh-receipt-form")));
    }

    private static string CasePath(string caseId)
    {
        // Characters not allowed in file names become underscores, so the ids A/1 and A_1 share
        // one file.
        foreach (var c in Path.GetInvalidFileNameChars()) caseId = caseId.Replace(c, '_');
        return Path.Combine(CaseFolder, caseId + ".json");
    }

    /// <summary>用登记表里填写的事故时间与地点覆盖案件记录中的对应项。</summary>
    private static CaseRecord WithAccidentOverrides(ReceiptCaseSettings settings, CaseRecord record)
    {
        var time = record.AccidentTime;
        // The date decides: a clock without a date is ignored. A date D with a clock C gives "D
        // C", both trimmed, and a date alone gives D.
        if (!string.IsNullOrWhiteSpace(settings.AccidentDate))
        {
            time = settings.AccidentDate.Trim()
                   + (string.IsNullOrWhiteSpace(settings.AccidentClock) ? string.Empty : " " + settings.AccidentClock.Trim());
        }
        // A blank place keeps the record's own address.
        var place = string.IsNullOrWhiteSpace(settings.AccidentPlace) ? record.AccidentAddress : settings.AccidentPlace.Trim();
        // The with expression builds a new record and leaves the caller's record unchanged.
        return record with { AccidentTime = time, AccidentAddress = place };
    }

    /// <summary>
    /// Non-blank values are trimmed, so a non-null result never has surrounding whitespace.
    /// </summary>
    private static string? NullIfBlank(string? value)
        => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
