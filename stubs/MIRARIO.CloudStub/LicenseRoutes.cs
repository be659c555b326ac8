// STAND-IN for the licence server (always refuses): only the routes the code calls.
// It never issues a licence code and holds no key. It keeps the sessions it has been polled with
// and answers with the refusal codes the client handles (sid_invalid, sid_expired, too_many).
using System.Collections.Concurrent;
using System.Text.Json;

namespace MIRARIO.CloudStub;

public static class LicenseRoutes
{
    /// <summary>A session id is valid for 24 hours from its first poll (the QR hint says so).</summary>
    private static readonly TimeSpan SessionLifetime = TimeSpan.FromHours(24);

    /// <summary>More polls than this within one minute for one session get "too_many".</summary>
    private const int PollsPerMinute = 30;

    private sealed class Session
    {
        public DateTime FirstSeen { get; init; }
        public Queue<DateTime> Recent { get; } = new();
    }

    public static void Map(WebApplication app, string dataDir)
    {
        var sessions = new ConcurrentDictionary<string, Session>(StringComparer.Ordinal);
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

            var now = DateTime.UtcNow;
            var session = sessions.GetOrAdd(sid, _ => new Session { FirstSeen = now });
            lock (session)
            {
                if (now - session.FirstSeen > SessionLifetime)
                {
                    sessions.TryRemove(sid, out _);
                    return Results.Json(new { ok = false, code = "sid_expired", msg = "会话已过期，请刷新二维码。" });
                }

                while (session.Recent.Count > 0 && now - session.Recent.Peek() > TimeSpan.FromMinutes(1))
                {
                    session.Recent.Dequeue();
                }

                session.Recent.Enqueue(now);
                if (session.Recent.Count > PollsPerMinute)
                {
                    return Results.Json(new { ok = false, code = "too_many", msg = "请求过于频繁。" }, statusCode: 429);
                }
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
