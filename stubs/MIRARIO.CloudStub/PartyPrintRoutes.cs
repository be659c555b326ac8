// STAND-IN for the party self-print service: only the routes the code calls (/api/win/party-print/…),
// plus the phone-side routes a party would use (upload a file, ask for print authorisation) so that
// something can be put into the queues. State is kept in memory; uploaded pages are served back as posted.
using System.Collections.Concurrent;
using System.Text.Json;

namespace MIRARIO.CloudStub;

public static class PartyPrintRoutes
{
    private sealed class PartyFile
    {
        public string FileId = "", Mchid = "", Sid = "", FileName = "", Created = "";
        public List<byte[]> Pages = new();
        public bool Reported, Ok;
        public string? Error;
    }

    private sealed class Poster
    {
        public string PosterId = "", Mchid = "", Title = "";
        public bool Revoked;
    }

    private sealed class AuthRequest
    {
        public string RequestId = "", Mchid = "", PosterId = "", OpenId = "", Created = "";
        public DateTimeOffset ExpiresAt;
        public string Status = "pending";
        public string? Reason, OperatorName;
    }

    private sealed class BlacklistEntry
    {
        public string Id = "", Mchid = "", OpenId = "", Reason = "", Created = "";
    }

    public static void Map(WebApplication app, string dataDir)
    {
        const string root = "/api/win/party-print";
        var sessions = new ConcurrentDictionary<string, string>(); // sid -> mchid
        var files = new ConcurrentDictionary<string, PartyFile>();
        var posters = new ConcurrentDictionary<string, Poster>();
        var requests = new ConcurrentDictionary<string, AuthRequest>();
        var blacklist = new ConcurrentDictionary<string, BlacklistEntry>();
        static string Now() => DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
        static string NewId() => Guid.NewGuid().ToString("N");
        static string Mask(string openId) => openId.Length <= 6 ? "***" : openId[..3] + "***" + openId[^3..];
        static IResult Error(int status, string code, string msg) => Results.Json(new { ok = false, code, msg }, statusCode: status);
        static string ReadString(JsonElement body, string name) =>
            body.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
        static bool IsTrue(JsonElement body, string name) => body.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.True;
        string PosterUrl(string posterId) => "https://party-print.example/win/calc/party-print?p=" + posterId;

        // ---- desk side (the app) ----
        app.MapPost(root + "/session", (JsonElement body) =>
        {
            var mchid = ReadString(body, "mchid");
            if (mchid.Length == 0) return Error(400, "bad_request", "缺少 mchid");
            var sid = NewId();
            sessions[sid] = mchid;
            return Results.Json(new { ok = true, sid, expires = DateTimeOffset.Now.AddMinutes(10).ToString("o"), remainSeconds = 600, todayRemain = -1 });
        });

        app.MapGet(root + "/pending", (HttpRequest request, string? mchid) =>
        {
            var baseUrl = $"{request.Scheme}://{request.Host}";
            var items = files.Values.Where(f => f.Mchid == mchid && !f.Reported).OrderBy(f => f.Created).Select(f => new
            {
                fileId = f.FileId,
                sid = f.Sid,
                fileName = f.FileName,
                pageCount = f.Pages.Count,
                pageUrls = Enumerable.Range(1, f.Pages.Count).Select(i => $"{baseUrl}{root}/page/{f.FileId}/{i}").ToList(),
                created = f.Created
            }).ToList();
            return Results.Json(new { ok = true, items, todayRemain = -1 });
        });

        app.MapGet(root + "/page/{fileId}/{index:int}", (string fileId, int index) =>
            files.TryGetValue(fileId, out var f) && index >= 1 && index <= f.Pages.Count
                ? Results.Bytes(f.Pages[index - 1], "image/png")
                : Error(404, "not_found", "页面不存在"));

        app.MapPost(root + "/result", (JsonElement body) =>
        {
            if (!files.TryGetValue(ReadString(body, "fileId"), out var f) || f.Mchid != ReadString(body, "mchid"))
                return Error(404, "not_found", "任务不存在");
            if (f.Reported) return Results.Json(new { ok = true });
            f.Reported = true;
            f.Ok = IsTrue(body, "ok");
            f.Error = ReadString(body, "error");
            return Results.Json(new { ok = true });
        });

        app.MapPost(root + "/poster", (JsonElement body) =>
        {
            var mchid = ReadString(body, "mchid");
            if (mchid.Length == 0) return Error(400, "bad_request", "缺少 mchid");
            var live = posters.Values.FirstOrDefault(p => p.Mchid == mchid && !p.Revoked);
            if (live is not null)
                return Results.Json(new { ok = true, posterId = live.PosterId, url = PosterUrl(live.PosterId), createdNow = false });
            var poster = new Poster { PosterId = NewId(), Mchid = mchid, Title = ReadString(body, "title") };
            posters[poster.PosterId] = poster;
            return Results.Json(new { ok = true, posterId = poster.PosterId, url = PosterUrl(poster.PosterId), createdNow = true });
        });

        app.MapPost(root + "/poster-revoke", (JsonElement body) =>
        {
            if (!posters.TryGetValue(ReadString(body, "posterId"), out var poster) || poster.Mchid != ReadString(body, "mchid") || poster.Revoked)
                return Error(404, "not_found", "张贴码不存在或已失效");
            poster.Revoked = true;
            var revoked = 0;
            foreach (var r in requests.Values.Where(r => r.PosterId == poster.PosterId && r.Status == "pending"))
            {
                r.Status = "revoked";
                revoked++;
            }
            string? newUrl = null;
            if (ReadString(body, "mode") == "rotate")
            {
                var next = new Poster { PosterId = NewId(), Mchid = poster.Mchid, Title = poster.Title };
                posters[next.PosterId] = next;
                newUrl = PosterUrl(next.PosterId);
            }
            return Results.Json(new { ok = true, newUrl, revokedRequests = revoked });
        });

        app.MapGet(root + "/pending-requests", (string? mchid) =>
        {
            var now = DateTimeOffset.Now;
            var items = requests.Values.Where(r => r.Mchid == mchid && r.Status == "pending" && r.ExpiresAt > now)
                .OrderBy(r => r.Created)
                .Select(r => new { requestId = r.RequestId, openIdMasked = Mask(r.OpenId), created = r.Created, remainSeconds = (int)(r.ExpiresAt - now).TotalSeconds })
                .ToList();
            return Results.Json(new { ok = true, items, waiting = items.Count });
        });

        app.MapPost(root + "/decide", (JsonElement body) =>
        {
            if (!requests.TryGetValue(ReadString(body, "requestId"), out var r) || r.Mchid != ReadString(body, "mchid"))
                return Error(404, "not_found", "请求不存在");
            if (r.Status != "pending" || r.ExpiresAt <= DateTimeOffset.Now)
                return Error(410, "expired", "请求已失效");
            r.Status = IsTrue(body, "allow") ? "allowed" : "denied";
            r.Reason = ReadString(body, "reason");
            r.OperatorName = ReadString(body, "operatorName");
            if (!IsTrue(body, "allow") && IsTrue(body, "blacklist"))
            {
                var entry = new BlacklistEntry { Id = NewId(), Mchid = r.Mchid, OpenId = r.OpenId, Reason = r.Reason ?? "", Created = Now() };
                blacklist[entry.Id] = entry;
            }
            return Results.Json(new { ok = true });
        });

        app.MapGet(root + "/blacklist", (string? mchid) => Results.Json(new
        {
            ok = true,
            items = blacklist.Values.Where(b => b.Mchid == mchid).OrderBy(b => b.Created).Select(b => new
            {
                id = b.Id,
                openIdMasked = Mask(b.OpenId),
                reason = b.Reason,
                created = b.Created
            }).ToList()
        }));

        app.MapPost(root + "/blacklist-remove", (JsonElement body) =>
        {
            var removed = blacklist.TryGetValue(ReadString(body, "id"), out var b) && b.Mchid == ReadString(body, "mchid") && blacklist.TryRemove(b.Id, out _) ? 1 : 0;
            return Results.Json(new { ok = true, removed });
        });

        // ---- phone side (a party) ----
        // Upload one file as page images: {sid, fileName, pages:[base64…]}.
        app.MapPost(root + "/upload", (JsonElement body) =>
        {
            if (!sessions.TryGetValue(ReadString(body, "sid"), out var mchid)) return Error(410, "sid_expired", "二维码已过期");
            var f = new PartyFile { FileId = NewId(), Mchid = mchid, Sid = ReadString(body, "sid"), FileName = ReadString(body, "fileName"), Created = Now() };
            if (body.TryGetProperty("pages", out var pages) && pages.ValueKind == JsonValueKind.Array)
                foreach (var page in pages.EnumerateArray()) f.Pages.Add(Convert.FromBase64String(page.GetString() ?? ""));
            files[f.FileId] = f;
            return Results.Json(new { ok = true, fileId = f.FileId });
        });

        app.MapGet(root + "/file-status", (string fileId) =>
            files.TryGetValue(fileId, out var f)
                ? Results.Json(new { ok = true, reported = f.Reported, printed = f.Ok, error = f.Error })
                : Error(404, "not_found", "任务不存在"));

        // Scan a poster code and ask the desk for permission: {posterId, openId}.
        app.MapPost(root + "/request", (JsonElement body) =>
        {
            if (!posters.TryGetValue(ReadString(body, "posterId"), out var poster) || poster.Revoked)
                return Error(410, "poster_revoked", "张贴码已失效");
            var openId = ReadString(body, "openId");
            if (blacklist.Values.Any(b => b.Mchid == poster.Mchid && b.OpenId == openId))
                return Error(403, "blacklisted", "已被拒绝打印");
            var r = new AuthRequest { RequestId = NewId(), Mchid = poster.Mchid, PosterId = poster.PosterId, OpenId = openId, Created = Now(), ExpiresAt = DateTimeOffset.Now.AddMinutes(2) };
            requests[r.RequestId] = r;
            return Results.Json(new { ok = true, requestId = r.RequestId });
        });

        app.MapGet(root + "/request-status", (string requestId) =>
            requests.TryGetValue(requestId, out var r)
                ? Results.Json(new { ok = true, status = r.Status, reason = r.Reason })
                : Error(404, "not_found", "请求不存在"));
    }
}
