// Stand-in for any plain web site: serves the files of one folder, with byte ranges.
// /site/PATH answers a Range header with 206 and Content-Range, no Range with 200, and gives
// ETag and Last-Modified from the file. /plain/PATH serves the same files as a server that
// knows no ranges: always 200 with the whole file. /fromstart/PATH honours only a range that starts at
// byte 0 and answers any other with the whole file, as servers do that resume from the start only.
using Microsoft.Net.Http.Headers;

namespace IxdeTro.Stubs;

public static class WebSite
{
    public static void Map(WebApplication app, string folder)
    {
        app.MapGet("/site/{**path}", (string path) => Serve(folder, path, ranges: true));
        app.MapGet("/plain/{**path}", (string path) => Serve(folder, path, ranges: false));
        app.MapGet("/fromstart/{**path}", (string path, HttpRequest request) =>
            Serve(folder, path, ranges: request.GetTypedHeaders().Range?.Ranges.FirstOrDefault()?.From is null or 0));
    }

    private static IResult Serve(string folder, string path, bool ranges)
    {
        var file = Path.GetFullPath(Path.Combine(folder, path));
        if (!file.StartsWith(folder + Path.DirectorySeparatorChar) || !File.Exists(file)) return Results.NotFound();
        var info = new FileInfo(file);
        var etag = new EntityTagHeaderValue($"\"{info.LastWriteTimeUtc.Ticks:x}-{info.Length:x}\"");
        return Results.File(file, ContentTypeOf(file), lastModified: info.LastWriteTimeUtc,
            entityTag: etag, enableRangeProcessing: ranges);
    }

    public static string ContentTypeOf(string file) => Path.GetExtension(file).ToLowerInvariant() switch
    {
        ".m3u8" => "application/vnd.apple.mpegurl",
        ".ts" => "video/mp2t",
        ".mp4" or ".m4s" => "video/mp4",
        ".m4a" => "audio/mp4",
        ".webm" => "video/webm",
        ".mp3" => "audio/mpeg",
        ".html" or ".htm" => "text/html",
        ".json" => "application/json",
        ".zip" => "application/zip",
        _ => "application/octet-stream",
    };
}
