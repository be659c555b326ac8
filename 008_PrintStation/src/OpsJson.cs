/*
 * Shared serializer options on web defaults: camelCase names, case-insensitive property matching.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

internal static class OpsJson
{
    public static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web);
}
