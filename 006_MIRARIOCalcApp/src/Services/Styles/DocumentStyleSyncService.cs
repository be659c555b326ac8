/*
 * Installs document-template style packages from a server catalog into this machine's template
 * store. SyncAsync fetches the catalog for a region and then the unscoped one, keeping one entry
 * per template id. Each entry is filtered by version presence, minimum client version and an
 * up-to-date check that combines the local manifest's active version with the hash recorded in
 * StyleSyncState. Packages that pass are downloaded, checked against the catalog hash when one is
 * given, written to a temp zip and handed to RegionStyleService.ImportPackage. The state is loaded
 * once, changed only after a successful import, and saved once at the end. Failures for a single
 * template become notes in the result instead of exceptions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using MIRARIO.Calc.Rendering;
using MIRARIO.Calc.App.Services.Print;

namespace MIRARIO.Calc.App.Services.Styles
{
    /// <summary>
    /// Last-synced style state, persisted on this machine: which version of each
    /// document template is installed and the bundle hash that produced it. A server
    /// that re-ships the same version with a new hash still reinstalls.
    /// </summary>
    public sealed class StyleSyncState
    {
        /// <summary>
        /// Keyed by template id as trimmed from the catalog; each value records what the last
        /// successful import of that template installed.
        /// </summary>
        public Dictionary<string, StyleSyncEntry> Templates { get; set; } = new Dictionary<string, StyleSyncEntry>();

        /// <summary>
        /// Resolves to MIRARIO.Calc\style-sync.json under the user's ApplicationData folder.
        /// </summary>
        private static string FilePath => System.IO.Path.Combine(
            System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData),
            "MIRARIO.Calc", "style-sync.json");

        /// <summary>
        /// A missing file, a JSON null or any read or parse error all yield an empty state. Any
        /// catalog item that carries a hash then fails IsUpToDate and is reinstalled.
        /// </summary>
        public static StyleSyncState Load()
        {
            try
            {
                return File.Exists(FilePath)
                    ? System.Text.Json.JsonSerializer.Deserialize<StyleSyncState>(File.ReadAllText(FilePath), AppJsonContext.Default.StyleSyncState) ?? new StyleSyncState()
                    : new StyleSyncState();
            }
            catch (Exception)
            {
                return new StyleSyncState();
            }
        }

        public void Save()
        {
            try
            {
                // The directory is created first because the first save on a fresh machine finds
                // no MIRARIO.Calc folder.
                Directory.CreateDirectory(System.IO.Path.GetDirectoryName(FilePath)!);
                File.WriteAllText(FilePath, System.Text.Json.JsonSerializer.Serialize(this, AppJsonContext.Default.StyleSyncState));
            }
            catch (Exception)
            {
                // Best effort.
            }
        }
    }

    /// <summary>
    /// One template's record: Version is the installed catalog version, and Sha256 is the catalog
    /// hash at install time (null if the catalog gave none).
    /// </summary>
    public sealed class StyleSyncEntry
    {
        public string Version { get; set; } = string.Empty;
        public string? Sha256 { get; set; }
        /// <summary>
        /// Local time in the sortable "s" pattern, with no offset.
        /// </summary>
        public string? SyncedAt { get; set; }
    }

    /// <summary>
    /// Ok is false only when no catalog could be fetched. Downloads, hash checks or imports that
    /// fail add to neither count.
    /// </summary>
    public sealed record StyleSyncResult(bool Ok, string Message, int Updated, int Skipped);

    /// <summary>
    /// Pulls document-template styles from the server registry and installs newer
    /// packages. Per-template failures are collected as notes in the result.
    /// </summary>
    public static class DocumentStyleSyncService
    {
        /// <summary>App version checked against a style's minimum client version; 0.0.0 in builds without one.</summary>
        public static string AppVersion
        {
            get
            {
                var info = typeof(DocumentStyleSyncService).Assembly
                    .GetCustomAttributes(typeof(AssemblyInformationalVersionAttribute), false)
                    .OfType<AssemblyInformationalVersionAttribute>()
                    .FirstOrDefault()?.InformationalVersion;
                if (!string.IsNullOrWhiteSpace(info))
                {
                    // Build metadata after '+' is dropped, so "1.4.2+abc" gives "1.4.2". The check
                    // plus > 0 returns a string that starts with '+' unchanged.
                    var plus = info.IndexOf('+');
                    return plus > 0 ? info[..plus] : info;
                }
                var version = typeof(DocumentStyleSyncService).Assembly.GetName().Version;
                // The fallback keeps Major.Minor.Build and drops Revision.
                return version is null ? "0.0.0" : $"{version.Major}.{version.Minor}.{version.Build}";
            }
        }

        /// <summary>
        /// Syncs document styles for one region; an empty region asks the server for every region.
        /// </summary>
        public static async Task<StyleSyncResult> SyncAsync(string serverBaseUrl, string? regionCode, CancellationToken cancellationToken = default)
        {
            var client = new DocumentStyleClient(serverBaseUrl);
            var region = TemplateStore.NormalizeRegion(regionCode);

            // Ask for the chosen region first, then for the unscoped catalog; the first
            // entry seen for a template id wins.
            var items = new List<DocumentStyleItem>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            string? failure = null;
            var succeeded = 0;
            // For region "CN" this asks for "CN" and then for null; an empty normalized region
            // asks only for null.
            foreach (var tryRegion in region.Length == 0 ? new string?[] { null } : new string?[] { region, null })
            {
                var catalog = await client.GetCatalogAsync(tryRegion, cancellationToken).ConfigureAwait(false);
                if (!catalog.Ok)
                {
                    // Only the first failure message is kept, for the case where every request
                    // fails.
                    failure ??= catalog.Msg;
                    continue;
                }
                // One fetched catalog is enough to go on, even if the other request failed.
                succeeded++;
                foreach (var item in catalog.Items)
                {
                    // Because HashSet.Add rejects repeats, a region-specific entry shadows the
                    // unscoped entry with the same id. Blank ids are dropped.
                    if (!string.IsNullOrWhiteSpace(item.TemplateId) && seen.Add(item.TemplateId))
                    {
                        items.Add(item.Trimmed());
                    }
                }
            }
            if (succeeded == 0)
            {
                return new StyleSyncResult(false, failure ?? "取不到样式清单，本次跳过（本地样式不受影响）。", 0, 0);
            }

            var state = StyleSyncState.Load();
            var notes = new List<string>();
            var updated = 0;
            var skipped = 0;

            foreach (var item in items)
            {
                // Items with no version, including null versions turned empty by Trimmed, are
                // skipped without a note.
                if (string.IsNullOrWhiteSpace(item.Version))
                {
                    skipped++;
                    continue;
                }
                if (!IsCompatible(item.MinAppVersion))
                {
                    notes.Add($"{item.TemplateId} 需要客户端 {item.MinAppVersion} 起，已跳过");
                    skipped++;
                    continue;
                }
                if (IsUpToDate(item, state))
                {
                    skipped++;
                    continue;
                }

                // With no catalog URL, the path is built from the id and version, e.g.
                // /api/win/v5/doc-styles/a/2.zip.
                var bytes = await client.DownloadAsync(item.Url ?? $"/api/win/v5/doc-styles/{item.TemplateId}/{item.Version}.zip", cancellationToken).ConfigureAwait(false);
                if (bytes is null)
                {
                    notes.Add($"{item.TemplateId} 下载失败");
                    continue;
                }
                // The hash is checked only when the catalog supplies one; the hex comparison
                // ignores case.
                if (!string.IsNullOrWhiteSpace(item.Sha256) && !string.Equals(DocumentStyleClient.Sha256Hex(bytes), item.Sha256, StringComparison.OrdinalIgnoreCase))
                {
                    notes.Add($"{item.TemplateId} 校验失败（sha256 不符），已丢弃");
                    continue;
                }

                // The GUID suffix keeps temp names unique across templates and runs.
                var temp = System.IO.Path.Combine(System.IO.Path.GetTempPath(), $"style-{item.TemplateId}-{Guid.NewGuid():N}.zip");
                try
                {
                    File.WriteAllBytes(temp, bytes);
                    if (!RegionStyleService.ImportPackage(temp, out var error))
                    {
                        notes.Add($"{item.TemplateId}：{error}");
                        // This continue still runs the finally block, so the temp file is deleted.
                        continue;
                    }
                    // The state changes only after the import succeeds, so a failed install is
                    // retried on the next sync.
                    state.Templates[item.TemplateId] = new StyleSyncEntry
                    {
                        Version = item.Version,
                        Sha256 = item.Sha256,
                        SyncedAt = DateTime.Now.ToString("s")
                    };
                    updated++;
                }
                catch (Exception ex)
                {
                    notes.Add($"{item.TemplateId} 写入失败：{ex.Message}");
                }
                finally
                {
                    // Deletion errors are ignored so cleanup never hides the import outcome.
                    try { File.Delete(temp); } catch { }
                }
            }

            // The state is saved even when nothing changed.
            state.Save();
            // Skipped includes incompatible and version-less items, not only current ones.
            var summary = updated == 0
                ? $"样式已是最新（检查了 {items.Count} 个模板）。"
                : $"已更新 {updated} 个样式包" + (skipped > 0 ? $"，{skipped} 个已是最新。" : "。");
            if (notes.Count > 0)
            {
                // At most three notes are shown; an ellipsis marks that more exist.
                summary += " " + string.Join("；", notes.Take(3)) + (notes.Count > 3 ? "…" : string.Empty);
            }
            return new StyleSyncResult(true, summary, updated, skipped);
        }

        /// <summary>True when the registry adds nothing over what is installed locally.</summary>
        private static bool IsUpToDate(DocumentStyleItem item, StyleSyncState state)
        {
            // Compare against the active version actually installed on this machine, so a
            // change of the local active version resyncs cleanly.
            if (!string.Equals(LocalActiveVersion(item.TemplateId), item.Version, StringComparison.OrdinalIgnoreCase))
            {
                // A missing or unreadable local manifest gives null, which never equals a
                // non-blank version, so the package is installed.
                return false;
            }
            if (string.IsNullOrWhiteSpace(item.Sha256))
            {
                // Without a server hash, a matching version alone counts as current.
                return true;
            }
            // With a hash, the recorded entry must carry the same hash. If the server re-ships
            // version 2 with a new hash, the match fails and the package reinstalls.
            return state.Templates.TryGetValue(item.TemplateId, out var entry)
                   && string.Equals(entry.Sha256, item.Sha256, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Reads ActiveVersion from the template's installed manifest. Null means no manifest was
        /// found or it could not be read.
        /// </summary>
        private static string? LocalActiveVersion(string templateId)
        {
            var manifestPath = TemplateLocations.ResolveManifest(templateId);
            if (manifestPath is null)
            {
                return null;
            }
            try
            {
                return System.Text.Json.JsonSerializer.Deserialize<TemplateManifest>(File.ReadAllText(manifestPath), TemplateManifestJsonContext.Default.TemplateManifest)?.ActiveVersion;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>minApp is the client version the style needs; an empty requirement lets it through.</summary>
        private static bool IsCompatible(string? minAppVersion)
        {
            if (string.IsNullOrWhiteSpace(minAppVersion))
            {
                return true;
            }
            // The client passes when CompareVersions ranks AppVersion at or above the requirement.
            return TemplateStore.CompareVersions(AppVersion, minAppVersion) >= 0;
        }

        /// <summary>
        /// Mutates the catalog item in place and returns the same instance. A null version becomes
        /// empty, and a blank URL becomes null so the default download path is used.
        /// </summary>
        private static DocumentStyleItem Trimmed(this DocumentStyleItem item)
        {
            item.TemplateId = item.TemplateId.Trim();
            item.Version = item.Version?.Trim() ?? string.Empty;
            item.Url = string.IsNullOrWhiteSpace(item.Url) ? null : item.Url.Trim();
            return item;
        }
    }
}
