// Stand-in for the update server: api/latest.php?current=X answers with the newest installer in its
// folder (IxdeTro-Setup-VERSION.exe), its url, size and sha256 computed from the file; a file
// NAME.required beside it marks that release required, NAME.txt holds its notes.
using System.Security.Cryptography;

namespace IxdeTro.Stubs;

public static class UpdateServer
{
    public static void Map(WebApplication app, string folder)
    {
        app.MapGet("/api/latest.php", (HttpRequest request) =>
        {
            var newest = (Directory.Exists(folder) ? Directory.GetFiles(folder, "IxdeTro-Setup-*.exe") : [])
                .Select(f => (file: f, version: Version.TryParse(Path.GetFileNameWithoutExtension(f)["IxdeTro-Setup-".Length..], out var v) ? v : null))
                .Where(x => x.version != null)
                .OrderByDescending(x => x.version)
                .FirstOrDefault();
            if (newest.file == null) return Results.Json(new { });

            var bytes = File.ReadAllBytes(newest.file);
            var name = Path.GetFileName(newest.file);
            var notes = Path.ChangeExtension(newest.file, ".txt");
            return Results.Json(new
            {
                version = newest.version!.ToString(),
                required = File.Exists(newest.file + ".required"),
                notes = File.Exists(notes) ? File.ReadAllText(notes) : "",
                url = $"{request.Scheme}://{request.Host}/updates/{name}",
                sha256 = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant(),
                size = bytes.LongLength,
            });
        });
        app.MapGet("/updates/{name}", (string name) =>
        {
            var file = Path.Combine(folder, Path.GetFileName(name));
            return File.Exists(file) ? Results.File(file, "application/octet-stream") : Results.NotFound();
        });
    }
}
