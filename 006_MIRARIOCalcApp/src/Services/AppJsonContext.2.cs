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
/// System.Text.Json 支持 source-gen 元数据上下文。
/// trim + AOT 部署场景下，需要把所有参与 JSON 序列化的类型都登记在 JsonSerializable 上。
/// 新增类型：在这里补一条 [JsonSerializable(typeof(YourType))] 并更新调用方走 AppJsonContext.Default.YourType。
/// </summary>
[JsonSourceGenerationOptions(
    WriteIndented = true,
    PropertyNameCaseInsensitive = true)]
[JsonSerializable(typeof(AppSettings))]
[JsonSerializable(typeof(StatementPrintData))]
[JsonSerializable(typeof(ResultsMarkdownPrintData))]
[JsonSerializable(typeof(ReceiptPrintData))]
[JsonSerializable(typeof(ApplicationPrintData))]
[JsonSerializable(typeof(RecordPrintData))]
[JsonSerializable(typeof(RightsNoticePrintData))]
[JsonSerializable(typeof(MediationCaseSettings))]
[JsonSerializable(typeof(ReceiptCaseSettings))]
[JsonSerializable(typeof(ApplicationCaseSettings))]
[JsonSerializable(typeof(MediationRecordCaseSettings))]
[JsonSerializable(typeof(RightsNoticeCaseSettings))]
[JsonSerializable(typeof(PartyCaseSettings))]
[JsonSerializable(typeof(CaseDraftSnapshot))]
[JsonSerializable(typeof(LicenseCachePayload))]
[JsonSerializable(typeof(LicensePollRequest))]
[JsonSerializable(typeof(LicensePollResponse))]
[JsonSerializable(typeof(HeartbeatRequest))]
[JsonSerializable(typeof(HeartbeatResponse))]
[JsonSerializable(typeof(RegisterResponse))]
[JsonSerializable(typeof(DocumentStyleCatalogResponse))]
[JsonSerializable(typeof(DocumentStyleItem))]
[JsonSerializable(typeof(StyleSyncState))]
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
