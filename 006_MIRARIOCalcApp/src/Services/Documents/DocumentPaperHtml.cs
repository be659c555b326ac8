/*
 * Turns a document template into paginated HTML and uses caller-supplied HTML when that fails.
 * TryBuild gets a preview instance from Acquire, renders pages at PrintDpi and wraps them with
 * HtmlPaperWriter. Any miss or exception ends in the fallback with a note. Acquire keeps one
 * preview per template id, case-insensitive, in a shared cache and rebuilds it when the template's
 * roots or their modification times change.
 */
using System.Text;
using MIRARIO.Calc.App.Services.Print;
using MIRARIO.Calc.Rendering;

namespace MIRARIO.Calc.App.Services.Documents;

/// <summary>
/// 文书分页 HTML 的通用入口：
/// 用 LocalTemplatePreview 把文书式样渲染成分页图像，再由 HtmlPaperWriter 包装成一页页的 HTML。
/// </summary>
public static class DocumentPaperHtml
{
    /// <summary>预览/打印用的 DPI。</summary>
    public const int PrintDpi = 300;

    /// <summary>缓存：templateId 为键，缓存 LocalTemplatePreview 实例和“模板根|目录修改时间|manifest 修改时间”签名。</summary>
    private static readonly Dictionary<string, (LocalTemplatePreview Preview, string Sig)> Cache =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Guards every cache read and replacement, so dispose, remove, create and store happen as one
    /// step across threads.
    /// </summary>
    private static readonly Lock CacheLock = new();

    /// <summary>
    /// 用 LocalTemplatePreview 把文书式样渲染成分页 HTML。
    /// 模板不存在/渲染失败时返回 false 并写入 note，回退调用方的备用渲染。
    /// </summary>
    public static bool TryBuild(string templateId, object data, string title, string? regionCode,
        Func<string> fallback, out string html, out string? note)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(templateId);
        html = string.Empty;
        note = null;

        try
        {
            var preview = Acquire(templateId);
            if (preview is not null)
            {
                // RenderPages may set note even when it returns no pages; that note is kept when
                // falling back.
                var pages = preview.RenderPages(templateId, data, regionCode, out note, PrintDpi);
                if (pages is { Count: > 0 })
                {
                    html = HtmlPaperWriter.Wrap(title, pages);
                    return true;
                }
            }
            else
            {
                // Acquire also returns null when the template folder exists but
                // LocalTemplatePreview.TryCreate fails, and this same note is used then.
                note = "未找到模板目录，已回退到内置 HTML 版式。";
            }
        }
        catch (Exception)
        {
            note = "模板渲染失败，已回退到内置 HTML 版式。";
        }

        // fallback runs outside the try, so exceptions it throws reach the caller.
        html = fallback();
        return false;
    }

    /// <summary>带“模板根 + 修改时间”签名的实例缓存：模板目录或 manifest 变化才重建。</summary>
    private static LocalTemplatePreview? Acquire(string templateId)
    {
        var roots = TemplateLocations.ResolveRoots(templateId);
        if (roots.Count == 0) return null;

        // Builds one segment per existing root, e.g. 'root|ticks|ticks;', with 0 for a missing
        // directory or manifest. Adding a user override changes the root list and so the
        // signature.
        var sigBuilder = new StringBuilder();
        foreach (var root in roots)
        {
            var dir = Path.Combine(root, templateId);
            var manifestPath = Path.Combine(dir, "manifest.json");
            sigBuilder.Append(root).Append('|')
                .Append(Directory.Exists(dir) ? Directory.GetLastWriteTimeUtc(dir).Ticks : 0L).Append('|')
                .Append(File.Exists(manifestPath) ? File.GetLastWriteTimeUtc(manifestPath).Ticks : 0L).Append(';');
        }
        var sig = sigBuilder.ToString();

        lock (CacheLock)
        {
            if (Cache.TryGetValue(templateId, out var hit)
                && string.Equals(hit.Sig, sig, StringComparison.Ordinal))
            {
                return hit.Preview;
            }

            if (Cache.TryGetValue(templateId, out var old))
            {
                old.Preview.Dispose();
                Cache.Remove(templateId);
            }

            var fresh = LocalTemplatePreview.TryCreate(templateId);
            if (fresh is not null) Cache[templateId] = (fresh, sig);
            return fresh;
        }
    }
}
