/*
 * Rebuilds the exact JSON text that the server signed for a release record, so the client can
 * check the signature against it. Build writes the listed fields, in the given order, into one
 * compact UTF-8 JSON object using relaxed escaping. It falls back to AppUpdateReasons.SignedFields
 * when no list is given. A blank or unknown field name makes the whole result null, and the caller
 * must treat that as a failed check.
 */
using System.IO;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using MIRARIO.Calc.Contracts.Update;

namespace MIRARIO.Calc.App.Services.Update;

/// <summary>
/// 清单规范化器：重建服务端签名时用的那一份字节，供签名核对。
/// 只写出登记过的字段；字段名为空或不认识时整份作废（返回 <see langword="null"/>）。
/// </summary>
public static class UpdateManifestCanonicalizer
{
    /// <summary>
    /// 重建清单的规范字节：按参数 <paramref name="signedFields"/> 给定的顺序，把字段写成一个紧凑 JSON 对象，
    /// 字段名取 <see cref="AppUpdateRelease"/> 的线上字段名。
    ///
    /// <paramref name="signedFields"/> 为 <see langword="null"/> 或空时按 <see cref="AppUpdateReasons.SignedFields"/> 处理。
    /// 客户端现场重建一遍再核对签名，所以必须逐字节等于服务端当初签的那一份。
    /// </summary>
    public static string? Build(AppUpdateRelease release, IReadOnlyList<string>? signedFields)
    {
        ArgumentNullException.ThrowIfNull(release);
        // 字段清单决定签了什么；调用方没指定就按基础字段处理。
        var fields = signedFields is { Count: > 0 } ? signedFields : AppUpdateReasons.SignedFields;
        // Relaxed escaping leaves non-ASCII and HTML-sensitive characters unescaped; the default
        // encoder would escape them and change the bytes being compared.
        JsonWriterOptions options = new() { Indented = false, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
        using var buffer = new MemoryStream();
        using (var writer = new System.Text.Json.Utf8JsonWriter(buffer, options))
        {
            writer.WriteStartObject();
            foreach (var raw in fields)
            {
                var name = (raw ?? string.Empty).Trim();
                // An early return inside the using block still disposes the writer and buffer.
                if (name.Length == 0)
                    return null;
                switch (name)
                {
                    case "version":
                        // Null strings are written as "" here, unlike setupUrl, which writes JSON
                        // null; the two produce different text.
                        writer.WriteString("version", release.Version ?? string.Empty);
                        break;
                    case "url":
                        writer.WriteString("url", release.Url ?? string.Empty);
                        break;
                    // setupUrl：为 null 时逐字节写 null。
                    case "setupUrl":
                        if (release.SetupUrl is null)
                            writer.WriteNull("setupUrl");
                        else
                            writer.WriteString("setupUrl", release.SetupUrl);
                        break;
                    case "sha256":
                        writer.WriteString("sha256", release.Sha256 ?? string.Empty);
                        break;
                    case "bytes":
                        writer.WriteNumber("bytes", release.Bytes);
                        break;
                    // 历史字段：调用方登记了就照样写出。
                    case "minVersion":
                        writer.WriteString("minVersion", release.MinVersion ?? string.Empty);
                        break;
                    case "mandatory":
                        writer.WriteBoolean("mandatory", release.Mandatory);
                        break;
                    case "rolloutPercent":
                        writer.WriteNumber("rolloutPercent", release.RolloutPercent);
                        break;
                    case "publishedAt":
                        writer.WriteString("publishedAt", release.PublishedAt ?? string.Empty);
                        break;
                    // Any name outside the known set voids the whole output rather than being
                    // skipped.
                    default:
                        return null;
                }
            }
            writer.WriteEndObject();
        }
        // The writer emits UTF-8, so decoding the buffer gives back the same text the signature
        // was made over.
        return Encoding.UTF8.GetString(buffer.ToArray());
    }
}
