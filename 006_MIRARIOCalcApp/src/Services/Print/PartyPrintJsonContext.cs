using System.Text.Json.Serialization;

namespace MIRARIO.Calc.App.Services.Print;

[JsonSourceGenerationOptions(
    WriteIndented = false,
    PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase,
    DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    PropertyNameCaseInsensitive = true)]
[JsonSerializable(typeof(PartyPrintSessionRequest))]
[JsonSerializable(typeof(PartyPrintSessionResponse))]
[JsonSerializable(typeof(PartyPrintPendingItem))]
[JsonSerializable(typeof(PartyPrintPendingResponse))]
[JsonSerializable(typeof(PartyPrintResultRequest))]
[JsonSerializable(typeof(PartyPrintResultResponse))]
[JsonSerializable(typeof(PartyPrintErrorEnvelope))]
[JsonSerializable(typeof(PartyPrintPosterRequest))]
[JsonSerializable(typeof(PartyPrintPosterResponse))]
[JsonSerializable(typeof(PartyPrintPosterRevokeRequest))]
[JsonSerializable(typeof(PartyPrintPosterRevokeResponse))]
[JsonSerializable(typeof(PartyPrintAuthItem))]
[JsonSerializable(typeof(PartyPrintAuthPendingResponse))]
[JsonSerializable(typeof(PartyPrintDecideRequest))]
[JsonSerializable(typeof(PartyPrintDecideResponse))]
[JsonSerializable(typeof(PartyPrintBlacklistItem))]
[JsonSerializable(typeof(PartyPrintBlacklistListResponse))]
[JsonSerializable(typeof(PartyPrintBlacklistRemoveRequest))]
[JsonSerializable(typeof(PartyPrintBlacklistRemoveResponse))]
internal sealed partial class PartyPrintJsonContext : JsonSerializerContext
{
}
