/*
 * Packs each local template folder into a zip and uploads it to the print station, one upload per
 * template id. PushAllAsync lists ids from both template roots and takes each from the root
 * ResolveRoot picks, so a user override is sent instead of the bundled copy. It collects
 * per-template failures without stopping. BuildPackage produces the zip bytes, with entries
 * prefixed by the template id.
 */
using System.IO.Compression;
using MIRARIO.Printing;

namespace MIRARIO.Calc.App.Services.Print;

/// <summary>
/// Pushed is true when at least one template was uploaded, and Templates holds that count.
/// </summary>
public sealed record TemplatePushResult(bool Pushed, string Message, int Templates);

/// <summary>
/// 把客户端本地的文书式样（用户目录覆盖 + 内置版本）打包 zip 后推送到打印站的模板库。
/// zip 内每个文件以 {templateId}/ 作前缀。
/// </summary>
public static class TemplatePushService
{
    public static async Task<TemplatePushResult> PushAllAsync(AppSettings settings, CancellationToken ct = default)
    {
        // Without a primary station URL nothing is attempted and the message is empty.
        if (string.IsNullOrWhiteSpace(settings.PrintStationUrl))
        {
            return new TemplatePushResult(false, string.Empty, 0);
        }

        var templateIds = TemplateLocations.ListTemplateIds();
        if (templateIds.Count == 0)
        {
            return new TemplatePushResult(false, "本机没有可推送的文书式样。", 0);
        }

        // A short-lived client is built from the same settings fields as
        // StationPrintService.Create and disposed when the method ends.
        using var client = new PrintStationClient(new PrintStationOptions
        {
            PrimaryUrl = settings.PrintStationUrl,
            StandbyUrl = settings.PrintStationStandbyUrl,
            Token = settings.PrintStationToken,
            ClientId = settings.RegistrationCode,
            ClientHost = Environment.MachineName,
            Operator = Environment.UserName
        });

        var pushed = 0;
        var notes = new List<string>();
        foreach (var templateId in templateIds)
        {
            var root = TemplateLocations.ResolveRoot(templateId);
            if (root is null) continue;

            byte[] package;
            try
            {
                package = BuildPackage(Path.Combine(root, templateId), templateId);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Packaging errors record only the id, not the exception text.
                notes.Add($"{templateId} 打包失败");
                continue;
            }

            try
            {
                // Only PrintStationException is caught, so cancellation or other errors abort the
                // remaining pushes.
                await client.PushTemplatePackageAsync(package, ct).ConfigureAwait(false);
                pushed++;
            }
            catch (PrintStationException ex)
            {
                notes.Add($"{templateId} 推送失败：{ex.Message}");
            }
        }

        if (pushed == 0)
        {
            var reason = notes.Count > 0 ? "：" + string.Join("；", notes) : string.Empty;
            return new TemplatePushResult(false, "推送到打印站失败" + reason, 0);
        }

        // For example, three templates with one rejected give Pushed true, Templates 2 and the
        // rejection note in parentheses.
        var suffix = notes.Count > 0 ? "（" + string.Join("；", notes) + "）" : string.Empty;
        return new TemplatePushResult(true, $"已推送 {pushed} 个文书式样到打印站{suffix}", pushed);
    }

    /// <summary>把单个模板目录打成 zip 字节（{templateId}/ 为内部顶层条目）。</summary>
    public static byte[] BuildPackage(string templateDir, string templateId)
    {
        // Skips .bak files and paths whose relative form starts with a dot. This covers top-level
        // dot folders but not dot names deeper down. Ordinal sorting fixes the entry order.
        var files = Directory.EnumerateFiles(templateDir, "*", SearchOption.AllDirectories)
                             .Where(f => !f.EndsWith(".bak", StringComparison.OrdinalIgnoreCase))
                             .Select(f => new
                             {
                                 Full = f,
                                 Rel = Path.GetRelativePath(templateDir, f).Replace('\\', '/')
                             })
                             .Where(f => !f.Rel.StartsWith(".", StringComparison.Ordinal))
                             .OrderBy(f => f.Rel, StringComparer.Ordinal)
                             .ToList();

        // Every entry gets this same time, so the archive reflects file names and contents rather
        // than file times or enumeration order.
        var stamp = new DateTimeOffset(1980, 1, 1, 0, 0, 0, TimeSpan.Zero); // zip 时间戳下限
        using var ms = new MemoryStream();
        // leaveOpen keeps ms usable after the archive is disposed at the end of this block, which
        // writes the zip's central directory before ToArray.
        using (var archive = new ZipArchive(ms, ZipArchiveMode.Create, leaveOpen: true))
        {
            foreach (var file in files)
            {
                var entry = archive.CreateEntry(templateId + "/" + file.Rel, CompressionLevel.Optimal);
                entry.LastWriteTime = stamp;
                using var dest = entry.Open();
                using var src = File.OpenRead(file.Full);
                src.CopyTo(dest);
            }
        }
        return ms.ToArray();
    }
}
