/*
 * Keeps each case's mediation-record settings as one JSON file in the roaming AppData folder and
 * renders the record from them. TryLoad reads and Save overwrites. Ensure loads the settings, or
 * writes defaults the first time. Render combines the settings with the case record and the party
 * overrides from PartyStore into a RecordInput for PeopleMediationRecord.
 */
using System.IO;
using System.Text.Json;
using MIRARIO.Calc.App.Services;
using MIRARIO.Calc.Core.Documents;
using MIRARIO.Calc.Core.Model;

namespace MIRARIO.Calc.App.Features.Documents;

/// <summary>调解笔录设定的持久化（%AppData%/MIRARIO.Calc/record/&lt;案件号&gt;.json），同 <see cref="ReceiptStore"/>。</summary>
public static class RecordStore
{
    private static string Root => Path.Combine(
        System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), "MIRARIO.Calc");

    public static string CaseFolder => Path.Combine(Root, "record");

    /// <summary>读取某案的设定；案件号为空或文件尚未建立时返回 null。</summary>
    public static MediationRecordCaseSettings? TryLoad(string? caseId)
    {
        if (string.IsNullOrWhiteSpace(caseId)) return null;
        try
        {
            var path = CasePath(caseId);
            // Any failure, including unreadable or malformed JSON, gives null. A damaged file
            // therefore looks missing to Ensure, which then writes defaults over it.
            return !File.Exists(path) ? null
                : JsonSerializer.Deserialize(File.ReadAllText(path, System.Text.Encoding.UTF8), AppJsonContext.Default.MediationRecordCaseSettings);
        }
        catch { return null; }
    }

    public static void Save(string caseId, MediationRecordCaseSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        if (string.IsNullOrWhiteSpace(caseId)) throw new ArgumentException("案件号不能为空。", nameof(caseId));
        // The folder is created on demand. The file is replaced whole and written as UTF-8 without
        // a byte-order mark.
        Directory.CreateDirectory(CaseFolder);
        File.WriteAllText(CasePath(caseId),
            JsonSerializer.Serialize(settings, AppJsonContext.Default.MediationRecordCaseSettings),
            new System.Text.UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
    }

    /// <summary>某案首次进入笔录时建出默认设定（时间 = 当前，其余留空）；已有文件时原样返回。</summary>
    public static MediationRecordCaseSettings Ensure(string caseId, DateTime now)
    {
        var existing = TryLoad(caseId);
        if (existing is not null) return existing;

        // Time comes from FormatRecordTime(null), and the text fields start empty. BodyText stays
        // null and is passed on as BodyOverride.
        var created = new MediationRecordCaseSettings
        {
            Time = PeopleMediationRecord.FormatRecordTime(null),
            Place = string.Empty,
            Mediator = string.Empty,
            Recorder = string.Empty,
            BodyText = null,
        };
        // Saved at once, so later loads return the same Time instead of a freshly formatted one.
        Save(caseId, created);
        return created;
    }

    /// <summary>按案件设定渲染笔录；当事人永远现算自名册。</summary>
    public static PeopleMediationRecordDocument Render(MediationRecordCaseSettings settings, CaseRecord record)
        => Render(settings, record, PartyStore.Ensure(record.CaseId));

    public static PeopleMediationRecordDocument Render(MediationRecordCaseSettings settings, CaseRecord record, PartyCaseSettings party)
    {
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(record);
        // The settings hold only the editable fields. The case record and the party overrides,
        // rendered for the zh-mediation-record layout, are supplied fresh on every render.
        return PeopleMediationRecord.Render(new RecordInput(
            Case: record,
            Time: settings.Time,
            Place: settings.Place,
            Mediator: settings.Mediator,
            Recorder: settings.Recorder,
            BodyOverride: settings.BodyText,
            PartyOverrides: PartyStore.RenderOverrides(party, "zh-mediation-record")));
    }

    private static string CasePath(string caseId)
    {
        // Each character that is invalid in file names becomes '_'; for example, case id 'A/1'
        // maps to 'A_1.json'.
        foreach (var c in Path.GetInvalidFileNameChars()) caseId = caseId.Replace(c, '_');
        return Path.Combine(CaseFolder, caseId + ".json");
    }
}
