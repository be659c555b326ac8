using System.Text.Json.Serialization;
using MIRARIO.Calc.App.Features.Documents;
using MIRARIO.Calc.App.Licensing;
using MIRARIO.Calc.App.Services.Print;
using MIRARIO.Calc.App.Services.Styles;
using MIRARIO.Calc.App.Services.Update;
using MIRARIO.Calc.App.ViewModels;
using MIRARIO.Calc.Contracts.Update;
using MIRARIO.Calc.Core.Model;
using MIRARIO.Calc.Core.Rules;

namespace MIRARIO.Calc.App.Services;

/// <summary>
/// 所有触达 System.Text.Json 的应用层类型必须在此 context 中列出，
/// 否则 Native AOT / trimming 会把反射信息裁掉，运行时拿不到
/// <see cref="System.Text.Json.Serialization.Metadata.JsonTypeInfo"/>，
/// 或在空 options 下退回反射解析而抛 <see cref="System.NotSupportedException"/>。
/// 新增一个被 JSON 序列化的类型后请同步补这里。
/// </summary>
[JsonSourceGenerationOptions(WriteIndented = true, PropertyNameCaseInsensitive = true)]
[JsonSerializable(typeof(AppSettings))]
[JsonSerializable(typeof(StatementPrintData))]
[JsonSerializable(typeof(ResultsMarkdownPrintData))]
[JsonSerializable(typeof(ReceiptPrintData))]
[JsonSerializable(typeof(ApplicationPrintData))]
[JsonSerializable(typeof(RecordPrintData))]
[JsonSerializable(typeof(RightsNoticePrintData))]
[JsonSerializable(typeof(PaymentVoucherPrintData))]
[JsonSerializable(typeof(MediationCaseSettings))]
[JsonSerializable(typeof(ReceiptCaseSettings))]
[JsonSerializable(typeof(ApplicationCaseSettings))]
[JsonSerializable(typeof(MediationRecordCaseSettings))]
[JsonSerializable(typeof(RightsNoticeCaseSettings))]
[JsonSerializable(typeof(VoucherCaseSettings))]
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
internal sealed partial class AppJsonContext : JsonSerializerContext;
