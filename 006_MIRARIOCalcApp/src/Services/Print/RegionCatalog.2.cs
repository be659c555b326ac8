/*
 * Builds the region picker list from template manifests. Load walks each template root in order
 * and scans every directory in it once per family name. A family whose name already appeared under
 * an earlier root is skipped. Each variant that declares a region becomes a RegionOption with its
 * region code normalized. Missing, unreadable or empty manifests are skipped silently. The options
 * are then reduced to one per region and sorted by display text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using MIRARIO.Calc.Rendering;

namespace MIRARIO.Calc.App.Services.Print;

public sealed record RegionOption(string Region, string Name, string TemplateId)
{
    /// <summary>下拉框显示：地区名（地区代码）；无名称的地区回退为代码。</summary>
    public string Display => string.IsNullOrWhiteSpace(Name) ? Region : $"{Name}（{Region}）";

    /// <summary>
    /// ToString returns Display, so controls that show an item's string form show the name and
    /// code.
    /// </summary>
    public override string ToString() => Display;
}

/// <summary>
/// 地区列表 = 全部本机模板根里各式样族 manifest.json 中变体声明的 region 并集。
/// 名称取各变体的 regionName；同一地区只保留首个，按显示名排序。
/// </summary>
public static class RegionCatalog
{
    public static IReadOnlyList<RegionOption> Load()
    {
        var options = new List<RegionOption>();
        // The set ignores case and is shared across all roots, so a family name seen in an earlier
        // root hides the same name in later roots.
        var seenFamilies = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var root in TemplateLocations.AllRoots)
        {
            // Roots that do not exist are skipped rather than treated as errors.
            if (!Directory.Exists(root))
            {
                continue;
            }
            // 同名式样族只取按根顺序最先出现的那个目录。
            var categoryDirs = Directory.GetDirectories(root);
            foreach (var categoryDir in categoryDirs)
            {
                ScanCategoryDirectory(categoryDir, options, seenFamilies);
            }
        }
        // The first option per region in scan order is kept, so its name and TemplateId come from
        // the earliest root and family. Sorting uses the current culture.
        return options
            .GroupBy(o => o.Region, StringComparer.Ordinal)
            .Select(g => g.First())
            .OrderBy(o => o.Display, StringComparer.CurrentCulture)
            .ToList();
    }

    private static void ScanCategoryDirectory(string categoryDir, List<RegionOption> options, HashSet<string> seenFamilies)
    {
        var familyName = Path.GetFileName(categoryDir);
        // The family is marked as seen before the manifest is checked. A later root's family with
        // the same name is skipped even if this one has no manifest or a bad one.
        if (!seenFamilies.Add(familyName))
        {
            return;
        }
        var manifestPath = Path.Combine(categoryDir, "manifest.json");
        if (!File.Exists(manifestPath))
        {
            return;
        }
        TemplateManifest? manifest;
        try
        {
            // Deserialization uses the source-generated TemplateManifestJsonContext metadata.
            manifest = JsonSerializer.Deserialize(File.ReadAllText(manifestPath), TemplateManifestJsonContext.Default.TemplateManifest);
        }
        catch (Exception)
        {
            // A manifest that fails to read or parse only removes that family's regions; scanning
            // continues.
            return;
        }
        // A null manifest or one with a null or empty variant list adds nothing.
        if (manifest?.Variants is not { Count: > 0 } variants)
        {
            return;
        }
        foreach (var variant in variants)
        {
            if (string.IsNullOrWhiteSpace(variant.Region))
            {
                continue;
            }
            // TemplateId is the family's directory name, not a value read from the manifest.
            options.Add(new RegionOption(TemplateStore.NormalizeRegion(variant.Region), variant.RegionName ?? string.Empty, familyName));
        }
    }
}
