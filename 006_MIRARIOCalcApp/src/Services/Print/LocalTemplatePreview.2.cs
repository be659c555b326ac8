/*
 * Renders a template and its data into PNG pages locally, with no network access. TryCreate
 * resolves the template roots for an id and builds a TemplateStore and a DocumentRenderer. It
 * returns null when no root exists or when construction throws. RenderFirstPage and RenderPages
 * both resolve the descriptor, serialize the data to camelCase JSON, lay it out and rasterize it.
 * Failures come back as null plus a human-readable note. Only RenderFirstPage reads and writes the
 * one-entry cache held in _lastKey/_lastPng; RenderPages neither uses nor updates it. The instance
 * owns the renderer, and Dispose releases it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using MIRARIO.Calc.Rendering;

namespace MIRARIO.Calc.App.Services.Print;

/// <summary>
/// 本机式样预览（离线、确定、不依赖网络）：
/// 用本用例的模板 + 数据渲出 PNG（默认 300 DPI），供各表单类页面的「式样预览」窗口使用。
/// 首页结果按 (templateId|@|version|region|dpi|data) 缓存，同一份数据重复预览零成本。
/// 模板根 = TemplateLocations.ResolveRoots。
/// </summary>
public sealed class LocalTemplatePreview : IDisposable
{
    /// <summary>
    /// Never-ignore keeps null properties in the JSON as explicit nulls. That JSON feeds both the
    /// layout and the cache key.
    /// </summary>
    private static readonly JsonSerializerOptions DataJson = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.Never,
    };

    private readonly TemplateStore _store;
    private readonly DocumentRenderer _renderer;
    /// <summary>
    /// The cache holds a single entry, the last first-page render. A different key replaces it only
    /// after a successful render.
    /// </summary>
    private string? _lastKey;
    private byte[]? _lastPng;

    private LocalTemplatePreview(TemplateStore store, DocumentRenderer renderer)
    {
        _store = store;
        _renderer = renderer;
    }

    public string TemplateRoot => _store.Root;

    public static LocalTemplatePreview? TryCreate(string templateId)
    {
        // An empty root list means the template is not installed, so no preview object is made at
        // all.
        var roots = TemplateLocations.ResolveRoots(templateId);
        if (roots.Count == 0)
        {
            return null;
        }
        try
        {
            // Font or renderer setup can throw. The catch below turns any such failure into a null
            // preview instead of an exception in the caller.
            var renderer = new DocumentRenderer(PrintFontSet.Create(null), new RenderOptions { PreviewDpi = 300 }, true);
            return new LocalTemplatePreview(new TemplateStore(roots), renderer);
        }
        catch (Exception)
        {
            // 字体/渲染器初始化失败：预览降级为不可用，不让窗口构造抛栈
            return null;
        }
    }

    /// <summary>渲染本机式样首页并返回 PNG 字节；模板不可用/渲染失败返回 null，note 给出原因。
    /// 按 (template|@|version|region|dpi|data) 缓存 → 同数据重预览零成本。</summary>
    public byte[]? RenderFirstPage(string templateId, object data, string? regionCode, out string? note, int dpi = 300)
    {
        note = null;
        try
        {
            var descriptor = _store.Resolve(templateId, null, regionCode);
            // The note is set before the cache check, so a cache hit still reports the
            // descriptor's note. Later failures overwrite it.
            note = descriptor.Note;
            var dataElement = JsonSerializer.SerializeToElement(data, DataJson);
            // The key includes the full raw JSON, so any change in the data misses the cache.
            // Example: template "t", version "2", no region, 300 DPI gives "t@2||300|{...}".
            var key = $"{descriptor.TemplateId}@{descriptor.Version}|{regionCode ?? string.Empty}|{dpi}|{dataElement.GetRawText()}";
            if (key == _lastKey && _lastPng is not null)
            {
                // Every hit returns the same cached array instance.
                return _lastPng;
            }
            var laid = _renderer.Layout(descriptor.Layout, dataElement);
            if (laid.Pages.Count == 0)
            {
                // An empty layout returns null without touching the cache. The note may still hold
                // the descriptor's note.
                return null;
            }
            var png = _renderer.PageToPng(laid, 0, dpi);
            _lastKey = key;
            _lastPng = png;
            return png;
        }
        catch (TemplateUnavailableException ex)
        {
            // The store's own message explains why the template is unavailable and is passed
            // straight to the caller.
            note = ex.Message;
            return null;
        }
        catch (Exception)
        {
            // Any other failure gets a generic note, and the exception detail is dropped.
            note = "预览渲染失败";
            return null;
        }
    }

    /// <summary>
    /// After Dispose the renderer is released, so the instance should not render again.
    /// </summary>
    public void Dispose() => _renderer.Dispose();

    /// <summary>逐页渲染排版结果的全部页；模板不可用/渲染失败返回 null，note 给出原因。</summary>
    public IReadOnlyList<byte[]>? RenderPages(string templateId, object data, string? regionCode, out string? note, int dpi = 300)
    {
        note = null;
        try
        {
            var descriptor = _store.Resolve(templateId, null, regionCode);
            note = descriptor.Note;
            var dataElement = JsonSerializer.SerializeToElement(data, DataJson);
            // This path has no caching: every call lays out and rasterizes again.
            var laid = _renderer.Layout(descriptor.Layout, dataElement);
            if (laid.Pages.Count == 0)
            {
                return null;
            }
            // Pages are added in layout order, so list index i is page i.
            var pages = new List<byte[]>(laid.Pages.Count);
            for (var i = 0; i < laid.Pages.Count; i++)
            {
                pages.Add(_renderer.PageToPng(laid, i, dpi));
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

    /// <summary>取式样描述；式样不可用返回 null。</summary>
    public TemplateDescriptor? Describe(string templateId, string? regionCode)
    {
        try
        {
            // Only TemplateUnavailableException becomes null here; any other exception propagates
            // to the caller.
            return _store.Resolve(templateId, null, regionCode);
        }
        catch (TemplateUnavailableException)
        {
            return null;
        }
    }
}
