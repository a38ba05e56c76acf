using System.Globalization;
using System.Text.Json;
using IxdeTro.Core.Util;

namespace IxdeTro.Core.Video;

/// <summary>
/// Video extraction and download via the bundled yt-dlp.
/// Probe and download invocations use -- separator, --ignore-config, --no-playlist.
/// </summary>
public static class YtDlp
{
    public const string ProgressPrefix = "[ghazidm]";

    private static IEnumerable<string> CommonArgs(YtDlpRequest r, string? cookieFile)
    {
        yield return "--ignore-config";
        yield return "--no-playlist";
        yield return "--playlist-items"; yield return "1";
        yield return "--encoding"; yield return "utf-8";
        yield return "--no-colors";
        yield return "--socket-timeout"; yield return "30";
        yield return "--cache-dir"; yield return Path.Combine(AppPaths.DataDir, "yt-dlp-cache");
        yield return "--ffmpeg-location";
        yield return AppPaths.FfmpegPath;
        // YouTube's n/sig challenges need a JS runtime; yt-dlp enables none by
        // default. Point it at the bundled deno — without this every single
        // YouTube format is dropped (no URL available / Sign in).
        if (File.Exists(AppPaths.DenoPath))
        {
            yield return "--js-runtimes"; yield return "deno:" + AppPaths.DenoPath;
        }

        if (UrlValidator.IsHttpUrl(r.Referrer))
        {
            // A header value cleaned to null is left out rather than sent empty.
            var referer = UrlValidator.CleanHeaderValue(r.Referrer, 8192);
            if (referer is not null) { yield return "--add-headers"; yield return "Referer:" + referer; }
        }
        var ua = UrlValidator.CleanHeaderValue(r.UserAgent, 1024);
        if (ua is not null) { yield return "--add-headers"; yield return "User-Agent:" + ua; }
        if (cookieFile is not null)
        {
            yield return "--cookies"; yield return cookieFile;
        }
    }

    /// <summary>
    /// Returns null for empty or whitespace content, so no --cookies argument is added. The random
    /// name keeps concurrent runs from sharing a file.
    /// </summary>
    private static string? WriteCookieFile(string? content, string dir)
    {
        if (string.IsNullOrWhiteSpace(content)) return null;
        Directory.CreateDirectory(dir);
        var path = Path.Combine(dir, $"cookies-{Guid.NewGuid():N}.txt");
        // Netscape format header is mandatory for yt-dlp
        File.WriteAllText(path, content.StartsWith("# Netscape") ? content : "# Netscape HTTP Cookie File\n" + content, new System.Text.UTF8Encoding(false));
        return path;
    }

    private static void DeleteQuietly(string? path) { if (path is not null) { try { File.Delete(path); } catch { } } }

    public static async Task<VideoProbe> ProbeAsync(YtDlpRequest r, bool preferH264, CancellationToken ct)
    {
        if (!UrlValidator.IsHttpUrl(r.Url)) throw new ArgumentException("Only http(s) URLs are supported.");
        var cookieFile = WriteCookieFile(r.NetscapeCookies, AppPaths.TempDir);
        try
        {
            // The "--" stops a URL that begins with '-' from being read as an option.
            var args = CommonArgs(r, cookieFile).Concat(new[] { "-J", "--no-warnings", "--", r.Url });
            var res = await ProcessRunner.RunAsync(AppPaths.YtDlpPath, args.ToList(), ct: ct,
                timeout: TimeSpan.FromSeconds(120)).ConfigureAwait(false);
            // Exit code 0 with empty output is still treated as failure.
            if (res.ExitCode != 0 || string.IsNullOrWhiteSpace(res.StdOut))
                throw new InvalidOperationException(CleanError(res.StdErrTail) ?? "No video was found at this address.");
            return Parse(res.StdOut!, r.Url, preferH264);
        }
        finally { DeleteQuietly(cookieFile); }
    }

    /// <summary>
    /// Prefers the last "ERROR:" line, else the last non-empty line, and caps the text at 400
    /// characters.
    /// </summary>
    public static string? CleanError(string? stderr)
    {
        if (string.IsNullOrWhiteSpace(stderr)) return null;
        var line = stderr.Split('\n').Select(l => l.Trim()).LastOrDefault(l => l.StartsWith("ERROR:", StringComparison.Ordinal))
                   ?? stderr.Split('\n').Select(l => l.Trim()).LastOrDefault(l => l.Length > 0);
        if (line is null) return null;
        line = line.Replace("ERROR: ", "").Trim();
        if (line.Contains("Unsupported URL", StringComparison.OrdinalIgnoreCase))
            return "No downloadable video was found on this page.";
        if (line.Contains("DRM", StringComparison.Ordinal)) return "This video is protected by DRM and cannot be downloaded.";
        return line.Length > 400 ? line[..400] : line;
    }

