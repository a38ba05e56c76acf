using System.Globalization;

namespace IxdeTro.Core.Streams;

/// <summary>
/// One way of getting the stream: a quality level from a master playlist, with (when the site splits
/// video and audio) the audio rendition it pairs with. Nothing here can download: that's
/// <c>StreamTask</c>'s job.
/// </summary>
public sealed record HlsVariant(string Url, long Bandwidth, int Width, int Height, string? AudioUrl)
{
    /// <summary>What the quality picker shows for it: "1080p · 5.2 Mbps".</summary>
    public string Label
    {
        get
        {
            var bits = new List<string>();
            if (Height > 0) bits.Add(Height + "p");
            if (Bandwidth > 0) bits.Add((Bandwidth / 1_000_000.0).ToString(Bandwidth >= 10_000_000 ? "0" : "0.0",
                                                                           CultureInfo.InvariantCulture) + " Mbps");
            return bits.Count > 0 ? string.Join(" · ", bits) : "Default quality";
        }
    }
}

/// <summary>
/// One media playlist, parsed: the segments it names and what the tags around them say.
/// </summary>
public sealed class HlsMediaPlaylist
{
    public List<string> Segments { get; } = new();
    /// <summary>The map (init) section -- present whenever the stream is fragmented MP4.</summary>
    public string? InitUrl { get; set; }
    /// <summary>Live until an #EXT-X-ENDLIST or a VOD playlist type shows; the downloader won't touch a live one.</summary>
    public bool IsLive { get; set; } = true;
    /// <summary>"AES-128" / "SAMPLE-AES" when keys are in the way -- those segments can't be read bare.</summary>
    public string? Encryption { get; set; }
    /// <summary>Byte-ranged segments (one file, chopped up) -- each request would have to carry its own range.</summary>
    public bool UsesByteRanges { get; set; }
    /// <summary>What the manifest says the stream runs for.</summary>
    public double DurationSeconds { get; set; }
    /// <summary>The container to save as: map + fragments = fMP4, otherwise MPEG-TS.</summary>
    public string Container => InitUrl != null ? "mp4" : "ts";
}

/// <summary>
/// HLS — the format a stream travels in when it isn't one URL: a playlist that names hundreds of
/// short pieces and says, along the way, what's encrypted and whether the thing is over. Pure
/// parsing: nothing here moves a byte.
/// </summary>
public static class HlsPlaylist
{
    /// <summary>
    /// A playlist proper — what #EXTM3U at the top says. A site that lists
    /// "720p / 1080p" hands out a <i>master</i> playlist:
    /// one menu entry per rendition, each entry another playlist.
    /// </summary>
    public static bool IsPlaylist(string text)
        => text.TrimStart('\uFEFF', ' ', '\r', '\n').StartsWith("#EXTM3U", StringComparison.Ordinal);

    /// <summary>Carries renditions (is a master), as opposed to carrying segments (a media playlist).</summary>
    public static bool IsMaster(string text) => text.Contains("#EXT-X-STREAM-INF", StringComparison.Ordinal);

