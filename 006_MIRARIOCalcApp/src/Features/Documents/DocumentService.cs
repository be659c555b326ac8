/*
 * Builds a registry of document templates at construction and exports a chosen one to a per-user
 * folder. The constructor registers four kinds of entry: the calculation statement wrapper, the
 * mediation agreement, the case-file catalog and a pending placeholder. Generate asks the registry
 * for a DocumentResult by key, writes its bytes under OutputFolder and returns the path.
 * SimpleStatementTemplate turns an HTML-producing delegate into a template. PendingTemplate keeps
 * a key and title listed but throws whenever it is built.
 */
using System;
using System.Collections.Generic;
using System.IO;
using MIRARIO.Calc.Core.Documents;
using MIRARIO.Calc.Core.Model;

namespace MIRARIO.Calc.App.Features.Documents;

/// <summary>
/// App 层的文书服务：把计算清单、调解协议与案卷文书模板注册到模板注册表
/// （<see cref="MIRARIO.Calc.Core.Documents.DocumentTemplateRegistry"/>）。
/// </summary>
public sealed class DocumentService
{
    private readonly DocumentTemplateRegistry _registry = new();

    public DocumentService(
        Func<string> statementHtmlFactory,
        Func<CaseRecord, PeopleMediationDocument> mediationFactory)
    {
        _registry.Register(new SimpleStatementTemplate(statementHtmlFactory));
        _registry.Register(new PeopleMediationAgreementTemplate(mediationFactory));
        // The catalog is a static list created once, so every DocumentService registers the same
        // five template instances.
        foreach (var template in CaseFileCatalog)
        {
            _registry.Register(template);
        }
        // The entry keeps its key and title in the list, but building it always throws
        // NotSupportedException.
        _registry.Register(new PendingTemplate("trafficPoliceMediation", "交警调解协议", DocumentCategory.TrafficPoliceMediation));
    }

    public IReadOnlyList<IDocumentTemplate> All => _registry.All;

    /// <summary>导出目录——生成的文件都落在这里，不依赖工作目录。</summary>
    public static string OutputFolder =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MIRARIO.Calc", "docs");

    /// <summary>生成文书并写入导出目录，返回生成的文件路径；条件不满足时抛异常。</summary>
    public string Generate(string key, CaseRecord caseRecord)
    {
        // Key lookup and rendering happen inside the registry, and any exception from them ends
        // the export before a folder or file is touched.
        var result = _registry.Generate(key, caseRecord);
        Directory.CreateDirectory(OutputFolder);
        var path = Path.Combine(OutputFolder, string.Join("_", result.FileName.Split(Path.GetInvalidFileNameChars())));
        File.WriteAllBytes(path, result.Content);
        return path;
    }

    /// <summary>案卷文书模板。</summary>
    public static IReadOnlyList<IDocumentTemplate> CaseFileCatalog { get; } =
    [
        new AcceptanceFormTemplate(),
        new MediationApplicationTemplate(),
        new MediationRecordTemplate(),
        new RightsNoticeTemplate(),
        new PaymentVoucherTemplate()
    ];
}

/// <summary>把计算清单的 HTML 工厂包装成模板。</summary>
public sealed class SimpleStatementTemplate : DocumentTemplateBase
{
    private readonly Func<string> _htmlFactory;

    public SimpleStatementTemplate(Func<string> htmlFactory)
    {
        _htmlFactory = htmlFactory;
    }

    public override string Key => "simpleStatement";
    public override string Title => "交通事故损害赔偿计算清单";
    public override DocumentCategory Category => DocumentCategory.SimpleCalculation;
    public override bool IsAvailable => true;

    /// <summary>
    /// Only the case id is checked. The HTML delegate never receives the case, so the record is
    /// used only for the file name.
    /// </summary>
    public override bool CanRender(CaseRecord caseRecord) =>
        caseRecord is not null && !string.IsNullOrWhiteSpace(caseRecord.CaseId);

    protected override DocumentResult Build(CaseRecord caseRecord)
    {
        // A null or empty string from the delegate means there is nothing to export and is turned
        // into an InvalidOperationException.
        var html = _htmlFactory();
        if (string.IsNullOrEmpty(html))
        {
            throw new InvalidOperationException("案件没有可导出的内容。");
        }

        return new DocumentResult(
            $"赔偿计算清单-{caseRecord.CaseId}.html",
            "text/html",
            new System.Text.UTF8Encoding(true).GetBytes(html));
    }
}

/// <summary>尚未迁移的模板：保留入口与标题，生成时明确失败而不是静默输出。</summary>
public sealed class PendingTemplate : DocumentTemplateBase
{
    public PendingTemplate(string key, string title, DocumentCategory category)
    {
        Key = key;
        Title = title;
        Category = category;
    }

    public override string Key { get; }
    public override string Title { get; }
    public override DocumentCategory Category { get; }

    protected override DocumentResult Build(CaseRecord caseRecord) =>
        throw new NotSupportedException($"「{Title}」模板尚未迁移。");
}
