/*
 * Lists the actions a license can enable: calculating, producing DOCX documents, and printing.
 */
namespace MIRARIO.Calc.App.Licensing;

public enum LicenseCapability
{
    Calculate,

    /// <summary>生成、保存、导出 DOCX。</summary>
    GenerateDocument,

    /// <summary>保存前预览打印和实际打印。</summary>
    Print,
}
