/*
 * Holds the data behind party identity fields. PartyEntry combines a case party's values with user
 * overrides for one rendering. The other classes are the per-case, per-template field states and
 * override values saved with a case.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using MIRARIO.Calc.Core.Model;

namespace MIRARIO.Calc.App.Features.Documents;

/// <summary>案件里一位当事人的可编辑身份信息。Seq 是案件里的流水号，作为存续键；Alias 只在本次
/// 渲染内有意义。</summary>
public sealed class PartyEntry
{
    public int Seq { get; init; }

    public string Alias { get; init; } = string.Empty;

    /// <summary>案件原值：取自案件当事人记录的姓名、性别、民族、出生日期、年龄、身份证号、电话与地址。</summary>
    public Dictionary<string, string> CaseValues { get; init; } = new(StringComparer.Ordinal);

    /// <summary>用户覆盖值；有键时优先于案件原值。</summary>
    public Dictionary<string, string> Overrides { get; init; } = new(StringComparer.Ordinal);

    /// <summary>
    /// An override wins whenever its key exists, even as an empty string, which then hides the case
    /// value. A key found in neither dictionary yields an empty string.
    /// </summary>
    public string Value(string key)
        => Overrides.TryGetValue(key, out var edited) ? edited
           : CaseValues.TryGetValue(key, out var value) ? value : string.Empty;

    /// <summary>优先取姓名字段，空白时退到别名。</summary>
    public string DisplayName => !string.IsNullOrWhiteSpace(Value("name")) ? Value("name") : Alias;

    public static PartyEntry From(CasePartyRecord party, int index, DateTime today)
    {
        ArgumentNullException.ThrowIfNull(party);
        // Alias numbers parties from 1 by position, so index 0 gives 当事人1. Age uses the stored Age
        // when it is not blank and is otherwise computed from the birth date. Occupation is not
        // filled from the case.
        return new()
        {
            Seq = party.Seq,
            Alias = "当事人" + (index + 1).ToString(),
            CaseValues = new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["name"] = (party.Name ?? string.Empty).Trim(),
                ["gender"] = (party.Gender ?? string.Empty).Trim(),
                ["nationality"] = (party.Nation ?? string.Empty).Trim(),
                ["birthDate"] = (party.BirthDate ?? string.Empty).Trim(),
                ["age"] = string.IsNullOrWhiteSpace(party.Age) ? AgeOf(party.BirthDate, today) : party.Age.Trim(),
                ["identity"] = (party.IdCard ?? string.Empty).Trim(),
                ["contact"] = (party.Phone ?? string.Empty).Trim(),
                ["address"] = (party.Address ?? string.Empty).Trim()
            }
        };
    }

    /// <summary>按周岁计算年龄：生日当天算满一岁；解析失败或晚于今天时返回空。</summary>
    public static string AgeOf(string? birthDate, DateTime today)
    {
        if (string.IsNullOrWhiteSpace(birthDate)) return string.Empty;
        // Parsing uses the current culture, so the accepted date formats depend on the machine's
        // settings.
        if (!DateTime.TryParse(birthDate, out var birth)) return string.Empty;
        if (birth > today) return string.Empty;
        var years = today.Year - birth.Year;
        // One year is subtracted while this year's birthday has not yet arrived. For someone born
        // in June of year Y, the result on the day before the birthday in Y+34 is 33, and on the
        // birthday itself it is 34.
        if (today.Month < birth.Month || (today.Month == birth.Month && today.Day < birth.Day)) years--;
        return years >= 0 ? years.ToString(CultureInfo.InvariantCulture) : string.Empty;
    }
}

public sealed class PartyFieldState
{
    public string Key { get; set; } = string.Empty;
    public bool Visible { get; set; } = true;
    public bool Required { get; set; }
}

/// <summary>字段只保存受控 key；显示名与取值来源都沿用目录常量。</summary>
public sealed class PartyDocumentFields
{
    public string TemplateId { get; set; } = string.Empty;
    public List<PartyFieldState> Fields { get; set; } = new();
}

/// <summary>某位当事人在某份文书里的身份值。</summary>
public sealed class PartyValueSet
{
    /// <summary>
    /// Seq ties these values to PartyEntry.Seq rather than to a position or alias, which only hold
    /// for one rendering.
    /// </summary>
    public int Seq { get; set; }
    public Dictionary<string, string> Values { get; set; } = new(StringComparer.Ordinal);
}

public sealed class PartyDocumentValues
{
    public string TemplateId { get; set; } = string.Empty;
    public List<PartyValueSet> Parties { get; set; } = new();
}

/// <summary>按案件保存的当事人字段结构与覆盖值。</summary>
public sealed class PartyCaseSettings
{
    public int SchemaVersion { get; set; } = 1;
    public List<PartyDocumentFields> Schemas { get; set; } = new();
    public List<PartyDocumentValues> Overrides { get; set; } = new();
}
