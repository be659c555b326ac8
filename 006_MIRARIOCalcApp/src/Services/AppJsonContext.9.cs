using System.Text.Json;
using System.Text.Json.Serialization;
using MIRARIO.Calc.App.Features.Documents;
using MIRARIO.Calc.App.Licensing;
using MIRARIO.Calc.App.Services.Print;
using MIRARIO.Calc.App.Services.Styles;
using MIRARIO.Calc.App.Services.Update;
using MIRARIO.Calc.App.ViewModels;
using MIRARIO.Calc.Contracts.Update;

namespace MIRARIO.Calc.App.Services;

/// <summary>
/// AOT 安全的 JSON 序列化上下文（System.Text.Json Source Generator）
/// </summary>
[JsonSourceGenerationOptions(
    WriteIndented = true,
    PropertyNameCaseInsensitive = true)]
// AppSettings
[JsonSerializable(typeof(AppSettings))]

// Print data
[JsonSerializable(typeof(StatementPrintData))]
[JsonSerializable(typeof(ResultsMarkdownPrintData))]
[JsonSerializable(typeof(ReceiptPrintData))]
[JsonSerializable(typeof(ApplicationPrintData))]
[JsonSerializable(typeof(RecordPrintData))]
[JsonSerializable(typeof(RightsNoticePrintData))]

// Case settings
[JsonSerializable(typeof(MediationCaseSettings))]
[JsonSerializable(typeof(ReceiptCaseSettings))]
[JsonSerializable(typeof(ApplicationCaseSettings))]
[JsonSerializable(typeof(MediationRecordCaseSettings))]
[JsonSerializable(typeof(RightsNoticeCaseSettings))]
[JsonSerializable(typeof(PartyCaseSettings))]

// ViewModel
[JsonSerializable(typeof(CaseDraftSnapshot))]

// Licensing
[JsonSerializable(typeof(LicenseCachePayload))]
[JsonSerializable(typeof(LicensePollRequest))]
[JsonSerializable(typeof(LicensePollResponse))]
[JsonSerializable(typeof(HeartbeatRequest))]
[JsonSerializable(typeof(HeartbeatResponse))]
[JsonSerializable(typeof(RegisterResponse))]

// Document Style
[JsonSerializable(typeof(DocumentStyleCatalogResponse))]
[JsonSerializable(typeof(DocumentStyleItem))]
[JsonSerializable(typeof(StyleSyncState))]

// Services (non-Contracts types that use JsonSerializer)
[JsonSerializable(typeof(UpdateBackupManifest))]
[JsonSerializable(typeof(UpdateFileEntry))]
[JsonSerializable(typeof(UpdateProgramEntry))]
[JsonSerializable(typeof(UpdateDatabaseInfo))]
[JsonSerializable(typeof(UpdateSkippedEntry))]
[JsonSerializable(typeof(UpdatePendingPlan))]
[JsonSerializable(typeof(UpdatePendingPaths))]
[JsonSerializable(typeof(UpdateState))]
[JsonSerializable(typeof(AppUpdateManifest))]
[JsonSerializable(typeof(AppUpdateRelease))]
internal sealed partial class AppJsonContext : JsonSerializerContext
{
}
