/*
 * Loads and saves one JSON file per case under the user's application-data folder. The file holds
 * two lists: per-document field schemas and per-party override values. Changes made through
 * SaveSchema or SetValue stay in memory until Save writes the whole object. ResolveSchema merges a
 * saved schema onto the catalog default, while ValuesOf and RenderOverrides read overrides back,
 * the latter in the shape the renderers take. Document entries are matched by template id ignoring
 * case, and when several match, the last one in the list is used.
 */
using System.IO;
using System.Text.Json;
using MIRARIO.Calc.App.Services;
using MIRARIO.Calc.Core.Documents;

namespace MIRARIO.Calc.App.Features.Documents;

/// <summary>当事人名册设定的持久化：各文书的字段方案与逐人覆盖值。</summary>
public static class PartyStore
{
    private static string Root => Path.Combine(
        System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), "MIRARIO.Calc");

    /// <summary>
    /// Each case is stored as the case id plus .json in this folder, with the id used as given.
    /// </summary>
    public static string CaseFolder => Path.Combine(Root, "party");

    public static string CasePath(string caseId) => Path.Combine(CaseFolder, caseId + ".json");

    /// <summary>读取某案的名册设定；案件号为空或文件尚未建立时返回 null。</summary>
    public static PartyCaseSettings? TryLoad(string? caseId)
    {
        // A blank id never maps to a file, and Save skips blank ids the same way.
        if (string.IsNullOrWhiteSpace(caseId)) return null;
        try
        {
            var path = CasePath(caseId);
            if (!File.Exists(path)) return null;
            var settings = JsonSerializer.Deserialize(File.ReadAllText(path, System.Text.Encoding.UTF8),
                               AppJsonContext.Default.PartyCaseSettings)
                           ?? new PartyCaseSettings();
            // Lists that are missing or null in the JSON are replaced here, so the other methods
            // can use Schemas and Overrides without a null check.
            settings.Schemas ??= new List<PartyDocumentFields>();
            settings.Overrides ??= new List<PartyDocumentValues>();
            return settings;
        }
        catch
        {
            // Any read or parse failure is reported as null, the same as a missing file, so Ensure
            // cannot tell a damaged file from an absent one.
            return null;
        }
    }

    /// <summary>
    /// Never returns null: a blank id, a missing file and an unreadable file all yield empty
    /// settings.
    /// </summary>
    public static PartyCaseSettings Ensure(string? caseId) => TryLoad(caseId) ?? new PartyCaseSettings();

    public static void Save(string? caseId, PartyCaseSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        // A blank id makes this a no-op: nothing is written and no error is raised.
        if (string.IsNullOrWhiteSpace(caseId)) return;
        // Writes UTF-8 without a byte-order mark and replaces any earlier file for the case.
        Directory.CreateDirectory(CaseFolder);
        File.WriteAllText(CasePath(caseId),
            JsonSerializer.Serialize(settings, AppJsonContext.Default.PartyCaseSettings),
            new System.Text.UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
    }

    /// <summary>把某文书保存过的字段可见/必填状态叠加到默认方案上，按目录顺序返回。</summary>
    public static List<PartyFieldSetting> ResolveSchema(PartyCaseSettings settings, string templateId, string layoutPath)
    {
        ArgumentNullException.ThrowIfNull(settings);
        var defaults = PartyFieldCatalog.DefaultSchema(templateId, layoutPath);
        // Template ids compare ignoring case, and if several saved entries match, the last one is
        // used.
        var saved = settings.Schemas.LastOrDefault(
            x => string.Equals(x.TemplateId, templateId, StringComparison.OrdinalIgnoreCase));
        if (saved is null) return defaults;

        // Keys compare ordinally; blank keys are dropped, and a later duplicate key replaces an
        // earlier one.
        var states = new Dictionary<string, PartyFieldState>(StringComparer.Ordinal);
        foreach (var state in saved.Fields ?? new List<PartyFieldState>())
        {
            if (!string.IsNullOrWhiteSpace(state.Key)) states[state.Key] = state;
        }

        foreach (var field in defaults)
        {
            if (states.TryGetValue(field.Key, out var state))
            {
                field.Visible = state.Visible;
                field.Required = state.Required;
            }
        }

        // A saved key that the default schema lacks is appended only if the catalog still knows
        // it, so keys no longer in the catalog are dropped.
        foreach (var state in states.Values)
        {
            if (PartyFieldCatalog.Find(state.Key) is not null
                && !defaults.Any(d => string.Equals(d.Key, state.Key, StringComparison.Ordinal)))
            {
                defaults.Add(new PartyFieldSetting { Key = state.Key, Visible = state.Visible, Required = state.Required });
            }
        }

        // The final order follows PartyFieldCatalog.All, not the saved order. Keys outside the
        // catalog are left out, and a key held twice keeps only its first entry. Example: defaults
        // name and id, plus saved id hidden and catalog key occupation, give those three in
        // catalog order with id hidden.
        return PartyFieldCatalog.All
            .Select(spec => defaults.FirstOrDefault(d => string.Equals(d.Key, spec.Key, StringComparison.Ordinal)))
            .Where(item => item is not null)
            .Select(item => item!)
            .ToList();
    }

    public static void SaveSchema(PartyCaseSettings settings, string templateId, IEnumerable<PartyFieldSetting> fields)
    {
        ArgumentNullException.ThrowIfNull(settings);
        // Replaces every entry for the template, compared ignoring case, with one new entry; the
        // change stays in memory until Save.
        settings.Schemas.RemoveAll(x => string.Equals(x.TemplateId, templateId, StringComparison.OrdinalIgnoreCase));
        settings.Schemas.Add(new PartyDocumentFields
        {
            TemplateId = templateId,
            Fields = fields.Select(f => new PartyFieldState { Key = f.Key, Visible = f.Visible, Required = f.Required }).ToList(),
        });
    }

    /// <summary>某文书里某位当事人的覆盖值副本；没有时返回空表。</summary>
    public static Dictionary<string, string> ValuesOf(PartyCaseSettings settings, string templateId, int seq)
    {
        ArgumentNullException.ThrowIfNull(settings);
        // Reads the last matching document entry and, within it, the last party entry with this
        // sequence number.
        var doc = settings.Overrides.LastOrDefault(
            x => string.Equals(x.TemplateId, templateId, StringComparison.OrdinalIgnoreCase));
        var party = doc?.Parties.LastOrDefault(p => p.Seq == seq);
        if (party?.Values is not null)
            return new Dictionary<string, string>(party.Values, StringComparer.Ordinal);
        return new Dictionary<string, string>(StringComparer.Ordinal);
    }

    /// <summary>写入一项覆盖值；与案件里的原值相同时删掉覆盖。</summary>
    public static void SetValue(PartyCaseSettings settings, string templateId, int seq, string key, string? value, string? caseValue)
    {
        ArgumentNullException.ThrowIfNull(settings);
        // A blank key is ignored.
        if (string.IsNullOrWhiteSpace(key)) return;
        var doc = settings.Overrides.LastOrDefault(
                      x => string.Equals(x.TemplateId, templateId, StringComparison.OrdinalIgnoreCase))
                  ?? AddDocument(settings, templateId);
        var party = doc.Parties.LastOrDefault(p => p.Seq == seq) ?? AddParty(doc, seq);
        // Null and empty count as equal. Example: value "" with caseValue null removes the key,
        // while value "teacher" with caseValue "driver" stores "teacher".
        if (string.Equals(value ?? string.Empty, caseValue ?? string.Empty, StringComparison.Ordinal))
        {
            party.Values.Remove(key);
            return;
        }
        party.Values[key] = value ?? string.Empty;
    }

    private static PartyDocumentValues AddDocument(PartyCaseSettings settings, string templateId)
    {
        var doc = new PartyDocumentValues { TemplateId = templateId };
        settings.Overrides.Add(doc);
        return doc;
    }

    private static PartyValueSet AddParty(PartyDocumentValues doc, int seq)
    {
        var party = new PartyValueSet { Seq = seq };
        doc.Parties.Add(party);
        return party;
    }

    /// <summary>把某文书的覆盖值整理成渲染用的逐人覆盖（职业、联系方式、住址）。</summary>
    public static Dictionary<int, PartyFieldOverride> RenderOverrides(PartyCaseSettings? settings, string templateId)
    {
        // Null settings, or no document entry for the template, give an empty map.
        var result = new Dictionary<int, PartyFieldOverride>();
        if (settings is null) return result;
        var doc = settings.Overrides.LastOrDefault(
            x => string.Equals(x.TemplateId, templateId, StringComparison.OrdinalIgnoreCase));
        if (doc is null) return result;

        foreach (var party in doc.Parties)
        {
            if (party.Values is null || party.Values.Count == 0) continue;
            // Only the occupation, contact and address keys are read; other override keys never
            // reach the renderers.
            var item = new PartyFieldOverride(
                party.Values.TryGetValue("occupation", out var occupation) ? occupation : null,
                party.Values.TryGetValue("contact", out var contact) ? contact : null,
                party.Values.TryGetValue("address", out var address) ? address : null);
            // A party with none of the three keys gets no entry, and if two parties share a
            // sequence number the later one wins.
            if (item.Occupation is not null || item.Contact is not null || item.Address is not null)
                result[party.Seq] = item;
        }
        return result;
    }
}
