// Stand-in for any plain web site: serves the files of one folder, with byte ranges.
// /site/PATH answers a Range header with 206 and Content-Range, no Range with 200, and gives
// ETag and Last-Modified from the file. /plain/PATH serves the same files as a server that
// knows no ranges: always 200 with the whole file. /fromstart/PATH honours only a range that starts at
// byte 0 and answers any other with the whole file, as servers do that resume from the start only.
// /broken/end/PATH and /broken/reset/PATH honour ranges too, but cut short any ranged answer that
// starts at byte 0 and is longer than one byte: "end" sends its first half and ends the body there
// (no Content-Length), "reset" announces the whole length and drops the connection after the first
// half. /broken/unsized/PATH sends the whole file with neither ranges nor a length.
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
        app.MapGet("/broken/{how}/{**path}", (string how, string path, HttpContext context) =>
            ServeBroken(context, folder, path, how));
    }

    private static async Task ServeBroken(HttpContext context, string folder, string path, string how)
    {
        if (FileIn(folder, path) is not { } file)
        {
            context.Response.StatusCode = StatusCodes.Status404NotFound;
            return;
        }
        var data = await File.ReadAllBytesAsync(file);
        var range = how == "unsized" ? null : context.Request.GetTypedHeaders().Range?.Ranges.FirstOrDefault();
        long from = range?.From ?? 0, to = Math.Min(range?.To ?? data.Length - 1, data.Length - 1);
        if (range != null)
        {
            context.Response.StatusCode = StatusCodes.Status206PartialContent;
            context.Response.Headers.ContentRange = $"bytes {from}-{to}/{data.Length}";
        }
        context.Response.ContentType = ContentTypeOf(file);
        long count = to - from + 1, send = range != null && from == 0 && count > 1 ? count / 2 : count;
        if (how == "reset") context.Response.ContentLength = count;
        await context.Response.Body.WriteAsync(data.AsMemory((int)from, (int)send));
        if (send < count && how == "reset")
        {
            await context.Response.Body.FlushAsync();
            // a reset throws away what is still unsent, so the half gets time to leave first
            await Task.Delay(300);
            context.Abort();
        }
    }

    private static IResult Serve(string folder, string path, bool ranges)
    {
        if (FileIn(folder, path) is not { } file) return Results.NotFound();
        var info = new FileInfo(file);
        var etag = new EntityTagHeaderValue($"\"{info.LastWriteTimeUtc.Ticks:x}-{info.Length:x}\"");
        return Results.File(file, ContentTypeOf(file), lastModified: info.LastWriteTimeUtc,
            entityTag: etag, enableRangeProcessing: ranges);
    }

    /// <summary>The served file at PATH, or null when there is none inside the folder.</summary>
    private static string? FileIn(string folder, string path)
    {
        var file = Path.GetFullPath(Path.Combine(folder, path));
        return file.StartsWith(folder + Path.DirectorySeparatorChar) && File.Exists(file) ? file : null;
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
