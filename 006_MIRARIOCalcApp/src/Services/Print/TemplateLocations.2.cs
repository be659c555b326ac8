/*
 * Locates template directories in two roots: the per-user application data folder first and the
 * folder beside the executable second. Root order decides precedence. ResolveRoot and
 * ResolveManifest use the first root that contains the template, ResolveRoots returns every such
 * root, and ListTemplateIds merges both roots' subfolder names.
 */
namespace MIRARIO.Calc.App.Services.Print;

/// <summary>
/// 模板存放位置解析：<br />
/// — 安装包自带：与可执行文件同级的 <c>templates/{templateId}/</c>，<br />
/// — 用户目录覆盖：<c>%ApplicationData%\MIRARIO.Calc\templates\{templateId}/</c>（优先级更高）。
/// </summary>
public static class TemplateLocations
{
    /// <summary>用户目录级覆盖路径（可写，不需要管理员权限）。</summary>
    public static string UserRoot { get; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                     "MIRARIO.Calc", "templates");

    /// <summary>随可执行文件内置的模板目录。</summary>
    public static string BundledRoot { get; } =
        Path.Combine(AppContext.BaseDirectory, "templates");

    /// <summary>所有模板搜索根，用户目录在前。</summary>
    public static IReadOnlyList<string> AllRoots { get; } =
        [UserRoot, BundledRoot];

    /// <summary>返回某模板实际所在的根目录，不存在则返回 null。</summary>
    public static string? ResolveRoot(string templateId)
    {
        if (string.IsNullOrWhiteSpace(templateId)) return null;
        foreach (var root in AllRoots)
        {
            // A user folder for the id hides the bundled one, whatever files it contains.
            if (Directory.Exists(Path.Combine(root, templateId)))
                return root;
        }
        return null;
    }

    /// <summary>按优先级返回所有实际存在该模板的根目录（用户目录覆盖在前）。</summary>
    public static IReadOnlyList<string> ResolveRoots(string templateId)
    {
        // The order matches AllRoots, so callers such as the DocumentPaperHtml cache signature see
        // the user root first.
        if (string.IsNullOrWhiteSpace(templateId)) return Array.Empty<string>();
        var roots = new List<string>(AllRoots.Count);
        foreach (var root in AllRoots)
        {
            if (Directory.Exists(Path.Combine(root, templateId))) roots.Add(root);
        }
        return roots;
    }

    /// <summary>返回 manifest.json 的实际路径，不存在则返回 null。</summary>
    public static string? ResolveManifest(string templateId)
    {
        // Only the winning root is checked: if the user folder exists without manifest.json, null
        // is returned even when the bundled copy has one.
        var root = ResolveRoot(templateId);
        if (root is null) return null;
        var path = Path.Combine(root, templateId, "manifest.json");
        return File.Exists(path) ? path : null;
    }

    /// <summary>该模板是否存在用户目录覆盖。</summary>
    public static bool HasUserOverride(string templateId)
        => Directory.Exists(Path.Combine(UserRoot, templateId));

    /// <summary>确保用户覆盖根目录存在。</summary>
    public static string EnsureUserRoot()
    {
        Directory.CreateDirectory(UserRoot);
        return UserRoot;
    }

    /// <summary>列出所有模板 id（去重）。</summary>
    public static IReadOnlyList<string> ListTemplateIds()
    {
        // Names are deduplicated case-insensitively, and the first spelling seen, from the user
        // root, is kept. Missing roots are skipped and dot-prefixed folders are ignored.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var result = new List<string>();
        foreach (var root in AllRoots)
        {
            if (!Directory.Exists(root)) continue;
            foreach (var dir in Directory.GetDirectories(root))
            {
                var id = Path.GetFileName(dir);
                if (id.StartsWith(".", StringComparison.Ordinal)) continue;
                if (seen.Add(id)) result.Add(id);
            }
        }
        return result;
    }
}
