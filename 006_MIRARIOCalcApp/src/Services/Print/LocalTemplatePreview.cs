/*
 * Renders a document's data through the local template library into PNG preview images. TryCreate
 * finds the template roots for a document and builds the renderer. It returns null instead of
 * throwing when there are no roots or setup fails. RenderFirstPage and RenderPages both resolve a
 * descriptor from the store, serialize the data to camel-case JSON, lay it out and rasterise
 * pages. RenderFirstPage also remembers its last result, so an unchanged request skips layout.
 * PaperStyleNote turns the descriptor that was actually used into the style line shown to the
 * user.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using MIRARIO.Calc.Rendering;

namespace MIRARIO.Calc.App.Services.Print;

/// <summary>把本机模板库在文书数据上渲染一遍，出预览图（默认 300 dpi）。</summary>
public sealed class LocalTemplatePreview : IDisposable
{
    private readonly TemplateStore _store;
    private readonly DocumentRenderer _renderer;

    /// <summary>
    /// Single-entry cache for RenderFirstPage: the key of the last render that produced a page, and
    /// that page's PNG; any other outcome leaves both as they were.
    /// </summary>
    private string? _lastKey;
    private byte[]? _lastPng;

    private LocalTemplatePreview(TemplateStore store, DocumentRenderer renderer)
    {
        _store = store;
        _renderer = renderer;
    }

    /// <summary>模板库根目录。</summary>
    public string? TemplateRoot => _store.Root;

    /// <summary>没有可用的模板库或创建失败时返回 null。</summary>
    /// <param name="templateId"><see cref="DocumentTemplates"/> 之一——用来定位该文书的模板库。</param>
    public static LocalTemplatePreview? TryCreate(string? templateId)
    {
        IReadOnlyList<string> roots = TemplateLocations.ResolveRoots(templateId);
        if (roots.Count == 0)
        {
            return null;
        }

        try
        {
            var fonts = PrintFontSet.Create();
            // The preview DPI in RenderOptions is fixed at 300 here, while both render methods
            // pass their own dpi argument to PageToPng.
            var renderer = new DocumentRenderer(fonts, new RenderOptions { PreviewDpi = 300 }, true);
            return new LocalTemplatePreview(new TemplateStore(roots), renderer);
        }
        catch (Exception)
        {
            // 模板/字库有任何问题都不能把整份文书界面弄垮——返回 null 即可。
            return null;
        }
    }

    /// <summary>把 <paramref name="data"/> 渲染出来，返回第一页的 PNG；取不到就返回 null，并把要显示给用户
    /// 看的原因通过 <paramref name="note"/> 交出去。
    /// 模板、版本、地区、dpi 和数据都没变时直接返回上一次的结果。</summary>
    public byte[]? RenderFirstPage(string templateId, object data, string? regionCode, out string? note, int dpi = 300)
    {
        note = null;
        try
        {
            TemplateDescriptor descriptor = _store.Resolve(templateId, region: regionCode);
            // The note is taken from the descriptor before the cache check, so a cached result
            // still reports the current descriptor's note.
            note = descriptor.Note;
            // The raw text of this JSON becomes part of the cache key, so any change in the data,
            // even in a field the layout never prints, forces a new layout.
            JsonElement json = JsonSerializer.SerializeToElement(data, DataJson);

            // 模板、版本、地区和数据都是缓存 key：其中任何一个变了都必须重新跑布局。
            string key = descriptor.TemplateId + "@" + descriptor.Version + "|" + (regionCode ?? string.Empty)
                         + "|" + dpi + "|" + json.GetRawText();
            if (key == _lastKey && _lastPng != null)
            {
                return _lastPng;
            }

            LaidOutDocument doc = _renderer.Layout(descriptor.Layout, json);
            if (doc.Pages.Count == 0)
            {
                // An empty layout keeps the descriptor's note, returns null and does not touch the
                // previous cache entry.
                return null;
            }

            byte[] png = _renderer.PageToPng(doc, 0, dpi);
            _lastKey = key;
            _lastPng = png;
            return png;
        }
        catch (TemplateUnavailableException ex)
        {
            note = ex.Message;
            return null;
        }
        catch (Exception)
        {
            // Any failure other than an unavailable template replaces the descriptor's note with a
            // generic message, so the exception text never reaches the user.
            note = "预览渲染失败";
            return null;
        }
    }

    /// <summary>跟 <see cref="RenderFirstPage"/> 是一回事，但把<em>每一页</em>都渲染出来，不走缓存。
    /// 空文档返回 null。</summary>
    public IReadOnlyList<byte[]>? RenderPages(string templateId, object data, string? regionCode, out string? note, int dpi = 300)
    {
        note = null;
        try
        {
            TemplateDescriptor descriptor = _store.Resolve(templateId, region: regionCode);
            note = descriptor.Note;
            JsonElement json = JsonSerializer.SerializeToElement(data, DataJson);
            LaidOutDocument doc = _renderer.Layout(descriptor.Layout, json);
            if (doc.Pages.Count == 0)
            {
                return null;
            }
            var pages = new List<byte[]>(doc.Pages.Count);
            for (int i = 0; i < doc.Pages.Count; i++)
            {
                // Every page is rasterised and nothing is cached, so each call repeats the full
                // layout and all conversions.
                pages.Add(_renderer.PageToPng(doc, i, dpi));
            }
            return pages;
        }
        catch (TemplateUnavailableException ex)
        {
            note = ex.Message;
            return null;
        }
        catch (Exception)
        {
            note = "渲染失败";
            return null;
        }
    }

    /// <summary>为说明行查一下当前模板描述符；取不到就返回 null。</summary>
    public TemplateDescriptor? Describe(string templateId, string? regionCode)
    {
        try
        {
            return _store.Resolve(templateId, region: regionCode);
        }
        catch (TemplateUnavailableException)
        {
            // Only an unavailable template maps to null; any other exception from the store
            // reaches the caller.
            return null;
        }
    }

    public void Dispose() => _renderer.Dispose();

    /// <summary>
    /// Names are written in camel case and null properties are written out rather than dropped, so
    /// for a given data type the JSON, and the cache key built from it, keeps the same set of
    /// fields.
    /// </summary>
    private static readonly JsonSerializerOptions DataJson = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.Never,
    };
}

internal static class PaperStyleNote
{
    /// <summary>说明行上那句当前式样的说明，依据的是实际跑布局的那份描述符。
    /// 取不到描述符就返回 null，由调用方自己说「取不到」。</summary>
    public static string? Build(string? regionCode, TemplateDescriptor? descriptor, string documentLabel)
    {
        if (descriptor is null)
        {
            return null;
        }
        string region = TemplateStore.NormalizeRegion(regionCode);
        // 路径里的目录名才是这份文件挂在哪一层：走 LayoutPath 而不是 Region，
        // 这样公共的兜底文件不会被误认成「本机有这个地区式样」。
        string folder = Path.GetFileName(Path.GetDirectoryName(Path.GetDirectoryName(descriptor.LayoutPath ?? string.Empty)) ?? string.Empty);
        // Example: for a LayoutPath of a/b/c/file the folder is b, the directory two levels above
        // the file; only if b equals the normalized region, ignoring case, is the regional style
        // reported.
        bool regionFileServed = region.Length > 0 && string.Equals(folder, region, StringComparison.OrdinalIgnoreCase);
        if (regionFileServed)
        {
            // 只有布局文件确实出自该地区的目录，才算地区式样。
            string name = RegionStyleService.DisplayName(region);
            string label = name.Length > 0 ? name + "（" + region + "）" : region;
            return "当前式样：" + label + " · v" + descriptor.Version;
        }
        if (region.Length == 0)
        {
            return "当前式样：公共式样 · v" + descriptor.Version;
        }
        // A region was requested but the layout came from another folder, so the note says the
        // common style is shown and tells the user how to get the regional one.
        return $"本机没有 {region} 的{documentLabel}地区式样，当前按公共式样（v{descriptor.Version}）显示；"
             + "在「配置信息 › 文书式样」里导入式样包或点「检查式样更新」后自动切换。";
    }
}
