/*
 * Declares a System.Text.Json source-generated serialization context covering app settings, print
 * data, per-document case settings, case draft snapshots, licensing cache and request/response
 * messages, document style catalog and sync state, and update manifests, plans and state. Because
 * the class is partial, the source generator fills in at compile time the type metadata and
 * serialization code for each listed type, so these types can be read and written through this
 * context without runtime reflection. The options apply to every listed type: written JSON is
 * indented, and property names match regardless of letter case when reading.
 */
using System.Text.Json.Serialization;

namespace MIRARIO.Calc.App.Services;

// Each attribute registers one root type, and the generator also covers the types reachable from
// its properties. A new root type must be added here before it can be serialized through this
// context.
[JsonSerializable(typeof(AppSettings))]
[JsonSerializable(typeof(MIRARIO.Calc.App.Services.Print.StatementPrintData))]
[JsonSerializable(typeof(MIRARIO.Calc.App.Services.Print.ResultsMarkdownPrintData))]
[JsonSerializable(typeof(MIRARIO.Calc.App.Services.Print.ReceiptPrintData))]
[JsonSerializable(typeof(MIRARIO.Calc.App.Services.Print.ApplicationPrintData))]
[JsonSerializable(typeof(MIRARIO.Calc.App.Services.Print.RecordPrintData))]
[JsonSerializable(typeof(MIRARIO.Calc.App.Services.Print.RightsNoticePrintData))]
[JsonSerializable(typeof(MIRARIO.Calc.App.Features.Documents.MediationCaseSettings))]
[JsonSerializable(typeof(MIRARIO.Calc.App.Features.Documents.ReceiptCaseSettings))]
[JsonSerializable(typeof(MIRARIO.Calc.App.Features.Documents.ApplicationCaseSettings))]
[JsonSerializable(typeof(MIRARIO.Calc.App.Features.Documents.MediationRecordCaseSettings))]
[JsonSerializable(typeof(MIRARIO.Calc.App.Features.Documents.RightsNoticeCaseSettings))]
[JsonSerializable(typeof(MIRARIO.Calc.App.Features.Documents.PartyCaseSettings))]
[JsonSerializable(typeof(MIRARIO.Calc.App.ViewModels.CaseDraftSnapshot))]
[JsonSerializable(typeof(MIRARIO.Calc.App.Licensing.LicenseCachePayload))]
[JsonSerializable(typeof(MIRARIO.Calc.App.Licensing.LicensePollRequest))]
[JsonSerializable(typeof(MIRARIO.Calc.App.Licensing.LicensePollResponse))]
[JsonSerializable(typeof(MIRARIO.Calc.App.Licensing.HeartbeatRequest))]
[JsonSerializable(typeof(MIRARIO.Calc.App.Licensing.HeartbeatResponse))]
[JsonSerializable(typeof(MIRARIO.Calc.App.Licensing.RegisterResponse))]
[JsonSerializable(typeof(MIRARIO.Calc.App.Services.Styles.DocumentStyleCatalogResponse))]
[JsonSerializable(typeof(MIRARIO.Calc.App.Services.Styles.DocumentStyleItem))]
[JsonSerializable(typeof(MIRARIO.Calc.App.Services.Styles.StyleSyncState))]
[JsonSerializable(typeof(MIRARIO.Calc.App.Services.Update.UpdateBackupManifest))]
[JsonSerializable(typeof(MIRARIO.Calc.App.Services.Update.UpdateFileEntry))]
[JsonSerializable(typeof(MIRARIO.Calc.App.Services.Update.UpdateProgramEntry))]
[JsonSerializable(typeof(MIRARIO.Calc.App.Services.Update.UpdateDatabaseInfo))]
[JsonSerializable(typeof(MIRARIO.Calc.App.Services.Update.UpdateSkippedEntry))]
[JsonSerializable(typeof(MIRARIO.Calc.App.Services.Update.UpdatePendingPlan))]
[JsonSerializable(typeof(MIRARIO.Calc.App.Services.Update.UpdatePendingPaths))]
[JsonSerializable(typeof(MIRARIO.Calc.App.Services.Update.UpdateState))]
[JsonSerializable(typeof(MIRARIO.Calc.Contracts.Update.AppUpdateManifest))]
[JsonSerializable(typeof(MIRARIO.Calc.Contracts.Update.AppUpdateRelease))]
[JsonSourceGenerationOptions(
    WriteIndented = true,
    PropertyNameCaseInsensitive = true)]
internal sealed partial class AppJsonContext : JsonSerializerContext
{
}
