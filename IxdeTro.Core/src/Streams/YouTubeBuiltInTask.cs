using IxdeTro.Core.Engine;
using IxdeTro.Core.Models;

namespace IxdeTro.Core.Streams;

/// <summary>
/// A YouTube video without yt-dlp: <see cref="YouTubeDirect"/> reads its streams, this picks the
/// picture and sound for the item, and <see cref="CapturedTask"/> fetches and joins them.
/// </summary>
public sealed class YouTubeBuiltInTask(DownloadItem item, HttpClient http, SpeedLimiter limiter, AppSettings settings)
{
    public async Task RunAsync(CancellationToken ct)
    {
        item.Status = DownloadStatus.Connecting;
        // Stream links expire, so every run (a resume too) asks YouTube afresh.
        var video = await YouTubeDirect.GetAsync(http, item.Url, ct, item.VisitorData).ConfigureAwait(false);

        var picked = Pick(video);
        // A resume keeps the streams it started with while YouTube still offers them: other
        // streams can't continue those files, which then start over.
        var before = item.ChosenStreams?.Split('+').Select(i => int.TryParse(i, out var n) ? video.ByItag(n) : null).ToList();
        if (before != null && before.Count == picked.Count && before.All(s => s != null))
            picked = picked.Select((p, k) => (before[k]!, p.Role)).ToList();
        else if (before != null && Directory.Exists(item.WorkDir))
            Directory.Delete(item.WorkDir, recursive: true);
        item.ChosenStreams = string.Join("+", picked.Select(p => p.Stream.Itag));
        if (!item.AudioOnly)
            item.QualityLabel = string.Join(" + ", picked.Select(p =>
                p.Role == "audio" ? Codec(p.Stream.Mime) : $"{p.Stream.Height}p ({Codec(p.Stream.Mime)})"));

        await new CapturedTask(item, http, limiter, settings,
                picked.Select(p => (p.Stream.Url, p.Role)).ToList(), video.UserAgent ?? "")
            .RunAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Sound alone for MP3; else the best picture within the height asked for with the best sound,
    /// or a combined stream when that is as tall, or when there's no ffmpeg to join the two.
    /// </summary>
    private List<(YtStream Stream, string Role)> Pick(YtVideo video)
    {
        var audio = video.BestAudio;
        var muxed = video.Muxed.Where(m => item.MaxHeight <= 0 || m.Height <= item.MaxHeight)
            .OrderByDescending(m => m.Height).ThenByDescending(m => m.Bitrate).FirstOrDefault();
        if (item.AudioOnly && audio != null) return [(audio, "audio")];
        var picture = video.BestVideo(item.MaxHeight) ?? video.Videos.OrderBy(v => v.Height).FirstOrDefault();
        if (picture != null && audio != null && (muxed == null || muxed.Height < picture.Height)
            && (Ffmpeg.Find(settings.FfmpegPath) != null || !video.Muxed.Any()))
            return [(picture, "video"), (audio, "audio")];
        // With nothing combined within the height, the lowest combined stream rather than none.
        muxed ??= video.Muxed.OrderBy(m => m.Height).FirstOrDefault();
        return muxed != null ? [(muxed, "video")]
            : throw new InvalidOperationException("YouTube gave no picture with sound for this video.");
    }

    /// <summary>"avc", "vp9", "AAC", "Opus"… from a mime type's codecs.</summary>
    private static string Codec(string mime)
    {
        var i = mime.IndexOf("codecs=\"", StringComparison.OrdinalIgnoreCase);
        var codec = i < 0 ? mime.Split(';')[0].Split('/')[^1] : mime[(i + 8)..].Split('.', ',', '"')[0];
        return codec.ToLowerInvariant() switch
        {
            "avc1" => "avc", "vp09" or "vp9" => "vp9", "av01" => "av1", "mp4a" => "AAC", "opus" => "Opus", var c => c,
        };
    }
}
