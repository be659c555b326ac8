/*
 * Fills text templates with values from a JSON document and splits marked-up text into styled
 * runs. Expand finds each {{path}} token and resolves it through TryResolve. TryResolve walks
 * dot-separated segments through objects by case-insensitive name and through arrays by numeric
 * index, then formats the end element as text. SplitInline separately scans for ** and __ markers
 * to build bold and underline runs, and SplitBold projects its result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace MIRARIO.Calc.Rendering;

/// <summary>
/// 模板绑定：把 {{section.field}} 替换成真实字段。只对输入 JSON 的字段做 TryGetProperty
/// 取值，找不到一律替换为空串（Desktop BindingService.Resolve 同语义）。
/// </summary>
public static partial class TemplateBinder
{
    /// <summary>
    /// The lazy capture and the trailing \s* trim spaces inside the braces, so '{{ a.b }}' captures
    /// 'a.b'; braces cannot appear in a path.
    /// </summary>
    [GeneratedRegex(@"\{\{\s*([^{}]+?)\s*\}\}", RegexOptions.CultureInvariant)]
    private static partial Regex TokenRegex();

    /// <summary>
    /// 替换文本中的所有 {{…}}。{{.field}} 先用 rowScope（当前表格行），取不到再从 root 解析；
    /// 其余是绝对绑定，直接从 root 解析。
    /// </summary>
    public static string Expand(string? template, JsonElement root, JsonElement? rowScope = null)
    {
        if (string.IsNullOrEmpty(template))
        {
            return string.Empty;
        }

        return TokenRegex().Replace(template, match =>
        {
            var path = match.Groups[1].Value.Trim();
            // Whitespace-only tokens such as '{{ }}' trim to empty and print nothing.
            if (path.Length == 0)
            {
                return string.Empty;
            }

            var relative = path[0] == '.';
            if (relative)
            {
                path = path[1..];
            }

            // A relative path tries the row first. A missing row, a non-object row or a failed
            // lookup retries the path, without its dot, against root, so '{{.name}}' can read a
            // top-level name.
            if (relative && rowScope is { ValueKind: JsonValueKind.Object } row && TryResolve(row, path, out var rowValue))
            {
                return rowValue;
            }

            // Unresolvable tokens become empty text rather than staying in the output.
            return TryResolve(root, path, out var value) ? value : string.Empty;
        });
    }

    /// <summary>按点分路径取值。null / 缺失 / 失败一律返回 false。</summary>
    public static bool TryResolve(JsonElement root, string path, out string value)
    {
        value = string.Empty;
        if (string.IsNullOrWhiteSpace(path))
        {
            return false;
        }

        var element = root;
        // Each segment steps one level: 'items.0.name' indexes the items array at 0, then reads
        // name. An empty segment, as in 'a..b' or a trailing dot, fails the whole lookup.
        foreach (var part in path.Split('.'))
        {
            var name = part.Trim();
            if (name.Length == 0)
            {
                return false;
            }

            if (element.ValueKind == JsonValueKind.Array)
            {
                // An index must parse as int and lie in range; '-1', or '3' on a three-item array,
                // returns false.
                if (!int.TryParse(name, out var index) || index < 0 || index >= element.GetArrayLength())
                {
                    return false;
                }

                element = element[index];
                continue;
            }

            if (element.ValueKind != JsonValueKind.Object || !TryGetProperty(element, name, out var next))
            {
                return false;
            }

            element = next;
        }

        // The end element may be any kind; objects and arrays come back as raw JSON text.
        value = ValueText(element);
        return true;
    }

    /// <summary>A data value as printed text.</summary>
    internal static string ValueText(JsonElement element) => element.ValueKind switch
    {
        JsonValueKind.String => element.GetString() ?? string.Empty,
        JsonValueKind.Number => element.GetRawText(),
        JsonValueKind.True => "是",
        JsonValueKind.False => "否",
        JsonValueKind.Null or JsonValueKind.Undefined => string.Empty,
        _ => element.GetRawText(),
    };

    /// <summary>
    /// Linear, case-insensitive scan; when names differ only by case, the first in document order
    /// wins.
    /// </summary>
    internal static bool TryGetProperty(JsonElement obj, string name, out JsonElement value)
    {
        foreach (var property in obj.EnumerateObject())
        {
            if (string.Equals(property.Name, name, StringComparison.OrdinalIgnoreCase))
            {
                value = property.Value;
                return true;
            }
        }

        value = default;
        return false;
    }

    /// <summary>
    /// 按 **…** 切段，返回 (文本, 是否粗体)；**…** 里面的内容整体加粗（保留旧的重载以兼容不感知下划线的调用者）。
    /// </summary>
    public static IReadOnlyList<(string Text, bool Bold)> SplitBold(string? text)
    {
        // Underline flags are dropped, but runs still break at __ markers, so 'a__b' yields two
        // runs with the same bold flag.
        return [.. SplitInline(text).Select(r => (r.Text, r.Bold))];
    }

    /// <summary>
    /// 按 **…** 与 __…__ 切段，返回 (文本, 是否粗体, 是否下划线)。嵌套/混合很少见，
    /// 就采用两个独立的开关（粗体状态与下划线状态互不干扰）。
    /// </summary>
    public static IReadOnlyList<(string Text, bool Bold, bool Underline)> SplitInline(string? text)
    {
        var runs = new List<(string Text, bool Bold, bool Underline)>();
        if (string.IsNullOrEmpty(text))
        {
            return runs;
        }

        var idx = 0;
        var bold = false;
        var underline = false;
        var current = new StringBuilder();

        while (idx < text.Length)
        {
            // Markers are consumed in pairs from the left, so '***' toggles bold once and keeps
            // one literal '*'; a lone '*' stays as text.
            if (idx + 1 < text.Length && text[idx] == '*' && text[idx + 1] == '*')
            {
                // Flushing before each toggle gives every run a single style; adjacent markers
                // produce no empty run.
                if (current.Length > 0)
                {
                    runs.Add((current.ToString(), bold, underline));
                    current.Clear();
                }

                bold = !bold;
                idx += 2;
                continue;
            }

            // "__" toggles underline independently, so "**a__b**c__" gives a(bold), b(bold underline),
            // c(underline).
            if (idx + 1 < text.Length && text[idx] == '_' && text[idx + 1] == '_')
            {
                if (current.Length > 0)
                {
                    runs.Add((current.ToString(), bold, underline));
                    current.Clear();
                }

                underline = !underline;
                idx += 2;
                continue;
            }

            current.Append(text[idx]);
            idx++;
        }

        // An unclosed marker leaves its state on, so '**abc' yields 'abc' as bold.
        if (current.Length > 0)
        {
            runs.Add((current.ToString(), bold, underline));
        }

        return runs;
    }
}
