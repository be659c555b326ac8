/*
 * Per-case rights-notice settings, kept as JSON files in the rights folder under AppData and laid
 * out like RecordStore. TryLoad returns null for a blank id, a missing file or any read or parse
 * failure. Save checks its arguments and overwrites. Ensure loads the settings, or writes defaults
 * once. Render passes the settings and the case record to PeopleMediationRightsNotice.
 */
using System.IO;
using System.Text.Json;
using MIRARIO.Calc.App.Services;
using MIRARIO.Calc.Core.Documents;
using MIRARIO.Calc.Core.Model;

namespace MIRARIO.Calc.App.Features.Documents;

/// <summary>权利义务告知书的本案设定；ContentText 为 null 时用默认正文。</summary>
public sealed class RightsNoticeCaseSettings
{
    /// <summary>
    /// The date and unit are kept as the text that will be printed, not parsed.
    /// </summary>
    public string? NoticeDate { get; set; }
    public string? Unit { get; set; }
    public string? ContentText { get; set; }
}

/// <summary>权利义务告知书设定的持久化（%AppData%/MIRARIO.Calc/rights/&lt;案件号&gt;.json），同 <see cref="ReceiptStore"/>。</summary>
public static class RightsNoticeStore
{
    private static string Root => Path.Combine(
        System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), "MIRARIO.Calc");

    public static string CaseFolder => Path.Combine(Root, "rights");

    public static RightsNoticeCaseSettings? TryLoad(string? caseId)
    {
        if (string.IsNullOrWhiteSpace(caseId)) return null;
        try
        {
            var path = CasePath(caseId);
            // The catch-all makes a damaged or unreadable file look the same as a missing one;
            // Ensure then replaces it with defaults.
            return !File.Exists(path) ? null
                : JsonSerializer.Deserialize(File.ReadAllText(path, System.Text.Encoding.UTF8), AppJsonContext.Default.RightsNoticeCaseSettings);
        }
        catch { return null; }
    }

    public static void Save(string caseId, RightsNoticeCaseSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        // A blank id is rejected before anything touches the disk, so no file is created for it.
        if (string.IsNullOrWhiteSpace(caseId)) throw new ArgumentException("案件号不能为空。", nameof(caseId));
        Directory.CreateDirectory(CaseFolder);
        File.WriteAllText(CasePath(caseId),
            JsonSerializer.Serialize(settings, AppJsonContext.Default.RightsNoticeCaseSettings),
            new System.Text.UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
    }

    /// <summary>某案首次进入告知书时建出默认设定（告知日期 = 今天，告知单位取调解设置）；已有文件时原样返回。</summary>
    public static RightsNoticeCaseSettings Ensure(string caseId, DateTime now)
    {
        var existing = TryLoad(caseId);
        if (existing is not null) return existing;

        // Defaults are fixed when the file is created. The date comes from FormatNoticeDate(null)
        // and the unit from the mediation settings at that moment, so later changes to those
        // settings do not reach cases that already have a file.
        var created = new RightsNoticeCaseSettings
        {
            NoticeDate = PeopleMediationRightsNotice.FormatNoticeDate(null),
            Unit = MediationStore.LoadSettings().Unit,
            ContentText = null,
        };
        // Saving right away keeps these defaults for the case on every later load.
        Save(caseId, created);
        return created;
    }

    public static PeopleMediationRightsNoticeDocument Render(RightsNoticeCaseSettings settings, CaseRecord record)
    {
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(record);
        // The settings fields are passed by position into RightsNoticeInput: date, then unit, then
        // content.
        return PeopleMediationRightsNotice.Render(
            new RightsNoticeInput(record, settings.NoticeDate, settings.Unit, settings.ContentText));
    }

    private static string CasePath(string caseId)
    {
        // Invalid file-name characters become '_' so any case id yields a usable file name in the
        // rights folder.
        foreach (var c in Path.GetInvalidFileNameChars()) caseId = caseId.Replace(c, '_');
        return Path.Combine(CaseFolder, caseId + ".json");
    }
}
