/*
 * Stores per-case settings for the people's mediation application form as JSON files under the
 * user's application data folder, one file per case id. TryLoad reads a file and swallows every
 * failure, Save writes it, and Ensure combines them: it fills defaults into a loaded object or
 * creates, saves and returns a fresh one. Render turns the settings plus the case record and the
 * party overrides from PartyStore into the application document. Callers usually call Ensure first
 * and then pass its result to Render.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using MIRARIO.Calc.App.Services;
using MIRARIO.Calc.App.Services.Documents;
using MIRARIO.Calc.Core.Documents;
using MIRARIO.Calc.Core.Model;

namespace MIRARIO.Calc.App.Features.Documents;

/// <summary>
/// Per-party extra data keyed by Seq; BuildOccupations uses Seq as the dictionary key when it
/// passes occupations to the renderer.
/// </summary>
public sealed class ApplicationPartySetting
{
    public int Seq { get; set; }
    public string? Occupation { get; set; }
}

public sealed class ApplicationCaseSettings
{
    public string? ApplyDate { get; set; }
    public int? ApplicantSeq { get; set; }
    /// <summary>是否为共同申请(未设置时按 true 处理)。</summary>
    public bool? CoApplicant { get; set; }
    public List<ApplicationPartySetting> Parties { get; set; } = new();
    public string? Unit { get; set; }
    public string? FactsText { get; set; }
    public string? Request1 { get; set; }
    public string? Request2 { get; set; }
    public string? Request3 { get; set; }
}

public static class ApplicationStore
{
    /// <summary>
    /// Shared base folder; CaseFolder adds the "application" subfolder where each case file lives.
    /// </summary>
    private static string Root =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "MIRARIO.Calc");

    public static string CaseFolder => Path.Combine(Root, "application");

    public static ApplicationCaseSettings? TryLoad(string caseId)
    {
        // A blank id, a missing file, unreadable JSON or any IO error all yield null, so callers
        // cannot tell "never saved" from "corrupt"; Ensure treats both as absent and overwrites
        // the file.
        if (string.IsNullOrWhiteSpace(caseId)) return null;
        try
        {
            var path = CasePath(caseId);
            if (!File.Exists(path)) return null;
            var json = File.ReadAllText(path, System.Text.Encoding.UTF8);
            return JsonSerializer.Deserialize(json, AppJsonContext.Default.ApplicationCaseSettings);
        }
        catch
        {
            return null;
        }
    }

    public static void Save(string caseId, ApplicationCaseSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        if (string.IsNullOrWhiteSpace(caseId))
            throw new ArgumentException("案件号不能为空。", nameof(caseId));
        Directory.CreateDirectory(CaseFolder);
        // Written as UTF-8 without a byte-order mark, which TryLoad's UTF-8 read accepts; the
        // whole file is replaced on each save.
        File.WriteAllText(
            CasePath(caseId),
            JsonSerializer.Serialize(settings, AppJsonContext.Default.ApplicationCaseSettings),
            new System.Text.UTF8Encoding(false));
    }

    /// <summary>读取已有设置并补全缺省值;不存在时按当日日期与默认请求事项新建并保存。</summary>
    public static ApplicationCaseSettings Ensure(string caseId, DateTime now)
    {
        // A loaded object has its gaps filled in memory only; unlike the fresh branch, these
        // defaults are not written back until something calls Save.
        var existing = TryLoad(caseId);
        if (existing is not null)
        {
            existing.ApplyDate ??= now.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
            existing.Parties ??= new List<ApplicationPartySetting>();
            // Request1 is reset to the default wording whenever it is null or whitespace, while a
            // non-blank value is kept but trimmed.
            existing.Request1 = NullIfBlank(existing.Request1) ?? "请求人民调解委员会主持调解，就本次交通事故的损害赔偿事宜达成调解协议。";
            // ??= fills Unit only when it is null, so a saved empty string stays empty instead of
            // taking the mediation unit from MediationStore.
            existing.Unit ??= NullIfBlank(MediationStore.LoadSettings().Unit);
            existing.CoApplicant ??= true;
            return existing;
        }

        var fresh = new ApplicationCaseSettings
        {
            ApplyDate = now.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
            ApplicantSeq = null,
            CoApplicant = true,
            Unit = NullIfBlank(MediationStore.LoadSettings().Unit),
            Request1 = "请求人民调解委员会主持调解，就本次交通事故的损害赔偿事宜达成调解协议。",
            Request2 = string.Empty,
            Request3 = string.Empty,
            FactsText = null,
            Parties = new List<ApplicationPartySetting>(),
        };
        // A case with no usable file gets its defaults persisted at once, so the next Ensure finds
        // them through TryLoad.
        Save(caseId, fresh);
        return fresh;
    }

    /// <summary>
    /// This overload loads or creates the case's party settings through PartyStore.Ensure; the
    /// CaseId is assumed non-null at this point.
    /// </summary>
    public static PeopleMediationApplicationDocument Render(ApplicationCaseSettings settings, CaseRecord record) =>
        Render(settings, record, PartyStore.Ensure(record.CaseId!));

    public static PeopleMediationApplicationDocument Render(ApplicationCaseSettings settings, CaseRecord record, PartyCaseSettings party)
    {
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(record);
        var occupations = BuildOccupations(settings);
        var input = new ApplicationInput(
            record,
            settings.ApplicantSeq,
            settings.ApplyDate,
            settings.FactsText,
            settings.Request1,
            settings.Request2,
            settings.Request3,
            occupations,
            settings.Unit,
            settings.CoApplicant ?? true,
            PartyStore.RenderOverrides(party, "zh-application-form"));
        return PeopleMediationApplication.Render(input);
    }

    private static Dictionary<int, string> BuildOccupations(ApplicationCaseSettings settings)
    {
        var dictionary = new Dictionary<int, string>();
        // Blank occupations are skipped and the rest are trimmed; when two entries share a Seq,
        // the later one overwrites the earlier.
        foreach (var party in settings.Parties)
        {
            if (!string.IsNullOrWhiteSpace(party.Occupation))
                dictionary[party.Seq] = party.Occupation!.Trim();
        }
        return dictionary;
    }

    private static string CasePath(string caseId)
    {
        // Each character that is not allowed in a file name becomes '_', so for example "A/1" maps
        // to "A_1.json" in CaseFolder.
        foreach (var c in Path.GetInvalidFileNameChars())
            caseId = caseId.Replace(c, '_');
        return Path.Combine(CaseFolder, caseId + ".json");
    }

    private static string? NullIfBlank(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
