/*
 * Locates native template layouts on disk and loads them as TemplateDescriptor values. The store
 * keeps an ordered list of root directories, and every lookup walks them in that order, so a
 * template or version in an earlier root hides the same name in a later one. Load does the main
 * work. It finds the template's directories across all roots and reads the first readable
 * manifest. It then picks a version: the requested one, else a manifest variant matched by region
 * prefix, else activeVersion, else the newest. Finally it locates that version through the
 * region-tree, public and legacy layouts and parses layout.json. Failures come back as descriptors
 * with Available false and a note, and only Resolve turns them into exceptions.
 */
using System.Text;
using System.Text.Json;

namespace MIRARIO.Calc.Rendering;

/// <summary>
/// 进程内原生模板的解析与加载。
///
/// 磁盘布局（每个模板一个目录、每个版本一个子目录，对齐 docs/template-package.md）：
/// <code>
/// templates/                    ← 模板种（如 zhiye-receipt）
/// ├─ manifest.json              ← 可选：模板级 manifest（标题 / 候选版本 / 停启用）
/// ├─ shijian-20261/             ← 版本目录
/// │  └─ layout.json             ← DocumentLayout 几何 DSL（专属于本版本）
/// └─ shijian-2027/
///    └─ layout.json
/// → 请求 (template_id, version) → 定位 templates/&lt;id&gt;/&lt;version&gt;/layout.json
///   （版本为空→templates/&lt;id&gt;/manifest.json 的 activeVersion；再无则取最新版本目录）
/// </code>
/// 模板公开区划为 000000（见 <see cref="PublicRegionKey"/>）；地区式样目录按区划树存放为
/// &lt;区划&gt;/&lt;版本&gt;，旧打包则在版本名后带区划后缀（如 shijian-2027-110000）。两种命名
/// <see cref="ResolveVersionDirectory"/> 一并兼容。
/// </summary>
public sealed class TemplateStore
{
    /// <summary>
    /// The list is non-empty and has no blank or case-insensitive duplicate entries; its order is
    /// the lookup priority used by every method below.
    /// </summary>
    private readonly IReadOnlyList<string> _roots;

    /// <summary>模板与式样的公开区划（http://www.mca.gov.cn/sj/tjbz），即区划树顶层。</summary>
    public const string PublicRegionKey = "000000";

    /// <summary>
    /// A single root is wrapped in an array so all validation runs through the list constructor.
    /// </summary>
    public TemplateStore(string rootDirectory)
        : this(new[] { rootDirectory })
    {
    }

    /// <summary>
    /// 按开发态优先的顺序接收一组模板一级目录。
    ///
    /// 列表/同名时前者优先——便于「本地覆盖 + 镜像」叠加读取。
    /// </summary>
    public TemplateStore(IEnumerable<string> rootDirectories)
    {
        ArgumentNullException.ThrowIfNull(rootDirectories);
        // Distinct keeps the first occurrence, so "dev" followed by "DEV" leaves "dev" in its
        // original priority slot; roots are not checked for existence here.
        var arr = rootDirectories
            .Where(r => !string.IsNullOrWhiteSpace(r))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

        // Other members index _roots[0] or loop over the list, so an empty list is rejected up
        // front.
        if (arr.Length == 0)
            throw new ArgumentException("至少需要一个模板根目录。", nameof(rootDirectories));

        _roots = arr;
    }

    /// <summary>首个模板根目录（兼容旧用法）。</summary>
    public string Root => _roots[0];

    /// <summary>有效模板根目录清单。</summary>
    public IReadOnlyList<string> Roots => _roots;

    private IReadOnlyList<string> TemplateDirs(string templateId)
    {
        // An id such as "../x" or "a/b" yields no directories, which Load reports as a missing
        // template without building a path outside the roots.
        if (!IsPathSegment(templateId))
            return Array.Empty<string>();

        var list = new List<string>(_roots.Count);
        // Only roots that contain the template are kept, in root order, so index 0 is the
        // highest-priority copy.
        foreach (var r in _roots)
        {
            var d = Path.Combine(r, templateId);
            if (Directory.Exists(d))
                list.Add(d);
        }

        return list;
    }