    // --------------- parsing ---------------

    private sealed class Fmt
    {
        public string FormatId = "";
        public string? Ext, VCodec, ACodec, Protocol, FormatNote, DynamicRange;
        public int? Height;
        public double? Fps, Tbr, Abr;
        public long? FileSize, FileSizeApprox;
        public int? Channels;
        public bool Drm;

        public static Fmt From(JsonElement f) => new()
        {
            FormatId = Str(f, "format_id") ?? "0",
            Ext = Str(f, "ext"), VCodec = Str(f, "vcodec"), ACodec = Str(f, "acodec"),
            Protocol = Str(f, "protocol"), FormatNote = Str(f, "format_note"),
            DynamicRange = Str(f, "dynamic_range"),
            Height = Num(f, "height") is { } h ? (int)h : null,
            Fps = Num(f, "fps"), Tbr = Num(f, "tbr"), Abr = Num(f, "abr"),
            FileSize = Num(f, "filesize") is { } fs ? (long)fs : null,
            FileSizeApprox = Num(f, "filesize_approx") is { } fsa ? (long)fsa : null,
            Drm = f.TryGetProperty("has_drm", out var d) && d.ValueKind == JsonValueKind.True,
            Channels = Num(f, "audio_channels") is { } ac ? (int)ac : null,
        };
    }

    internal static VideoProbe Parse(string json, string sourceUrl, bool preferH264)
    {
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        // playlist fallback: take first entry
        if (Str(root, "_type") == "playlist" && root.TryGetProperty("entries", out var ent) && ent.ValueKind == JsonValueKind.Array)
        {
            // Uses the first entry that has a formats list; if none has one, the playlist object
            // itself is parsed.
            foreach (var e in ent.EnumerateArray())
                if (e.ValueKind == JsonValueKind.Object && e.TryGetProperty("formats", out _)) { root = e; break; }
        }

        var probe = new VideoProbe
        {
            Title = Str(root, "title") ?? "video",
            SourceUrl = sourceUrl,
            WebpageUrl = Str(root, "webpage_url"),
            Thumbnail = Str(root, "thumbnail"),
            Extractor = Str(root, "extractor_key") ?? Str(root, "extractor"),
            Uploader = Str(root, "uploader"),
            Duration = Num(root, "duration"),
            IsLive = root.TryGetProperty("is_live", out var il) && il.ValueKind == JsonValueKind.True,
        };

        var formats = new List<Fmt>();
        if (root.TryGetProperty("formats", out var fmts) && fmts.ValueKind == JsonValueKind.Array)
            foreach (var f in fmts.EnumerateArray()) formats.Add(Fmt.From(f));
        else if (Str(root, "url") is not null)
            formats.Add(Fmt.From(root));

        // Counted before the filter below, which also removes DRM formats, so a page whose formats
        // are all DRM-protected is told apart from one with none at all.
        var drmCount = formats.Count(f => f.Drm);
        // drop DRM formats (they can't be downloaded) and storyboard/mhtml as non-downloadable noise
        formats.RemoveAll(f => f.Drm || (f.Protocol == "mhtml" || f.FormatId is null
                                          || (f.VCodec == "none" && f.ACodec == "none") || f.Ext == "mhtml"
                                          || (f.FormatNote?.Contains("storyboard", StringComparison.OrdinalIgnoreCase) ?? false)));
        probe.HasDrm = drmCount > 0 && formats.Count == 0;

        BuildOptions(probe, formats, preferH264);
        return probe;
    }

