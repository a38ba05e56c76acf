using IxdeTro.Core.Engine;
using IxdeTro.Core.Util;

namespace IxdeTro.Core.Streams;

/// <summary>What a stream link offers: its qualities, how long it runs, or why it can't be saved.</summary>
public sealed class StreamInfo
{
    /// <summary>Best first; a media playlist is its own single variant.</summary>
    public List<HlsVariant> Variants { get; init; } = new();
    /// <summary>A sentence for the user when the stream can't be saved; null when it can.</summary>
    public string? Problem { get; init; }
    public double DurationSeconds { get; init; }
    public int PartCount { get; init; }

    /// <summary>Bandwidth (bits/s) times duration; -1 when either is unknown.</summary>
    public long EstimateBytes(HlsVariant variant)
        => variant.Bandwidth > 0 && DurationSeconds > 0 ? (long)(variant.Bandwidth * DurationSeconds / 8) : -1;
}

/// <summary>
/// Reads a stream link before it's queued: the master's variants, then the best variant's media
/// playlist for the length and for what would stop the download (live, encrypted, byte ranges).
/// Failures the user should read come back as <see cref="StreamInfo.Problem"/>, not as exceptions.
/// </summary>
public static class StreamProbe
{
    public static async Task<StreamInfo> ProbeAsync(HttpClient http, string url, string? referrer, string? cookies,
        string? userAgent, CancellationToken ct)
    {
        try
        {
            var (text, baseUri) = await GetTextAsync(http, url, referrer, cookies, userAgent, ct).ConfigureAwait(false);
            if (!HlsPlaylist.IsPlaylist(text))
                return new StreamInfo { Problem = "This link isn't a video stream playlist." };

            var variants = HlsPlaylist.IsMaster(text)
                ? HlsPlaylist.ParseMaster(text, baseUri)
                : [new HlsVariant(baseUri.ToString(), 0, 0, 0, null)];
            if (variants.Count == 0)
                return new StreamInfo { Problem = "This stream playlist names no video." };
            // The media playlist of the best variant stands for all of them: same length, same keys.
            var media = HlsPlaylist.IsMaster(text)
                ? await GetMediaAsync(http, variants[0].Url, referrer, cookies, userAgent, ct).ConfigureAwait(false)
                : HlsPlaylist.ParseMedia(text, baseUri);
            return new StreamInfo
            {
                Variants = variants, Problem = ProblemOf(media),
                DurationSeconds = media.DurationSeconds, PartCount = media.Segments.Count,
            };
        }
        catch (HttpRequestException ex) when (ex.StatusCode != null)
        {
            return new StreamInfo { Problem = NetErrors.Describe(ex, url) };
        }
    }

    /// <summary>Why a media playlist can't be saved as a video, or null.</summary>
    internal static string? ProblemOf(HlsMediaPlaylist media)
    {
        if (media.IsLive) return "This is a live stream. IxdeTro saves streams once they have ended.";
        if (media.Encryption != null) return $"This stream is encrypted ({media.Encryption}), so it can't be saved.";
        if (media.UsesByteRanges) return "This stream is cut from one file by byte ranges, which IxdeTro can't save.";
        if (media.Segments.Count == 0) return "This stream playlist names no video.";
        return null;
    }

    internal static async Task<HlsMediaPlaylist> GetMediaAsync(HttpClient http, string url, string? referrer,
        string? cookies, string? userAgent, CancellationToken ct)
    {
        var (text, baseUri) = await GetTextAsync(http, url, referrer, cookies, userAgent, ct).ConfigureAwait(false);
        if (!HlsPlaylist.IsPlaylist(text)) throw new IOException("The stream's playlist isn't a playlist any more.");
        return HlsPlaylist.ParseMedia(text, baseUri);
    }

    /// <summary>A playlist's text and the address it came from after redirects (its entries are relative to that).</summary>
    private static async Task<(string Text, Uri BaseUri)> GetTextAsync(HttpClient http, string url, string? referrer,
        string? cookies, string? userAgent, CancellationToken ct)
    {
        using var req = new HttpRequestMessage(HttpMethod.Get, url);
        HttpProbe.ApplyHeaders(req, referrer, cookies, userAgent);
        using var resp = await http.SendAsync(req, ct).ConfigureAwait(false);
        if (!resp.IsSuccessStatusCode)
            throw new HttpRequestException($"Server returned {(int)resp.StatusCode} {resp.ReasonPhrase}", null, resp.StatusCode);
        string text = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        return (text, resp.RequestMessage?.RequestUri ?? new Uri(url));
    }
}
