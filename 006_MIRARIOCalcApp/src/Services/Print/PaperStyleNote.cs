/*
 * Builds the line that tells the preview window which style is in use. The region the layout
 * really came from is read from the layout file's path and compared with the requested region. The
 * result is a region label, the common style, or an explanation that no regional style is
 * installed.
 */
using System;
using System.IO;
using MIRARIO.Calc.Rendering;

namespace MIRARIO.Calc.App.Services.Print;

/// <summary>
/// 预览窗口式样声明行：直白交代当前预览实际采用哪个式样——
/// 没有地区式样时明说「当前按公共式样显示」而不是默默渲染。
/// </summary>
internal static class PaperStyleNote
{
    public static string? Build(string? regionCode, TemplateDescriptor? descriptor, string documentLabel)
    {
        if (descriptor is null)
        {
            return null;
        }
        var region = TemplateStore.NormalizeRegion(regionCode);
        // The region is taken from the layout path's grandparent directory name. Example:
        // "a/b/c/layout.json" gives "b". A null LayoutPath gives an empty string.
        var usedRegion = Path.GetFileName(Path.GetDirectoryName(Path.GetDirectoryName(descriptor.LayoutPath ?? string.Empty)) ?? string.Empty);
        // The comparison ignores case, so a folder named in a different case still counts as a
        // match.
        if (region.Length > 0 && string.Equals(usedRegion, region, StringComparison.OrdinalIgnoreCase))
        {
            var name = RegionStyleService.DisplayName(region);
            var label = name.Length > 0 ? $"{name}（{region}）" : region;
            return $"当前式样：{label} · v{descriptor.Version}";
        }
        // No region was requested, so the common style is the expected result, not a fallback.
        if (region.Length == 0)
        {
            return $"当前式样：公共式样 · v{descriptor.Version}";
        }
        // A region was requested but the layout came from another directory, so the message names
        // the missing style and where to get it.
        return $"本机没有 {region} 的{documentLabel}地区式样，当前按公共式样（v{descriptor.Version}）显示；"
            + "在「配置信息 › 文书式样」里导入式样包或点「检查式样更新」后自动切换。";
    }
}