    private static void BuildOptions(VideoProbe probe, List<Fmt> formats, bool preferH264)
    {
        var video = formats.Where(f => f.VCodec != "none").ToList();
        var audio = formats.Where(f => f.VCodec == "none" && f.ACodec != "none").ToList();
        // A missing channel count is treated as stereo; stereo ranks above surround, then the
        // higher audio bitrate wins.
        var m4aAudio = audio.Where(a => IsAac(a.ACodec) || a.Ext == "m4a")
            .OrderByDescending(a => (a.Channels ?? 2) <= 2 ? 1 : 0)  // prefer stereo m4a
            .ThenByDescending(a => a.Abr ?? a.Tbr ?? 0).FirstOrDefault();
        var bestAudio = audio.OrderByDescending(a => (a.Channels ?? 2) <= 2 ? 1 : 0)
            .ThenByDescending(a => a.Abr ?? a.Tbr ?? 0).FirstOrDefault();

        foreach (var g in video.GroupBy(v => v.Height ?? 0).OrderByDescending(g => g.Key))
        {
            // Within one height: SDR first, then codec rank (only when preferH264), higher fps,
            // streams carrying audio, then higher bitrate.
            var pick = g.OrderByDescending(v => v.DynamicRange is null || v.DynamicRange == "SDR" ? 1 : 0)
                .ThenByDescending(v => preferH264 ? CodecPreference(v.VCodec) : 0)
                .ThenByDescending(v => v.Fps ?? 0)
                .ThenByDescending(v => v.ACodec != "none" && v.ACodec is not null ? 1 : 0)
                .ThenByDescending(v => v.Tbr ?? 0)
                .First();
            Fmt? paired = null;
            // Only video-only picks get a separate audio stream, with stereo AAC/m4a preferred.
            if (pick.ACodec == "none")
            {
                paired = m4aAudio ?? bestAudio;
                // without separate audio, skip video-only picks when streams with audio exist
                if (paired is null && audio.Count == 0 && video.Any(v => v.ACodec != "none")) continue;
            }
            var opt = new VideoQualityOption
            {
                Height = pick.Height,
                Fps = pick.Fps,
                VideoFormatId = pick.FormatId,
                AudioFormatId = paired?.FormatId,
                VideoCodec = pick.VCodec,
                AudioCodec = paired?.ACodec ?? pick.ACodec,
                IsHls = pick.Protocol?.StartsWith("m3u8") == true && (paired is null || paired.Protocol?.StartsWith("m3u8") == true),
                Label = HeightLabel(pick.Height, pick.FormatNote, pick.FormatId),
                SizeEstimate = Size(pick, probe.Duration) + (paired is null ? 0 : Size(paired, probe.Duration) ?? 0),
            };
            opt.Containers.Add("mp4");
            if (opt.IsHls && TsCompatible(opt.VideoCodec, opt.AudioCodec)) opt.Containers.Add("ts");
            // A muxed pick has no audio id, giving an id like "v:18+".
            opt.Id = "v:" + opt.VideoFormatId + "+" + opt.AudioFormatId;
            opt.Detail = string.Join(" · ", new[]
            {
                CodecName(pick.VCodec),
                pick.Fps is > 31 ? $"{pick.Fps:0} fps" : null,
                pick.DynamicRange is null or "SDR" ? null : pick.DynamicRange,
                opt.IsHls ? "HLS" : pick.Protocol?.Contains("dash") == true ? "DASH" : null,
            }.Where(s => !string.IsNullOrEmpty(s)));
            probe.Options.Add(opt);
        }

        // dedupe on label
        probe.Options = probe.Options.GroupBy(o => o.Label).Select(g => g.First()).ToList();
        // Options with unknown height are dropped only when at least one option has a real height.
        if (probe.Options.Any(o => o.Height > 0)) probe.Options.RemoveAll(o => o.Height is null or 0);

        var bestA = m4aAudio ?? bestAudio;
        if (bestA is not null)
        {
            var ao = new VideoQualityOption
            {
                Id = "a:" + bestA.FormatId, AudioOnly = true, AudioFormatId = bestA.FormatId,
                AudioCodec = bestA.ACodec, Label = "Audio only",
                Detail = CodecName(bestA.ACodec) + (bestA.Abr is { } a ? $" · {a:0} kbps" : ""),
                SizeEstimate = Size(bestA, probe.Duration),
            };
            // The native container comes first: AAC gives m4a then mp3, anything else mp3 then
            // m4a.
            ao.Containers.Add(IsAac(bestA.ACodec) ? "m4a" : "mp3");
            ao.Containers.Add(IsAac(bestA.ACodec) ? "mp3" : "m4a");
            probe.Options.Add(ao);
        }
        else if (video.FirstOrDefault(f => f.ACodec != "none") is { } withAudio && probe.Options.Count > 0)
        {
            // audio-only extraction from a combined stream
            var muxed = video.Where(f => f.ACodec != "none").OrderBy(f => f.Tbr ?? double.MaxValue).First();
            probe.Options.Add(new VideoQualityOption
            {
                Id = "a:" + muxed.FormatId, AudioOnly = true, VideoFormatId = muxed.FormatId,
                AudioCodec = muxed.ACodec, Label = "Audio only", Detail = "Extracted from video",
                Containers = { "m4a", "mp3" },
            });
        }
    }

