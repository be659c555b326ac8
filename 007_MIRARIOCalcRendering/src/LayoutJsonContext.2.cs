using System.Text.Json;
using System.Text.Json.Serialization;

namespace MIRARIO.Calc.Rendering
{
    [global::System.Text.Json.Serialization.JsonSourceGenerationOptionsAttribute(PropertyNamingPolicy = global::System.Text.Json.Serialization.JsonKnownNamingPolicy.CamelCase, PropertyNameCaseInsensitive = true, ReadCommentHandling = global::System.Text.Json.JsonCommentHandling.Skip, AllowTrailingCommas = true)]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::MIRARIO.Calc.Rendering.DocumentLayout))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::MIRARIO.Calc.Rendering.TemplateManifest))]
    public sealed partial class LayoutJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext
    {
    }
}