    /// <summary>模板 ID 与版本名须为单级目录名（不含分隔符、不为 . / ..、非根路径）。</summary>
    private static bool IsPathSegment(string? name)
        => !string.IsNullOrEmpty(name)
           && name != "."
           && name != ".."
           && name.IndexOfAny(['/', '\\', '\0']) < 0
           && !Path.IsPathRooted(name);

    /// <summary>扫描模板根目录，列出所有模板种；每个种解析缺省版本。</summary>
    public IReadOnlyList<TemplateDescriptor> List()
    {
        var list = new List<TemplateDescriptor>();
        // The comparison is case-insensitive, like root deduplication, so "Receipt" in a later
        // root is hidden by "receipt" in an earlier one.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var r in _roots)
        {
            if (!Directory.Exists(r))
                continue;

            // Sorting makes the listing stable within each root, while the overall order stays
            // root by root.
            foreach (var dir in Directory.GetDirectories(r).OrderBy(d => d, StringComparer.OrdinalIgnoreCase))
            {
                var id = Path.GetFileName(dir);
                // Hidden directories such as ".git" are not treated as templates.
                if (id.StartsWith(".", StringComparison.Ordinal))
                    continue;

                if (!seen.Add(id)) // 前者优先
                    continue;

                // Each entry is loaded with no version or region, so it shows the default version
                // and may be unavailable rather than thrown.
                list.Add(Load(id, null, null));
            }
        }

        return list;
    }

    /// <summary>
    /// 定位模板中指定版本的目录：区划树（6 位区划键）→ 公共区划 <c>000000</c>
    /// → 旧平铺版本目录 → 旧区划命名（<c>&lt;版本&gt;-&lt;区划&gt;</c>）。<paramref name="version"/> 为空返回 null。
    /// </summary>
    public static string? ResolveVersionDirectory(string templateDir,
        string? regionCode, string? version)
    {
        // A blank or invalid version returns null before any path is built from it.
        if (string.IsNullOrWhiteSpace(version))
            return null;

        if (!Directory.Exists(templateDir))
            return null;

        var ver = version.Trim();
        if (!IsPathSegment(ver))
            return null;

        // Example: region "11-0105" normalizes to "110105", so the first probe is
        // templateDir/110105/version.
        var norm = NormalizeRegion(regionCode);

        // 区划树：<区划>/<版本>
        if (norm.Length > 0)
        {
            var regionTreePath = Path.Combine(templateDir, norm, ver);
            if (Directory.Exists(regionTreePath))
                return regionTreePath;
        }

        // 公共式样：000000/<版本>
        var publicPath = Path.Combine(templateDir, PublicRegionKey, ver);
        if (Directory.Exists(publicPath))
            return publicPath;

        // 旧结构：平铺版本目录本身，区划命名为 <版本>-<区划>
        var basePath = Path.Combine(templateDir, ver);
        // A flat legacy directory named after the version alone counts as the public style.
        if (Directory.Exists(basePath))
            return basePath;

        if (norm.Length > 0)
        {
            // Example: version "shijian-2027" with region "110000" probes "shijian-2027-110000";
            // this check runs last, so any public style wins over it.
            var regionPath = Path.Combine(templateDir, ver + "-" + norm);
            if (Directory.Exists(regionPath))
                return regionPath;
        }

        return null;
    }

    /// <summary>
    /// Returns true when any of the four layouts resolves and false for a blank version.
    /// </summary>
    public static bool HasVersion(string templateDir, string? regionCode, string version)
        => ResolveVersionDirectory(templateDir, regionCode, version) is not null;

    /// <summary>区划命中判定用：仅查区划树 <c>&lt;区划&gt;/&lt;版本&gt;</c>（不回退公共或基础版）。</summary>
    private static string? FindRegionDirectory(IReadOnlyList<string> dirs, string region, string version)
    {
        // The first root holding the exact region/version directory wins; there is no fallback,
        // because Load uses a miss to record that a variant's region package is absent.
        foreach (var d in dirs)
        {
            var regionTreePath = Path.Combine(d, region, version);
            if (Directory.Exists(regionTreePath))
                return regionTreePath;
        }

        return null;
    }

