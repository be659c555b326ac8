/*
 * Templates describe themselves by key, title and category, and the registry stores them by key
 * while keeping registration order in a separate list, so All and OfCategory return templates in
 * the order they were registered. Generate looks up a template by key and calls Render on it. For
 * DocumentTemplateBase, Render refuses when IsAvailable is false, then refuses when CanRender
 * fails, and only then calls the subclass's Build. Templates must be registered before Get or
 * Generate can find them. Blank or unregistered keys throw ArgumentException, and a duplicate key
 * throws InvalidOperationException.
 */
using MIRARIO.Calc.Core.Model;

namespace MIRARIO.Calc.Core.Documents;

/// <summary>文书生成的结果：带建议文件名 + MIME + 二进制内容。</summary>
/// <param name="FileName">建议文件名，含后缀（如 01.交通事故责任认定书.html）。</param>
/// <param name="MimeType">MIME 类型（如 text/html; charset=UTF-8）。</param>
/// <param name="Content">已编码的二进制内容。</param>
public sealed record DocumentResult(string FileName, string MimeType, byte[] Content);

/// <summary>一份文书模板：自描述（模板 Key / 标题 / 分类）+ 渲染。</summary>
public interface IDocumentTemplate
{
    /// <summary>模板唯一标识（如 "response", "cover"）；注册表按此 Key 查找。</summary>
    string Key { get; }

    /// <summary>模板标题（如「01.交通事故责任认定书」）。</summary>
    string Title { get; }

    /// <summary>模板分类；注册表可按分类筛选。</summary>
    DocumentCategory Category { get; }

    /// <summary>
    /// 模板是否已启用可用。<c>false</c> 表示该模板尚未迁移到新引擎。
    /// </summary>
    bool IsAvailable { get; }

    /// <summary>判定指定案件是否可直接生成该文书。</summary>
    bool CanRender(CaseRecord caseRecord);

    /// <summary>
    /// 用案件记录生成文书产物。
    /// </summary>
    DocumentResult Render(CaseRecord caseRecord);
}

/// <summary>文书模板抽象基类：集中承担"未启用拒绝生成"的防护。</summary>
public abstract class DocumentTemplateBase : IDocumentTemplate
{
    /// <summary>模板唯一 Key（如 "response", "cover"）。</summary>
    public abstract string Key { get; }

    /// <summary>模板标题（如「01.交通事故责任认定书」）。</summary>
    public abstract string Title { get; }

    /// <summary>模板分类。</summary>
    public abstract DocumentCategory Category { get; }

    /// <summary>
    /// 默认 <c>false</c>（安全缺省"未迁移"）；新模板显式置 <c>true</c>。
    /// </summary>
    public virtual bool IsAvailable => false;

    /// <summary>
    /// The base check rejects only null, and subclasses override it to require further case fields.
    /// Render calls it after the availability check, so a false result surfaces as
    /// InvalidOperationException rather than a partial document.
    /// </summary>
    public virtual bool CanRender(CaseRecord caseRecord) => caseRecord is not null;

    /// <summary>
    /// Render is not virtual, so a subclass cannot bypass the two guards. Availability is checked
    /// first, so an unmigrated template reports "not migrated" even when the case record is null or
    /// incomplete.
    /// </summary>
    public DocumentResult Render(CaseRecord caseRecord)
    {
        if (!IsAvailable)
        {
            throw new InvalidOperationException($"「{Title}」模板尚未迁移。");
        }

        if (!CanRender(caseRecord))
        {
            throw new InvalidOperationException($"「{Title}」缺少必要的案件信息。");
        }

        return Build(caseRecord);
    }

    /// <summary>
    /// Reached only after both guards pass, so with the base CanRender an implementation can assume
    /// caseRecord is non-null.
    /// </summary>
    protected abstract DocumentResult Build(CaseRecord caseRecord);
}

/// <summary>
/// 文书模板注册表。
/// <para>契约：</para>
/// <list type="bullet">
///   <item><description>Register 按模板自描述 <c>Key</c> 注册，重复注册即抛；</description></item>
///   <item><description>未注册 Key 时抛 <see cref="ArgumentException"/>。</description></item>
/// </list>
/// </summary>
public sealed class DocumentTemplateRegistry
{
    /// <summary>
    /// The comparer is ordinal, so "Cover" and "cover" would register as two distinct templates.
    /// </summary>
    private readonly Dictionary<string, IDocumentTemplate> _templates = new(StringComparer.Ordinal);
    /// <summary>
    /// Register adds each key here at the same time as it adds it to _templates, which is why All
    /// and OfCategory can index _templates[key] without a lookup miss.
    /// </summary>
    private readonly List<string> _order = new();

    /// <summary>以注册顺序返回全部模板。</summary>
    public IReadOnlyList<IDocumentTemplate> All
    {
        get
        {
            // A new list is built on every call, so callers cannot add to or reorder the registry
            // through the returned list.
            var all = new List<IDocumentTemplate>(_order.Count);
            foreach (var key in _order)
            {
                all.Add(_templates[key]);
            }

            return all;
        }
    }

    /// <summary>以模板自描述的 <see cref="IDocumentTemplate.Key"/> 注册一个模板。</summary>
    public void Register(IDocumentTemplate template)
    {
        ArgumentNullException.ThrowIfNull(template);
        // A whitespace-only key is rejected before the duplicate check, so a blank key never
        // reaches the dictionary.
        if (string.IsNullOrWhiteSpace(template.Key))
        {
            throw new ArgumentException("文书模板必须提供非空 Key。", nameof(template));
        }
        if (_templates.ContainsKey(template.Key))
        {
            throw new InvalidOperationException("文书模板重复注册：" + template.Key);
        }
        _templates.Add(template.Key, template);
        _order.Add(template.Key);
    }

    public IDocumentTemplate Get(string key)
    {
        // A blank key gets its own message, distinct from the "unregistered" error thrown below.
        if (string.IsNullOrWhiteSpace(key))
        {
            throw new ArgumentException("文书类型 Key 不能为空。", nameof(key));
        }
        return _templates.TryGetValue(key, out var t)
            ? t
            : throw new ArgumentException("未注册的文书类型：" + key, nameof(key));
    }

    /// <summary>按 Key 取模板并用案件记录渲染文书。</summary>
    public DocumentResult Generate(string key, CaseRecord caseRecord)
    {
        // The null case is checked before the key lookup, so a null record with a bad key reports
        // the null record.
        ArgumentNullException.ThrowIfNull(caseRecord);
        return Get(key).Render(caseRecord);
    }

    /// <summary>按模板自描述的 Category 筛选清单（保持注册顺序）。</summary>
    public IReadOnlyList<IDocumentTemplate> OfCategory(DocumentCategory category)
    {
        var list = new List<IDocumentTemplate>();
        foreach (var key in _order)
        {
            if (_templates[key].Category == category)
            {
                list.Add(_templates[key]);
            }
        }

        return list;
    }
}
