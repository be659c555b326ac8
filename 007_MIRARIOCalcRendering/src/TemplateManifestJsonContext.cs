namespace MIRARIO.Calc.Rendering
{
    using global::System.Text.Json.Serialization;
    using global::System.Text.Json.Serialization.Metadata;

    /// <summary>
    /// Source-generated <see cref="JsonSerializerContext"/> for the JSON types used by rendering, exposing
    /// <see cref="JsonTypeInfo"/> per type for the reflection-free System.Text.Json overloads.
    /// </summary>
    [JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase, WriteIndented = true)]
    [JsonSerializable(typeof(global::MIRARIO.Calc.Rendering.TemplateManifest))]
    public sealed partial class TemplateManifestJsonContext : JsonSerializerContext
    {
    }
}
