/*
 * Declares a System.Text.Json source-generated serialization context. Each JsonSerializable
 * attribute makes the generator build serialization metadata at compile time for that type. The
 * listed types cover app settings, print data, per-case settings and drafts, licensing
 * request/response and cache payloads, document style catalogs and sync state, and update
 * manifests, plans and state. One shared set of options applies to every listed type.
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

// Every type serialized through this context writes indented, multi-line JSON. On read, property
// names match regardless of case, so a key of "version" or "VERSION" both bind to a Version
// property. Types reachable from a listed type's properties get metadata from the generator as
// well, so only root types need their own attribute.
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
[JsonSerializable(typeof(Licensing.LicenseCachePayload))]
[JsonSerializable(typeof(Licensing.LicensePollRequest))]
[JsonSerializable(typeof(Licensing.LicensePollResponse))]
[JsonSerializable(typeof(Licensing.HeartbeatRequest))]
[JsonSerializable(typeof(Licensing.HeartbeatResponse))]
[JsonSerializable(typeof(Licensing.RegisterResponse))]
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
