/*
 * Declares two System.Text.Json source-generated serializer contexts, which the generator
 * completes at compile time. Serialization code can then use metadata built ahead of time instead
 * of reflection. Both contexts write indented JSON and match property names without regard to case
 * when reading. AppPrintJsonContext registers no types here. AppJsonContext registers every type
 * that the settings, printing, case-document, licensing, style-sync and update code reads or
 * writes.
 */
using System.Text.Json.Serialization;
using MIRARIO.Calc.App.Features.Documents;
using MIRARIO.Calc.App.Licensing;
using MIRARIO.Calc.App.Services.Print;
using MIRARIO.Calc.App.Services.Styles;
using MIRARIO.Calc.App.Services.Update;
using MIRARIO.Calc.App.ViewModels;
using MIRARIO.Calc.Contracts.Update;

namespace MIRARIO.Calc.App.Services;

[JsonSourceGenerationOptions(WriteIndented = true, PropertyNameCaseInsensitive = true)]
public sealed partial class AppPrintJsonContext : JsonSerializerContext
{
}

// Metadata is generated only for the types listed here and for the types their properties reach. A
// new persisted or transmitted type must be added to this list, or serializing it through this
// context fails at runtime with NotSupportedException. Callers pick a type's metadata through the
// generated Default instance, for example Default.AppSettings. The last two entries come from the
// contract module; they are listed here so that update manifests and releases are handled by this
// same context.
[JsonSourceGenerationOptions(WriteIndented = true, PropertyNameCaseInsensitive = true)]
// 应用设置
[JsonSerializable(typeof(AppSettings))]

// 打印数据
[JsonSerializable(typeof(MIRARIO.Calc.App.Services.Print.StatementPrintData))]
[JsonSerializable(typeof(MIRARIO.Calc.App.Services.Print.ResultsMarkdownPrintData))]
[JsonSerializable(typeof(MIRARIO.Calc.App.Services.Print.ReceiptPrintData))]
[JsonSerializable(typeof(MIRARIO.Calc.App.Services.Print.ApplicationPrintData))]
[JsonSerializable(typeof(MIRARIO.Calc.App.Services.Print.RecordPrintData))]
[JsonSerializable(typeof(MIRARIO.Calc.App.Services.Print.RightsNoticePrintData))]
// 案件文书配置
[JsonSerializable(typeof(MIRARIO.Calc.App.Features.Documents.MediationCaseSettings))]
[JsonSerializable(typeof(MIRARIO.Calc.App.Features.Documents.ReceiptCaseSettings))]
[JsonSerializable(typeof(MIRARIO.Calc.App.Features.Documents.ApplicationCaseSettings))]
[JsonSerializable(typeof(MIRARIO.Calc.App.Features.Documents.MediationRecordCaseSettings))]
[JsonSerializable(typeof(MIRARIO.Calc.App.Features.Documents.RightsNoticeCaseSettings))]
[JsonSerializable(typeof(MIRARIO.Calc.App.Features.Documents.PartyCaseSettings))]
// ViewModel
[JsonSerializable(typeof(MIRARIO.Calc.App.ViewModels.CaseDraftSnapshot))]
// 授权
[JsonSerializable(typeof(MIRARIO.Calc.App.Licensing.LicenseCachePayload))]
[JsonSerializable(typeof(MIRARIO.Calc.App.Licensing.LicensePollRequest))]
[JsonSerializable(typeof(MIRARIO.Calc.App.Licensing.LicensePollResponse))]
[JsonSerializable(typeof(MIRARIO.Calc.App.Licensing.HeartbeatRequest))]
[JsonSerializable(typeof(MIRARIO.Calc.App.Licensing.HeartbeatResponse))]
[JsonSerializable(typeof(MIRARIO.Calc.App.Licensing.RegisterResponse))]
// 样式配置
[JsonSerializable(typeof(MIRARIO.Calc.App.Services.Styles.DocumentStyleCatalogResponse))]
[JsonSerializable(typeof(MIRARIO.Calc.App.Services.Styles.DocumentStyleItem))]
[JsonSerializable(typeof(MIRARIO.Calc.App.Services.Styles.StyleSyncState))]
// 更新相关
[JsonSerializable(typeof(MIRARIO.Calc.App.Services.Update.UpdateBackupManifest))]
[JsonSerializable(typeof(MIRARIO.Calc.App.Services.Update.UpdateFileEntry))]
[JsonSerializable(typeof(MIRARIO.Calc.App.Services.Update.UpdateProgramEntry))]
[JsonSerializable(typeof(MIRARIO.Calc.App.Services.Update.UpdateDatabaseInfo))]
[JsonSerializable(typeof(MIRARIO.Calc.App.Services.Update.UpdateSkippedEntry))]
[JsonSerializable(typeof(MIRARIO.Calc.App.Services.Update.UpdatePendingPlan))]
[JsonSerializable(typeof(MIRARIO.Calc.App.Services.Update.UpdatePendingPaths))]
[JsonSerializable(typeof(MIRARIO.Calc.App.Services.Update.UpdateState))]
// 合约模块中的类型
[JsonSerializable(typeof(AppUpdateManifest))]
[JsonSerializable(typeof(AppUpdateRelease))]
internal sealed partial class AppJsonContext : JsonSerializerContext
{
}
