using System.Net.Http.Json;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Web;

namespace IxdeTro.Core.Streams;

/// <summary>One of YouTube's own apps, as the player API knows it.</summary>
public sealed record YtClient(string Name, string Version, string UserAgent);

/// <summary>
/// IxdeTro's own YouTube reader: asks YouTube's player API for a video's streams the way one of
/// YouTube's apps does, trying each app in <see cref="Clients"/> until one gets playable streams.
/// </summary>
public static partial class YouTubeDirect
{
    private const string PlayerApi = "https://www.youtube.com/youtubei/v1/player";

    public static IReadOnlyList<YtClient> DefaultClients { get; } =
    [
        new("ANDROID_VR", "1.60.19", "com.google.android.apps.youtube.vr.oculus/1.60.19 (Linux; U; Android 12L; eureka-user Build/SQ3A.220605.009.A1) gzip"),
        new("IOS", "20.10.4", "com.google.ios.youtube/20.10.4 (iPhone16,2; U; CPU iOS 18_3_2 like Mac OS X;)"),
    ];

    /// <summary>Tried in order; the App puts the server's list ahead of the defaults.</summary>
    public static List<YtClient> Clients { get; set; } = DefaultClients.ToList();

    /// <summary>A client list as JSON (<c>[{"name","version","userAgent"}]</c>); null when it isn't one.</summary>
    public static List<YtClient>? ParseClients(string json)
    {
        try
        {
            var list = JsonSerializer.Deserialize<List<YtClient>>(json, JsonSerializerOptions.Web);
            return list?.Where(c => c != null && new[] { c.Name, c.Version, c.UserAgent }.All(s => !string.IsNullOrWhiteSpace(s))).ToList();
        }
        catch (JsonException) { return null; }
    }

    [GeneratedRegex(@"^(?:(?:www\.|m\.|music\.)?youtube\.com/(?:watch\?(?:.*&)?v=|shorts/|embed/|live/)|youtu\.be/)([\w-]{11})(?![\w-])", RegexOptions.IgnoreCase)]
    private static partial Regex VideoLink();

    /// <summary>The 11-character video id of a watch, shorts, embed, live or youtu.be link.</summary>
    private static string? VideoId(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var u) || (u.Scheme != "https" && u.Scheme != "http")) return null;
        var m = VideoLink().Match(u.Host + u.PathAndQuery);
        return m.Success ? m.Groups[1].Value : null;
    }

    public static bool IsYouTubeVideo(string url) => VideoId(url) != null;

    /// <summary>
    /// The video's title, length and streams from the first client YouTube answers with streams that
    /// play; a client that is refused, or gets only streams needing a signature, gives way to the next.
    /// </summary>
    public static async Task<YtVideo> GetAsync(HttpClient http, string url, CancellationToken ct, string? visitorData = null)
    {
        var id = VideoId(url) ?? throw new ArgumentException("This isn't a link to a YouTube video.", nameof(url));
        var reason = "no client was tried";
        foreach (var client in Clients.ToList())
        {
            using var req = new HttpRequestMessage(HttpMethod.Post, PlayerApi)
            {
                Content = JsonContent.Create(new
                {
                    videoId = id,
                    context = new { client = new { clientName = client.Name, clientVersion = client.Version, hl = "en", visitorData } },
                }),
            };
            req.Headers.TryAddWithoutValidation("User-Agent", client.UserAgent);
            if (!string.IsNullOrEmpty(visitorData)) req.Headers.TryAddWithoutValidation("X-Goog-Visitor-Id", visitorData);
            using var resp = await http.SendAsync(req, ct).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode) { reason = $"HTTP {(int)resp.StatusCode}"; continue; }

            using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false));
            var root = doc.RootElement;
            var status = root.TryGetProperty("playabilityStatus", out var ps) ? ps : default;
            if (Text(status, "status") != "OK") { reason = Text(status, "reason") ?? Text(status, "status") ?? "it refused"; continue; }

            var streams = new List<YtStream>();
            if (root.TryGetProperty("streamingData", out var sd))
            {
                streams.AddRange(Streams(sd, "formats", muxed: true));
                streams.AddRange(Streams(sd, "adaptiveFormats", muxed: false));
            }
            if (streams.Count == 0) { reason = "it gave no streams IxdeTro can read"; continue; }

            var details = root.TryGetProperty("videoDetails", out var d) ? d : default;
            _ = double.TryParse(Text(details, "lengthSeconds"), System.Globalization.CultureInfo.InvariantCulture, out var seconds);
            return new YtVideo(id, Text(details, "title") ?? id, seconds, streams) { UserAgent = client.UserAgent, ClientName = client.Name };
        }
        throw new InvalidOperationException("YouTube wouldn't give IxdeTro this video: " + reason + ".");
    }

    /// <summary>Streams with a plain URL; those YouTube hides behind a signature are left out.</summary>
    private static IEnumerable<YtStream> Streams(JsonElement data, string name, bool muxed)
    {
        if (!data.TryGetProperty(name, out var list) || list.ValueKind != JsonValueKind.Array) yield break;
        foreach (var f in list.EnumerateArray())
        {
            if (Text(f, "url") is not { } url) continue;
            // The size is in the URL too (clen) when the answer leaves it out.
            var size = long.TryParse(Text(f, "contentLength") ?? HttpUtility.ParseQueryString(new Uri(url).Query)["clen"], out var s) ? s : 0;
            yield return new YtStream(Num(f, "itag"), url, Text(f, "mimeType") ?? "", Num(f, "height"), size, Num(f, "bitrate")) { IsMuxed = muxed };
        }
    }

    private static string? Text(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind is JsonValueKind.String or JsonValueKind.Number
            ? v.ToString() : null;

    private static int Num(JsonElement e, string name) => int.TryParse(Text(e, name), out var n) ? n : 0;

    /// <summary>
    /// What the quality menu shows: one row per picture height with the best sound added (these need
    /// joining), and one per combined stream, which saves as it is.
    /// </summary>
    public static SiteVideoInfo ToSiteInfo(YtVideo video)
    {
        var sound = video.BestAudio?.Size ?? 0;
        var rows = video.Videos.GroupBy(v => v.Height).Select(g => video.BestVideo(g.Key))
            .Select(v => (v.Height, Size: v.Size + sound, Merge: true))
            .Concat(video.Muxed.Select(m => (m.Height, m.Size, Merge: false)))
            .Where(r => r.Height > 0)
            .OrderByDescending(r => r.Height).ThenBy(r => r.Merge);
        return new SiteVideoInfo
        {
            Title = video.Title,
            Site = "YouTube",
            DurationSeconds = video.DurationSeconds,
            Qualities = rows.Select(r => new SiteVideoQuality(r.Height, r.Height + "p", Math.Max(0, r.Size), r.Merge)).ToList(),
        };
    }
}
