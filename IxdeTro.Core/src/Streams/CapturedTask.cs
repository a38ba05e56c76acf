using System.Net.Http;
using System.Web;
using IxdeTro.Core.Engine;
using IxdeTro.Core.Models;
using IxdeTro.Core.Util;

namespace IxdeTro.Core.Streams;

/// <summary>
/// A clip the browser is already playing (YouTube picture+sound, an
/// Instagram or Facebook video): IxdeTro asks for it again with the page's
/// request, in 10 MB slices, and saves what arrives. Picture and sound
/// separately when that's what the site hands over - ffmpeg joins them
/// from disk.
/// </summary>
internal sealed partial class CapturedTask
{
    /// <summary>
    /// 10L &lt;&lt; 20 is 10 × 1,048,576 = 10,485,760 bytes, the 10 MB slice size.
    /// </summary>
    private const long Chunk = 10L << 20;

    private readonly DownloadItem _item;
    private readonly HttpClient _http;
    private readonly SpeedLimiter _limiter;
    private readonly AppSettings _settings;
    private readonly List<(string Url, string Role)>? _given;
    private readonly string? _userAgent;
    private readonly bool _builtIn;

    private volatile bool _queryRange;
    private long _lastReport;

    public CapturedTask(DownloadItem item, HttpClient http, SpeedLimiter limiter,
        AppSettings settings, List<(string Url, string Role)>? tracks = null,
        string? userAgent = null)
    {
        // The page's captured user agent when one is given; else the item's own.
        _userAgent = userAgent ?? item.UserAgent;
        // Set only when the caller passed a user agent; the item's own user agent alone leaves it
        // false.
        _builtIn = userAgent != null;
        _item = item;
        _http = http;
        _limiter = limiter;
        _settings = settings;
        _given = tracks;
    }

    private string Site
    {
        get
        {
            // A URL that doesn't parse gives an empty host, so only the referrer test can still
            // name a site.
            var host = Uri.TryCreate(_item.Url, UriKind.Absolute, out var u) ? u.Host : "";
            if (host.EndsWith("googlevideo.com", StringComparison.OrdinalIgnoreCase))
                return "YouTube";
            if (host.EndsWith("cdninstagram.com", StringComparison.OrdinalIgnoreCase)
                || (_item.Referrer ?? "").Contains("instagram.com", StringComparison.OrdinalIgnoreCase))
                return "Instagram";
            if (host.EndsWith("fbcdn.net", StringComparison.OrdinalIgnoreCase))
                return "Facebook";
            // Used at the start of user-facing messages, so it must read as a sentence subject.
            return "The site";
        }
    }

    public async Task RunAsync(CancellationToken ct)
    {
        _item.Status = DownloadStatus.Connecting;
        Directory.CreateDirectory(_item.Folder);
        Directory.CreateDirectory(_item.WorkDir);

        // One track = picture+sound together, or a sound-only (m4a) request.
        // Two tracks = 4K/HD: picture and sound arrive separately and get
        // joined afterwards.
        List<Track> tracks;
        if (_given != null)
            tracks = _given.Select(t => MakeTrack(t.Url, t.Role)).ToList();
        else
        {
            // No separate sound URL means the item's own URL is treated as the sound track.
            var audioOnly = string.IsNullOrEmpty(_item.AudioUrl);
            tracks =
            [
                MakeTrack(_item.Url, audioOnly ? "audio" : "video"),
                .. audioOnly ? [] : new[] { MakeTrack(_item.AudioUrl!, "audio") },
            ];
        }
        // Tracks whose query carried no usable clen (zero) are probed; a failed probe throws and
        // stops the whole run before anything is fetched.
        for (var i = 0; i < tracks.Count; i++)
            if (tracks[i].Length <= 0)
                tracks[i] = tracks[i] with { Length = await SizeAsync(tracks[i].Url, ct).ConfigureAwait(false) };
        // Total is the sum of every track, so progress covers picture and sound together.
        _item.TotalBytes = tracks.Sum(t => t.Length);

        UpdateProgress(tracks);
        _item.Status = DownloadStatus.Downloading;
        _item.ActiveConnections = tracks.Count;
        // Worked out from the final track list, so a given list with one "audio" track also counts
        // as sound-only.
        var soundOnly = tracks.Count == 1 && tracks[0].Role == "audio";
        try
        {
            await Task.WhenAll(tracks.Select(t => FetchAsync(t, tracks, ct))).ConfigureAwait(false);
        }
        finally
        {
            // Whatever happened, nothing is still being fetched now.
            _item.ActiveConnections = 0;
        }
        // Runs only when every track fetched without throwing; a failure or cancel skips joining
        // and leaves the work folder in place.
        await FinishAsync(tracks, soundOnly, ct).ConfigureAwait(false);
    }

    /// <summary>How many bytes of every track are on disk right now.</summary>
    private void UpdateProgress(List<Track> tracks) =>
        _item.DownloadedBytes = tracks.Sum(t =>
            File.Exists(t.Path) ? Math.Min(new FileInfo(t.Path).Length, t.Length) : 0);

