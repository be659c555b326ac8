/*
 * Holds templates keyed by their own Key, with ordinal, case-sensitive matching, and keeps
 * registration order in a parallel list so that All and OfCategory list templates in that order.
 * Register fills both collections together. Get resolves a key or throws. Generate rejects a null
 * case, resolves the template and delegates to its Render, which applies its own availability and
 * case checks.
 */
namespace MIRARIO.Calc.Core.Documents;

using System;
using System.Collections.Generic;

using MIRARIO.Calc.Core.Model;

/// <summary>
/// 文书类型注册表：模板实例即自描述（Key/Title/Category），
/// 注册表按 Key 注册并走统一渲染管线 <see cref="Generate"/>。
/// </summary>
public sealed class DocumentTemplateRegistry
{
    /// <summary>
    /// The ordinal comparer makes keys that differ only in letter case separate entries.
    /// </summary>
    private readonly Dictionary<string, IDocumentTemplate> _templates = new(StringComparer.Ordinal);
    /// <summary>
    /// Dictionary enumeration order is not used; this list carries registration order, and it holds
    /// the same keys as the dictionary because Register adds to both.
    /// </summary>
    private readonly List<string> _order = [];

    /// <summary>全部已注册模板，按注册顺序。</summary>
    public IReadOnlyList<IDocumentTemplate> All
    {
        get
        {
            // A new list is built on every read, so callers cannot change the registry through the
            // returned list.
            var list = new List<IDocumentTemplate>(_order.Count);
            foreach (var key in _order) list.Add(_templates[key]);
            return list;
        }
    }

    /// <summary>注册一个模板。</summary>
    /// <exception cref="ArgumentNullException">为 <c>null</c> 时抛出。</exception>
    /// <exception cref="ArgumentException">Key 为空时抛出。</exception>
    /// <exception cref="InvalidOperationException">Key 重复注册时抛出。</exception>
    public void Register(IDocumentTemplate template)
    {
        if (template is null) throw new ArgumentNullException(nameof(template));
        if (string.IsNullOrWhiteSpace(template.Key)) throw new ArgumentException("文书模板必须提供非空 Key。", nameof(template));
        // The duplicate check runs before either add, which keeps the dictionary and the order
        // list in step.
        if (_templates.ContainsKey(template.Key)) throw new InvalidOperationException("文书模板重复注册：" + template.Key);
        _templates.Add(template.Key, template);
        _order.Add(template.Key);
    }

    /// <summary>按 Key 取模板。</summary>
    /// <exception cref="ArgumentException">Key 为空或未注册时抛出。</exception>
    public IDocumentTemplate Get(string key)
    {
        // Blank keys are rejected up front, so a whitespace key gets the empty-key message rather
        // than the unregistered one.
        if (string.IsNullOrWhiteSpace(key)) throw new ArgumentException("文书类型 Key 不能为空。", nameof(key));
        return _templates.TryGetValue(key, out var tpl)
            ? tpl
            : throw new ArgumentException("未注册的文书类型：" + key, nameof(key));
    }

    /// <summary>按 Key 生成文书：统一门禁后渲染。</summary>
    /// <exception cref="ArgumentNullException">案件为 <c>null</c> 时抛出。</exception>
    public DocumentResult Generate(string key, CaseRecord caseRecord)
    {
        // The null check comes before Get, so a null case raises ArgumentNullException even when
        // the key is also unknown.
        if (caseRecord is null) throw new ArgumentNullException(nameof(caseRecord));
        return Get(key).Render(caseRecord);
    }

    /// <summary>按类别筛选模板（UI 下拉分组用），按注册顺序。</summary>
    public IReadOnlyList<IDocumentTemplate> OfCategory(DocumentCategory category)
    {
        // A filter with no match returns an empty list, not null.
        var list = new List<IDocumentTemplate>();
        foreach (var key in _order)
        {
            if (_templates[key].Category == category) list.Add(_templates[key]);
        }

        return list;
    }
}
