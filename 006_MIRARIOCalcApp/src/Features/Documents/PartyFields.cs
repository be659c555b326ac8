/*
 * Describes the party fields a document layout can show and decides, for each layout id, which
 * fields are visible and which are required. DefaultSchema scans a layout file for {{key}}
 * placeholders that name known fields. For layouts with a fixed list it replaces that set with the
 * list, then adds every required field and returns one visible setting per field. Layout ids are
 * looked up case-insensitively, while field keys are compared case-sensitively throughout.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace MIRARIO.Calc.App.Features.Documents;

/// <summary>当事人字段的来源。</summary>
public enum PartyFieldSource
{
    Case,

    Overridable,

    Document,

    Derived
}

/// <summary>当事人的一个字段：<see cref="Key"/> 是版式占位符里的字段名。</summary>
public sealed record PartyFieldSpec(string Key, string Label, string Group, PartyFieldSource Source);

/// <summary>当事人全部字段，以及各模板的可见与必填字段表。</summary>
public static class PartyFieldCatalog
{
    public const string GroupIdentity = "身份信息";
    public const string GroupContact = "联系与住址";

    /// <summary>
    /// For layouts without a fixed visible list, this order sets the output order of DefaultSchema.
    /// </summary>
    public static IReadOnlyList<PartyFieldSpec> All { get; } =
    [
        new("name", "姓名", GroupIdentity, PartyFieldSource.Case),
        new("gender", "性别", GroupIdentity, PartyFieldSource.Case),
        new("nationality", "民族", GroupIdentity, PartyFieldSource.Case),
        new("birthDate", "出生年月", GroupIdentity, PartyFieldSource.Case),
        new("age", "年龄", GroupIdentity, PartyFieldSource.Derived),
        new("identity", "身份证号", GroupIdentity, PartyFieldSource.Case),
        new("contact", "联系方式", GroupContact, PartyFieldSource.Overridable),
        new("address", "单位或住址", GroupContact, PartyFieldSource.Overridable),
        new("agent", "代理人", GroupContact, PartyFieldSource.Case),
        new("other", "其他情况", GroupContact, PartyFieldSource.Case),
        new("occupation", "职业或职务", GroupContact, PartyFieldSource.Document)
    ];

    /// <summary>
    /// A case-sensitive linear search that returns null for keys outside All. DefaultSchema relies
    /// on this to drop unknown placeholders.
    /// </summary>
    public static PartyFieldSpec? Find(string key) =>
        All.FirstOrDefault(f => string.Equals(f.Key, key, StringComparison.Ordinal));

    /// <summary>某模板的必填字段；未登记的模板只要求姓名。</summary>
    public static IReadOnlyList<string> RequiredOf(string templateId) =>
        FactoryRequired.TryGetValue(templateId, out var required) ? required : ["name"];

    /// <summary>各模板固定显示的字段（显示顺序按这张表走）。</summary>
    private static readonly System.Collections.Generic.Dictionary<string, string[]> FactoryVisible =
        new(System.StringComparer.OrdinalIgnoreCase)
        {
            ["zh-mediation-agreement"] = ["name", "gender", "birthDate", "address", "contact", "agent"]
        };

    /// <summary>
    /// The keys are layout ids as passed to DocumentPaperHtml.TryBuild, for example
    /// zh-application-form by the application template. Any layout not listed requires only name.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<string, string[]> FactoryRequired =
        new(System.StringComparer.OrdinalIgnoreCase)
        {
            ["zh-application-form"] = ["name", "contact", "address"],
            ["zh-receipt-form"] = ["name", "gender", "birthDate", "contact", "address"],
            ["zh-mediation-agreement"] = ["name", "gender", "birthDate", "contact", "address"]
        };

    /// <summary>按版式文件里的占位符探测字段设定；读不到时用通用默认集。</summary>
    public static List<PartyFieldSetting> DefaultSchema(string templateId, string? resolvedLayoutPath)
    {
        // Holds the detected keys in first-seen order, each at most once.
        var present = new List<string>();
        if (!string.IsNullOrWhiteSpace(resolvedLayoutPath))
        {
            try
            {
                if (File.Exists(resolvedLayoutPath))
                {
                    var text = File.ReadAllText(resolvedLayoutPath);
                    foreach (Match m in Placeholder.Matches(text))
                    {
                        var key = m.Groups[1].Value;
                        if (Find(key) is not null && !present.Contains(key, StringComparer.Ordinal))
                        {
                            present.Add(key);
                        }
                    }
                }
            }
            catch
            {
                // 读不到就退回默认集
                present.Clear();
            }
        }
        // An empty set falls back to a seven-field generic set. This happens when there is no
        // path, no file, no known placeholder or a read error.
        if (present.Count == 0)
        {
            present.AddRange(["name", "gender", "nationality", "age", "occupation", "contact", "address"]);
        }
        // 模板有固定可见集时以它为准。
        var hasFactory = FactoryVisible.TryGetValue(templateId, out var factory);
        // A fixed list discards both the detected and the generic fields. For
        // zh-mediation-agreement the result is its six fields in table order.
        if (hasFactory)
        {
            present.Clear();
            present.AddRange(factory!);
        }
        // 可见 ⊇ 必填。
        var requiredKeys = RequiredOf(templateId);
        // Required keys missing from the visible set are appended, so a required field is never
        // left out.
        foreach (var key in requiredKeys)
        {
            if (Find(key) is not null && !present.Contains(key, StringComparer.Ordinal))
            {
                present.Add(key);
            }
        }

        // With a fixed list, order follows that list plus any appended required keys; otherwise it
        // follows All. Example: a zh-application-form layout containing {{ .contact }} and
        // {{name}} gives present = contact, name, then address is added. The output is name,
        // contact, address, all required.
        var specs = hasFactory
            ? present.Distinct(StringComparer.Ordinal)
                .Select(Find)
                .Where(spec => spec != null)
                .Select(spec => spec!)
            : All.Where(spec => present.Contains(spec.Key, StringComparer.Ordinal));

        return specs
            .Select(spec => new PartyFieldSetting
            {
                Key = spec.Key,
                Visible = true,
                Required = requiredKeys.Contains(spec.Key, StringComparer.Ordinal)
            })
            .ToList();
    }

    /// <summary>
    /// Matches {{key}} with optional inner spaces and an optional leading dot. The key must start
    /// with an ASCII letter, and group 1 captures it.
    /// </summary>
    private static readonly Regex Placeholder =
        new(@"\{\{\s*\.?([A-Za-z][A-Za-z0-9_]*)\s*\}\}", RegexOptions.Compiled | RegexOptions.CultureInvariant);
}

/// <summary>模板里一个当事人字段的设定。</summary>
public sealed class PartyFieldSetting
{
    public string Key { get; set; } = "";
    /// <summary>
    /// Defaults to shown, and DefaultSchema sets every setting it returns to visible.
    /// </summary>
    public bool Visible { get; set; } = true;

    /// <summary>该字段必填。</summary>
    public bool Required { get; set; }
}
