/*
 * Stores mediation agreement data as files under the user's application-data folder. The pieces
 * are an editable body template with bracketed placeholders, per-case settings saved as JSON named
 * after the case id, and global title, unit and number template values kept in AppSettings. When a
 * case has no number yet, EnsureCase draws one from the number template, advances the template,
 * and saves the filled-in case. Writes create their folder first and use UTF-8 without a byte
 * order mark.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;
using MIRARIO.Calc.App.Services;
using MIRARIO.Calc.Core.Documents;

namespace MIRARIO.Calc.App.Features.Documents;

/// <summary>按案件保存的调解协议书编号、日期与可编辑正文。</summary>
public sealed class MediationCaseSettings
{
    public string? Number { get; set; }
    public string? Date { get; set; }
    public string? DecisionNumber { get; set; }
    public string? Unit { get; set; }
    public string? Title { get; set; }
    public string? FactsText { get; set; }
    public Dictionary<string, string>? BodyEdits { get; set; }
    public DateTime? BodyEditedAt { get; set; }
    public string? SupplementText { get; set; }
}

public static class MediationStore
{
    /// <summary>
    /// Used whenever the user template file is missing, blank or unreadable, and written out as
    /// that file's content in the first two cases.
    /// </summary>
    private const string DefaultTemplateText =
        "[tjsbt]\n[right][tjsbh][/right]\n\n# 当事人\n[dsrxx]\n\u3000\u3000纠纷事实：[jfss]\n\u3000\u3000调解前，我委已告知各方当事人有关人民调解的性质、原则、效力和参与调解的权利、义务。经过调解，各方自愿达成如下协议：\n\u3000\u3000# 一、损害赔偿项目与费用\n\u3000\u3000根据有关规定，并经各方核对与认可，此次事故的损害赔偿项目和费用如下：\n\u3000\u3000[pcxm]\n\u3000\u3000# 二、损害赔偿分担\n\u3000\u3000根据《中华人民共和国道路交通安全法》第七十六条等法律、法规之规定，对此次事故的损失进行如下分担：\n\u3000\u3000[ssfd]\n\u3000\u3000# 三、事故赔偿款的结算\n\u3000\u3000[zzsz]\n\u3000\u3000涉及交强险责任限额赔款的，肇事方当事人愿意先行垫付。赔偿款的实际交付见赔偿凭证。\n\u3000\u3000# 协议履行方式、时间、地点\n\u3000\u3000协议生效后，当场结清全部费用，并制作赔偿凭证。\n\u3000\u3000# 本协议具有法律约束力，当事人各方签字或捺印后即生效。本协议一式[sl]份，当事人、人民调解委员会各执一份。\n\u3000\u3000当事人或代理人（签字或捺印）：\n[qm]\n\n\u3000\u3000调解员：\n\n\u3000\u3000\u3000\u3000\u3000\u3000\u3000\u3000\u3000\u3000\u3000\u3000\u3000\u3000（人民调解委员会印）\n[tjsj]\n";

    private static string Root => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MIRARIO.Calc");

    /// <summary>用户正文模板所在目录，文件名为 RmtjBookTemplate.txt。</summary>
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
                // A whitespace-only file counts as missing and is overwritten with the default
                // below.
                if (!string.IsNullOrWhiteSpace(text)) return text;
            }

            SaveTemplate(DefaultTemplateText);
            return DefaultTemplateText;
        }
        catch
        {
            return DefaultTemplateText;
        }
    }

    public static void SaveTemplate(string template)
    {
        Directory.CreateDirectory(TemplateFolder);
        File.WriteAllText(TemplatePath, template, new UTF8Encoding(false));
    }

    public static void ResetTemplate() => SaveTemplate(DefaultTemplateText);

    public static MediationSettings LoadSettings()
    {
        var s = AppSettings.Load();
        // Each stored value is trimmed, and blank or whitespace-only ones are replaced by the
        // built-in defaults.
        return new MediationSettings(
            NullIfBlank(s.MediationTitle) ?? "人民调解协议书",
            NullIfBlank(s.MediationNumberTemplate) ?? "xxx调字{date:yyyyMM}{auto:3-0}号",
            NullIfBlank(s.MediationUnit) ?? "xxx人民调解委员会",
            NullIfBlank(s.MediationPoliceUnit) ?? "xxx交警大队");
    }

    public static void SaveSettings(MediationSettings settings)
    {
        var s = AppSettings.Load();
        // Values are stored exactly as given, untrimmed; LoadSettings trims them on the way back.
        s.MediationTitle = settings.Title;
        s.MediationNumberTemplate = settings.NumberTemplate;
        s.MediationUnit = settings.Unit;
        s.MediationPoliceUnit = settings.PoliceUnit;
        s.Save();
    }

    public static MediationCaseSettings? TryLoadCase(string caseId)
    {
        // Returns null for a blank id, a missing file, or any read or JSON error, so callers
        // cannot tell these cases apart.
        if (string.IsNullOrWhiteSpace(caseId)) return null;
        try
        {
            var path = CasePath(caseId);
            if (!File.Exists(path)) return null;
            return JsonSerializer.Deserialize(
                File.ReadAllText(path, Encoding.UTF8), AppJsonContext.Default.MediationCaseSettings);
        }
        catch
        {
            return null;
        }
    }

    public static void SaveCase(string caseId, MediationCaseSettings settings)
    {
        if (string.IsNullOrWhiteSpace(caseId))
            throw new ArgumentException("案件号不能为空。", nameof(caseId));

        Directory.CreateDirectory(CaseFolder);
        var json = JsonSerializer.Serialize(settings, AppJsonContext.Default.MediationCaseSettings);
        File.WriteAllText(CasePath(caseId), json, new UTF8Encoding(false));
    }

    /// <summary>取某个案件的设置；没有编号则按设置里的编号模板当场生成一个并存盘。
    /// 返回与存盘完全一致的对象。</summary>
    public static MediationCaseSettings EnsureCase(string caseId, DateTime now)
    {
        var existing = TryLoadCase(caseId);
        // This second read has no try/catch and runs only when the file exists but TryLoadCase
        // gave null. As a result, an unreadable or malformed file raises an exception here instead
        // of being replaced by new settings.
        if (existing == null && !string.IsNullOrWhiteSpace(caseId) && File.Exists(CasePath(caseId)))
            existing = JsonSerializer.Deserialize(
                File.ReadAllText(CasePath(caseId), Encoding.UTF8), AppJsonContext.Default.MediationCaseSettings);
        // A case with a non-blank number is returned as loaded, and no number is drawn from the
        // template.
        if (existing != null && !string.IsNullOrWhiteSpace(existing.Number)) return existing;

        var app = AppSettings.Load();
        var template = NullIfBlank(app.MediationNumberTemplate)
                       // 设置里没有编号模板时，沿用与 LoadSettings 相同的默认模板。
                       ?? "xxx调字{date:yyyyMM}{auto:3-0}号";
        var number = PeopleMediationAgreement.ResolveNumber(template, now);

        // The advanced template is saved to AppSettings before the case file is written, so the
        // next case without a number resolves from the advanced template.
        app.MediationNumberTemplate = PeopleMediationAgreement.AdvanceNumberTemplate(template);
        app.Save();

        var settings = existing ?? new MediationCaseSettings();
        settings.Number = number;
        // Date, Unit and Title keep any value already present, and only the number is always
        // replaced. The date has a zero-padded month and day. Unit and Title can stay null,
        // because unlike LoadSettings no defaults are applied here.
        settings.Date ??= now.ToString("yyyy年MM月dd日", CultureInfo.InvariantCulture);
        settings.Unit = settings.Unit ?? NullIfBlank(app.MediationUnit);
        settings.Title = settings.Title ?? NullIfBlank(app.MediationTitle);
        SaveCase(caseId, settings);
        return settings;
    }

    private static string CasePath(string caseId)
    {
        // Each character the platform forbids in file names becomes '_', so an id such as A/1 is
        // stored as A_1.json.
        foreach (var c in Path.GetInvalidFileNameChars())
            caseId = caseId.Replace(c, '_');
        return Path.Combine(CaseFolder, $"{caseId}.json");
    }

    private static string? NullIfBlank(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
