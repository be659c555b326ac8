/*
 * Loads station settings from the config file and prepares the template directory at startup.
 * LoadOrCreate reads the JSON and sets aside an unreadable file. It fills in a missing token and
 * station id and saves when anything was created, unless --readonly is given. Only after that does
 * it apply --port, --token and --dry-run, so those overrides are not written to the file.
 * EnsureTemplates copies bundled templates that are absent on site and adds bundled versions
 * missing from existing templates. It then merges each bundled manifest into the on-site one,
 * writing only when the merged text differs.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using MIRARIO.Calc.Rendering;

namespace MIRARIO.PrintStation
{
    /// <summary>配置加载；缺 token 或非法参数时补齐并改为落盘。</summary>
    public static class StationOptionsStore
    {
        public static StationOptions LoadOrCreate(StationPaths paths, string[] args)
        {
            var needsSave = false;
            var configMissing = !File.Exists(paths.ConfigPath);
            var options = new StationOptions();

            if (!configMissing)
            {
                try
                {
                    var loaded = JsonSerializer.Deserialize(
                        File.ReadAllText(paths.ConfigPath),
                        StationJsonContext.Default.StationOptions);
                    // A JSON literal null deserializes to null, which falls back to the defaults
                    // instead of failing.
                    options = loaded ?? new StationOptions();
                }
                catch (Exception ex) when (ex is JsonException || ex is IOException)
                {
                    // The unreadable file is renamed with a timestamp suffix, such as
                    // station.json.bad-yyyyMMddHHmmss, so its contents survive the rewrite with
                    // defaults below.
                    var backup = paths.ConfigPath + ".bad-" + DateTime.Now.ToString("yyyyMMddHHmmss");
                    try
                    {
                        File.Move(paths.ConfigPath, backup, overwrite: true);
                    }
                    catch (IOException)
                    {
                        // 备份失败就把旧文件原样丢掉重建，至少能保证服务能起来。
                    }

                    options = new StationOptions();
                    // Marking the config as missing forces a save of the fresh defaults; if the
                    // rename failed, that save replaces the bad file.
                    configMissing = true;
                }
            }

            // needsSave starts from whether the file must be created or recreated; filling in a
            // token or station id below also sets it.
            needsSave = configMissing;

            if (string.IsNullOrWhiteSpace(options.Token))
            {
                // The generated token is saved (unless --readonly is given), so later starts reuse
                // it instead of generating a new one each time.
                options.Token = NewToken();
                needsSave = true;
            }

            if (string.IsNullOrWhiteSpace(options.StationId))
            {
                // Unlike ResolveStationId, this writes the machine-derived id into the options, so
                // it is saved and stays fixed in the file.
                options.StationId = Environment.MachineName + "-print";
                needsSave = true;
            }

            // --readonly suppresses only the write; a generated token and station id are still
            // used for this run.
            var readOnly = args.Any(arg =>
                string.Equals(arg, "--readonly", StringComparison.OrdinalIgnoreCase));

            if (needsSave && !readOnly)
            {
                try
                {
                    // Creating the root first lets a fresh --root directory receive its config
                    // file.
                    Directory.CreateDirectory(paths.Root);
                    File.WriteAllText(paths.ConfigPath, JsonSerializer.Serialize(options, StationJsonContext.Default.StationOptions));
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                {
                    // A failed save is reported on stderr, and startup continues with the
                    // in-memory options.
                    Console.Error.WriteLine("无法写入 " + paths.ConfigPath + "：" + ex.Message);
                }
            }

            // Only ports 1..65535 are accepted; a non-numeric or out-of-range value leaves the
            // configured port, so --port=70000 is ignored.
            if (int.TryParse(StationPaths.ArgValue(args, "--port"), out var portArg) &&
                portArg > 0 &&
                portArg < 65536)
            {
                options.Port = portArg;
            }

            var tokenArg = StationPaths.ArgValue(args, "--token");
            // An empty --token value leaves the configured token in place.
            if (tokenArg is { Length: > 0 })
            {
                options.Token = tokenArg;
            }

            if (args.Any(arg => string.Equals(arg, "--dry-run", StringComparison.OrdinalIgnoreCase)))
            {
                options.DryRun = true;
            }

            return options;
        }

        public static void EnsureTemplates(StationPaths paths, StationLog log)
        {
            // The target is created first, so the template directory exists even when no bundled
            // templates are found.
            Directory.CreateDirectory(paths.TemplateDirectory);
            var bundledRoot = Path.Combine(AppContext.BaseDirectory, "templates");
            if (!Directory.Exists(bundledRoot))
            {
                log.Warn("模板目录为空，且未找到随包模板：" + bundledRoot);
                return;
            }

            // --root 指到包目录自身时不需要再拷；这种配置少见但存在（便携运行）。
            if (string.Equals(
                    Path.GetFullPath(bundledRoot),
                    Path.GetFullPath(paths.TemplateDirectory),
                    StringComparison.OrdinalIgnoreCase))
            {
                // Dot-prefixed directories do not count as templates, matching the skip rule used
                // by the copy loops.
                var hasTemplates = Directory
                    .EnumerateDirectories(paths.TemplateDirectory)
                    .Any(d => !Path.GetFileName(d).StartsWith(".", StringComparison.Ordinal));
                if (!hasTemplates)
                {
                    log.Warn("模板目录为空：请把 layout.json 放到 templates/<templateId>/<version>/ 下。");
                }

                return;
            }

            var copied = 0;
            // Only templates missing on site are copied whole; an existing template directory is
            // left as is, and new versions inside it are handled by UpgradeTemplateVersions.
            foreach (var template in Directory.EnumerateDirectories(bundledRoot))
            {
                var id = Path.GetFileName(template);
                if (id.StartsWith(".", StringComparison.Ordinal))
                {
                    continue;
                }

                var target = Path.Combine(paths.TemplateDirectory, id);
                if (Directory.Exists(target))
                {
                    continue;
                }

                CopyDirectory(template, target);
                copied++;
            }

            if (copied > 0)
            {
                log.Info($"已补充 {copied} 个随包模板到 {paths.TemplateDirectory}");
            }

            // Versions are added before manifests are synced because TrySyncManifest checks that
            // the active and regional versions exist in the target.
            UpgradeTemplateVersions(bundledRoot, paths.TemplateDirectory, log);

            // 随包补齐版本目录后，再把随包 manifest 的生效版本与地区映射同步到现场。
            foreach (var templateDir in Directory.EnumerateDirectories(bundledRoot))
            {
                var templateId = Path.GetFileName(templateDir);
                if (templateId.StartsWith(".", StringComparison.Ordinal))
                {
                    continue;
                }

                var targetDir = Path.Combine(paths.TemplateDirectory, templateId);
                if (!Directory.Exists(targetDir))
                {
                    continue;
                }

                TrySyncManifest(templateDir, targetDir, templateId, log);
            }
        }

        /// <summary>
        /// 随包更新（把新解压的安装包覆盖到同一目录）后，已存在的模板目录不会再被拷贝，
        /// 导致内置模板的新版本（例如面单底图的更新）永远取不到。这里补上随包新出现的
        /// 版本目录：目标里已有的版本一律不动，绝不覆盖现场已好用的模板；模板整体不存在的
        /// 仍由上面的 EnsureTemplates 按整体补齐，这里只管同一模板下的新版本。
        /// </summary>
        private static void UpgradeTemplateVersions(string source, string targetRoot, StationLog log)
        {
            foreach (var templateDir in Directory.EnumerateDirectories(source))
            {
                var templateId = Path.GetFileName(templateDir);
                if (templateId.StartsWith(".", StringComparison.Ordinal))
                {
                    continue;
                }

                var target = Path.Combine(targetRoot, templateId);
                if (!Directory.Exists(target))
                {
                    continue;
                }

                // added counts the version directories copied for this template only and is reset
                // for each template.
                var added = 0;
                foreach (var versionDir in Directory.EnumerateDirectories(templateDir))
                {
                    // 模板根下放了 layout.json 才把每个子目录当成一个版本；
                    // 否则（自定义的模板容器目录）递归到它下面的版本目录。
                    var versionDirName = Path.GetFileName(versionDir);
                    if (versionDirName.StartsWith(".", StringComparison.Ordinal))
                    {
                        continue;
                    }

                    // Example: if bundled t/v2 has layout.json and the site template t lacks v2,
                    // then v2 is copied. If bundled t/group has no layout.json, its child
                    // t/group/v3 is copied when absent on site.
                    if (File.Exists(Path.Combine(versionDir, "layout.json")))
                    {
                        var versionTarget = Path.Combine(target, versionDirName);
                        if (!Directory.Exists(versionTarget))
                        {
                            CopyDirectory(versionDir, versionTarget);
                            added++;
                        }
                    }
                    else
                    {
                        var containerTarget = Path.Combine(target, versionDirName);
                        foreach (var inner in Directory.EnumerateDirectories(versionDir))
                        {
                            var innerName = Path.GetFileName(inner);
                            if (innerName.StartsWith(".", StringComparison.Ordinal))
                            {
                                continue;
                            }

                            var innerTarget = Path.Combine(containerTarget, innerName);
                            if (!Directory.Exists(innerTarget))
                            {
                                // The container is created only when a new inner version is
                                // copied, so an empty bundled container adds nothing on site.
                                Directory.CreateDirectory(containerTarget);
                                CopyDirectory(inner, innerTarget);
                                added++;
                            }
                        }
                    }
                }

                if (added > 0)
                {
                    log.Info($"模板 {templateId} 新增 {added} 个版本目录");
                }
            }
        }

        private static bool TrySyncManifest(
            string bundledDir,
            string targetDir,
            string templateId,
            StationLog log)
        {
            // Returns true only when a merged manifest was written; every skip or failure path
            // returns false.
            var bundledManifestPath = Path.Combine(bundledDir, "manifest.json");
            var targetManifestPath = Path.Combine(targetDir, "manifest.json");
            if (!File.Exists(bundledManifestPath))
            {
                return false;
            }

            // 平常无改动就别写——升级包覆盖会重新映出对方设置的时间戳，
            // 不比 JSON 就会每次启动都刷新一份还原件。
            TemplateManifest? bundled;
            TemplateManifest? existing = null;
            try
            {
                // If either manifest fails to parse, the whole sync is skipped, so a damaged
                // on-site manifest is not overwritten by this step.
                bundled = JsonSerializer.Deserialize(
                    File.ReadAllText(bundledManifestPath),
                    LayoutJsonContext.Default.TemplateManifest);
                if (File.Exists(targetManifestPath))
                {
                    existing = JsonSerializer.Deserialize(
                        File.ReadAllText(targetManifestPath),
                        LayoutJsonContext.Default.TemplateManifest);
                }
            }
            catch (Exception ex) when (ex is JsonException || ex is IOException)
            {
                log.Warn("模板 " + templateId + " 的 manifest 读取失败，跳过同步：" + ex.Message);
                return false;
            }

            // A bundled manifest that is JSON null leaves nothing to sync.
            if (bundled is null)
            {
                return false;
            }

            // A bundled manifest with a blank active version is not synced, because the merged
            // file must name an active version.
            var activeVersion = (bundled.ActiveVersion ?? string.Empty).Trim();
            if (activeVersion.Length == 0)
            {
                return false;
            }

            // 目标版本没能就位时不能同步——activeVersion 指向一个不存在的目录，
            // 模板会从"能打"变成"打不了"。
            if (!TemplateStore.HasVersion(targetDir, null, activeVersion))
            {
                // Fallback example: the bundle says v3, the site has only v1 and v2, and the site
                // manifest uses v2. In that case v2 stays active, while the regional mappings are
                // still merged.
                var existingActiveVersion = (existing?.ActiveVersion ?? string.Empty).Trim();
                if (existingActiveVersion.Length > 0 &&
                    TemplateStore.HasVersion(targetDir, null, existingActiveVersion))
                {
                    log.Warn($"模板 {templateId} 随包版本 {activeVersion} 未就位，继续用 {existingActiveVersion}");
                    activeVersion = existingActiveVersion;
                }
                else
                {
                    log.Warn($"模板 {templateId} 随包版本 {activeVersion} 未就位，跳过 manifest 同步");
                    return false;
                }
            }

            // 地区 → 版本：以现场为底、随包覆盖同一地区，空地区键跳过，
            // 只保留目标目录里确实存在的版本。
            var byRegion = new System.Collections.Generic.Dictionary<string, TemplateVariantSpec>(
                StringComparer.OrdinalIgnoreCase);
            // Existing variants are loaded first and bundled ones second, so the bundled entry
            // wins for a region that matches case-insensitively. For example, site cn→v1 and
            // bundle CN→v2 give one entry, CN→v2.
            foreach (var variant in existing?.Variants ?? new System.Collections.Generic.List<TemplateVariantSpec>())
            {
                var region = (variant.Region ?? string.Empty).Trim();
                if (region.Length > 0)
                {
                    byRegion[region] = variant;
                }
            }

            foreach (var variant in bundled.Variants ?? new System.Collections.Generic.List<TemplateVariantSpec>())
            {
                var region = (variant.Region ?? string.Empty).Trim();
                if (region.Length > 0)
                {
                    byRegion[region] = variant;
                }
            }

            var variants = new System.Collections.Generic.List<TemplateVariantSpec>();
            // An ordinal sort by region keeps the output order independent of file order, which
            // makes the text comparison below meaningful.
            foreach (var variant in byRegion.Values.OrderBy(
                         v => v.Region,
                         System.Collections.Generic.Comparer<string>.Create((left, right) =>
                             string.Compare(left, right, StringComparison.Ordinal))))
            {
                // Variants with a blank version are dropped, and so are variants whose version is
                // missing from the target; only the latter are logged.
                var version = (variant.Version ?? string.Empty).Trim();
                if (version.Length == 0)
                {
                    continue;
                }

                if (!TemplateStore.HasVersion(targetDir, variant.Region, version))
                {
                    log.Warn($"模板 {templateId} 的地区 {variant.Region} 指向版本 {version}，但数据目录里没有，已忽略");
                    continue;
                }

                // The new spec copies only the four serialized fields and stores the trimmed
                // version.
                variants.Add(new TemplateVariantSpec
                {
                    Region = variant.Region,
                    RegionName = variant.RegionName,
                    Version = version,
                    Note = variant.Note,
                });
            }

            // Title, note and active version come from the bundle. The enabled flag keeps the
            // on-site value when a site manifest exists. An empty variant list is stored as null,
            // so its key is omitted.
            var merged = new TemplateManifest
            {
                Title = bundled.Title,
                ActiveVersion = activeVersion,
                Note = bundled.Note,
                Enabled = existing?.Enabled ?? bundled.Enabled,
                Variants = variants.Count > 0 ? variants : null,
            };

            // Both sides go through the same writer, so whitespace and key-order differences in
            // the on-site file alone do not trigger a write.
            var mergedJson = SerializeManifestReadable(merged);
            // A missing on-site manifest compares as empty text, so the merged manifest is always
            // written in that case.
            var existingJson = existing is null
                ? string.Empty
                : SerializeManifestReadable(existing);
            if (string.Equals(existingJson, mergedJson, StringComparison.Ordinal))
            {
                return false;
            }

            try
            {
                if (File.Exists(targetManifestPath))
                {
                    // The previous manifest is kept as manifest.json.bak, replacing any earlier
                    // backup, before the merged text is written.
                    File.Copy(targetManifestPath, targetManifestPath + ".bak", overwrite: true);
                }

                File.WriteAllText(targetManifestPath, mergedJson);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                log.Warn("模板 " + templateId + " 的 manifest 写回失败：" + ex.Message);
                return false;
            }

            log.Info($"模板 {templateId} 的 manifest 已与随包同步（生效版本 {activeVersion}，" +
                     $"地区映射 {merged.Variants?.Count ?? 0} 条）；旧文件备份为 manifest.json.bak");
            return true;
        }

        // 外发包面向人阅读——字段从上到下就是平时的写法 title? → activeVersion →
        // note? → enabled → variants?。
        private static string SerializeManifestReadable(TemplateManifest manifest)
        {
            var options = new System.Text.Json.JsonWriterOptions
            {
                Indented = true,
                Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
            };

            using var memory = new MemoryStream();
            // The writer is disposed, which flushes it, in its own block before the memory is
            // read; reading earlier could return an incomplete buffer.
            using (var writer = new System.Text.Json.Utf8JsonWriter(memory, options))
            {
                writer.WriteStartObject();
                // Optional strings are written only when non-empty, so null and empty serialize
                // the same way, which keeps the equality check stable.
                if (!string.IsNullOrEmpty(manifest.Title))
                {
                    writer.WriteString("title", manifest.Title);
                }

                // activeVersion, region and version are always written, as JSON null when their
                // value is null.
                writer.WriteString("activeVersion", manifest.ActiveVersion);
                if (!string.IsNullOrEmpty(manifest.Note))
                {
                    writer.WriteString("note", manifest.Note);
                }

                writer.WriteBoolean("enabled", manifest.Enabled);
                if (manifest.Variants is { Count: > 0 })
                {
                    writer.WriteStartArray("variants");
                    foreach (var variant in manifest.Variants)
                    {
                        writer.WriteStartObject();
                        writer.WriteString("region", variant.Region);
                        if (!string.IsNullOrEmpty(variant.RegionName))
                        {
                            writer.WriteString("regionName", variant.RegionName);
                        }

                        writer.WriteString("version", variant.Version);
                        if (!string.IsNullOrEmpty(variant.Note))
                        {
                            writer.WriteString("note", variant.Note);
                        }

                        writer.WriteEndObject();
                    }

                    writer.WriteEndArray();
                }

                writer.WriteEndObject();
            }

            return System.Text.Encoding.UTF8.GetString(memory.ToArray());
        }

        private static void CopyDirectory(string source, string target)
        {
            // The recursive copy throws if a destination file already exists because overwrite is
            // false; every caller copies only into a directory it found absent.
            Directory.CreateDirectory(target);
            foreach (var file in Directory.GetFiles(source))
            {
                File.Copy(file, Path.Combine(target, Path.GetFileName(file)), overwrite: false);
            }

            foreach (var dir in Directory.GetDirectories(source))
            {
                CopyDirectory(dir, Path.Combine(target, Path.GetFileName(dir)));
            }
        }

        private static string NewToken()
        {
            // 16 bytes from the cryptographic random generator become a 32-character lowercase hex
            // token.
            return Convert.ToHexString(
                System.Security.Cryptography.RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
        }
    }
}