    /// <summary>
    /// Ranks H.264 4, H.265 and AV1 2, VP9 1, anything else 0.
    /// </summary>
    private static int CodecPreference(string? vcodec)
        => IsH264(vcodec) ? 4 : vcodec?.StartsWith("hev") == true || vcodec?.StartsWith("hvc") == true ? 2
           : vcodec?.StartsWith("av01") == true ? 2 : vcodec?.StartsWith("vp09") == true || vcodec == "vp9" ? 1 : 0;

    private static bool IsH264(string? c) => c is not null && (c.StartsWith("avc") || c.StartsWith("h264"));
    private static bool IsAac(string? c) => c is not null && (c.StartsWith("mp4a") || c == "aac");
    /// <summary>
    /// A null video codec and a null or "none" audio codec count as TS-compatible.
    /// </summary>
    private static bool TsCompatible(string? v, string? a)
    {
        var vOk = v is null || IsH264(v) || v.StartsWith("hev") || v.StartsWith("hvc") || v.StartsWith("h265") || v.StartsWith("mp4v") || v.StartsWith("mpeg");
        var aOk = a is null or "none" || IsAac(a) || a.StartsWith("mp3") || a.StartsWith("ac-3") || a.StartsWith("ec-3") || a.StartsWith("mp4a");
        return vOk && aOk;
    }

    public static string CodecName(string? c)
    {
        if (string.IsNullOrEmpty(c) || c == "none") return "";
        if (IsH264(c)) return "H.264";
        if (c.StartsWith("hev") || c.StartsWith("hvc")) return "H.265";
        if (c.StartsWith("av01")) return "AV1";
        if (c.StartsWith("vp09") || c == "vp9") return "VP9";
        if (c.StartsWith("vp8")) return "VP8";
        if (IsAac(c)) return "AAC";
        if (c.StartsWith("opus")) return "Opus";
        if (c.StartsWith("mp3")) return "MP3";
        if (c.StartsWith("ac-3")) return "AC-3";
        if (c.StartsWith("ec-3")) return "E-AC-3";
        // Unknown codecs show the part before the first dot, uppercased: "flac" gives "FLAC".
        return c.Split('.')[0].ToUpperInvariant();
    }

    public static string HeightLabel(int? h, string? note, string? formatId)
        => h is null or <= 0 ? (string.IsNullOrWhiteSpace(note) ? "Original" : note)
           : h >= 4320 ? "8K" : h >= 2160 ? "4K" : h >= 1440 ? "1440p" : $"{h}p";

    /// <summary>
    /// tbr is in kbit/s, so 2500 kbps over 600 s gives 2500 * 1000 / 8 * 600 = 187,500,000 bytes.
    /// Exact or approximate sizes win over this.
    /// </summary>
    private static long? Size(Fmt f, double? duration)
        => f.FileSize ?? f.FileSizeApprox ?? (f.Tbr is { } tbr && duration is { } d ? (long)(tbr * 1000 / 8 * d) : null);

    // --------------- download ---------------

