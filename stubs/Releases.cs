// Stand-in for GitHub's release downloads of the helpers (yt-dlp, FFmpeg, Deno): /releases/PATH and
// the helpers' own /OWNER/REPO/releases/PATH redirect, as GitHub does, to the file's download address,
// which serves FOLDER/releases/PATH and FOLDER/releases/OWNER/REPO/releases/PATH.
namespace IxdeTro.Stubs;

public static class Releases
{
    public static void Map(WebApplication app, string folder)
    {
        app.MapGet("/releases/{**path}", (string path) => Results.Redirect("/release-assets/" + path));
        app.MapGet("/{owner}/{repo}/releases/{**path}", (HttpRequest request) => Results.Redirect("/release-assets" + request.Path));
        app.MapGet("/release-assets/{**path}", (string path) =>
        {
            var file = Path.GetFullPath(Path.Combine(folder, path));
            return file.StartsWith(folder + Path.DirectorySeparatorChar) && File.Exists(file)
                ? Results.File(file, "application/octet-stream") : Results.NotFound();
        });
    }
}
