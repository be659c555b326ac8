using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using MIRARIO.Calc.Contracts.Engine;

namespace MIRARIO.Calc.App.Services;

/// <summary>
/// CalcAPI JSON 序列化上下文 - 使用 Source Generator 确保 Native AOT 兼容。
/// </summary>
[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
[JsonSerializable(typeof(EngineCalcEnvelope))]
internal sealed partial class CalcApiJsonContext : JsonSerializerContext
{
}
