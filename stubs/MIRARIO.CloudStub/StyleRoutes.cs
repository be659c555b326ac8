// STAND-IN for the document-style server (region style packages): only the routes the code calls.
// Packages are served from <data>/doc-styles/<templateId>/<version>.zip; the catalogue lists the newest
// version of each template with its sha256 (what 006's DocumentStyleClient and 008's StyleSyncService read).
using System.Security.Cryptography;

namespace MIRARIO.CloudStub;

public static class StyleRoutes
{
    private const string BasePath = "/api/win/v5/doc-styles";

    public static void Map(WebApplication app, string dataDir)
    {
        var root = Path.Combine(dataDir, "doc-styles");

        // ?region= is accepted; the packages here are not split by region, so every region gets the same list.
        app.MapGet(BasePath, () =>
        {
            var items = new List<object>();
            if (Directory.Exists(root))
            {
                foreach (var templateDir in Directory.EnumerateDirectories(root).OrderBy(d => d, StringComparer.Ordinal))
                {
                    var newest = Directory.EnumerateFiles(templateDir, "*.zip")
                        .OrderBy(f => Path.GetFileNameWithoutExtension(f).Length)
                        .ThenBy(f => Path.GetFileNameWithoutExtension(f), StringComparer.Ordinal)
                        .LastOrDefault();
                    if (newest is null)
                    {
                        continue;
                    }

                    var templateId = Path.GetFileName(templateDir);
                    var version = Path.GetFileNameWithoutExtension(newest);
                    var bytes = File.ReadAllBytes(newest);
                    items.Add(new
                    {
                        templateId,
                        version,
                        sha256 = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant(),
                    });
                }
            }

            return Results.Json(new { items });
        });

        app.MapGet(BasePath + "/{templateId}/{file}", (string templateId, string file) =>
        {
            var path = Path.GetFullPath(Path.Combine(root, templateId, file));
            if (!file.EndsWith(".zip", StringComparison.OrdinalIgnoreCase)
                || !path.StartsWith(Path.GetFullPath(root) + Path.DirectorySeparatorChar, StringComparison.Ordinal)
                || !File.Exists(path))
            {
                return Results.NotFound();
            }

            return Results.File(File.ReadAllBytes(path), "application/zip");
        });
    }
}
