/*
 * Models YouTube stream options and a resolved video, and picks streams from it. Video-only
 * streams are kept apart from muxed ones. Audio is ranked by MP4 container, then bitrate. Video is
 * ranked by height under a cap, then AVC codec, then bitrate.
 */
using System.Text.Json;
using System.Web;

namespace IxdeTro.Core.Streams;

/// <summary>
/// A single stream option from YouTube.
/// </summary>
public sealed record YtStream(
    int Itag,
    string Url,
    string Mime,
    int Height,
    long Size,
    long Bitrate)
{
    public bool IsVideo => Mime.StartsWith("video/", StringComparison.OrdinalIgnoreCase);
    public bool IsAudio => Mime.StartsWith("audio/", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Set by whoever builds the record rather than read from Mime, so a muxed stream is left out
    /// of Videos even when its Mime starts with video/.
    /// </summary>
    public bool IsMuxed { get; init; }

    public bool IsMp4 => Mime.Contains("mp4", StringComparison.OrdinalIgnoreCase);
    public bool IsAvc => Mime.Contains("avc1", StringComparison.OrdinalIgnoreCase);
}

/// <summary>
/// Resolved video with all available streams.
/// </summary>
public sealed record YtVideo(
    string Id,
    string Title,
    double DurationSeconds,
    List<YtStream> Streams)
{
    public string? UserAgent { get; init; }
    public string? ClientName { get; init; }

    public IEnumerable<YtStream> Videos => Streams.Where(s => s.IsVideo && !s.IsMuxed);
    public IEnumerable<YtStream> Muxed => Streams.Where(s => s.IsMuxed);
    /// <summary>
    /// Yields null when there is no audio stream, and any MP4 audio outranks every non-MP4 one
    /// whatever its bitrate.
    /// </summary>
    public YtStream BestAudio => Streams
        .Where(s => s.IsAudio)
        .OrderByDescending(s => s.IsMp4)
        .ThenByDescending(s => s.Bitrate)
        .FirstOrDefault();

    /// <summary>
    /// Pick the best video from available streams.
    /// </summary>
    public YtStream BestVideo(int maxHeight)
    {
        // A maxHeight of zero or less means no cap. With a cap of 720, a 1080 stream is dropped,
        // and a 720 AVC stream beats a 720 non-AVC one regardless of bitrate.
        return Videos
            .Where(v => maxHeight <= 0 || v.Height <= maxHeight)
            .OrderByDescending(v => v.Height)
            .ThenByDescending(v => v.IsAvc)
            .ThenByDescending(v => v.Bitrate)
            .FirstOrDefault();
    }

    /// <summary>
    /// If itags repeat, the first one in list order wins.
    /// </summary>
    public YtStream? ByItag(int itag) => Streams.FirstOrDefault(s => s.Itag == itag);
}
