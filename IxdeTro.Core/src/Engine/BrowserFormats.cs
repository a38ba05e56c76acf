/*
 * Builds the format menu the browser popup shows for a request, then queues the download for
 * whichever option was picked. ListAsync takes one of three paths: a site page that gets probed, a
 * stream that gets probed, or a plain file. Each path lists its own rows and ends with an MP3 row.
 * Probe results are stored per URL in Cache, and AddChosenAsync reads them back: the page title
 * becomes the file name, and stream info is reused so the stream isn't probed again. The option
 * Ids written here ("hN", "vN", "mp3") are what AddChosenAsync parses out of r.Format, so the two
 * methods must change together.
 */
using System.Web;
using IxdeTro.Core.Bridge;
using IxdeTro.Core.Models;
using IxdeTro.Core.Streams;
using IxdeTro.Core.Util;

namespace IxdeTro.Core.Engine;

/// <summary>
/// What the browser toolbar's format picker shows, and how we queue what's picked.
/// </summary>
public static class BrowserFormats
{
    /// <summary>
    /// This is the option Id that AddChosenAsync compares r.Format against to decide the download
    /// is audio-only.
    /// </summary>
    public const string Mp3 = "mp3";

    // Probing a page / playlist costs a few seconds, and closing-and-reopening the
    // popup isn't unusual.
    static readonly System.Collections.Concurrent.ConcurrentDictionary<string, (DateTime At, object Info)> Cache = new();

    /// <summary>Builds the menu. A failed probe comes back as a
    /// FormatList with Ok=false and a reason the popup can show.</summary>
    public static async Task<FormatList> ListAsync(DownloadManager mgr, BrowserRequest r, CancellationToken ct)
    {
        // Checked up front so every option that depends on ffmpeg can
        // say "needs ffmpeg". They can still pick it.
        var hasFfmpeg = Ffmpeg.Find(mgr.Settings.FfmpegPath) != null;
        var mp3Note = hasFfmpeg ? null : "needs ffmpeg";
        try
        {
            if (r.IsPage)
            {
                if (!mgr.CanDownloadPage(r.Url))
                    return Fail("This video needs IxdeTro's video helpers. Open IxdeTro to install them.");
                // A cached entry is reused only if it is a SiteVideoInfo less than 10 minutes old.
                // Otherwise the page is probed and the result is stored with the current time,
                // replacing whatever entry the URL had before, even a StreamInfo.
                var info = Cache.TryGetValue(r.Url, out var c) && c.Info is SiteVideoInfo sv
                           && DateTime.UtcNow - c.At < TimeSpan.FromMinutes(10)
                         ? sv
                         : (SiteVideoInfo)(Cache[r.Url] = (DateTime.UtcNow, await mgr.ProbeSiteAsync(
                             r.Url, r.Referrer, r.Cookies, r.UserAgent, ct, r.VisitorData).ConfigureAwait(false))).Info;
                var list = new FormatList { Title = info.Title };
                // One row per height; a tie between sources resolves to the one we can
                // deliver as a single file, so the row's label is what they'll get.
                foreach (var q in info.Qualities.GroupBy(q => q.Height)
                                              .Select(g => g.OrderBy(q => hasFfmpeg ? !q.NeedsMerge : q.NeedsMerge).First()))
                    list.Options.Add(new FormatOption
                    {
                        Id = $"h{q.Height}", Label = q.Label, Size = q.EstimatedBytes,
                        Note = q.NeedsMerge && !hasFfmpeg ? "needs ffmpeg" : null
                    });
                // The MP3 size is duration × bitrate ÷ 8. For example, 240 s at a bitrate of 192
                // kbps gives 240 × 192 × 1000 / 8 = 5,760,000 bytes.
                list.Options.Add(Mp3Option(info.DurationSeconds, mp3Note));
                return list;
            }
            if (r.IsStream)
            {
                // Streams are always probed fresh here. The result is stored only when there is no
                // Problem, and AddChosenAsync accepts it for up to 20 minutes.
                var s = await mgr.ProbeStreamAsync(r.Url, r.Referrer, r.Cookies, r.UserAgent, ct).ConfigureAwait(false);
                if (s.Problem != null) return Fail(s.Problem);
                Cache[r.Url] = (DateTime.UtcNow, s);
                var list = new FormatList
                {
                    Title = Path.GetFileNameWithoutExtension(r.VideoFileName()),
                };
                // Each Id "v{i}" is an index into s.Variants, so AddChosenAsync relies on a later
                // probe listing the variants in the same order. A variant with no positive height
                // shows its own Label instead of "{Height}p".
                for (var i = 0; i < s.Variants.Count; i++)
                    list.Options.Add(new FormatOption
                    {
                        Id = $"v{i}", Label = s.Variants[i].Height > 0 ? $"{s.Variants[i].Height}p" : s.Variants[i].Label,
                        Size = s.EstimateBytes(s.Variants[i]),
                    });
                list.Options.Add(Mp3Option(s.DurationSeconds, mp3Note));
                return list;
            }
            // A plain file takes its extension from FileName, or from the URL when FileName is
            // null. For example, "clip.webm" gives the label "Video (WEBM)". Passing 0 seconds to
            // Mp3Option makes the MP3 size -1, because no duration is known.
            var ext = Path.GetExtension(r.FileName ?? FileNames.FromUrl(r.Url)).TrimStart('.').ToUpperInvariant();
            return new FormatList
            {
                Title = Path.GetFileNameWithoutExtension(r.FileName ?? FileNames.FromUrl(r.Url)),
                Options =
                {
                    new FormatOption { Id = "file", Label = ext.Length > 0 ? "Video (" + ext + ")" : "Video", Size = r.FileSize },
                    Mp3Option(0, mp3Note),
                },
            };
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested) { return Fail("The site took too long to answer."); }
        catch (Exception ex) when (ex is not OperationCanceledException) { return Fail(NetErrors.Describe(ex, r.Url)); }
    }

