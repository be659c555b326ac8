/*
 * Builds the request JSON for the cloud engine from a local CaseRecord. ToMetadataJson writes a
 * JSON array with one object per party in Seq order, each carrying its fee items. ToRequestJson
 * calls it and places the result, unchanged, under "metadata" next to the version and an optional
 * case id. VersionOf chooses the version string from the insurance standard, and any standard
 * other than Legacy maps to the current version.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;

using MIRARIO.Calc.Core.Model;
using MIRARIO.Calc.Core.Rules;

namespace MIRARIO.Calc.Contracts.Engine;

/// <summary>
/// 把本机案件（<see cref="CaseRecord"/>）序列化为云端计算引擎入参 JSON 的工具类。
/// </summary>
/// <remarks>
/// 对每方当事人的每一项（1–19）费用，只有金额不为零时才放进 <c>pcxms</c>；
/// 整包入参外包一层 <c>{ caseId?, ver, metadata }</c>。
/// </remarks>
public static class EngineCalcRequest
{
    /// <summary>旧交强险标准对应的线上引擎版本号。</summary>
    public const string VersionLegacy = "v1";

    /// <summary>现行交强险标准对应的线上引擎版本号（默认）。</summary>
    public const string VersionCurrent = "v2";

    /// <summary>交强险标准 → 线上引擎版本号。</summary>
    public static string VersionOf(TrafficInsuranceStandard standard) =>
        TrafficInsuranceStandard.Legacy == standard ? VersionLegacy : VersionCurrent;

    /// <summary>把 <paramref name="record"/> 序列化为 metadata JSON（仅 metadata，不带 ver 外壳）。</summary>
    public static string ToMetadataJson(CaseRecord record)
    {
        if (record is null)
        {
            throw new ArgumentNullException(nameof(record));
        }

        // The writer is disposed in its own inner block so that it flushes its buffer into the
        // stream before ToArray reads it; reading earlier could give truncated JSON.
        using var stream = new MemoryStream();
        using (var writer = new Utf8JsonWriter(stream))
        {
            writer.WriteStartArray();

            foreach (var party in record.Parties.OrderBy(p => p.Seq))
            {
                writer.WriteStartObject();
                writer.WriteString("xm", party.Name ?? string.Empty);
                writer.WriteNumber("jtfs", party.TransportMode);
                writer.WriteNumber("sgzr", party.LiabilityDegree);
                // The liability ratio is sent as a whole number; see RatioOf for the rounding.
                writer.WriteNumber("pcbl", RatioOf(party));
                writer.WriteBoolean("isSelf", party.RatioSelfOnly);
                // A party with no injury status is sent as 1.
                writer.WriteNumber("shqk", party.InjuryStatus ?? 1);
                // The pcxm text is always sent empty; each item carries its amount and its saved
                // formula (empty when none).
                writer.WriteString("pcxm", string.Empty);

                writer.WriteStartArray("pcxms");
                // Sorting by code keeps the item order stable from one request to the next for the
                // same case.
                foreach (var item in party.Items.OrderBy(kv => kv.Key))
                {
                    // Only codes 1 to 19 with a non-zero amount are written, so a negative amount
                    // is still sent, while code 0, code 20 and zero amounts are dropped.
                    if (item.Key <= 0 || item.Key >= 20 || item.Value == 0)
                    {
                        continue;
                    }

                    writer.WriteStartObject();
                    writer.WriteNumber("code", item.Key);
                    // The decimal amount becomes a double in the JSON, so digits beyond double
                    // precision are not kept.
                    writer.WriteNumber("costs", (double)item.Value);
                    writer.WriteString("formula", party.FormulaOf(item.Key));
                    writer.WriteEndObject();
                }
                writer.WriteEndArray();

                writer.WriteEndObject();
            }

            writer.WriteEndArray();
        }

        return Encoding.UTF8.GetString(stream.ToArray());
    }

    /// <summary>
    /// 把 <paramref name="record"/> 序列化为整包入参：
    /// <c>{ "caseId"?: "..", "ver":"v2", "metadata":[...] }</c>。
    /// <para>
    /// <paramref name="version"/> 决定算哪套交强险标准；为空时使用 <see cref="VersionCurrent"/>。
    /// <c>caseId</c> 只在是合法 GUID 时写入。
    /// </para>
    /// </summary>
    public static string ToRequestJson(CaseRecord record, string? version)
    {
        if (record is null)
        {
            throw new ArgumentNullException(nameof(record));
        }

        var metadata = ToMetadataJson(record);
        // A null or blank version falls back to "v2"; any other string is sent as given without
        // checking it.
        var ver = string.IsNullOrWhiteSpace(version) ? VersionCurrent : version;

        using var stream = new MemoryStream();
        using (var writer = new Utf8JsonWriter(stream))
        {
            writer.WriteStartObject();
            // The id is written in its original text only when it is non-empty and Guid.TryParse
            // accepts it; otherwise the "caseId" property is left out entirely.
            if (record.CaseId is { Length: > 0 } caseId && Guid.TryParse(caseId, out _))
            {
                writer.WriteString("caseId", caseId);
            }

            writer.WriteString("ver", ver);
            writer.WritePropertyName("metadata");
            // Validation is skipped because the metadata text was just produced by ToMetadataJson
            // with a Utf8JsonWriter.
            writer.WriteRawValue(metadata, skipInputValidation: true);
            writer.WriteEndObject();
        }

        return Encoding.UTF8.GetString(stream.ToArray());
    }

    /// <summary>
    /// A missing ratio is sent as 0; otherwise ties round away from zero, so 37.5 becomes 38 and
    /// 37.4 becomes 37.
    /// </summary>
    private static int RatioOf(CasePartyRecord party) =>
        party.LiabilityRatio is { } ratio ? (int)Math.Round(ratio, MidpointRounding.AwayFromZero) : 0;
}
