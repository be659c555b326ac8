/*
 * Declares a System.Text.Json source-generated serializer context that covers app settings, print
 * data, per-case settings, case drafts, licensing messages, the document style catalog and update
 * records. At compile time the generator emits metadata for each listed type, so serialization of
 * these types can run without runtime reflection. A type not listed here gets no metadata from
 * this context.
 */
using System.Text.Json.Serialization;
using MIRARIO.Calc.App.Features.Documents;
using MIRARIO.Calc.Contracts.Update;
using MIRARIO.Calc.App.Licensing;
using MIRARIO.Calc.App.Services.Print;
using MIRARIO.Calc.App.Services.Styles;
using MIRARIO.Calc.App.Services.Update;
using MIRARIO.Calc.App.ViewModels;

namespace MIRARIO.Calc.App.Services;

// These options apply to every listed type: output is indented across lines, and reading matches
// JSON names regardless of case, so a property named Theme reads from "theme" or "THEME".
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
internal sealed partial class AppJsonContext : JsonSerializerContext
{
}
