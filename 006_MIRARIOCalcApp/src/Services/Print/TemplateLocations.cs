/*
 * Locates template folders on disk under two roots, the per-user ApplicationData folder and the
 * templates folder beside the executable, checked in that order. A template counts as present in a
 * root when a subdirectory named by its ID exists there. ResolveRoot returns the first such root,
 * ResolveRoots returns all of them, and ResolveManifest builds on ResolveRoot. ListTemplateIds
 * walks both roots, keeps folder names that pass IsTemplateId and drops case-insensitive
 * duplicates, so a user folder hides a bundled one of the same name.
 */
namespace MIRARIO.Calc.App.Services.Print;

/// <summary>
/// 模板解析根目录：用户级目录与随程序发行的目录。
/// </summary>
public static class TemplateLocations
{
    /// <summary>
    /// 用户级模板目录（%APPDATA%\MIRARIO.Calc\templates）。
    /// </summary>
    public static string UserRoot { get; } =
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "MIRARIO.Calc",
            "templates");

    /// <summary>随程序发行的模板目录（&lt;exe目录&gt;\templates）。</summary>
    public static string BundledRoot { get; } =
        Path.Combine(AppContext.BaseDirectory, "templates");

    /// <summary>
    /// 模板解析顺序：用户级优先 → 随发行。
    /// </summary>
    public static IReadOnlyList<string> AllRoots { get; } = new[] { UserRoot, BundledRoot };

    /// <summary>模板ID 所处的根（用户级优先于随发行）；不存在时返回 null。</summary>
    public static string? ResolveRoot(string? templateId)
    {
        // Blank IDs return null without touching the disk.
        if (string.IsNullOrWhiteSpace(templateId))
        {
            return null;
        }

        foreach (string root in AllRoots)
        {
            // Only the folder's existence is checked, not its contents, so an empty user folder
            // still wins over the bundled one.
            if (Directory.Exists(Path.Combine(root, templateId)))
            {
                return root;
            }
        }

        return null;
    }

    /// <summary>
    /// 含该模板ID 的所有模板根，按用户级优先于随发行的顺序。
    /// </summary>
    public static IReadOnlyList<string> ResolveRoots(string? templateId)
    {
        if (string.IsNullOrWhiteSpace(templateId))
        {
            return [];
        }

        // Holds at most two entries, in user-then-bundled order; a blank ID or a template found
        // nowhere gives an empty list.
        List<string> roots = new(AllRoots.Count);
        foreach (string root in AllRoots)
        {
            if (Directory.Exists(Path.Combine(root, templateId)))
            {
                roots.Add(root);
            }
        }

        return roots;
    }

    /// <summary>
    /// 模板的 manifest.json 路径；模板不存在（或没有 manifest）时返回 null。
    /// </summary>
    public static string? ResolveManifest(string? templateId)
    {
        // Only the first root is searched. If a user folder exists without manifest.json, the
        // result is null even when the bundled copy has one.
        string? root = ResolveRoot(templateId);
        if (root is null)
        {
            return null;
        }

        // The null-forgiving operator is backed by ResolveRoot having already rejected a null or
        // blank ID.
        string manifest = Path.Combine(root, templateId!, "manifest.json");
        return File.Exists(manifest) ? manifest : null;
    }

    /// <summary>该模板是否存在用户级覆盖。</summary>
    public static bool HasUserOverride(string? templateId) =>
        !string.IsNullOrWhiteSpace(templateId) &&
        Directory.Exists(Path.Combine(UserRoot, templateId!));

    /// <summary>确保用户级根目录存在。</summary>
    public static string EnsureUserRoot()
    {
        // CreateDirectory also creates missing parent folders and does nothing when the folder
        // already exists.
        Directory.CreateDirectory(UserRoot);
        return UserRoot;
    }

    /// <summary>枚举所有可用模板ID（用户级 + 随发行，去重）。</summary>
    public static IReadOnlyList<string> ListTemplateIds()
    {
        List<string> ids = new();
        // Duplicates are found case-insensitively. With "Receipt" under the user root and
        // "receipt" under the bundled root, only "Receipt" is listed, and user IDs come first.
        HashSet<string> seen = new(StringComparer.OrdinalIgnoreCase);

        foreach (string root in AllRoots)
        {
            // A missing root, for example a user folder never created, is skipped instead of
            // making GetDirectories throw.
            if (!Directory.Exists(root))
            {
                continue;
            }

            foreach (string dir in Directory.GetDirectories(root))
            {
                string id = Path.GetFileName(dir);
                if (IsTemplateId(id) && seen.Add(id))
                {
                    ids.Add(id);
                }
            }
        }

        return ids;
    }

    /// <summary>
    /// 模板ID 形态校验：非空、不以「.」开头、不以「.bak」结尾。
    /// </summary>
    public static bool IsTemplateId(string? id)
    {
        if (string.IsNullOrWhiteSpace(id))
        {
            return false;
        }

        // Names starting with "." are rejected.
        if (id.StartsWith(".", StringComparison.Ordinal))
        {
            return false;
        }

        // 备份目录不当模板
        if (id.EndsWith(".bak", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        return true;
    }
}
