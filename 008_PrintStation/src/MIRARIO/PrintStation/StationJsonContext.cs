using System.Text.Json.Serialization;

namespace MIRARIO.PrintStation;

/// <summary>station.json 与产物 manifest 的 JSON 上下文（camelCase，缩进，便于现场手改）。</summary>
[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase, WriteIndented = true)]
[JsonSerializable(typeof(StationOptions))]
[JsonSerializable(typeof(ArtifactManifest))]
public sealed partial class StationJsonContext : JsonSerializerContext
{
}
