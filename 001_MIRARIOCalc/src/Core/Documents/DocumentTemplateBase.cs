/*
 * Gives every document template one Render entry point that checks availability first, then
 * whether the case is usable, and only then calls the subclass's Build. IsAvailable defaults to
 * false, so a subclass must override it before Render can succeed.
 */
namespace MIRARIO.Calc.Core.Documents;

using System;

using MIRARIO.Calc.Core.Model;

/// <summary>
/// 文书模板抽象基类。提供 <see cref="Render"/> 门禁：模板未迁移时
/// <see cref="IDocumentTemplate.IsAvailable"/> 为 <c>false</c>、不可渲染。
/// </summary>
public abstract class DocumentTemplateBase : IDocumentTemplate
{
    /// <inheritdoc />
    public abstract string Key { get; }

    /// <inheritdoc />
    public abstract string Title { get; }

    /// <inheritdoc />
    public abstract DocumentCategory Category { get; }

    /// <summary>真正的渲染实现；仅当模板可用时被调用。</summary>
    protected abstract DocumentResult Build(CaseRecord caseRecord);

    /// <inheritdoc />
    public virtual bool IsAvailable => false;

    /// <inheritdoc />
    public virtual bool CanRender(CaseRecord caseRecord) => caseRecord is not null;

    /// <inheritdoc />
    /// <exception cref="InvalidOperationException">模板未迁移（<see cref="IsAvailable"/> 为 <c>false</c>）或案件信息不足时抛出。</exception>
    public DocumentResult Render(CaseRecord caseRecord)
    {
        // Availability is checked before the case, so an unavailable template reports the
        // not-migrated message even when the case is null.
        if (!IsAvailable) throw new InvalidOperationException($"「{Title}」模板尚未迁移。");
        if (!CanRender(caseRecord)) throw new InvalidOperationException($"「{Title}」缺少必要的案件信息。");
        // Build runs only after both checks pass, so a subclass can assume CanRender has accepted
        // the case.
        return Build(caseRecord);
    }
}
