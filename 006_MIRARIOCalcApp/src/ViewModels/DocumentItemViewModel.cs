/*
 * Wraps a document template for binding; each property reads the template on every access.
 */
using MIRARIO.Calc.Core.Documents;

namespace MIRARIO.Calc.App.ViewModels;

/// <summary>文档模板条目（供绑定使用）</summary>
public sealed class DocumentItemViewModel
{
	private readonly IDocumentTemplate _template;

	public DocumentItemViewModel(IDocumentTemplate template)
	{
		_template = template;
	}

	public string Key => _template.Key;

	public string Title => _template.Title;

	public DocumentCategory Category => _template.Category;

	public bool IsAvailable => _template.IsAvailable;

	/// <summary>
	/// Unavailable templates get "（模板未迁移）" appended to the title.
	/// </summary>
	public string Caption => _template.IsAvailable
		? _template.Title
		: _template.Title + "（模板未迁移）";
}
