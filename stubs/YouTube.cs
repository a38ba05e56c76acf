// Stand-in for YouTube's player API (POST /youtubei/v1/player) and its media URLs (/videoplayback).
// FOLDER/<videoId>/ holds the video's streams as media files named <itag>.<ext>, plus info.json:
// {"title": "...", "clients": ["IOS"]} (clients left out: every client may play it). A client not
// listed is refused with LOGIN_REQUIRED. Each stream's height, picture/sound tracks, codecs, size and
// bitrate are read from the file itself (MP4 boxes); media URLs point back at the host that was asked,
// with id, itag, clen and mime in the query. /videoplayback answers a Range header with 206 and the
// range=FROM-TO parameter with that slice; with headerranges=no in its query it ignores the header.
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace IxdeTro.Stubs;

public static class YouTube
{
    public static void Map(WebApplication app, string folder)
    {
        app.MapPost("/youtubei/v1/player", async (HttpRequest request) =>
        {
            var body = await JsonNode.ParseAsync(request.Body);
            var id = Path.GetFileName((string?)body?["videoId"] ?? "");
            var client = (string?)body?["context"]?["client"]?["clientName"] ?? "";
            var dir = Path.Combine(folder, id);
            if (id.Length == 0 || !File.Exists(Path.Combine(dir, "info.json")))
                return Results.Json(new { playabilityStatus = new { status = "ERROR", reason = "This video is unavailable" } });
            var info = JsonNode.Parse(File.ReadAllText(Path.Combine(dir, "info.json")))!;
            if (info["clients"] is JsonArray allowed && !allowed.Any(c => (string?)c == client))
                return Results.Json(new { playabilityStatus = new { status = "LOGIN_REQUIRED", reason = "Sign in to confirm you're not a bot" } });

            var streams = Directory.GetFiles(dir).Where(f => int.TryParse(Path.GetFileNameWithoutExtension(f), out _))
                .Select(f => Describe(f, $"{request.Scheme}://{request.Host}", id)).ToList();
            return Results.Json(new
            {
                playabilityStatus = new { status = "OK" },
                videoDetails = new { videoId = id, title = (string?)info["title"] ?? id, lengthSeconds = ((int)Math.Ceiling(streams.Max(s => s.Seconds))).ToString() },
                streamingData = new
                {
                    formats = streams.Where(s => s.Muxed).Select(s => s.Format),
                    adaptiveFormats = streams.Where(s => !s.Muxed).Select(s => s.Format),
                },
            });
        });

        app.MapGet("/videoplayback", (HttpRequest request, string id, int itag) =>
        {
            var file = Directory.Exists(Path.Combine(folder, Path.GetFileName(id)))
                ? Directory.GetFiles(Path.Combine(folder, Path.GetFileName(id)), itag + ".*").FirstOrDefault() : null;
            if (file == null) return Results.NotFound();
            var type = (string?)request.Query["mime"] ?? "application/octet-stream";
            if (request.Query["range"] is { Count: 1 } r && r[0]!.Split('-') is [var a, var b]
                && long.TryParse(a, out var from) && long.TryParse(b, out var to))
            {
                var bytes = File.ReadAllBytes(file);
                to = Math.Min(to, bytes.Length - 1);
                return from > to ? Results.StatusCode(416) : Results.Bytes(bytes[(int)from..(int)(to + 1)], type);
            }
            return Results.File(file, type, enableRangeProcessing: request.Query["headerranges"] != "no");
        });
    }

    private sealed record Listed(object Format, bool Muxed, double Seconds);

    /// <summary>One stream as the player API lists it, from what the MP4 file holds.</summary>
    private static Listed Describe(string file, string baseUrl, string id)
    {
        var data = File.ReadAllBytes(file);
        var handlers = Boxes(data, "hdlr").Select(i => Encoding.ASCII.GetString(data, i + 12, 4)).ToList();
        var picture = handlers.Contains("vide");
        var sound = handlers.Contains("soun");
        var codecs = string.Join(", ", new[] { (picture, "avc1", "avc1.64001e"), (sound, "mp4a", "mp4a.40.2") }
            .Where(c => c.Item1 && Boxes(data, c.Item2).Any()).Select(c => c.Item3));
        var mime = (picture ? "video/mp4" : "audio/mp4") + $"; codecs=\"{codecs}\"";
        // tkhd: height (16.16) sits 84 bytes (version 0) or 96 bytes (version 1) after the box type.
        var height = Boxes(data, "tkhd").Select(i => Be32(data, i + (data[i + 4] == 1 ? 96 : 84)) >> 16).DefaultIfEmpty(0).Max();
        // mvhd: timescale and duration after the version, flags and two dates.
        var seconds = Boxes(data, "mvhd").Select(i => (double)Be32(data, i + 20) / Math.Max(1, Be32(data, i + 16))).FirstOrDefault();
        var itag = int.Parse(Path.GetFileNameWithoutExtension(file));
        var url = $"{baseUrl}/videoplayback?id={Uri.EscapeDataString(id)}&itag={itag}&clen={data.Length}&mime={Uri.EscapeDataString(mime.Split(';')[0])}";
        var format = new Dictionary<string, object>
        {
            ["itag"] = itag, ["url"] = url, ["mimeType"] = mime, ["contentLength"] = data.Length.ToString(),
            ["bitrate"] = (int)(data.Length * 8 / Math.Max(seconds, 0.001)),
        };
        if (picture) format["height"] = height;
        return new Listed(format, picture && sound, seconds);
    }

    /// <summary>Where each box of this type starts (its type field) in the file.</summary>
    private static IEnumerable<int> Boxes(byte[] data, string type)
    {
        var name = Encoding.ASCII.GetBytes(type);
        for (var i = data.AsSpan().IndexOf(name); i >= 0 && i < data.Length - 100;)
        {
            yield return i;
            var next = data.AsSpan(i + 4).IndexOf(name);
            i = next < 0 ? -1 : i + 4 + next;
        }
    }

    private static long Be32(byte[] d, int i) => (long)d[i] << 24 | (long)d[i + 1] << 16 | (long)d[i + 2] << 8 | d[i + 3];
}
