/*
 * Provides compile-time System.Text.Json serialization metadata for the app's settings, print
 * payloads, case settings and drafts, licensing messages, document style catalog and update
 * records. The source generator reads each JsonSerializable type and emits serialization code for
 * it, exposed through the generated Default instance and one typed property per type. Types
 * reached through the properties of these roots are covered as well, so they need no separate
 * entry.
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

// These options apply to every listed type. Written JSON is indented across lines. When reading,
// property names match regardless of case, so a key written as "version" still fills a property
// named Version.
[JsonSourceGenerationOptions(WriteIndented = true, PropertyNameCaseInsensitive = true)]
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
internal sealed partial class AppJsonContext : JsonSerializerContext;