    private Track MakeTrack(string url, string role)
    {
        var q = HttpUtility.ParseQueryString(new Uri(url).Query);
        // A missing or non-numeric clen leaves clen at 0, which marks the length as unknown for
        // the probe step.
        _ = long.TryParse(q["clen"], out var clen);
        var mime = q["mime"] ?? "";
        // webm stays webm in either role; otherwise sound is m4a and picture is mp4, and the join
        // below depends on that pairing.
        var ext = role == "audio"
            ? (mime.Contains("webm") ? "webm" : "m4a")
            : (mime.Contains("webm") ? "webm" : "mp4");
        // Role names the file, so two tracks with the same role and extension would share one
        // path.
        return new Track(url, Path.Combine(_item.WorkDir, role + "." + ext), clen, ext, role);
    }

    /// <summary>The exact length when the site didn't say.</summary>
    private async Task<long> SizeAsync(string url, CancellationToken ct)
    {
        var info = await HttpProbe.ProbeAsync(_http, url, null, null, _userAgent, ct).ConfigureAwait(false);
        // A length of zero or less can't size the slices or the progress, so it is an error rather
        // than a guess.
        if (info.Length <= 0)
            throw new IOException(Site + " didn't say how big this video is. Play it again in the browser and retry.");
        return info.Length;
    }

    /// <summary>Adds the byte range to the URL's query.</summary>
    private static string WithRangeParam(string url, long from, long to) =>
        url + (url.Contains('?') ? '&' : '?') + $"range={from}-{to}";

    /// <summary>
    /// Turns the files on disk into the finished clip: audio-only keeps its
    /// sound as a file; a single track is renamed; 4K/HD's two tracks are
    /// merged with ffmpeg (or saved as two files when there's no ffmpeg).
    /// </summary>
    private async Task FinishAsync(List<Track> tracks, bool audioOnly, CancellationToken ct)
    {
        var stem = Path.GetFileNameWithoutExtension(_item.FileName);
        // A name made only of an extension or blanks still gets a usable stem.
        if (string.IsNullOrWhiteSpace(stem)) stem = "video";
        var ffmpeg = Ffmpeg.Find(_settings.FfmpegPath);

        string saved;
        if (audioOnly)
        {
            var t = tracks[0];
            if (_item.AudioOnly && ffmpeg != null)
                saved = MoveOut(t.Path, stem + ".mp3");
            else
            {
                saved = MoveOut(t.Path, stem + "." + t.Ext);
                if (_item.AudioOnly)
                {
                    // Cleared so the item no longer claims to be an MP3 once the file kept its own
                    // extension.
                    _item.AudioOnly = false;
                    _item.Note = "Saved the sound as ." + t.Ext + " (plays in any player). For MP3, install ffmpeg in Settings → Video.";
                }
            }
        }
        else if (tracks.Count == 1)
        {
            var t = tracks[0];
            if (_item.AudioOnly && ffmpeg != null)
                saved = MoveOut(t.Path, stem + ".mp3");
            else
            {
                saved = MoveOut(t.Path, stem + "." + t.Ext);
                if (_item.AudioOnly)
                {
                    _item.AudioOnly = false;
                    _item.Note = "Saved the video: MP3 needs ffmpeg. Install it in Settings → Video.";
                }
            }
        }
        else if (ffmpeg != null)
        {
            // Assumes the picture track comes first and the sound second, as both track-building
            // paths produce them.
            var v = tracks[0];
            var a = tracks[1];
            // mp4 + m4a join without touching the picture (a copy, not a
            // re-encode); anything else goes into mkv, which holds it all.
            var ext = v.Ext == "mp4" && a.Ext == "m4a" ? "mp4" : "mkv";
            var joined = Path.Combine(_item.WorkDir, "joined." + ext);
            var args = new List<string>
            {
                "-y", "-loglevel", "error", "-i", v.Path, "-i", a.Path,
                "-map", "0:v:0", "-map", "1:a:0", "-c", "copy",
            };
            if (ext == "mp4")
                args.AddRange(["-movflags", "+faststart"]); // plays the first frame sooner
            args.Add(joined);
            await Ffmpeg.RunAsync(ffmpeg, args, ct, "ffmpeg couldn't merge the video").ConfigureAwait(false);
            saved = MoveOut(joined, stem + "." + ext);
        }
        else
        {
            // The picture keeps the plain name; the sound gets ".audio." so the two never collide.
            saved = MoveOut(tracks[0].Path, stem + "." + tracks[0].Ext);
            MoveOut(tracks[1].Path, stem + ".audio." + tracks[1].Ext);
            _item.Note = Site + " keeps picture and sound apart; without ffmpeg they're saved as two files. Install ffmpeg in Settings → Video to get one video with sound.";
        }

        var work = _item.WorkDir;
        _item.FileName = Path.GetFileName(saved);
        // Deleted only after every file has moved out, since the tracks and the joined file live
        // in the work folder.
        try { Directory.Delete(work, recursive: true); } catch { /* an empty folder left behind is harmless */ }
        // The finished file replaces the summed track sizes, because joining changes the byte
        // count.
        var real = new FileInfo(saved).Length;
        _item.TotalBytes = real;
        _item.DownloadedBytes = real;
    }

    private string MoveOut(string source, string desiredName)
    {
        // Sanitized first, then made unique against existing files, so an earlier download is
        // never overwritten by File.Move.
        var name = FileNames.Unique(_item.Folder, FileNames.Sanitize(desiredName),
            File.Exists);
        var dest = Path.Combine(_item.Folder, name);
        File.Move(source, dest);
        return dest;
    }

    private sealed record Track(string Url, string Path, long Length, string Ext, string Role);
}
