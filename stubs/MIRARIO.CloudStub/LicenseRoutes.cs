// STAND-IN for the licence server (always refuses): only the routes the code calls.
// It never issues a licence code and holds no key: every poll is answered "sid_invalid" (no phone has
// claimed the session), every heartbeat "license_unknown". Each request is logged to <data>/license-requests.log.
using System.Text.Json;

namespace MIRARIO.CloudStub;

public static class LicenseRoutes
{
    public static void Map(WebApplication app, string dataDir)
    {
        var logFile = Path.Combine(dataDir, "license-requests.log");
        var logLock = new object();

        void Log(string route, JsonElement body)
        {
            lock (logLock)
            {
                File.AppendAllText(logFile, $"{DateTime.UtcNow:O} {route} {(body.ValueKind == JsonValueKind.Undefined ? "-" : body.GetRawText())}{Environment.NewLine}");
            }
        }

        static string? Read(JsonElement body, string name) =>
            body.ValueKind == JsonValueKind.Object && body.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
                ? v.GetString()
                : null;

        app.MapPost("/provide/win/v5/license", async (HttpRequest request) =>
        {
            var body = await ReadBodyAsync(request);
            Log("license", body);
            var mchid = Read(body, "mchid");
            var sid = Read(body, "sid");
            if (string.IsNullOrWhiteSpace(mchid) || string.IsNullOrWhiteSpace(sid))
            {
                return Results.Json(new { ok = false, code = "sid_invalid", msg = "缺少机器码或会话标识。" }, statusCode: 400);
            }

            // No phone ever claims a session here, so no code is ever issued.
            return Results.Json(new { ok = false, code = "sid_invalid", msg = "本会话尚未在手机端领取或购买授权（本地替身服务不签发授权码）。" });
        });

        app.MapPost("/provide/win/v5/heartbeat", async (HttpRequest request) =>
        {
            var body = await ReadBodyAsync(request);
            Log("heartbeat", body);
            // No licence is ever issued, so no licence id is known.
            return Results.Json(new { ok = false, server_time = DateTimeOffset.UtcNow.ToUnixTimeSeconds(), code = "license_unknown", msg = "未知的授权标识。" }, statusCode: 403);
        });
    }

    private static async Task<JsonElement> ReadBodyAsync(HttpRequest request)
    {
        try
        {
            using var doc = await JsonDocument.ParseAsync(request.Body);
            return doc.RootElement.Clone();
        }
        catch (JsonException)
        {
            return default;
        }
    }
}
