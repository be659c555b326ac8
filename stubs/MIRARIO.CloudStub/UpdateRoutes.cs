// STAND-IN for the update server (manifest and package): only the routes the code calls, plus one route to
// publish a release. Releases are kept in <data>/updates/<version>/ (package bytes + release.json); the
// manifest names the newest stored release with the size and SHA-256 of the stored package. No signature
// (no key exists for it).
using System.Security.Cryptography;
using System.Text.Json;

namespace MIRARIO.CloudStub;

public static class UpdateRoutes
{
    private sealed record Release(string Version, string Url, string Sha256, long Bytes, bool Mandatory, string Notes);

    public static void Map(WebApplication app, string dataDir)
    {
        const string root = "/api/win/v5/app-update";
        var folder = Path.Combine(dataDir, "updates");
        var jsonOptions = new JsonSerializerOptions(JsonSerializerDefaults.Web);

        // Publish: POST /api/win/v5/app-update/releases?version=3.16.0&notes=…&mandatory=false, body = package.
        app.MapPost(root + "/releases", async (HttpRequest request, string version, string? notes, bool? mandatory) =>
        {
            var safe = string.Concat(version.Where(c => char.IsLetterOrDigit(c) || c is '.' or '-'));
            if (safe.Length == 0) return Results.Json(new { ok = false, msg = "缺少版本号" }, statusCode: 400);
            var dir = Path.Combine(folder, safe);
            Directory.CreateDirectory(dir);
            var file = Path.Combine(dir, "package.zip");
            await using (var stream = File.Create(file)) await request.Body.CopyToAsync(stream);
            var bytes = await File.ReadAllBytesAsync(file);
            var release = new Release(safe, $"{root}/packages/{safe}/package.zip",
                Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant(), bytes.Length, mandatory ?? false, notes ?? "");
            await File.WriteAllTextAsync(Path.Combine(dir, "release.json"), JsonSerializer.Serialize(release, jsonOptions));
            return Results.Json(new { ok = true, release });
        });

        // Check: the newest stored release against the caller's version.
        app.MapGet(root, (string? version) =>
        {
            var latest = Directory.Exists(folder)
                ? Directory.GetDirectories(folder)
                    .Select(d => Path.Combine(d, "release.json"))
                    .Where(File.Exists)
                    .Select(f => JsonSerializer.Deserialize<Release>(File.ReadAllText(f), jsonOptions)!)
                    .OrderByDescending(r => ParseVersion(r.Version))
                    .FirstOrDefault()
                : null;
            if (latest is null)
                return Results.Json(new { ok = true, updateAvailable = false, reason = "no-release" });
            if (ParseVersion(latest.Version) <= ParseVersion(version))
                return Results.Json(new { ok = true, updateAvailable = false, reason = "up-to-date" });
            return Results.Json(new
            {
                ok = true,
                updateAvailable = true,
                reason = latest.Mandatory ? "mandatory" : "newer-version",
                latest
            });
        });

        // Package download: whatever is stored on disk now.
        app.MapGet(root + "/packages/{version}/{file}", (string version, string file) =>
        {
            var path = Path.Combine(folder, Path.GetFileName(version), Path.GetFileName(file));
            return File.Exists(path) ? Results.File(Path.GetFullPath(path), "application/zip") : Results.NotFound();
        });
    }

    private static Version ParseVersion(string? text) =>
        System.Version.TryParse((text ?? "").Split('+', '-')[0], out var v) ? v : new Version(0, 0);
}
