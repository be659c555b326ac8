using System.IO.Compression;
using System.Text.Json;
using MIRARIO.Calc.Rendering;

namespace MIRARIO.PrintStation;

/// <summary>样式包导入结果；Regions 为包里带的地区式样区划码（不含公共 000000）。</summary>
public sealed record TemplateImportOutcome(bool Ok, string Message, string? TemplateId, int Written, IReadOnlyList<string> Regions)
{
    public static TemplateImportOutcome Fail(string message) => new(false, message, null, 0, Array.Empty<string>());
}

/// <summary>
/// 导入客户端推送或样式服务器下发的样式包（zip：<c>{模板ID}/manifest.json</c> + <c>{模板ID}/…/{版本}/layout.json</c>，
/// 地区式样按 <c>{区划}/{版本}/</c>，公共式样 <c>000000/{版本}/</c>）。
/// 打印站只有一个模板根：包内文件并入 <c>templates/{模板ID}</c>，包里没有的（例如公共式样）保留。
/// 先解到暂存目录、全部通过检查后再并入。
/// </summary>
public static class TemplateImporter
{
    public static TemplateImportOutcome Import(string templateRoot, byte[] zip)
    {
        string? staging = null;
        try
        {
            using var archive = new ZipArchive(new MemoryStream(zip), ZipArchiveMode.Read);
            // The shallowest manifest.json names the template folder.
            var manifestEntry = archive.Entries
                .Where(e => e.FullName.Replace('\\', '/').EndsWith("manifest.json", StringComparison.OrdinalIgnoreCase))
                .OrderBy(e => e.FullName.Count(c => c == '/' || c == '\\'))
                .FirstOrDefault();
            if (manifestEntry is null)
            {
                return TemplateImportOutcome.Fail("压缩包里没有 manifest.json，不是样式包。");
            }

            var manifestName = manifestEntry.FullName.Replace('\\', '/');
            var slash = manifestName.LastIndexOf('/');
            var root = slash < 0 ? string.Empty : manifestName[..(slash + 1)];
            var templateId = root.TrimEnd('/').Split('/').Last();
            if (string.IsNullOrWhiteSpace(templateId) || templateId is "." or ".." || templateId.StartsWith(".", StringComparison.Ordinal))
            {
                return TemplateImportOutcome.Fail("无法确定模板 ID（manifest.json 应放在 {模板ID}/ 目录下）。");
            }

            TemplateManifest? manifest;
            using (var reader = new StreamReader(manifestEntry.Open()))
            {
                manifest = JsonSerializer.Deserialize(reader.ReadToEnd(), LayoutJsonContext.Default.TemplateManifest);
            }

            var activeVersion = manifest?.ActiveVersion?.Trim();
            if (string.IsNullOrEmpty(activeVersion))
            {
                return TemplateImportOutcome.Fail("manifest.json 里缺少 activeVersion，样式包不完整。");
            }

            var layoutSuffix = "/" + activeVersion + "/layout.json";
            if (!archive.Entries.Any(e => ("/" + e.FullName.Replace('\\', '/')).EndsWith(layoutSuffix, StringComparison.OrdinalIgnoreCase)))
            {
                return TemplateImportOutcome.Fail($"样式包里没有生效版本 {activeVersion} 的 layout.json。");
            }

            Directory.CreateDirectory(templateRoot);
            staging = Path.Combine(templateRoot, "." + templateId + ".importing");
            if (Directory.Exists(staging))
            {
                Directory.Delete(staging, true);
            }

            Directory.CreateDirectory(staging);
            var stagingFull = Path.GetFullPath(staging) + Path.DirectorySeparatorChar;
            var files = new List<string>();
            foreach (var entry in archive.Entries)
            {
                var name = entry.FullName.Replace('\\', '/');
                if (name.EndsWith('/') || !name.StartsWith(root, StringComparison.Ordinal))
                {
                    continue;
                }

                var relative = name[root.Length..];
                var target = Path.GetFullPath(Path.Combine(staging, relative));
                if (!target.StartsWith(stagingFull, StringComparison.Ordinal))
                {
                    return TemplateImportOutcome.Fail("样式包里有非法路径，已中止导入。");
                }

                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                entry.ExtractToFile(target, overwrite: true);
                files.Add(relative);
            }

            // Merge: every file of the package replaces its namesake; files the package lacks stay.
            var destination = Path.Combine(templateRoot, templateId);
            foreach (var relative in files)
            {
                var target = Path.Combine(destination, relative);
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                File.Move(Path.Combine(staging, relative), target, overwrite: true);
            }

            var regions = files
                .Select(f => f.Split('/'))
                .Where(p => p.Length >= 3 && p[0].Length is 2 or 4 or 6 && p[0].All(char.IsAsciiDigit) && p[0] != TemplateStore.PublicRegionKey)
                .Select(p => p[0])
                .Distinct(StringComparer.Ordinal)
                .OrderBy(r => r, StringComparer.Ordinal)
                .ToList();
            return new TemplateImportOutcome(true, $"已导入 {templateId}（{files.Count} 个文件，生效版本 {activeVersion}）。", templateId, files.Count, regions);
        }
        catch (Exception ex) when (ex is InvalidDataException or IOException or JsonException or UnauthorizedAccessException)
        {
            return TemplateImportOutcome.Fail("导入失败：" + ex.Message);
        }
        finally
        {
            if (staging is not null && Directory.Exists(staging))
            {
                try { Directory.Delete(staging, true); } catch (IOException) { }
            }
        }
    }
}
