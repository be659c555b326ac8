// STAND-IN for the document-style server (region style packages): only the routes the code calls, plus one
// route to publish a package. Packages are kept in <data>/doc-styles/<templateId>/<version>[-<region>].zip with
// an item.json beside each; the catalogue lists what is stored, with the stored file's size and SHA-256.
using System.Security.Cryptography;
using System.Text.Json;

namespace MIRARIO.CloudStub;

public static class StyleRoutes
{
    private sealed record StyleItem(string TemplateId, string Version, string Region, string RegionName, string Sha256, long Bytes, string UpdatedAt, string MinAppVersion, string Url);

    public static void Map(WebApplication app, string dataDir)
    {
        const string root = "/api/win/v5/doc-styles";
        var folder = Path.Combine(dataDir, "doc-styles");
        var jsonOptions = new JsonSerializerOptions(JsonSerializerDefaults.Web);
        static string Safe(string? text) => string.Concat((text ?? "").Where(c => char.IsLetterOrDigit(c) || c is '.' or '-' or '_'));

        // Publish: POST /api/win/v5/doc-styles?templateId=…&version=…&region=…&regionName=…, body = zip.
        app.MapPost(root, async (HttpRequest request, string templateId, string version, string? region, string? regionName, string? minAppVersion) =>
        {
            var id = Safe(templateId);
            var ver = Safe(version);
            if (id.Length == 0 || ver.Length == 0) return Results.Json(new { ok = false, msg = "缺少 templateId 或 version" }, statusCode: 400);
            var name = ver + (string.IsNullOrWhiteSpace(region) ? "" : "-" + Safe(region)) + ".zip";
            var dir = Path.Combine(folder, id);
            Directory.CreateDirectory(dir);
            using var buffer = new MemoryStream();
            await request.Body.CopyToAsync(buffer);
            var bytes = buffer.ToArray();
            await File.WriteAllBytesAsync(Path.Combine(dir, name), bytes);
            var item = new StyleItem(id, ver, Safe(region), regionName ?? "", Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant(),
                bytes.Length, DateTime.Now.ToString("s"), minAppVersion ?? "", $"{root}/{id}/{name}");
            await File.WriteAllTextAsync(Path.Combine(dir, name + ".json"), JsonSerializer.Serialize(item, jsonOptions));
            return Results.Json(new { ok = true, item });
        });

        // Catalogue: every stored package, or those of one region (plus the public ones without a region).
        app.MapGet(root, (string? region) =>
        {
            var items = Directory.Exists(folder)
                ? Directory.GetFiles(folder, "*.zip.json", SearchOption.AllDirectories)
                    .Select(f => JsonSerializer.Deserialize<StyleItem>(File.ReadAllText(f), jsonOptions)!)
                    .Where(i => string.IsNullOrEmpty(region) || i.Region == region || i.Region.Length == 0)
                    .OrderBy(i => i.TemplateId).ThenByDescending(i => i.Region.Length)
                    .ToList()
                : new List<StyleItem>();
            return Results.Json(new { ok = true, msg = "", items });
        });

        app.MapGet(root + "/{templateId}/{file}", (string templateId, string file) =>
        {
            var path = Path.GetFullPath(Path.Combine(folder, Safe(templateId), Path.GetFileName(file)));
            return File.Exists(path) ? Results.File(path, "application/zip") : Results.NotFound();
        });
    }
}
