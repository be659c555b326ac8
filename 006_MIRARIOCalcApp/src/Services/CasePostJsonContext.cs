using System.Text.Json.Serialization;
using MIRARIO.Calc.App.Services;

namespace MIRARIO.Calc.App.Services;

[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase, PropertyNameCaseInsensitive = true)]
[JsonSerializable(typeof(CasePostRequest))]
[JsonSerializable(typeof(CasePostResponse))]
internal sealed partial class CasePostJsonContext : JsonSerializerContext
{
}
