// STAND-IN for the case-publish and agreement-text service: only the routes the code calls.
// POST /provide/win/case-post stores the posted document under <data>/cases/<guid>.json and answers its new id;
// GET /win/calc/case-access?id= serves the stored content back (what the QR code opens);
// POST /api/article/agreement-doc {code} answers the notice stored as <data>/articles/<code>.json
// ({title, html, version, updated}); with nothing stored it answers code 404 and the app uses its built-in text.
using System.Text.Json;
using System.Text.Json.Nodes;

namespace MIRARIO.CloudStub;

public static class CasePublishRoutes
{
    public static void Map(WebApplication app, string dataDir)
    {
        var cases = Path.Combine(dataDir, "cases");
        var articles = Path.Combine(dataDir, "articles");
        var gate = new object();

        app.MapPost("/provide/win/case-post", async (HttpRequest request) =>
        {
            var body = await JsonNode.ParseAsync(request.Body) as JsonObject;
            var machine = body?["id"]?.GetValue<string>() ?? string.Empty;
            var content = body?["content"]?.GetValue<string>() ?? string.Empty;
            if (machine.Length == 0 || content.Length == 0)
                return Results.Json(new { code = 1, msg = "id 与 content 不能为空" });
            var id = Guid.NewGuid();
            string caseCode;
            lock (gate)
            {
                Directory.CreateDirectory(cases);
                caseCode = "C" + (Directory.GetFiles(cases, "*.json").Length + 1).ToString("D6");
                File.WriteAllText(Path.Combine(cases, id.ToString("D") + ".json"), body!.ToJsonString());
            }
            return Results.Json(new
            {
                code = 0,
                data = new { caseId = id, caseCode },
            });
        });

        app.MapGet("/win/calc/case-access", (Guid id) =>
        {
            var path = Path.Combine(cases, id.ToString("D") + ".json");
            if (!File.Exists(path)) return Results.NotFound();
            var stored = JsonNode.Parse(File.ReadAllText(path))!;
            return Results.Content("<!DOCTYPE html><html><head><meta charset=\"utf-8\"></head><body>"
                + stored["content"]!.GetValue<string>() + "</body></html>", "text/html; charset=utf-8");
        });

        app.MapPost("/api/article/agreement-doc", async (HttpRequest request) =>
        {
            var body = await JsonNode.ParseAsync(request.Body);
            var code = body?["code"]?.GetValue<string>() ?? string.Empty;
            var path = Path.Combine(articles, code + ".json");
            if (code.Length == 0 || code.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || !File.Exists(path))
                return Results.Json(new { code = 404, msg = "没有这篇文章：" + code });
            using var doc = JsonDocument.Parse(File.ReadAllText(path));
            return Results.Json(new { code = 0, data = doc.RootElement.Clone() });
        });
    }
}