    // The conversion's byte rate, so the estimate and the queued row agree.
    static FormatOption Mp3Option(double seconds, string? note)
        => new() { Id = Mp3, Audio = true, Note = note, Label = $"MP3 audio · {AudioConverter.Bitrate} kbps",
                   Size = seconds > 0 ? (long)(seconds * AudioConverter.Bitrate * 1000 / 8) : -1 };

    /// <summary>
    /// Options stay empty, so the popup has only Error to show.
    /// </summary>
    static FormatList Fail(string error) => new() { Ok = false, Error = error };

    /// <summary>Queues the download for a picked option and returns the new item.</summary>
    public static async Task<DownloadItem> AddChosenAsync(DownloadManager mgr, BrowserRequest r,
        CancellationToken ct, bool awaitingConfirm = false)
    {
        // A null Format becomes "", so audio is false and every prefix parse below falls back to
        // height 0 or variant 0.
        var fmt = r.Format ?? "";
        var audio = fmt == Mp3;
        // Page, stream and captured requests name the file through VideoFileName. A plain file
        // uses its FileName, or a name derived from the URL when FileName is blank. If stripping
        // the extension leaves nothing, the name becomes "video".
        var typed = r.IsPage || r.IsStream || r.IsCaptured ? r.VideoFileName()
                  : string.IsNullOrWhiteSpace(r.FileName) ? FileNames.FromUrl(r.Url) : r.FileName;
        var baseName = Path.GetFileNameWithoutExtension(typed);
        if (string.IsNullOrWhiteSpace(baseName)) baseName = "video";

        // When MP3 is picked, the separate AudioUrl is dropped and the file becomes .mp3 under
        // Music. Unlike the other paths, no Cookies are passed.
        if (r.IsCaptured)
        {
            // A captured request arrives already broken into concrete choices
            // with their streams attached, so no probe is involved.
            return mgr.Add(new NewDownload
            {
                Url = r.Url,
                AudioUrl = audio ? null : r.AudioUrl,
                FileName = baseName + (audio ? ".mp3" : ".mp4"),
                Category = audio ? "Music" : "Video",
                Kind = DownloadKind.Captured,
                AudioOnly = audio,
                QualityLabel = audio ? $"MP3 · {AudioConverter.Bitrate} kbps" : r.Height > 0 ? $"{r.Height}p" : null,
                AwaitingConfirm = awaitingConfirm,
                // The captured request's own headers authenticate the stream.
                Referrer = r.Referrer, UserAgent = r.UserAgent,
            }, true);
        }
        if (r.IsPage)
        {
            // Borrow the probed page title instead of the URL's last path
            // segment, which on "/watch" sites sanitises to just "watch".
            if (Cache.TryGetValue(r.Url, out var c) && c.Info is SiteVideoInfo sv && !string.IsNullOrWhiteSpace(sv.Title))
            {
                // The title is cut to 120 characters before sanitising, which keeps long page
                // titles from producing very long file names.
                var t = sv.Title.Length > 120 ? sv.Title[..120] : sv.Title;
                baseName = FileNames.Sanitize(t);
            }
            // For example, "h720" parses to 720. For audio, or an Id without the 'h' prefix or
            // with a non-numeric tail, height is 0, and QualityLabel is then left null.
            int height;
            if (audio)
                height = 0;
            else if (fmt.StartsWith('h') && int.TryParse(fmt[1..], out height))
                { }
            else
                height = 0;
            return mgr.Add(new NewDownload
            {
                Url = r.Url,
                FileName = baseName + (audio ? ".mp3" : ".mp4"),
                Category = audio ? "Music" : "Video",
                Kind = DownloadKind.Site,
                MaxHeight = height,
                AudioOnly = audio,
                QualityLabel = audio ? $"MP3 · {AudioConverter.Bitrate} kbps" : height > 0 ? $"{height}p" : null,
                VisitorData = r.VisitorData,
                AwaitingConfirm = awaitingConfirm,
                Referrer = r.Referrer, Cookies = r.Cookies, UserAgent = r.UserAgent,
            }, true);
        }
        if (r.IsStream)
        {
            // The StreamInfo cached by ListAsync is reused if it is younger than 20 minutes.
            // Otherwise the stream is probed again, and that result is not written back to the
            // cache. A Problem here throws InvalidOperationException rather than returning a
            // failed list.
            var info = Cache.TryGetValue(r.Url, out var c) && DateTime.UtcNow - c.At < TimeSpan.FromMinutes(20)
                       && c.Info is StreamInfo prev ? prev
                     : await mgr.ProbeStreamAsync(r.Url, r.Referrer, r.Cookies, r.UserAgent, ct).ConfigureAwait(false);
            if (info.Problem != null) throw new InvalidOperationException(info.Problem);

            int index;
            // For example, "v2" selects Variants[2] when there are at least three variants. An
            // index not below the count, or an Id that doesn't parse, falls back to variant 0.
            if (audio)
                index = 0;
            else if (fmt.StartsWith('v') && int.TryParse(fmt[1..], out index) && index < info.Variants.Count)
                { }
            else
                index = 0;
            // With no variants, v is null, so both playlists and the label stay null.
            var v = info.Variants.Count > 0 ? info.Variants[index] : null;
            // For audio, the variant's separate AudioUrl is used as the only playlist, or its
            // muxed Url when it has none, and no separate audio playlist is set.
            return mgr.Add(new NewDownload
            {
                Url = r.Url, FileName = baseName + (audio ? ".mp3" : ".mp4"),
                Category = audio ? "Music" : "Video",
                Kind = DownloadKind.Stream, AudioOnly = audio,
                VideoPlaylist = audio ? v?.AudioUrl ?? v?.Url : v?.Url,
                AudioPlaylist = audio ? null : v?.AudioUrl,
                QualityLabel = audio ? $"MP3 · {AudioConverter.Bitrate} kbps" : v?.Label,
                AwaitingConfirm = awaitingConfirm,
                Referrer = r.Referrer, Cookies = r.Cookies, UserAgent = r.UserAgent,
            }, true);
        }

        // A plain file keeps the extension from r.FileName, defaulting to .mp4. For audio,
        // KnownSize is -1 because the source file's size doesn't describe the converted MP3.
        var ext = Path.GetExtension(r.FileName ?? "");
        return mgr.Add(new NewDownload
        {
            Url = r.Url, FileName = baseName + (audio ? ".mp3" : ext.Length > 0 ? ext : ".mp4"),
            Category = audio ? "Music" : "Video", KnownSize = audio ? -1 : r.FileSize,
            AudioOnly = audio, AwaitingConfirm = awaitingConfirm,
            Referrer = r.Referrer, Cookies = r.Cookies, UserAgent = r.UserAgent,
        }, true);
    }
}