    /// <summary>版本目录定位（含基础版回退）：区划树 → 公共 <c>000000</c> → 旧平铺（版本目录本身）
    /// → 旧区划命名。</summary>
    private static string? FindVersionDirectory(IReadOnlyList<string> dirs, string? regionCode, string version)
    {
        // The tiers match ResolveVersionDirectory but span all roots, and each tier checks every
        // root before moving on, so a region-tree hit in the last root beats a public hit in the
        // first.
        var norm = NormalizeRegion(regionCode);

        if (norm.Length > 0)
        {
            var regionDir = FindRegionDirectory(dirs, norm, version);
            if (regionDir is not null)
                return regionDir;
        }

        foreach (var d in dirs)
        {
            var publicDir = Path.Combine(d, PublicRegionKey, version);
            if (Directory.Exists(publicDir))
                return publicDir;
        }

        foreach (var d in dirs)
        {
            var basePath = Path.Combine(d, version);
            if (Directory.Exists(basePath))
                return basePath;
        }

        if (norm.Length > 0)
        {
            foreach (var d in dirs)
            {
                var regionPath = Path.Combine(d, version + "-" + norm);
                if (Directory.Exists(regionPath))
                    return regionPath;
            }
        }

        return null;
    }

    private static string? BuildNote(string matchedRegion, string missingVariantRegion, string? manifestNote)
    {
        // The manifest note is appended after a separator only when it has text.
        var tail = string.IsNullOrWhiteSpace(manifestNote) ? string.Empty : "；" + manifestNote;
        // A matched region takes precedence over a missing one; with neither, the manifest note is
        // returned unchanged and may be null.
        if (matchedRegion.Length > 0)
            return "已按区划 " + matchedRegion + " 命中地区式样" + tail;

        if (missingVariantRegion.Length > 0)
            return "区划 " + missingVariantRegion + " 的地区式样目录缺失（样式包不全？），已回退公共式样" + tail;

        return manifestNote;
    }

    /// <summary>版本枚举：兼容含 layout.json 的平铺版本目录（含旧命名 <c>&lt;版本&gt;[-&lt;区划&gt;]</c>）与区划树
    /// <c>&lt;区划&gt;/&lt;版本&gt;</c>（取其下含 layout.json 的版本名）。</summary>
    public static IEnumerable<string> EnumerateVersions(string templateDir)
    {
        if (!Directory.Exists(templateDir))
            yield break;

        // A child is either a version directory with its own layout.json or a region directory
        // whose children are versions; only these two levels are searched.
        foreach (var sub in Directory.GetDirectories(templateDir))
        {
            var name = Path.GetFileName(sub);
            if (name.StartsWith(".", StringComparison.Ordinal))
                continue;

            if (File.Exists(Path.Combine(sub, "layout.json")))
            {
                // Legacy names are yielded whole, for example "shijian-2027-110000", without being
                // split into version and region.
                yield return name;
                continue;
            }

            foreach (var v in Directory.GetDirectories(sub))
            {
                if (File.Exists(Path.Combine(v, "layout.json")))
                    yield return Path.GetFileName(v);
            }
        }
    }