    public static async Task<string> DownloadFormatAsync(YtDlpRequest r, string formatId, string workDir,
        string fileStem, int connections, long rateLimit, Action<YtDlpProgress> onProgress, CancellationToken ct)
    {
        string? printed = null;
        var cookieFile = WriteCookieFile(r.NetscapeCookies, workDir);
        try
        {
        var args = CommonArgs(r, cookieFile).ToList();
        args.AddRange(new[]
        {
            "--newline", "--progress",
            "--progress-template", $"download:{ProgressPrefix} %(progress.status)s|%(progress.downloaded_bytes)s|%(progress.total_bytes)s|%(progress.total_bytes_estimate)s|%(progress.speed)s|%(progress.eta)s|%(progress.fragment_index)s|%(progress.fragment_count)s",
            "-N", Math.Clamp(connections, 1, 16).ToString(CultureInfo.InvariantCulture),
            "--fixup", "never",   // avoid yt-dlp's own remux attempts
            "--hls-use-mpegts", // write HLS downloads as MPEG-TS
            "--no-mtime",
            "--continue", "--no-overwrites", // safe restarts: resume or reuse, never clobber
            "-f", formatId, "-P", workDir,
            "-o", fileStem + ".%(ext)s",
            "--print", "after_move:filepath", "--no-simulate", // exactly one output line per finished file
        });
        // Zero or negative means no rate limit.
        if (rateLimit > 0) { args.Add("--limit-rate"); args.Add(rateLimit.ToString(CultureInfo.InvariantCulture)); }
        // Must stay last so nothing after it is parsed as an option.
        args.Add("--"); args.Add(r.Url);

        var res = await ProcessRunner.RunAsync(AppPaths.YtDlpPath, args,
            onStdout: line =>
            {
                // Lines carrying the prefix are progress; any other line that is an absolute path
                // is taken as the printed output file, and the last one wins.
                if (line.StartsWith(ProgressPrefix, StringComparison.Ordinal))
                {
                    if (ParseProgress(line[ProgressPrefix.Length..]) is { } p) onProgress(p);
                }
                else if (line.Length > 3 && Path.IsPathFullyQualified(line.Trim()))
                    printed = line.Trim();
            },
            ct, false,
            onStderr: line => { if (line.StartsWith(ProgressPrefix, StringComparison.Ordinal) && ParseProgress(line[ProgressPrefix.Length..]) is { } p) onProgress(p); }).ConfigureAwait(false);

        if (res.ExitCode != 0)
            throw new InvalidOperationException(CleanError(res.StdErrTail) ?? $"yt-dlp failed with exit code {res.ExitCode}.");
        // prefer what yt-dlp printed; fall back to the largest media file in dir
        if (printed is not null && File.Exists(printed)) return printed;
        // Fallback: the largest file named after the stem, ignoring partial and fragment files.
        var found = Directory.EnumerateFiles(workDir, fileStem + ".*")
            .Where(f => !f.EndsWith(".part") && !f.EndsWith(".ytdl") && !f.Contains(".part-Frag"))
            .OrderByDescending(f => new FileInfo(f).Length).FirstOrDefault();
        return found ?? throw new InvalidOperationException("yt-dlp finished but no output file was produced.");
        }
        finally { DeleteQuietly(cookieFile); }
    }

    /// <summary>
    /// Expects the eight '|' fields of the progress template; fewer gives null. Non-numeric fields
    /// such as "NA" become null, except downloaded bytes, which become 0. Example:
    /// "downloading|1048576|NA|5242880|204800.5|20|3|40".
    /// </summary>
    internal static YtDlpProgress? ParseProgress(string s)
    {
        double? D(string x) => double.TryParse(x, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : null;
        long? L(string x) => D(x) is { } d ? (long)d : null;
        var p = s.Trim().Split('|');
        if (p.Length < 8) return null;
        return new YtDlpProgress(p[0], (long)(D(p[1]) ?? 0), L(p[2]), L(p[3]), D(p[4]), D(p[5]),
            D(p[6]) is { } a ? (int)a : null, D(p[7]) is { } b ? (int)b : null);
    }

    /// <summary>
    /// Any failure, including a non-zero exit, yields null.
    /// </summary>
    public static async Task<string?> GetVersionAsync(CancellationToken ct = default)
    {
        try
        {
            var r = await ProcessRunner.RunAsync(AppPaths.YtDlpPath, new[] { "--version" }, timeout: TimeSpan.FromSeconds(30), ct: ct).ConfigureAwait(false);
            return r.ExitCode == 0 ? r.StdOut.Trim() : null;
        }
        catch { return null; }
    }

    /// <summary>User-initiated self-update of the yt-dlp binary only.</summary>
    public static async Task<string> UpdateAsync(CancellationToken ct = default)
    {
        var r = await ProcessRunner.RunAsync(AppPaths.YtDlpPath, new[] { "--ignore-config", "-U" }, timeout: TimeSpan.FromMinutes(5), ct: ct).ConfigureAwait(false);
        var msg = (r.StdOut + "\n" + r.StdErrTail).Trim();
        if (r.ExitCode != 0) throw new InvalidOperationException(CleanError(r.StdErrTail) ?? msg);
        // Returns the last non-empty line of combined output, or "Done" when there is none.
        return msg.Split('\n').LastOrDefault(l => l.Trim().Length > 0)?.Trim() ?? "Done";
    }

    private static string? Str(JsonElement e, string name) => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
    private static double? Num(JsonElement e, string name) => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetDouble() : null;
}
