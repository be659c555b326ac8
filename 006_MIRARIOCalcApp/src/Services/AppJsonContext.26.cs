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

// 单一 JsonSerializerContext（CA1869 + 自包含 AOT：避免 `new JsonSerializerOptions { TypeInfoResolver = ... }` 重复实例化）：
[JsonSourceGenerationOptions(
    WriteIndented = true,
    PropertyNameCaseInsensitive = true
)]
[JsonSerializable(typeof(AppSettings))]
// 打印 payload（LocalDb.GetJson 反序列化时 typeof 必须已注册，否则 NotSupportedException）。
[JsonSerializable(typeof(StatementPrintData))]
[JsonSerializable(typeof(ResultsMarkdownPrintData))]
[JsonSerializable(typeof(ReceiptPrintData))]
[JsonSerializable(typeof(ApplicationPrintData))]
[JsonSerializable(typeof(RecordPrintData))]
[JsonSerializable(typeof(RightsNoticePrintData))]
// 各 *CaseSettings（以 JSON 形式持久化的文书设置；`WriteJson<T>(key, data)` 写、`LocalDb.GetJson<T>` 读）。
[JsonSerializable(typeof(MediationCaseSettings))]
[JsonSerializable(typeof(ReceiptCaseSettings))]
[JsonSerializable(typeof(ApplicationCaseSettings))]
[JsonSerializable(typeof(MediationRecordCaseSettings))]
[JsonSerializable(typeof(RightsNoticeCaseSettings))]
[JsonSerializable(typeof(PartyCaseSettings))]
// 案件草稿快照
[JsonSerializable(typeof(CaseDraftSnapshot))]
// 授权相关（LicenseCache 实体、RegisterResponse、PollRequest/Response、HeartbeatRequest/Response）。
[JsonSerializable(typeof(LicenseCachePayload))]
[JsonSerializable(typeof(LicensePollRequest))]
[JsonSerializable(typeof(LicensePollResponse))]
[JsonSerializable(typeof(HeartbeatRequest))]
[JsonSerializable(typeof(HeartbeatResponse))]
[JsonSerializable(typeof(RegisterResponse))]
// 服务端文书样式同步（DocumentStyleCatalogResponse / DocumentStyleItem / StyleSyncState）。
[JsonSerializable(typeof(DocumentStyleCatalogResponse))]
[JsonSerializable(typeof(DocumentStyleItem))]
[JsonSerializable(typeof(StyleSyncState))]
// 自动/手动更新（备份清单、待执行计划、更新状态）。
[JsonSerializable(typeof(UpdateBackupManifest))]
[JsonSerializable(typeof(UpdateFileEntry))]
[JsonSerializable(typeof(UpdateProgramEntry))]
[JsonSerializable(typeof(UpdateDatabaseInfo))]
[JsonSerializable(typeof(UpdateSkippedEntry))]
[JsonSerializable(typeof(UpdatePendingPlan))]
[JsonSerializable(typeof(UpdatePendingPaths))]
[JsonSerializable(typeof(UpdateState))]         // 更新状态
[JsonSerializable(typeof(AppUpdateManifest))]   // 更新 manifest（客户端拉取）
[JsonSerializable(typeof(AppUpdateRelease))]    // manifest 内的 release 段
internal sealed partial class AppJsonContext : JsonSerializerContext
{
}