    /// <summary>
    /// 列出模板已装的式样，每项为「区划@版本」：区划树 <c>&lt;区划&gt;/&lt;版本&gt;</c>，公共式样
    /// （<c>000000/&lt;版本&gt;</c> 与旧平铺版本目录）记为「000000@版本」，旧区划命名
    /// <c>&lt;版本&gt;-&lt;区划&gt;</c> 记为「区划@版本」。只计含 layout.json 的目录。
    /// </summary>
    public IReadOnlyList<string> EnumerateRegionStyles(string templateId)
    {
        var styles = new List<string>();
        foreach (var dir in TemplateDirs(templateId))
        {
            foreach (var sub in Directory.GetDirectories(dir).OrderBy(d => d, StringComparer.OrdinalIgnoreCase))
            {
                var name = Path.GetFileName(sub);
                if (name.StartsWith(".", StringComparison.Ordinal))
                    continue;

                if (File.Exists(Path.Combine(sub, "layout.json")))
                {
                    // Example: "shijian-2027-110000" has the six-digit suffix "110000", giving
                    // "110000@shijian-2027"; "shijian-2027" has suffix "2027", so it is filed as
                    // "000000@shijian-2027".
                    var dash = name.LastIndexOf('-');
                    var suffix = dash > 0 ? name[(dash + 1)..] : string.Empty;
                    styles.Add(suffix.Length == 6 && suffix.All(char.IsAsciiDigit)
                        ? suffix + "@" + name[..dash]
                        : PublicRegionKey + "@" + name);
                    continue;
                }

                // Only all-digit names count as region directories, and other directories without
                // a layout are ignored; "000000" passes, so its versions become "000000@version".
                if (name.Length == 0 || !name.All(char.IsAsciiDigit))
                    continue;

                foreach (var v in Directory.GetDirectories(sub).OrderBy(d => d, StringComparer.OrdinalIgnoreCase))
                {
                    if (File.Exists(Path.Combine(v, "layout.json")))
                        styles.Add(name + "@" + Path.GetFileName(v));
                }
            }
        }

        // The same style from several roots, or from both a 000000 tree and a flat directory,
        // collapses to one entry in first-seen order.
        return styles.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>请求解析：未指定版本时返回 manifest 固定版本或目录中最新一份。</summary>
    public TemplateDescriptor Resolve(string? templateId, string? version)
        => Resolve(templateId, version, null);

    /// <summary>带区划提示的解析：按 manifest <c>variants</c> 选取该区划的渲染版本；
    /// 模板不可用时抛出 <see cref="TemplateUnavailableException"/>。</summary>
    public TemplateDescriptor Resolve(string? templateId, string? version = null, string? region = null)
    {
        // A missing id is reported with an empty TemplateId.
        if (string.IsNullOrWhiteSpace(templateId))
            throw new TemplateUnavailableException(string.Empty, "未指定模板 ID。");

        // Only the id is trimmed here; version and region pass to Load as given.
        var d = Load(templateId.Trim(), version, region);
        // Load does not throw for missing or bad templates; its Available flag becomes an
        // exception here, with the descriptor's note as the message.
        if (!d.Available)
            throw new TemplateUnavailableException(d.TemplateId, d.Note ?? "模板不可用。");
        return d;
    }

    /// <summary>归一化区划码：只保留数字；超过 6 位时截取前 6 位。</summary>
    public static string NormalizeRegion(string? regionCode)
    {
        if (string.IsNullOrWhiteSpace(regionCode))
            return string.Empty;

        var sb = new StringBuilder(regionCode.Length);
        // Example: "11-01-05 00" keeps "11010500", which the length check then cuts to "110105".
        foreach (var c in regionCode)
        {
            if (char.IsAsciiDigit(c))
                sb.Append(c);
        }

        var digits = sb.ToString();
        // Shorter results are kept as they are, for example "1101" as a four-digit prefix.
        return digits.Length > 6 ? digits[..6] : digits;
    }

    /// <summary>按版本序比较取最大值：按 <c>.</c> / <c>-</c> / <c>_</c> 分段，段为数字时数值比较否则序数比较。</summary>
    public static string? PickNewestVersion(IEnumerable<string> versions)
    {
        string? best = null;
        foreach (var v in versions)
        {
            // A tie keeps the earlier value, and empty input yields null, which Load treats as
            // having no versions.
            if (best is null || CompareVersions(v, best) > 0)
                best = v;
        }

        return best;
    }

    /// <summary>版本序比较：按 <c>.</c> / <c>-</c> / <c>_</c> 分段，段为数字时数值比较否则序数比较。</summary>
    public static int CompareVersions(string left, string right)
    {
        // Example: "shijian-2027" against "shijian-20261" splits into the segments "shijian" and
        // "2027" against "shijian" and "20261"; the first segments match and 2027 < 20261
        // numerically, so the second is newer.
        var lp = left.Split('.', '-', '_');
        var rp = right.Split('.', '-', '_');
        var n = Math.Max(lp.Length, rp.Length);

        for (var i = 0; i < n; i++)
        {
            // A missing segment is null and compares as an empty string, so "1.2.1" ranks newer
            // than "1.2".
            var l = i < lp.Length ? lp[i] : null;
            var r = i < rp.Length ? rp[i] : null;
            if (l == r)
                continue;

            var ln = int.TryParse(l, out var lnum);
            var rn = int.TryParse(r, out var rnum);
            // Numeric comparison needs both segments to parse as int; "10" against "9a" falls back
            // to ordinal order, where "10" sorts first.
            var cmp = ln && rn ? lnum.CompareTo(rnum) : string.CompareOrdinal(l ?? string.Empty, r ?? string.Empty);
            if (cmp != 0)
                return cmp;
        }

        return 0;
    }

    public TemplateDescriptor Load(string templateId, string? requestedVersion, string? regionCode = null)
    {
        // An empty list means no root holds the template or the id is not a single path segment.
        var tplDirs = TemplateDirs(templateId);
        if (tplDirs.Count == 0)
        {
            return new TemplateDescriptor
            {
                TemplateId = templateId,
                Version = requestedVersion ?? string.Empty,
                Available = false,
                Note = "模板目录不存在：" + Path.Combine(Root, templateId),
            };
        }

        // The highest-priority copy is used later only as the fallback location when no layout
        // resolves.
        var tplDir = tplDirs[0];
        // The first root with a readable manifest supplies it, so a later root's manifest takes
        // over when an earlier one is missing or unreadable.
        var manifest = tplDirs.Select(ReadManifest).FirstOrDefault(m => m is not null);

        var version = requestedVersion;
        var matchedRegion = string.Empty;
        string? regionLookup = null;
        var missingVariantRegion = string.Empty;

        // 区划命中：manifest.variants 锁定渲染版本，按 6/4/2 位区划前缀逐级查找。
        // 命中版本的区划目录缺失时记下该区划并继续收窄；仍未命中则回退 manifest 固定版本或最新版本。
        var variants = manifest?.Variants;
        // Variants apply only when the caller did not name a version.
        if (string.IsNullOrWhiteSpace(version) && variants is not null && variants.Count > 0)
        {
            var key = NormalizeRegion(regionCode);
            // Prefix lengths 6, 4 and 2 are tried longest first, and the loop stops once a version
            // is set. Example: key "110105" tries "110105", "1101", then "11", while the
            // five-digit key "11010" starts at "1101". An empty key skips the loop.
            for (var len = key.Length; len >= 2 && string.IsNullOrWhiteSpace(version); len--)
            {
                if (len != 6 && len != 4 && len != 2)
                    continue;

                var prefix = key[..len];
                // Variant regions are normalized the same way and must equal the prefix exactly,
                // so a variant written as "110000" does not match the prefix "11".
                var variant = variants.FirstOrDefault(v => string.Equals(NormalizeRegion(v.Region), prefix, StringComparison.Ordinal));
                if (variant is null || string.IsNullOrWhiteSpace(variant.Version))
                    continue;

                // A variant whose region directory exists in no root is skipped, and only the
                // first (longest) such prefix is kept for the note.
                if (FindRegionDirectory(tplDirs, prefix, variant.Version) is null)
                {
                    if (missingVariantRegion.Length == 0)
                        missingVariantRegion = prefix;
                    continue;
                }

                version = variant.Version;
                matchedRegion = prefix;
                // Setting regionLookup makes the directory search below start in this region's
                // tree.
                regionLookup = prefix;
            }
        }

        // This branch runs when no version was requested and no variant matched, including when a
        // matching variant's region directory was missing.
        if (string.IsNullOrWhiteSpace(version))
        {
            // The manifest's pinned activeVersion takes priority over the newest version found
            // across all roots that resolves without a region.
            version = !string.IsNullOrWhiteSpace(manifest?.ActiveVersion)
                ? manifest!.ActiveVersion
                : PickNewestVersion(tplDirs.SelectMany(EnumerateVersions)
                    .Where(v => FindVersionDirectory(tplDirs, null, v) is not null));
        }

        // Reached with neither an activeVersion nor any version resolvable without a region;
        // versions installed only under a non-public region directory are not candidates.
        if (string.IsNullOrWhiteSpace(version))
        {
            return new TemplateDescriptor
            {
                TemplateId = templateId,
                Version = string.Empty,
                Title = manifest?.Title ?? templateId,
                Available = false,
                Note = "模板没有任何版本目录。",
            };
        }

        // A requested or manifest version containing separators or ".." is refused before any path
        // is built from it.
        if (!IsPathSegment(version))
        {
            return new TemplateDescriptor
            {
                TemplateId = templateId,
                Version = version,
                Title = manifest?.Title ?? templateId,
                Available = false,
                Note = "版本名无效：" + version,
            };
        }

        // When nothing resolves, the path under the first root is used so the missing-layout note
        // names a concrete file.
        var versionDir = FindVersionDirectory(tplDirs, regionLookup, version) ?? Path.Combine(tplDir, version);
        var layoutPath = Path.Combine(versionDir, "layout.json");
        var title = manifest?.Title ?? templateId;

        if (!File.Exists(layoutPath))
        {
            return new TemplateDescriptor
            {
                TemplateId = templateId,
                Version = version,
                Title = title,
                Available = false,
                Note = "缺少 layout.json（版本 " + version + "）。",
                LayoutPath = layoutPath,
            };
        }

        // The disabled state is checked only after the layout exists, so a disabled template
        // without a layout reports the missing file instead.
        if (manifest is { Enabled: false })
        {
            return new TemplateDescriptor
            {
                TemplateId = templateId,
                Version = version,
                Title = title,
                Available = false,
                Note = manifest.Note ?? "模板已在 manifest 中停用。",
                LayoutPath = layoutPath,
            };
        }

        try
        {
            var json = File.ReadAllText(layoutPath);
            // A JSON document that is just null deserializes to null and is turned into
            // InvalidDataException so the catch below handles it.
            var parsed = JsonSerializer.Deserialize<DocumentLayout>(json, LayoutJsonContext.Default.DocumentLayout)
                ?? throw new InvalidDataException("layout.json 内容为空。");

            // 缺省区块列表补为空表。
            parsed.Blocks ??= [];

            // The title comes from the manifest first, then the layout's own title, then the id.
            return new TemplateDescriptor
            {
                TemplateId = templateId,
                Version = version,
                Title = !string.IsNullOrWhiteSpace(manifest?.Title) ? manifest!.Title : parsed.Title ?? templateId,
                Available = true,
                Note = BuildNote(matchedRegion, missingVariantRegion, manifest?.Note),
                Layout = parsed,
                LayoutPath = layoutPath,
                MatchedRegion = matchedRegion,
            };
        }
        catch (Exception ex) when (ex is JsonException or IOException or InvalidDataException)
        {
            // Only JSON, I/O and empty-content errors become an unavailable descriptor; any other
            // exception reaches the caller.
            return new TemplateDescriptor
            {
                TemplateId = templateId,
                Version = version,
                Title = title,
                Available = false,
                Note = "layout.json 解析失败：" + ex.Message,
                LayoutPath = layoutPath,
            };
        }
    }

    private static TemplateManifest? ReadManifest(string templateDir)
    {
        var path = Path.Combine(templateDir, "manifest.json");
        // A missing manifest returns null, so Load falls back to the next root or to default
        // behaviour.
        if (!File.Exists(path))
            return null;

        try
        {
            return JsonSerializer.Deserialize<TemplateManifest>(File.ReadAllText(path), LayoutJsonContext.Default.TemplateManifest);
        }
        catch (Exception ex) when (ex is JsonException or IOException)
        {
            // A malformed or unreadable manifest is also treated as absent.
            return null;
        }
    }
}

/// <summary>模板不可用（缺失、停用等）。</summary>
public sealed class TemplateUnavailableException : Exception
{
    public TemplateUnavailableException(string templateId, string message) : base(message)
    {
        // Holds the trimmed template id, or an empty string when none was given.
        TemplateId = templateId;
    }

    public string TemplateId { get; }
}
