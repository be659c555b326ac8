#nullable disable

using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace MIRARIO.Printing
{
    /// <summary>
    /// Source-generated JSON context for the Print API data contracts
    /// (request/response envelopes, jobs, station capabilities, templates
    /// and errors).
    /// </summary>
    [JsonSourceGenerationOptions(
        PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull)]
    [JsonSerializable(typeof(PreviewRequest))]
    [JsonSerializable(typeof(PreviewResponse))]
    [JsonSerializable(typeof(PrintJob))]
    [JsonSerializable(typeof(List<PrintJob>))]
    [JsonSerializable(typeof(PrintJobAccepted))]
    [JsonSerializable(typeof(PrintJobStatus))]
    [JsonSerializable(typeof(PrintOptions))]
    [JsonSerializable(typeof(PrintAuditInfo))]
    [JsonSerializable(typeof(OffsetOverride))]
    [JsonSerializable(typeof(StationCapabilities))]
    [JsonSerializable(typeof(PrinterInfo))]
    [JsonSerializable(typeof(TemplateInfo))]
    [JsonSerializable(typeof(PrintApiError))]
    [JsonSerializable(typeof(PrintFileRequest))]
    public sealed partial class PrintApiJsonContext : JsonSerializerContext
    {
    }
}
