/*
 * Builds the set of SkiaSharp typefaces used to print documents. The primary face is loaded from
 * the first candidate path that exists and loads: the configured file, the environment variable,
 * the app's fonts folder, then fixed OS paths. An ordered fallback list follows it, filled from
 * named families and from system matches for a string of common Chinese characters. Callers ask
 * for an SKFont by size, weight and optional family, or per code point; in the per-code-point
 * case, a face lacking the glyph gives way to the first listed face that has it. Fonts,
 * glyph-coverage answers and family lookups are cached per instance, and Dispose releases the
 * cached fonts and every listed typeface.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SkiaSharp;

namespace MIRARIO.Calc.Rendering;

/// <summary>字体来源配置。</summary>
public sealed class PrintFontOptions
{
    /// <summary>
    /// Path tried first as the primary typeface; skipped when blank or when no file exists there.
    /// </summary>
    public string? FontFile { get; set; }

    /// <summary>
    /// Family name added as the first named fallback family; it does not choose the primary face.
    /// </summary>
    public string? FontFamily { get; set; }
}

/// <summary>
/// 宋体栈：宋体（Primary）+ 字形级回退链。文书里 CJK 和拉丁数字必须一起落到同一组
/// 笔画粗细上（历史 bug：Windows 部署里字体名解析为空，全走了拉丁回退字符）。
/// </summary>
public sealed class PrintFontSet : IDisposable
{
    /// <summary>
    /// Search list for GetFallbackFace, scanned in insertion order so earlier faces win; the
    /// constructor puts the primary face first.
    /// </summary>
    private readonly List<SKTypeface> _typefaces = new();
    /// <summary>
    /// SKFont cache keyed by a combined hash of typeface handle, float size and bold flag.
    /// </summary>
    private readonly Dictionary<int, SKFont> _fonts = new();
    /// <summary>
    /// Remembers per (face, code point) whether the glyph exists, so HasGlyph builds its probe font
    /// once per pair.
    /// </summary>
    private readonly ConcurrentDictionary<(SKTypeface Face, int Code), bool> _coverage = new();
    /// <summary>
    /// Typefaces found by family name and weight; fallback families are stored under Bold false.
    /// </summary>
    private readonly Dictionary<(string Family, bool Bold), SKTypeface> _familyCache = new();

    private PrintFontSet(SKTypeface primary)
    {
        Primary = primary;
        _typefaces.Add(primary);
    }

    public SKTypeface Primary { get; }
    public string PrimarySource { get; private set; } = string.Empty;

    /// <summary>
    /// Uses the first candidate that exists and loads. If none does, the system's match for a CJK
    /// character becomes primary, or its match for 'A'; it throws if both return null.
    /// </summary>
    public static PrintFontSet Create(PrintFontOptions? options = null)
    {
        options ??= new PrintFontOptions();

        foreach (var candidate in EnumerateFontCandidates(options))
        {
            // Null candidates, such as an unset option or environment variable, and missing paths
            // are skipped without a load attempt.
            if (string.IsNullOrWhiteSpace(candidate) || !File.Exists(candidate))
            {
                continue;
            }

            var typeface = LoadTypeface(candidate);
            if (typeface is null)
            {
                continue;
            }

            var set = new PrintFontSet(typeface)
            {
                PrimarySource = candidate,
            };

            // 拉丁数字/符号走与宋体同源的字体的拉丁部分，保证粗细与用印宋体一致。
            set.AddFallbackFamily(options.FontFamily);
            // Order matters because GetFallbackFace takes the first face with the glyph: the
            // configured family ranks ahead of these, and names the system cannot match are
            // dropped.
            set.AddFallbackFamily("Source Han Serif SC");
            set.AddFallbackFamily("Noto Serif CJK SC");
            set.AddFallbackFamily("Microsoft YaHei");
            set.AddFallbackFamily("SimSun");
            // Character matches are appended last, after every named family.
            set.AddMatchCharacter();
            return set;
        }

        var system = SKFontManager.Default.MatchCharacter('中') ?? SKFontManager.Default.MatchCharacter('A');
        if (system is null)
        {
            throw new InvalidOperationException("找不到任何可用字体，无法渲染文书。请在 station.json 的 print.fontFile 指定字体文件。");
        }

        var fallback = new PrintFontSet(system)
        {
            PrimarySource = $"系统字体 {system.FamilyName}",
        };
        // This path adds only character matches, not the named families.
        fallback.AddMatchCharacter();
        return fallback;
    }

    /// <summary>
    /// Lazily yields paths in priority order; since Create stops at the first success, later
    /// entries are only produced when earlier ones fail.
    /// </summary>
    private static IEnumerable<string?> EnumerateFontCandidates(PrintFontOptions options)
    {
        yield return options.FontFile;
        yield return Environment.GetEnvironmentVariable("ZG_PRINT_FONT_FILE");

        // 随应用部署的字体目录：开发机与所有部署环境用同一份字体，渲染结果才可复现。
        var deployed = Path.Combine(AppContext.BaseDirectory, "fonts");
        if (Directory.Exists(deployed))
        {
            // Only .ttf, .otf and .ttc files are taken, sorted case-insensitively by full path so
            // the pick does not depend on listing order; e.g. A.ttf is tried before b.otf.
            foreach (var f in Directory.GetFiles(deployed)
                         .Where(f => f.EndsWith(".ttf", StringComparison.OrdinalIgnoreCase)
                                     || f.EndsWith(".otf", StringComparison.OrdinalIgnoreCase)
                                     || f.EndsWith(".ttc", StringComparison.OrdinalIgnoreCase))
                         .OrderBy(f => f, StringComparer.OrdinalIgnoreCase))
            {
                yield return f;
            }
        }

        // The Windows font folder is derived from the Windows directory; other systems get fixed
        // Linux paths.
        if (OperatingSystem.IsWindows())
        {
            var fonts = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Fonts");
            // 正文：宋体（与事故现场图、交警图表同族宋体，标题等粗处亦用宋体）。
            yield return Path.Combine(fonts, "simsun.ttc");
            yield return Path.Combine(fonts, "simfang.ttf");
            yield return Path.Combine(fonts, "msyh.ttc");
            yield return Path.Combine(fonts, "simhei.ttf");
        }
        else
        {
            yield return "/usr/share/fonts/opentype/noto/NotoSerifCJK-Regular.ttc";
            yield return "/usr/share/fonts/opentype/noto/NotoSansCJK-Regular.ttc";
            yield return "/usr/share/fonts/truetype/wqy/wqy-zenhei.ttc";
            yield return "/usr/share/fonts/truetype/arphic/uming.ttc";
        }
    }

    /// <summary>
    /// Maps argument, IO and invalid-operation errors to null so Create moves on to the next
    /// candidate, treating them like a null load result.
    /// </summary>
    private static SKTypeface? LoadTypeface(string path)
    {
        try
        {
            return SKTypeface.FromFile(path);
        }
        catch (Exception ex) when (ex is ArgumentException or IOException or InvalidOperationException)
        {
            return null;
        }
    }

    /// <summary>
    /// Matches the family at normal weight and appends it once. Blank names, names already cached
    /// and names the font manager cannot match are ignored.
    /// </summary>
    private void AddFallbackFamily(string? family)
    {
        if (string.IsNullOrWhiteSpace(family))
        {
            return;
        }

        // A repeated name is a no-op, so a configured family equal to a built-in name is added
        // only once.
        if (_familyCache.ContainsKey((family, false)))
        {
            return;
        }

        var typeface = SKFontManager.Default.MatchFamily(family, SKFontStyle.Normal);
        if (typeface is null)
        {
            return;
        }

        _familyCache[(family, false)] = typeface;
        // Different names can resolve to the same typeface, so the list is checked before
        // appending.
        if (!_typefaces.Contains(typeface))
        {
            _typefaces.Add(typeface);
        }
    }

    /// <summary>
    /// 常用字符覆盖（事故现场图等直接用文书宋体绘制，这里保证它们的 CJK 字形族与主字体一致）。
    /// 故意不探测拉丁字母：某些 CJK 字体的拉丁区被改过形（曾出现反转 D），而文书里的英文
    /// 标识必须用宋体自身的拉丁字形，否则就退回拉丁无衬线。
    /// </summary>
    private const string CommonChineseProbeChars =
        "的一是在不了有和人这中大为上个国我以要他时来用们生到作地于出就分对成会可主发年动同工也能下过子说产种面而方后多定行学法所民得经十三之进着等部度家电力里如水化高自二理起小物现实加量都两体制机当使点从业本去把性好应开它合还因由其些然前外天政四日那社义事平形相全表间样与关各重新线内数正心反你明看原又么利比或但"
        + "质气第向道命此变条只没结解问意建月公无系军很情者最立代想已通并提直题党程展五果料象员革位入常文总次品式活设及管特件长求老头基资边流路级少图山统接知较将组见计别她手角期根论运农指几九区强放决西被干做必战先回则任取据处队南给色光门即保治北造百规热领七海口东导器压志世金增争济阶油思术极交受联什认六共权收证改清己美再采转更单风切打白教速花带安场身车例真务具万每目至达走积示议声报斗完类八离华名确才科张信马节话米整空元况今集温传土许步群广石记需段研界拉林律叫且究观越织装影算低持音众书布复容儿须际商非验连断深难近矿千周委素技备半办青省列习响约支般史感劳便团往酸历市克何除消构府称太准精值号率族维划选标写存候毛亲快效斯院查江型眼王按格养易置派层片始却专状育厂京识适属圆包火住调满县局照参红细引听该铁价严龙飞";

    /// <summary>
    /// Appends the system's face for each probe character. This puts faces covering common Chinese
    /// text into the list before any per-rune lookup needs them.
    /// </summary>
    private void AddMatchCharacter()
    {
        foreach (var ch in CommonChineseProbeChars)
        {
            AddMatchCharacterCore(ch);
        }
    }

    private void AddMatchCharacterCore(int codePoint)
    {
        var typeface = SKFontManager.Default.MatchCharacter(codePoint);
        // Repeated matches add nothing, so the list grows only by distinct faces.
        if (typeface is null || _typefaces.Contains(typeface))
        {
            return;
        }

        _typefaces.Add(typeface);
    }

    /// <summary>
    /// Font for a whole run: the named family at the requested weight if matched, else Primary; no
    /// glyph check is made.
    /// </summary>
    public SKFont GetFont(double sizePt, bool bold, string? family = null)
    {
        return GetFont(ResolveTypeface(family, bold), sizePt, bold);
    }

    /// <summary>
    /// Keeps the resolved face when it has the glyph; otherwise the first listed face that does, so
    /// a code point missing from the family face falls to Primary or a later fallback.
    /// </summary>
    public SKFont GetFontForRune(int codePoint, double sizePt, bool bold, string? family)
    {
        var typeface = ResolveTypeface(family, bold);
        if (!HasGlyph(typeface, codePoint))
        {
            typeface = GetFallbackFace(codePoint);
        }

        return GetFont(typeface, sizePt, bold);
    }

    /// <summary>
    /// Returned fonts are shared and owned by this set: identical face, size and bold requests get
    /// the same instance, and Dispose frees it.
    /// </summary>
    public SKFont GetFont(SKTypeface face, double sizePt, bool bold)
    {
        // Size is narrowed to float before hashing, matching the size the SKFont is built with.
        var key = HashCode.Combine(face.Handle, (float)sizePt, bold);
        if (_fonts.TryGetValue(key, out var cached))
        {
            return cached;
        }

        // Scale 1 and skew 0 keep glyphs unstretched and upright; every font gets subpixel
        // positioning, antialiased edges and slight hinting.
        var font = new SKFont(face, (float)sizePt, 1f, 0f)
        {
            Subpixel = true,
            Edging = SKFontEdging.Antialias,
            Hinting = SKFontHinting.Slight,
        };

        // Bold is synthesized only when the face is lighter than semi-bold (600); e.g. a 400 face
        // gets Embolden, a 700 face does not.
        if (bold && face.FontStyle.Weight < (int)SKFontStyleWeight.SemiBold)
        {
            font.Embolden = true;
        }

        _fonts[key] = font;
        return font;
    }

    /// <summary>
    /// A blank family means Primary. A named family is matched at Bold or Normal and cached per
    /// (family, bold); an unmatched name returns Primary and is looked up again on the next call.
    /// </summary>
    private SKTypeface ResolveTypeface(string? family, bool bold)
    {
        if (!string.IsNullOrWhiteSpace(family))
        {
            var cacheKey = (family!, bold);
            if (_familyCache.TryGetValue(cacheKey, out var cached))
            {
                return cached;
            }

            var typeface = SKFontManager.Default.MatchFamily(family, bold ? SKFontStyle.Bold : SKFontStyle.Normal);
            if (typeface is not null)
            {
                _familyCache[cacheKey] = typeface;
                // A face found here also joins the search list, so later GetFallbackFace calls can
                // pick it.
                if (!_typefaces.Contains(typeface))
                {
                    _typefaces.Add(typeface);
                }

                return typeface;
            }
        }

        return Primary;
    }

    /// <summary>
    /// Returns the first listed face with the glyph. Otherwise it appends the system match for the
    /// code point so later calls find it, and returns Primary when that match is null.
    /// </summary>
    public SKTypeface GetFallbackFace(int codePoint)
    {
        foreach (var typeface in _typefaces)
        {
            if (HasGlyph(typeface, codePoint))
            {
                return typeface;
            }
        }

        var system = SKFontManager.Default.MatchCharacter(codePoint);
        if (system is not null)
        {
            _typefaces.Add(system);
            return system;
        }

        return Primary;
    }

    /// <summary>
    /// Negative answers are cached too, so a missing glyph costs one probe per face.
    /// </summary>
    public bool HasGlyph(SKTypeface face, int codePoint)
    {
        if (_coverage.TryGetValue((face, codePoint), out var cached))
        {
            return cached;
        }

        // A throwaway 12pt font is enough to query coverage, since which glyphs exist does not
        // depend on size.
        using var font = new SKFont(face, 12f);
        var has = font.ContainsGlyph(codePoint);
        _coverage[(face, codePoint)] = has;
        return has;
    }

    /// <summary>
    /// Fonts are released before the typefaces they reference; faces in the family cache are also
    /// in the list, so they are released here too.
    /// </summary>
    public void Dispose()
    {
        foreach (var font in _fonts.Values)
        {
            font.Dispose();
        }

        _fonts.Clear();

        foreach (var typeface in _typefaces)
        {
            typeface.Dispose();
        }

        _typefaces.Clear();
    }
}
