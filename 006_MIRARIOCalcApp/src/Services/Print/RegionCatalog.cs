/*
 * Builds the list of selectable regions from installed print templates. Template roots are scanned
 * in TemplateLocations.AllRoots order, and each subdirectory is a template whose manifest.json
 * lists variants. Every variant with a region code becomes an option with its code normalized. The
 * options are then grouped by normalized code, keeping the first one found, and sorted by display
 * text in the current culture. Unreadable or empty manifests are skipped without stopping the
 * scan.
 */
using System.Text.Json;
using MIRARIO.Calc.Rendering;

namespace MIRARIO.Calc.App.Services.Print;

/// <summary>一个可选大区选项。<see cref="Display"/> 同时看得出地方名称和编码。</summary>
public sealed record RegionOption(string Region, string Name, string TemplateId)
{
    /// <summary>展示文本：有地方名称就是「南宁（450100）」，没有名称就退回纯编码。</summary>
    public string Display =>
        string.IsNullOrWhiteSpace(Name) ? Region : $"{Name}（{Region}）";

    /// <summary>
    /// Returning Display lets list controls that render items through ToString show the
    /// name-and-code text.
    /// </summary>
    public override string ToString() => Display;
}

/// <summary>
/// 从已安装的模板里汇总出全部大区选项。
/// 同一大区可能出现在多个模板或多个安装位置，这里按大区编码去重。
/// </summary>
public static class RegionCatalog
{
    public static IReadOnlyList<RegionOption> Load()
    {
        var options = new List<RegionOption>();
        // Keyed by directory name without regard to case. The id is recorded before the manifest
        // is checked, so an earlier directory without a manifest still hides a same-named template
        // in later roots.
        var seenTemplates = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var root in TemplateLocations.AllRoots)
        {
            if (!Directory.Exists(root))
            {
                continue;
            }

            foreach (var dir in Directory.GetDirectories(root))
            {
                var id = Path.GetFileName(dir);
                if (!seenTemplates.Add(id))
                {
                    continue; // 同一个模板已被高优先级位置提供
                }

                var manifestPath = Path.Combine(dir, "manifest.json");
                if (!File.Exists(manifestPath))
                {
                    continue;
                }

                TemplateManifest? manifest;
                try
                {
                    // Uses the source-generated JSON context. Any read or parse error skips just
                    // this template.
                    manifest = JsonSerializer.Deserialize(
                        File.ReadAllText(manifestPath),
                        TemplateManifestJsonContext.Default.TemplateManifest);
                }
                catch (Exception)
                {
                    continue; // 坏了的清单不影响其余模板的选项
                }

                // A null manifest, a null variant list or an empty one all yield no options.
                if (manifest?.Variants is not { Count: > 0 } variants)
                {
                    continue;
                }

                foreach (var v in variants)
                {
                    if (string.IsNullOrWhiteSpace(v.Region))
                    {
                        continue;
                    }

                    // The code is normalized before grouping, so two spellings that normalize to
                    // the same code collapse to one option. A missing region name becomes empty,
                    // and Display then shows the code alone.
                    options.Add(new RegionOption(
                        TemplateStore.NormalizeRegion(v.Region),
                        v.RegionName ?? string.Empty, id));
                }
            }
        }

        // 按大区编码去重（开发副本与正式位置可能各装一份同名模板），再按展示文本排序
        return options
            .GroupBy(o => o.Region, StringComparer.Ordinal)
            .Select(g => g.First())
            .OrderBy(o => o.Display, StringComparer.CurrentCulture)
            .ToList();
    }
}
