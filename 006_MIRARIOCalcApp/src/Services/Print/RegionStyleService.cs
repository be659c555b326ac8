/*
 * Manages per-region document layout templates on disk. It reports which copy of each template is
 * in effect, installs a zip style package into the user template root, and deletes an installed
 * copy. Describe resolves each template id through TemplateLocations and loads it with
 * TemplateStore for the given region. ImportPackage checks the manifest and the active layout
 * before extracting anything, then stages the files in a sibling folder and swaps it into place,
 * keeping one .bak copy. Import and remove report through a bool and an out message instead of
 * throwing.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.Json;
using MIRARIO.Calc.Rendering;

namespace MIRARIO.Calc.App.Services.Print;

/// <summary>
/// 按地区选用文书版式模板。
///
/// 找模板的顺序是用户目录 → 随包内置（见 <see cref="TemplateLocations.ResolveRoot"/>）。
/// 导入一个压缩包（<see cref="ImportPackage"/>）放进用户目录；
/// 删掉导入目录（<see cref="RemoveImported"/>）又退回随包内置。
/// <see cref="Describe"/> 列出每个模板当前的来源与生效版本。
/// </summary>
public static class RegionStyleService
{
    /// <summary>整理区划代码：只留数字，避免录入夹带连字符与空白时定位不到对应目录。</summary>
    public static string NormalizeDigits(string? raw)
    {
        // Null, empty or whitespace-only input yields an empty string rather than an exception.
        if (string.IsNullOrWhiteSpace(raw))
        {
            return string.Empty;
        }
        var sb = new StringBuilder(raw.Length);
        foreach (var c in raw)
        {
            // Only ASCII 0–9 are kept, so full-width or other Unicode digits are dropped along
            // with hyphens and spaces; for example "3201-02 " becomes "320102".
            if (char.IsAsciiDigit(c))
            {
                sb.Append(c);
            }
        }

        return sb.ToString();
    }

    /// <summary>
    /// 说明"现在用的是哪一套式样"。
    /// 每个模板单独列一行，来源（用户目录/随包内置）和生效版本都写清。
    /// </summary>
    public static string Describe(string? regionCode)
    {
        // The region is normalised with TemplateStore.NormalizeRegion here, not with
        // NormalizeDigits. An empty result means no region is set.
        var region = TemplateStore.NormalizeRegion(regionCode);
        var sb = new StringBuilder();
        sb.Append("地区：");
        if (region.Length == 0)
        {
            sb.AppendLine("公共式样（未设置，全部用司法部标准模板）");
        }
        else
        {
            var name = DisplayName(region);
            // DisplayName returns an empty string when the catalogue has no entry, so an unknown
            // code is shown on its own instead of as "name (code)".
            sb.AppendLine(name.Length == 0 ? region : $"{name}（{region}）");
        }

        var templates = TemplateLocations.ListTemplateIds();
        if (templates.Count == 0)
        {
            sb.Append("本机没有模板目录。");
            return sb.ToString();
        }

        foreach (var id in templates)
        {
            // ResolveRoot picks the root that owns this id, and ids it cannot place are left out
            // of the report.
            var owner = TemplateLocations.ResolveRoot(id);
            if (owner is null)
            {
                continue;
            }

            // Paths are compared case-insensitively to decide whether the winning root is the user
            // root. Any other root is labelled as bundled.
            var from = string.Equals(owner, TemplateLocations.UserRoot, StringComparison.OrdinalIgnoreCase)
                ? "导入/同步"
                : "随包内置";
            // Each template is loaded in its own try block, so one unreadable template produces an
            // error line and the rest are still listed.
            try
            {
                var store = new TemplateStore(owner);
                var loaded = store.Load(id, null, region);
                // The line break is written before each entry. As a result the header is followed
                // by a blank line, and the last entry has no newline of its own; TrimEnd at the
                // end removes any trailing whitespace.
                sb.AppendLine();
                if (loaded.Available)
                {
                    sb.Append($"{loaded.Title}　@{loaded.Version}　{from}");
                }
                else
                {
                    sb.Append($"{loaded.Title}　不可用　{loaded.Note}");
                }
            }
            catch (Exception ex)
            {
                sb.AppendLine();
                sb.Append($"{id}：读取失败（{ex.Message}）");
            }
        }

        return sb.ToString().TrimEnd();
    }

    /// <summary>区划名称；查不到返回空串，别把代码本身伪装成名称。</summary>
    public static string DisplayName(string normalizedRegion)
    {
        // Scans the region catalogue linearly with an exact ordinal match, and the first matching
        // entry wins.
        foreach (var option in RegionCatalog.Load())
        {
            if (string.Equals(option.Region, normalizedRegion, StringComparison.Ordinal))
            {
                return option.Name;
            }
        }

        return string.Empty;
    }

    /// <summary>
    /// 导入/更新一份地区样式包（zip）。
    ///
    /// 包的形状：<c>{模板ID}/manifest.json</c> + <c>{模板ID}/&lt;生效版本&gt;/layout.json</c> + <c>fonts/*</c>。
    /// 这里用 manifest 里的 activeVersion 去定位 layout.json，而不是写死 000000；
    /// 底包随程序自带，不会写进用户目录。
    /// 先解压到临时目录再整体移入，旧版本移到 .bak。
    /// </summary>
    public static bool ImportPackage(string zipPath, out string message)
    {
        message = string.Empty;
        try
        {
            using var archive = ZipFile.OpenRead(zipPath);
            // The manifest with the fewest '/' separators is chosen. If both "a/manifest.json" and
            // "a/b/manifest.json" are present, the first one fixes the package root.
            var manifest = archive.Entries
                .Where(static e => e.FullName.EndsWith("manifest.json", StringComparison.OrdinalIgnoreCase))
                .OrderBy(static e => e.FullName.Count(static c => c == '/'))
                .FirstOrDefault();
            if (manifest is null)
            {
                message = "这个压缩包里没有 manifest.json，不是样式包。";
                return false;
            }

            var normalized = manifest.FullName.Replace('\\', '/');
            var slash = normalized.LastIndexOf('/');
            // root keeps its trailing slash. For example, "zh-receipt/manifest.json" gives root
            // "zh-receipt/" and template id "zh-receipt". A manifest at the top of the archive
            // gives an empty root, and the id is then taken from the zip file name.
            var root = slash < 0 ? string.Empty : normalized.Substring(0, slash + 1);
            var templateId = root.Length == 0
                ? Path.GetFileNameWithoutExtension(zipPath)
                : root.TrimEnd('/').Split('/').Last();
            // Rejecting "." and ".." keeps the id from naming the user root itself or its parent
            // when it is combined into destDir.
            if (string.IsNullOrWhiteSpace(templateId) || templateId.Trim() == "." || templateId.Trim() == "..")
            {
                message = "无法确定模板 ID（压缩包内既没有子目录，文件名也是空的）。";
                return false;
            }

            using (var reader = new StreamReader(manifest.Open(), Encoding.UTF8))
            {
                // Deserializes through the source-generated TemplateManifestJsonContext. A null
                // result or a blank activeVersion ends the import before anything is written.
                var manifestObj = JsonSerializer.Deserialize(
                    reader.ReadToEnd(),
                    TemplateManifestJsonContext.Default.TemplateManifest);
                if (manifestObj?.ActiveVersion is null || string.IsNullOrWhiteSpace(manifestObj.ActiveVersion))
                {
                    message = "manifest.json 里缺少 activeVersion，样式包不完整。";
                    return false;
                }

                // The active version is trimmed and matched as a path segment anywhere in the
                // archive. For example, activeVersion " v2 " matches any entry ending in
                // "/v2/layout.json".
                var layoutSuffix = "/" + manifestObj.ActiveVersion.Trim() + "/layout.json";
                var hasActive = archive.Entries.Any(
                    e => e.FullName.Replace('\\', '/').EndsWith(layoutSuffix, StringComparison.OrdinalIgnoreCase));
                if (!hasActive)
                {
                    message = $"样式包里没有生效版本 {manifestObj.ActiveVersion} 的 layout.json" +
                              $"（期望 000000/{manifestObj.ActiveVersion}/layout.json）。";
                    return false;
                }
            }

            var userRootPath = TemplateLocations.EnsureUserRoot();
            var destDir = Path.Combine(userRootPath, templateId);
            // Files are first extracted into a sibling "<id>.importing" folder. A leftover folder
            // from an earlier run is removed first, so its files are not carried into the new
            // copy.
            var staging = destDir + ".importing";
            if (Directory.Exists(staging))
            {
                Directory.Delete(staging, true);
            }

            Directory.CreateDirectory(staging);
            int written = 0, skippedBuiltin = 0;
            foreach (var entry in archive.Entries)
            {
                var name = entry.FullName.Replace('\\', '/');
                // Directory entries end with '/' and carry no data. Folders are created from the
                // file paths further down instead.
                if (name.EndsWith('/'))
                {
                    continue;
                }

                // Only entries under the manifest's root are copied, and with an empty root every
                // entry qualifies.
                if (!name.StartsWith(root, StringComparison.Ordinal))
                {
                    continue;
                }

                var relative = name.Substring(root.Length);
                // 底包随包内置，不拷贝进用户目录；用户目录只放覆盖层。
                if (relative.StartsWith("000000/", StringComparison.Ordinal))
                {
                    skippedBuiltin++;
                    continue;
                }

                // The resolved target must stay inside the staging folder. Any entry whose path
                // leaves it causes the whole staging folder to be discarded and the import to
                // stop.
                var target = Path.GetFullPath(Path.Combine(staging, relative));
                if (!target.StartsWith(Path.GetFullPath(staging), StringComparison.OrdinalIgnoreCase))
                {
                    message = "样式包里有非法路径，已中止导入。";
                    Directory.Delete(staging, true);
                    return false;
                }

                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                // Because overwrite is true, a later entry with the same path replaces an earlier
                // one.
                entry.ExtractToFile(target, overwrite: true);
                // written counts only extracted files, not skipped ones, and is the number
                // reported in the success message.
                written++;
            }

            // The installed copy is renamed to "<id>.bak", replacing any previous backup, so only
            // one earlier version is kept. The staging folder is then renamed into place.
            if (Directory.Exists(destDir))
            {
                var backup = destDir + ".bak";
                if (Directory.Exists(backup))
                {
                    Directory.Delete(backup, true);
                }

                Directory.Move(destDir, backup);
            }

            Directory.Move(staging, destDir);
            message = $"已导入 {templateId}（{written} 个文件）。";
            if (skippedBuiltin > 0)
            {
                message += " 公共式样随程序自帯，未装入用户目录。";
            }

            return true;
        }
        catch (Exception ex)
        {
            // Any zip, JSON or I/O failure ends here and returns false. A staging folder left
            // behind is cleared by the next import of the same id.
            message = "导入失败：" + ex.Message;
            return false;
        }
    }

    /// <summary>
    /// 删掉本机导入的某份模板样式，退回随包内置（公共式样）。
    /// 与 <see cref="ImportPackage"/> 互为逆操作；只动 <see cref="TemplateLocations.UserRoot"/>。
    /// </summary>
    public static bool RemoveImported(string templateId, out string message)
    {
        try
        {
            // Only this folder under the user root is deleted, recursively. The ".bak" copy left
            // by ImportPackage stays where it is.
            var importedDirectory = System.IO.Path.Combine(TemplateLocations.UserRoot, templateId);
            if (!System.IO.Directory.Exists(importedDirectory))
            {
                // Returns false with an explanation when nothing was imported, so callers can tell
                // a no-op from a removal.
                message = "本机没有导入过这个模板，用的就是随包内置式样。";
                return false;
            }

            System.IO.Directory.Delete(importedDirectory, true);
            message = "已删除导入的 " + templateId + "，恢复随包内置式样。";
            return true;
        }
        catch (Exception ex)
        {
            message = "删除失败：" + ex.Message;
            return false;
        }
    }
}
