/*
 * Defines the fixed set of party fields a document can show and derives a default field schema for
 * a template. DefaultSchema scans a layout file for placeholders that name catalog fields, falls
 * back to a common set when none are found, and adds the template's required fields. It returns
 * them in catalog order with required flags set.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace MIRARIO.Calc.App.Features.Documents;

public sealed record PartyFieldSpec(string Key, string Label, string Group, PartyFieldSource Source);

public static class PartyFieldCatalog
{
    public const string GroupIdentity = "身份信息";
    public const string GroupContact = "联系与住址";

    /// <summary>
    /// DefaultSchema returns fields in this catalog order, whatever order they appear in within the
    /// layout file.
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
        new("occupation", "职业或职务", GroupContact, PartyFieldSource.Document)
    ];

    // 与出厂排版文件保持一致：申请表的联系方式与通讯地址是表格必填行，
    // 其余模板只要求姓名。
    private static readonly Dictionary<string, string[]> FactoryRequired = new(StringComparer.OrdinalIgnoreCase)
    {
        ["zh-application-form"] = ["name", "contact", "address"],
        ["zh-receipt-form"] = ["name", "gender", "birthDate", "contact", "address"]
    };

    /// <summary>
    /// Matches {{name}}, {{ name }} or {{.name}}; group 1 is the key, which must start with a
    /// letter.
    /// </summary>
    private static readonly Regex Placeholder = new(
        @"\{\{\s*\.?([A-Za-z][A-Za-z0-9_]*)\s*\}\}",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Lookup is case-sensitive, so {{Name}} in a layout is ignored. Template ids in
    /// FactoryRequired, by contrast, are matched ignoring case.
    /// </summary>
    public static PartyFieldSpec? Find(string key)
        => All.FirstOrDefault(f => string.Equals(f.Key, key, StringComparison.Ordinal));

    /// <summary>该模板必填的字段；未登记的模板只要求姓名。</summary>
    public static IReadOnlyList<string> RequiredOf(string templateId)
        => FactoryRequired.TryGetValue(templateId, out var required) ? required : ["name"];

    public static List<PartyFieldSetting> DefaultSchema(string templateId, string? resolvedLayoutPath)
    {
        var present = new List<string>();
        if (!string.IsNullOrWhiteSpace(resolvedLayoutPath))
        {
            try
            {
                if (File.Exists(resolvedLayoutPath))
                {
                    var text = File.ReadAllText(resolvedLayoutPath);
                    foreach (Match match in Placeholder.Matches(text))
                    {
                        var key = match.Groups[1].Value;
                        if (Find(key) != null && !present.Contains(key, StringComparer.Ordinal))
                            present.Add(key);
                    }
                }
            }
            catch
            {
                // Any read error discards partial matches, so the fallback list below is used.
                present.Clear();
            }
        }

        // 排版文件拿不到或其中没有可识别的占位符时，退回一组常用字段。
        if (present.Count == 0)
            present.AddRange(["name", "gender", "nationality", "age", "occupation", "contact", "address"]);

        // For example, take zh-application-form with a layout holding only {{gender}} and
        // {{name}}. Present becomes gender, name, contact, address, and the result lists name,
        // gender, contact, address, with name, contact and address marked required.
        var required = RequiredOf(templateId);
        foreach (var key in required)
        {
            if (Find(key) != null && !present.Contains(key, StringComparer.Ordinal))
                present.Add(key);
        }

        return All
            .Where(spec => present.Contains(spec.Key, StringComparer.Ordinal))
            .Select(spec => new PartyFieldSetting
            {
                Key = spec.Key, Visible = true,
                Required = required.Contains(spec.Key, StringComparer.Ordinal)
            })
            .ToList();
    }
}
