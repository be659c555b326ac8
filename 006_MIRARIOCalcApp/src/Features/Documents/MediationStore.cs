/*
 * Stores mediation agreement data under the user's application-data folder in three places: an
 * editable template text file, global defaults kept in AppSettings, and one JSON file per case.
 * LoadTemplate brings back the built-in text when the file is missing or blank, and returns it
 * from memory on any error. The first time EnsureCase runs for a case, it issues an agreement
 * number, moves the stored number template forward and saves the case record. Later calls return
 * the stored record unchanged.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;
using MIRARIO.Calc.App.Services;
using MIRARIO.Calc.Core.Documents;

namespace MIRARIO.Calc.App.Features.Documents;

/// <summary>每案调解协议书的记录（编号、日期——空白则按当天日期生成）。</summary>
public sealed class MediationCaseSettings
{
    /// <summary>
    /// When Date is still null, EnsureCase fills it as yyyy-MM-dd in the invariant culture.
    /// </summary>
    public string? Number { get; set; }
    public string? Date { get; set; }

    /// <summary>决定书编号。</summary>
    public string? DecisionNumber { get; set; }

    /// <summary>制发单位（默认取设置里的调解单位）。</summary>
    public string? Unit { get; set; }

    /// <summary>文书标题（默认取设置里的标题）。</summary>
    public string? Title { get; set; }

    /// <summary>纠纷事实正文。</summary>
    public string? FactsText { get; set; }

    /// <summary>手改过的各段正文（段键 → 正文）。</summary>
    public System.Collections.Generic.Dictionary<string, string>? BodyEdits { get; set; }

    /// <summary>最近一次手改正文的时刻。</summary>
    public DateTime? BodyEditedAt { get; set; }

    /// <summary>自定义补充段。</summary>
    public string? SupplementText { get; set; }
}

public static class MediationStore
{
    /// <summary>
    /// Built-in agreement text. It is used when the template file is absent, blank or unreadable,
    /// and ResetTemplate writes it back. Its bracketed tokens and # headings are kept verbatim.
    /// </summary>
    private const string DefaultTemplate = "[tjsbt]\n[right][tjsbh][/right]\n\n# 当事人\n[dsrxx]\n\u3000\u3000纠纷事实：[jfss]\n\u3000\u3000调解前，我委已告知各方当事人有关人民调解的性质、原则、效力和参与调解的权利、义务。经过调解，各方自愿达成如下协议：\n\u3000\u3000# 一、损害赔偿项目与费用\n\u3000\u3000根据有关规定，并经各方核对与认可，此次事故的损害赔偿项目和费用如下：\n\u3000\u3000[pcxm]\n\u3000\u3000# 二、损害赔偿分担\n\u3000\u3000根据《中华人民共和国道路交通安全法》第七十六条等法律、法规之规定，对此次事故的损失进行如下分担：\n\u3000\u3000[ssfd]\n\u3000\u3000# 三、事故赔偿款的结算\n\u3000\u3000[zzsz]\n\u3000\u3000涉及交强险责任限额赔款的，肇事方当事人愿意先行垫付。赔偿款的实际交付见赔偿凭证。\n\u3000\u3000# 协议履行方式、时间、地点\n\u3000\u3000协议生效后，当场结清全部费用，并制作赔偿凭证。\n\u3000\u3000# 本协议具有法律约束力，当事人各方签字或捺印后即生效。本协议一式[sl]份，当事人、人民调解委员会各执一份。\n\u3000\u3000当事人或代理人（签字或捺印）：\n[qm]\n\n\u3000\u3000调解员：\n\n\u3000\u3000\u3000\u3000\u3000\u3000\u3000\u3000\u3000\u3000\u3000\u3000\u3000\u3000（人民调解委员会印）\n[tjsj]\n";

    private static string Root => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MIRARIO.Calc");

    /// <summary>模板放在数据目录下的 Database。</summary>
    public static string TemplateFolder => Path.Combine(Root, "Database");

    public static string TemplatePath => Path.Combine(TemplateFolder, "RmtjBookTemplate.txt");

    public static string CaseFolder => Path.Combine(Root, "mediation");

    public static string LoadTemplate()
    {
        try
        {
            if (File.Exists(TemplatePath))
            {
                var text = File.ReadAllText(TemplatePath, Encoding.UTF8);
                // A whitespace-only file counts as missing and is replaced with the built-in text.
                if (!string.IsNullOrWhiteSpace(text))
                {
                    return text;
                }
            }
            SaveTemplate(DefaultTemplate);
            return DefaultTemplate;
        }
        catch
        {
            // Any failure, including one while writing the default, still returns the built-in
            // text, so callers always get a template.
            return DefaultTemplate;
        }
    }

    public static void SaveTemplate(string template)
    {
        Directory.CreateDirectory(TemplateFolder);
        // Written as UTF-8 without a byte-order mark, replacing any existing file.
        File.WriteAllText(TemplatePath, template, new UTF8Encoding(false));
    }

    public static void ResetTemplate() => SaveTemplate(DefaultTemplate);

    public static MediationSettings LoadSettings()
    {
        var global = AppSettings.Load();
        // Each blank global value is replaced by a built-in default, and non-blank values are
        // trimmed.
        return new MediationSettings(
            NullIfBlank(global.MediationTitle) ?? "人民调解协议书",
            NullIfBlank(global.MediationNumberTemplate) ?? "xxx调字{date:yyyyMM}{auto:3-0}号",
            NullIfBlank(global.MediationUnit) ?? "xxx人民调解委员会",
            NullIfBlank(global.MediationPoliceUnit) ?? "xxx交警大队");
    }

    /// <summary>保存调解协议书的默认设置。</summary>
    public static void SaveSettings(MediationSettings settings)
    {
        AppSettings global = AppSettings.Load();
        // Values are stored exactly as given. LoadSettings trims them only when they are read
        // back.
        global.MediationTitle = settings.Title;
        global.MediationNumberTemplate = settings.NumberTemplate;
        global.MediationUnit = settings.Unit;
        global.MediationPoliceUnit = settings.PoliceUnit;
        global.Save();
    }

    /// <summary>读案件的调解编号记录——文件在就读，不存在或读挂都返回 null（当作「没填」）。</summary>
    public static MediationCaseSettings? TryLoadCase(string caseId)
    {
        if (string.IsNullOrWhiteSpace(caseId))
        {
            return null;
        }
        try
        {
            // A corrupt or unreadable file is treated as absent here. EnsureCase reads through
            // LoadCase, so there the error reaches its caller instead of a fresh number
            // overwriting the file.
            return LoadCase(caseId);
        }
        catch
        {
            return null;
        }
    }

    private static MediationCaseSettings? LoadCase(string caseId)
    {
        var path = CasePath(caseId);
        // Unlike TryLoadCase, read and JSON errors propagate here. A file that contains JSON null
        // also yields null.
        return File.Exists(path)
            ? JsonSerializer.Deserialize(File.ReadAllText(path, Encoding.UTF8), AppJsonContext.Default.MediationCaseSettings)
            : null;
    }

    public static void SaveCase(string caseId, MediationCaseSettings settings)
    {
        if (string.IsNullOrWhiteSpace(caseId))
        {
            throw new ArgumentException("案件号不能为空。", nameof(caseId));
        }
        Directory.CreateDirectory(CaseFolder);
        File.WriteAllText(CasePath(caseId),
            JsonSerializer.Serialize(settings, AppJsonContext.Default.MediationCaseSettings), new UTF8Encoding(false));
    }

    /// <summary>案件第一次开具文书时取设置里的号模板滚一个号定下；此后复用。</summary>
    /// <param name="caseId">案件号。</param>
    /// <param name="now">决定日期与自动计数年份。</param>
    public static MediationCaseSettings EnsureCase(string caseId, DateTime now)
    {
        // A blank id skips the read, so a new number is drawn. SaveCase then rejects that id with
        // an ArgumentException.
        MediationCaseSettings? existing = string.IsNullOrWhiteSpace(caseId) ? null : LoadCase(caseId);
        // A record without a number is completed rather than replaced, so its other fields
        // survive.
        if (existing is not null && !string.IsNullOrWhiteSpace(existing.Number))
        {
            return existing;
        }
        AppSettings global = AppSettings.Load();
        var template = NullIfBlank(global.MediationNumberTemplate) ?? "xxx调字{date:yyyyMM}{auto:3-0}号";
        // The number is resolved from the current template and now. The template saved back is the
        // advanced one, so the next case resolves against it.
        var number = PeopleMediationAgreement.ResolveNumber(template, now);
        global.MediationNumberTemplate = PeopleMediationAgreement.AdvanceNumberTemplate(template);
        global.Save();
        var created = existing ?? new MediationCaseSettings();
        created.Number = number;
        // Existing dates are kept. New ones are ISO (yyyy-MM-dd), the form the agreement window
        // stores and parses.
        created.Date ??= now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        // Unit and Title stay null when the global values are blank. LoadSettings, by contrast,
        // substitutes built-in defaults.
        created.Unit ??= NullIfBlank(global.MediationUnit);
        created.Title ??= NullIfBlank(global.MediationTitle);
        SaveCase(caseId, created);
        return created;
    }

    private static string CasePath(string caseId)
    {
        // Each invalid file-name character becomes an underscore, so case id A/1 is stored as
        // A_1.json.
        foreach (var c in Path.GetInvalidFileNameChars())
        {
            caseId = caseId.Replace(c, '_');
        }
        return Path.Combine(CaseFolder, caseId + ".json");
    }

    private static string? NullIfBlank(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
