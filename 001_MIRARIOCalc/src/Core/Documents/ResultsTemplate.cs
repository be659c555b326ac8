/*
 * Turns a Markdown results template into the final text. Render walks the template line by line
 * and stops at the first line that starts with the region marker. A line that holds only a
 * bracketed placeholder is replaced by the matching section text, and every other line has legacy
 * [B]…[/B] tags turned into **. TryUpgradeLegacyBold rewrites an older template whose heading
 * lines were wrapped in [B] tags so that they use ## headings. Both methods rely on SplitLines,
 * which treats \r\n, \r and \n alike.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace MIRARIO.Calc.Core.Documents;

/// <summary>
/// 分析/结算结果的模板——用户可自由定制，也可一键恢复初始模板。
///
/// 模板是 Markdown 文本：标题用「## 」、**这样写**是加粗；
/// 正文里方括号包着的 [jbxx]、[pcxm]、[ssfd]、[zzsz] 是占位符，
/// 渲染时换成各段生成的内容。
/// 想加自己的固定段落，直接写在两个占位符之间即可。
///
/// **说明**用这样一行纯文本分隔：
/// --region-------------------说明--------------------------
/// 这一行及其后的文字只是说明，渲染时会被截掉。
/// </summary>
public static class ResultsTemplate
{
    /// <summary>结果模板里四个段落占位符的键。</summary>
    public const string SectionBasicInfo = "jbxx";
    public const string SectionItems = "pcxm";
    public const string SectionShare = "ssfd";
    public const string SectionSettle = "zzsz";

    /// <summary>说明区的起始标记；渲染时截掉此行及其后所有内容。</summary>
    public const string RegionMarker = "--region";

    public const string Default = "# 交通事故损害赔偿计算结果\n\n## 一、当事人基本信息\n[jbxx]\n\n## 二、损害赔偿项目及费用\n[pcxm]\n\n## 三、各方损失分担情况\n[ssfd]\n\n## 四、各方最终收支情况\n[zzsz]\n\n## 五、相关提示、说明\n交强险的赔偿义务人为各被保险车辆的保险人，但被保险人或投保人在征得保险人同意之后可以先予以赔偿，事后向保险人索赔；机动车未参加第三者责任强制保险的，原则上应由机动车所有人或者管理人在相当于相应的强制保险责任限额范围内予以赔偿；本软件的算法是基于严格的权利义务关系，在实际操作中，如果满足交强险无责代赔、互碰自赔等前提条件，可考虑选择更加简便的结算方式。\n免责声明：由于交通事故形态的多样性，并非每一起交通事故的赔偿都适合用本软件进行计算，在用软件进行计算之前，请确定各方的互赔关系是否存在。本着科学、严谨的态度，建议各位对本软件的计算结果只作参考。\n--region-------------------说明--------------------------\n\n    1.请不要修改方括号里的内容；\n    2.标题行用「## 」开头，**这样写**是加粗；\n    3.四段数据分别由 [jbxx] 当事人基本信息、[pcxm] 赔偿项目、[ssfd] 损失分担、[zzsz] 最终收支 生成，删掉某个占位符就不输出那段；\n    4.想加自己的固定段落，直接写在两行占位符之间即可；\n    5.本行及以下内容（region 之后）只是说明，不会出现在结果里；\n    6.改乱了可以点「恢复初始模板」。\n--endregion----------------说明--------------------------\n";

    /// <summary>把模板里的占位符换成各段内容，产出最终文档。</summary>
    /// <param name="sections">段落的键（小写）→ 生成好的文字；内容为空则整行跳过，键缺失则原样保留该行。</param>
    public static string Render(string template, IReadOnlyDictionary<string, string> sections)
    {
        if (sections is null) { throw new ArgumentNullException(nameof(sections)); }

        // A null, empty or whitespace-only template falls back to Default, so there is always
        // something to walk.
        var source = string.IsNullOrWhiteSpace(template) ? Default : template;
        var result = new StringBuilder(source.Length + 512);

        foreach (var line in SplitLines(source))
        {
            var trimmed = line.TrimEnd();
            var unindented = trimmed.TrimStart();
            // Trailing whitespace is dropped from every kept line. Leading indentation is ignored
            // only for this check, so an indented --region still ends the body.
            if (unindented.StartsWith(RegionMarker, StringComparison.Ordinal))
            {
                break; // region 之后为说明文字，不纳入正文
            }

            // Example: "  [JBXX] // note" gives key "jbxx", while "[jbxx] text" gives null and is
            // emitted as an ordinary line.
            var key = TryReadPlaceholder(trimmed.Trim());
            if (key is not null)
            {
                // 未识别的占位符当作说明文字保留，不丢失用户内容。
                if (sections.TryGetValue(key, out var body) && !string.IsNullOrEmpty(body))
                {
                    // The section text replaces the whole line, so a // remark after the
                    // placeholder never reaches the output.
                    result.AppendLine(body);
                }
                else if (!sections.ContainsKey(key))
                {
                    result.AppendLine(trimmed);
                }
                // Placeholder lines skip NormalizeLegacyBold, even when they are kept unchanged.
                continue;
            }

            result.AppendLine(NormalizeLegacyBold(trimmed));
        }

        // Removes the newline left by the last AppendLine and any blank lines at the end.
        return result.ToString().TrimEnd();
    }

    /// <summary>把旧 UI 的 [B]…[/B] 换成 Markdown 粗体；其余方括号不动。</summary>
    public static string NormalizeLegacyBold(string line)
    {
        return line.Replace("[B]", "**", StringComparison.Ordinal).Replace("[/B]", "**", StringComparison.Ordinal);
    }

    private static string? TryReadPlaceholder(string trimmedLine)
    {
        if (!trimmedLine.StartsWith('['))
        {
            return null;
        }
        var close = trimmedLine.IndexOf(']');
        // Rejects a line with no ']' (close is -1) and the empty placeholder "[]" (close is 1).
        if (close <= 1)
        {
            return null;
        }
        var tail = trimmedLine[(close + 1)..].Trim();
        // Only a // remark may follow the closing bracket; any other trailing text makes the line
        // normal text.
        if (tail.Length > 0 && !tail.StartsWith("//", StringComparison.Ordinal))
        {
            return null;
        }
        // The key is the text between the first '[' and the first ']', trimmed and lower-cased, so
        // "[ JBXX ]" matches "jbxx".
        return trimmedLine[1..close].Trim().ToLowerInvariant();
    }

    private static IEnumerable<string> SplitLines(string text)
    {
        var start = 0;
        for (var i = 0; i < text.Length; i++)
        {
            // A \r\n pair counts as one break because the \n is skipped; a lone \r also ends a
            // line.
            if (text[i] == '\r')
            {
                yield return text[start..i];
                if (i + 1 < text.Length && text[i + 1] == '\n')
                {
                    i++;
                }
                start = i + 1;
            }
            else if (text[i] == '\n')
            {
                yield return text[start..i];
                start = i + 1;
            }
        }
        // A trailing newline yields no extra empty line, because start then equals the length.
        if (start < text.Length)
        {
            yield return text[start..];
        }
    }

    /// <summary>
    /// Returns false when the template is blank or has no [B], handing it back unchanged (null
    /// becomes empty). Otherwise it rebuilds the template and returns true.
    /// </summary>
    public static bool TryUpgradeLegacyBold(string template, out string upgraded)
    {
        upgraded = template ?? string.Empty;
        if (string.IsNullOrWhiteSpace(template) || !template.Contains("[B]", StringComparison.Ordinal))
        {
            return false;
        }

        var sb = new StringBuilder(template.Length + 32);
        string? firstTitle = null;
        foreach (var line in SplitLines(template))
        {
            var trimmed = line.Trim();
            // Length > 7 requires at least one character between the 3-character [B] and the
            // 4-character [/B]. For example, "[B]一、说明[/B]" becomes "## 一、说明".
            if (trimmed.StartsWith("[B]", StringComparison.Ordinal) && trimmed.EndsWith("[/B]", StringComparison.Ordinal) && trimmed.Length > 7)
            {
                var inner = trimmed[3..^4].Trim();
                var heading = "## " + inner;
                firstTitle ??= heading;
                sb.AppendLine(heading);
            }
            else
            {
                // firstTitle ends up holding the first non-blank line, whether converted or not.
                firstTitle ??= line.Trim().Length > 0 ? line : null;
                sb.AppendLine(line);
            }
        }

        // The upgraded text always ends with exactly one \n.
        upgraded = sb.ToString().TrimEnd() + "\n";
        // If that first non-blank line is not already a # heading, "# " is put in front of the
        // whole text. A converted first heading already starts with '#', so it gets no prefix.
        if (firstTitle is { } title && !title.TrimStart().StartsWith('#'))
        {
            upgraded = "# " + upgraded;
        }
        return true;
    }

    /// <summary>
    /// These keys keep their brackets, unlike the Section constants, and follow the same order as
    /// Default.
    /// </summary>
    public static IReadOnlyList<(string Key, string Label)> Sections { get; } = new[]
    {
        ("[jbxx]", "一、当事人基本信息"),
        ("[pcxm]", "二、损害赔偿项目及费用"),
        ("[ssfd]", "三、各方损失分担情况"),
        ("[zzsz]", "四、各方最终收支情况"),
    };
}

/// <summary>协议文书中文字块的类别，决定其排版方式。</summary>
public enum AgreementBlockKind
{
    /// <summary>标题。</summary>
    Title,
    /// <summary>编号的一级标题。</summary>
    Number,
    /// <summary>正文。</summary>
    Body,
    /// <summary>签字栏。</summary>
    Signature,
    /// <summary>页脚。</summary>
    Footer,
    /// <summary>二级标题。</summary>
    Heading,
    /// <summary>居中。</summary>
    Center,
    /// <summary>靠右。</summary>
    Right,
}

/// <summary>文字块取值来源。</summary>
public enum AgreementBlockSource
{
    /// <summary>模板自带的文本。</summary>
    Template,
    /// <summary>关联的内容。</summary>
    Linked,
}