    /// <summary>An address whose path ends in .m3u8 or .m3u; anything that isn't a URL is not.</summary>
    public static bool LooksLikeStreamUrl(string url)
    {
        try
        {
            string path = new Uri(url).AbsolutePath;
            return path.EndsWith(".m3u8", StringComparison.OrdinalIgnoreCase)
                || path.EndsWith(".m3u", StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>A response type that names a playlist ("application/vnd.apple.mpegurl", "audio/x-mpegurl").</summary>
    public static bool IsStreamContentType(string? contentType)
        => contentType != null && contentType.Contains("mpegurl", StringComparison.OrdinalIgnoreCase);

    /// <summary>The renditions on offer, best quality first, each with its audio track folded in.</summary>
    public static List<HlsVariant> ParseMaster(string text, Uri baseUri)
    {
        // Audio renditions arrive as their own URIs ("EXT-X-MEDIA ... URI=..."). Taking the link's
        // video alone is the classic mistake -- many of these streams are video-only, so the file
        // plays with no sound. The group (DEFAULT=YES) is the one to keep.
        var audioByGroup = new Dictionary<string, (string url, bool dflt)>();
        var variants = new List<(string url, long bw, int w, int h, string? audio)>();

        Dictionary<string, string>? pendingAttrs = null;
        foreach (string raw in Lines(text))
        {
            string line = raw.Trim();
            if (line.StartsWith("#EXT-X-MEDIA:", StringComparison.Ordinal))
            {
                var a = Attributes(line["#EXT-X-MEDIA:".Length..]);
                if (Get(a, "TYPE") == "AUDIO" && Get(a, "GROUP-ID") is string grp
                    && Get(a, "URI") is string uri)
                {
                    bool dflt = Get(a, "DEFAULT") == "YES";
                    if (!audioByGroup.TryGetValue(grp, out var cur) || (dflt && !cur.dflt))
                        audioByGroup[grp] = (Resolve(baseUri, uri), dflt);
                }
            }
            else if (line.StartsWith("#EXT-X-STREAM-INF:", StringComparison.Ordinal))
                pendingAttrs = Attributes(line["#EXT-X-STREAM-INF:".Length..]);
            else if (pendingAttrs != null && line.Length > 0 && line[0] != '#')
            {
                long bw = long.TryParse(Get(pendingAttrs, "BANDWIDTH"), out var b) ? b : 0;
                int w = 0, h = 0;
                if (Get(pendingAttrs, "RESOLUTION") is string res)
                {
                    var wh = res.Split('x');
                    if (wh.Length == 2) { int.TryParse(wh[0], out w); int.TryParse(wh[1], out h); }
                }
                variants.Add((Resolve(baseUri, line), bw, w, h, Get(pendingAttrs, "AUDIO")));
                pendingAttrs = null;
            }
        }

        return variants
            .Select(v => new HlsVariant(v.url, v.bw, v.w, v.h,
                v.audio != null && audioByGroup.TryGetValue(v.audio, out var au) ? au.url : null))
            .GroupBy(v => v.Url).Select(g => g.First())
            .OrderByDescending(v => v.Height).ThenByDescending(v => v.Bandwidth)
            .ToList();
    }

    public static HlsMediaPlaylist ParseMedia(string text, Uri baseUri)
    {
        var playlist = new HlsMediaPlaylist();
        bool pendingSegment = false;

        foreach (string raw in Lines(text))
        {
            string line = raw.Trim();
            if (line.Length == 0) continue;

            if (line.StartsWith("#EXTINF:", StringComparison.Ordinal))
            {
                // "EXTINF:10.010000," -- length first, then an optional title after the comma.
                string len = line["#EXTINF:".Length..].Split(',')[0];
                if (double.TryParse(len, NumberStyles.Float, CultureInfo.InvariantCulture, out double d))
                    playlist.DurationSeconds += d;
                pendingSegment = true;
            }
            else if (line.StartsWith("#EXT-X-MAP:", StringComparison.Ordinal))
            {
                var a = Attributes(line["#EXT-X-MAP:".Length..]);
                if (Get(a, "URI") is string map && playlist.InitUrl == null)
                    playlist.InitUrl = Resolve(baseUri, map);
                // A map section cut with BYTERANGE needs each request to carry its own byte range
                // -- the same problem byte-ranged segments have, and has the same answer.
                if (Get(a, "BYTERANGE") != null) playlist.UsesByteRanges = true;
            }
            else if (line.StartsWith("#EXT-X-KEY:", StringComparison.Ordinal))
            {
                var method = Get(Attributes(line["#EXT-X-KEY:".Length..]), "METHOD");
                if (method is not (null or "NONE") && playlist.Encryption == null)
                    playlist.Encryption = method;
            }
            else if (line.StartsWith("#EXT-X-BYTERANGE", StringComparison.Ordinal))
                playlist.UsesByteRanges = true;
            else if (line == "#EXT-X-ENDLIST")
                playlist.IsLive = false;
            // A "VOD" playlist is complete as it stands, ENDLIST or not.
            else if (line.StartsWith("#EXT-X-PLAYLIST-TYPE:VOD", StringComparison.Ordinal))
                playlist.IsLive = false;
            else if (line[0] != '#')
            {
                if (pendingSegment) playlist.Segments.Add(Resolve(baseUri, line));
                pendingSegment = false;   // a segment with no EXTINF in front of it doesn't count
            }
        }
        return playlist;
    }

    static IEnumerable<string> Lines(string text)
    {
        using var reader = new StringReader(text);
        while (reader.ReadLine() is { } line) yield return line;
    }

    /// <summary>
    /// Resolves a playlist entry against the playlist's own address and passes it through
    /// <c>HostFix</c>, so every piece is named by a repaired URL.
    /// </summary>
    static string Resolve(Uri baseUri, string uri) => Util.HostFix.Fix(new Uri(baseUri, uri.Trim()).ToString());

    static string? Get(Dictionary<string, string> a, string key) => a.TryGetValue(key, out var v) ? v : null;

    /// <summary>Parses the NAME=value,NAME="quoted,value" lists HLS tags are made of.</summary>
    public static Dictionary<string, string> Attributes(string s)
    {
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        int i = 0;
        while (i < s.Length)
        {
            int eq = s.IndexOf('=', i);
            if (eq < 0) break;
            string name = s[i..eq].Trim().TrimStart(',').Trim();
            i = eq + 1;

            string value;
            if (i < s.Length && s[i] == '"')
            {
                int end = s.IndexOf('"', i + 1);
                if (end < 0) end = s.Length;   // unclosed quote: take everything, better than nothing
                value = s[(i + 1)..end];
                i = end + 1;
            }
            else
            {
                int end = s.IndexOf(',', i);
                if (end < 0) end = s.Length;
                value = s[i..end].Trim();
                i = end;
            }
            if (name.Length > 0) map[name] = value;
            // Skip the separator and any spaces before the next name.
            while (i < s.Length && (s[i] == ',' || s[i] == ' ')) i++;
        }
        return map;
    }
}
