/*
 * Keeps the updater's on-disk handoff files under `UpdatePaths`: a JSON pending plan, a text ready
 * marker, a rollback-request note and a JSON state file. Every write goes through `WriteAtomic`
 * (temp file then replace or move) after the update root is created. Failures are swallowed and
 * surface as false, null or a zero count rather than exceptions. `IsReadyFor` links the ready
 * marker to a caller-supplied nonce. `PruneStaging` spares the staging folder that the pending
 * plan still points into, and the static helpers trim old app copies under `_previous`.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace MIRARIO.Calc.App.Services.Update
{
    public sealed class UpdateStateStore
    {
        /// <summary>
        /// UTF-8 without a byte-order mark, so readers see the JSON or text starting at its first
        /// character.
        /// </summary>
        private static readonly System.Text.UTF8Encoding Utf8NoBom = new(false);

        private readonly UpdatePaths _paths;

        public UpdateStateStore(UpdatePaths? paths = null)
        {
            _paths = paths ?? new UpdatePaths(null);
        }

        public UpdatePaths Paths => _paths;

        public bool TryWritePending(UpdatePendingPlan plan)
        {
            ArgumentNullException.ThrowIfNull(plan);
            try
            {
                // The folder must exist before `WriteAtomic` can create its `.tmp` file beside the
                // target.
                Directory.CreateDirectory(_paths.UpdateRoot);
                WriteAtomic(_paths.PendingFile, JsonSerializer.Serialize(plan, AppJsonContext.Default.UpdatePendingPlan));
                return true;
            }
            catch
            {
                return false;
            }
        }

        public UpdatePendingPlan? TryReadPending()
        {
            try
            {
                if (!File.Exists(_paths.PendingFile))
                {
                    return null;
                }

                // Unreadable or corrupt JSON returns null, just like a missing file, so callers
                // cannot tell the two apart.
                return JsonSerializer.Deserialize(File.ReadAllText(_paths.PendingFile), AppJsonContext.Default.UpdatePendingPlan);
            }
            catch
            {
                return null;
            }
        }

        public void ClearPending()
        {
            TryDelete(_paths.PendingFile);
        }

        public bool HasPending => SafeExists(_paths.PendingFile);

        public bool TryWriteReady(UpdateReadyMarker marker)
        {
            ArgumentNullException.ThrowIfNull(marker);
            try
            {
                Directory.CreateDirectory(_paths.UpdateRoot);
                WriteAtomic(_paths.ReadyFile, marker.ToText());
                return true;
            }
            catch
            {
                return false;
            }
        }

        public UpdateReadyMarker? TryReadReady()
        {
            try
            {
                return File.Exists(_paths.ReadyFile) ? UpdateReadyMarker.TryParse(File.ReadAllText(_paths.ReadyFile)) : null;
            }
            catch
            {
                return null;
            }
        }

        public void ClearReady()
        {
            TryDelete(_paths.ReadyFile);
        }

        public bool IsReadyFor(string nonce)
        {
            // An empty nonce is rejected without reading the file at all.
            if (string.IsNullOrEmpty(nonce))
            {
                return false;
            }

            var marker = TryReadReady();
            // All three checks must pass: a marker whose Result is "OK" with nonce "abc" matches
            // "abc" but not "ABC", because the result check ignores case and the nonce check is
            // ordinal.
            return marker is not null
                && marker.Result.Equals("ok", StringComparison.OrdinalIgnoreCase)
                && string.Equals(marker.Nonce, nonce, StringComparison.Ordinal);
        }

        public void RequestRollback(string reason)
        {
            try
            {
                Directory.CreateDirectory(_paths.UpdateRoot);
                // The file holds a local timestamp line followed by the reason; any write failure
                // is ignored and gives no signal to the caller.
                WriteAtomic(_paths.RollbackRequestFile, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss}\n{reason}\n");
            }
            catch
            {
            }
        }

        public bool HasRollbackRequest => SafeExists(_paths.RollbackRequestFile);

        public void ClearRollbackRequest()
        {
            TryDelete(_paths.RollbackRequestFile);
        }

        public bool TryWriteState(UpdateState state)
        {
            ArgumentNullException.ThrowIfNull(state);
            try
            {
                Directory.CreateDirectory(_paths.UpdateRoot);
                // The default log path is written into the caller's own `state` object, not into a
                // copy.
                state.LogFile ??= _paths.LogFile;
                WriteAtomic(_paths.StateFile, JsonSerializer.Serialize(state, AppJsonContext.Default.UpdateState));
                return true;
            }
            catch
            {
                return false;
            }
        }

        public UpdateState? TryReadState()
        {
            try
            {
                return File.Exists(_paths.StateFile)
                    ? JsonSerializer.Deserialize<UpdateState>(File.ReadAllText(_paths.StateFile), AppJsonContext.Default.UpdateState)
                    : null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Returns how many staging subfolders were removed; an exception midway is swallowed and
        /// the partial count is returned.
        /// </summary>
        public int PruneStaging(string? keepVersion = null)
        {
            var deleted = 0;
            try
            {
                if (!Directory.Exists(_paths.StagingRoot))
                {
                    return 0;
                }

                var pendingPackage = TryReadPending()?.PackageFile;
                foreach (var dir in Directory.GetDirectories(_paths.StagingRoot))
                {
                    var name = Path.GetFileName(dir);
                    // Folder names are compared with the sanitized form of `keepVersion`, ignoring
                    // case, because that is how the staging folder names are matched here.
                    if (keepVersion is not null && name.Equals(UpdatePaths.SanitizeSegment(keepVersion), StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    // The appended separator keeps a pending package in "...\1.2\pkg.zip" from
                    // protecting a sibling folder "...\1.20".
                    if (pendingPackage is not null && pendingPackage.StartsWith(dir + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    // `TryDeleteDirectory` also reports true when the folder has already vanished,
                    // so such folders are still counted.
                    if (TryDeleteDirectory(dir))
                    {
                        deleted++;
                    }
                }
            }
            catch
            {
            }

            return deleted;
        }

        /// <summary>
        /// Returns full paths under appRoot\_previous sorted by folder name in descending ordinal
        /// order, so "v2" comes before "v10"; a missing folder or any error yields an empty list.
        /// </summary>
        public static IReadOnlyList<string> ListPrevious(string appRoot)
        {
            try
            {
                var previous = Path.Combine(Path.GetFullPath(appRoot), "_previous");
                if (!Directory.Exists(previous))
                {
                    return [];
                }

                return Directory
                    .GetDirectories(previous)
                    .OrderByDescending(d => Path.GetFileName(d), StringComparer.Ordinal)
                    .ToList();
            }
            catch
            {
                return [];
            }
        }

        public static int PrunePrevious(string appRoot, int keep = 1)
        {
            var all = ListPrevious(appRoot);
            var deleted = 0;
            // A negative `keep` counts as 0; with the default of 1, every folder except the first
            // in `ListPrevious` order is deleted.
            foreach (var dir in all.Skip(Math.Max(keep, 0)))
            {
                if (TryDeleteDirectory(dir))
                {
                    deleted++;
                }
            }

            return deleted;
        }

        private static void WriteAtomic(string path, string content)
        {
            // The content lands fully in the `.tmp` file first, so the target is either the old
            // complete file or the new one; a stale `.tmp` from an earlier failure is simply
            // overwritten.
            var tmp = path + ".tmp";
            File.WriteAllText(tmp, content, Utf8NoBom);
            if (File.Exists(path))
            {
                // Replace is used when the target exists, with no backup file; otherwise a plain
                // move puts the new file in place.
                File.Replace(tmp, path, null, ignoreMetadataErrors: true);
            }
            else
            {
                File.Move(tmp, path);
            }
        }

        private static bool SafeExists(string path)
        {
            try { return File.Exists(path); } catch { return false; }
        }

        private static void TryDelete(string path)
        {
            try
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch
            {
            }
        }

        private static bool TryDeleteDirectory(string directory)
        {
            try
            {
                // An already-missing directory counts as success; only a failed delete returns
                // false.
                if (Directory.Exists(directory))
                {
                    Directory.Delete(directory, recursive: true);
                }

                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
