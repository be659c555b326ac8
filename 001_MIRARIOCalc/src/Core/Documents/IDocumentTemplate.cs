using MIRARIO.Calc.Core.Model;

namespace MIRARIO.Calc.Core.Documents;

/// <summary>
/// 文档模板：把案件数据填进模板，产出 <see cref="DocumentResult"/>。
/// </summary>
public interface IDocumentTemplate
{
    /// <summary>模板唯一键。</summary>
    string Key { get; }

    /// <summary>生成的文书标题。</summary>
    string Title { get; }

    /// <summary>所属的流程分组（见 <see cref="DocumentCategory"/>）。</summary>
    DocumentCategory Category { get; }

    /// <summary>范本是否可用。</summary>
    bool IsAvailable { get; }

    /// <summary>案件是否具备生成该文书的条件。</summary>
    bool CanRender(CaseRecord caseRecord);

    /// <summary>把案件数据填进模板，产出文书。</summary>
    DocumentResult Render(CaseRecord caseRecord);
}
