/*
 * Downloads a video's selected streams with yt-dlp into a hidden per-item work directory, then
 * probes them with ffmpeg and either moves a ready file into place or runs a chain of ffmpeg
 * conversion attempts, checking each result before accepting it. RunAsync drives the whole path.
 * It records each finished stream in the item's video options and calls the checkpoint callback,
 * so a later run finds those entries and skips streams whose files still exist. ProduceOutputAsync
 * picks the video and audio inputs, ConvertAsync turns each strategy from BuildAttempts into
 * BuildArgs arguments, and VerifyAsync checks streams and duration. ConvertFileToMp4Async reuses
 * the same conversion and verification for a file that is already downloaded, while stage, step
 * and progress values are written to the shared DownloadItem throughout.
 */
using IxdeTro.Core.Models;
using IxdeTro.Core.Util;

namespace IxdeTro.Core.Video;

/// <summary>
/// Runs a single video download: download each stream with yt-dlp, then combine/convert
/// them into one playable file with ffmpeg. Intermediate files live in a hidden work
/// directory so a restart with streams already in place can continue.
/// </summary>
public sealed class VideoJob(DownloadItem item, int connections, long rateLimit, bool useHardware,
                             Action onCheckpoint, Func<string, string, string> resolveUniquePath)
{
    private readonly DownloadItem _item = item;
    private readonly int _connections = connections;
    private readonly long _rateLimit = rateLimit;
    private readonly bool _useHardware = useHardware;
    private readonly Action _onCheckpoint = onCheckpoint;
    private readonly Func<string, string, string> _resolveUniquePath = resolveUniquePath;

    public string WorkDir => WorkDirFor(_item);

    /// <summary>
    /// The folder name comes from the item's Id in "N" format, which is 32 hex digits with no
    /// hyphens, placed inside the item's own directory. The same item therefore maps to the same
    /// folder on every run, which is what lets RunAsync find streams left by an earlier run.
    /// </summary>
    public static string WorkDirFor(DownloadItem item) =>
        Path.Combine(item.Directory, $".ghazidm-{item.Id:N}");

    /// <summary>Previous-generation work directory name.</summary>
    public static string LegacyWorkDirFor(DownloadItem item) =>
        Path.Combine(item.Directory, $".ixdetro-{item.Id:N}");

    /// <summary>
    /// Cleanup is best effort: any failure is logged as a warning and swallowed, so deleting the
    /// work directory never fails the caller.
    /// </summary>
    public static void DeleteWorkDir(DownloadItem item)
    {
        var dir = WorkDirFor(item);
        try
        {
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
        }
        catch (Exception ex) { Log.Warn($"Could not delete {dir}: {ex.Message}"); }
    }

    public async Task RunAsync(CancellationToken ct)
    {
        // A video job cannot run without its video options, so a missing object fails before any
        // directory is created.
        var info = _item.Video ?? throw new InvalidOperationException("Missing video options.");
        Directory.CreateDirectory(_item.Directory);
        // CreateDirectory also succeeds when the folder already exists, so a rerun reuses it.
        // OR-ing in Hidden keeps whatever attributes the folder already has.
        Directory.CreateDirectory(WorkDir).Attributes |= FileAttributes.Hidden;

        var request = new YtDlpRequest
        {
            Url = info.SourceUrl,
            Referrer = _item.Referrer,
            UserAgent = _item.UserAgent,
            NetscapeCookies = Util.SecretProtector.Unprotect(info.ProtectedNetscapeCookies),
        };

        // Parts are ordered video first, then audio. An audio format id equal to the video id
        // means one combined format, so it is fetched once. For example, "137"/"140" gives two
        // parts and StepCount 3, while "18"/"18" gives one part and StepCount 2.
        var parts = new List<(string Kind, string FormatId)>();
        if (info.VideoFormatId is not null) parts.Add(("video", info.VideoFormatId));
        if (info.AudioFormatId is not null && info.AudioFormatId != info.VideoFormatId)
            parts.Add(("audio", info.AudioFormatId));
        if (parts.Count == 0) throw new InvalidOperationException("No format selected.");

        // Both maps are keyed by the part kind ("video" or "audio") and survive across runs
        // through the checkpoint, so they are created only when no earlier run stored them.
        info.CompletedParts ??= new();
        info.PartSizes ??= new();

        // One slot per stream plus one for merge/convert.
        _item.StepCount = parts.Count + 1;

        var files = new Dictionary<string, string>();
        for (var i = 0; i < parts.Count; i++)
        {
            var (kind, formatId) = parts[i];
            _item.StepIndex = i + 1;
            // A recorded part counts only if its file is still on disk; otherwise the stream is
            // downloaded again.
            if (info.CompletedParts.TryGetValue(kind, out var done) && File.Exists(done))
            {
                files[kind] = done;
                continue; // this stream survived a previous run
            }

            _item.Status = DownloadStatus.Downloading;
            _item.Stage = parts.Count > 1 ? $"Downloading {kind}" : "Downloading";
            _item.StageProgress = -1;
            // Overall progress is the current stream's bytes added to the recorded sizes of the
            // other streams. For example, a finished 50 MB video plus 3 MB of audio so far reports
            // 53 MB downloaded.
            var before = info.PartSizes.Where(p => p.Key != kind).Sum(p => p.Value);
            var path = await YtDlp.DownloadFormatAsync(request, formatId, WorkDir, kind,
                _connections, _rateLimit, p =>
                {
                    // An exact total is preferred, then yt-dlp's estimate. Zero means unknown, and
                    // it never overwrites a size already recorded.
                    var size = p.Total ?? p.TotalEstimate ?? 0;
                    if (size > 0) info.PartSizes[kind] = size;
                    _item.TotalIsEstimate = p.Total is null;
                    // -1 tells the item that no total is known yet.
                    _item.TotalBytes = info.PartSizes.Values.Sum() is var s && s > 0 ? s : -1;
                    _item.SetDownloaded(before + p.Downloaded);
                    _item.Speed = p.Speed ?? 0;
                    // Fragment workers (HLS/DASH) fetch segments in parallel; plain
                    // progress reports no active-connection count, so fall back on the
                    // configured workload — segments, when known — rather than 0.
                    var fragmented = p.FragmentCount is > 1;
                    _item.ActiveConnections = p.Status == "downloading"
                        ? (fragmented ? Math.Min(_connections, p.FragmentCount ?? 1) : 1)
                        : 0;
                    // Fragmented downloads report progress by segment, so fragment 30 of 120 gives
                    // 0.25. Otherwise the byte ratio is used, and with neither the stage stays at
                    // -1 (indeterminate).
                    if (fragmented && p.FragmentIndex is int fi && p.FragmentCount is int fc)
                        _item.StageProgress = Math.Clamp((double)fi / fc, 0, 1);
                    else if (size > 0)
                        _item.StageProgress = Math.Clamp((double)p.Downloaded / size, 0, 1);
                }, ct).ConfigureAwait(false);

            files[kind] = path;
            // The estimate is replaced by the real file length so later totals are exact.
            // CompletedParts is set before the checkpoint so the saved state already includes this
            // stream.
            info.PartSizes[kind] = new FileInfo(path).Length;
            info.CompletedParts[kind] = path;
            _item.ActiveConnections = 0;
            _item.Speed = 0;
            _onCheckpoint(); // next run can skip this stream
        }

        // Once every stream is present, the totals become the exact sum of the part sizes, and the
        // item moves to the last step slot for processing.
        _item.TotalBytes = info.PartSizes.Values.Sum();
        _item.TotalIsEstimate = false;
        _item.SetDownloaded(_item.TotalBytes);
        _item.Status = DownloadStatus.Processing;
        _item.StepIndex = parts.Count + 1;
        _item.Stage = "Analyzing streams";
        _item.StageProgress = -1;
        _item.Speed = 0;
        _item.ActiveConnections = 0;

        var resultPath = await ProduceOutputAsync(files, info, ct).ConfigureAwait(false);

        _item.Stage = "Finalizing";
        // The title becomes the file name with "video" as fallback. The container extension is
        // appended unless the name already ends with it, ignoring case, and names longer than 180
        // characters go through Sanitize.
        var name = FileNameHelper.FromTitle(info.Title, "video");
        var ext = "." + info.Container;
        if (!name.EndsWith(ext, StringComparison.OrdinalIgnoreCase)) name += ext;
        if (name.Length > 180) name = FileNameHelper.Sanitize(name, "download");
        var finalPath = _resolveUniquePath(_item.Directory, name);
        // The result leaves the work directory before that directory is deleted. resolveUniquePath
        // supplies a target path that the move uses as given.
        File.Move(resultPath, finalPath);
        _item.FileName = Path.GetFileName(finalPath);
        _item.TotalBytes = new FileInfo(finalPath).Length;
        _item.SetDownloaded(_item.TotalBytes);
        MarkOfTheWeb.Apply(finalPath, info.SourceUrl, _item.Referrer);
        DeleteWorkDir(_item);
        // Clearing the resume map and the cookies after success keeps a later run from pointing at
        // deleted files and stops the cookies from staying on the item.
        info.CompletedParts = null; // nothing left to resume
        info.ProtectedNetscapeCookies = null;
    }

    /// <summary>
    /// Combine/convert the downloaded stream files into the final output. Video is
    /// re-encoded only when the container requires it; compatible streams are copied untouched.
    /// </summary>
    private async Task<string> ProduceOutputAsync(Dictionary<string, string> files, VideoOptions info,
                                                  CancellationToken ct)
    {
        var inputs = new List<(string Path, MediaInfo Info)>();
        // The position of each entry in inputs is also its ffmpeg input index, because BuildArgs
        // adds the -i options in the same order. Each distinct path is probed once.
        foreach (var path in files.Values.Distinct())
            inputs.Add((path, await Ffmpeg.ProbeAsync(path, ct).ConfigureAwait(false)));

        var container = info.Container;
        bool audioOnly = container is "m4a" or "mp3";
        // vIn and aIn are indexes into inputs, with -1 meaning none. Audio-only containers never
        // map a video stream.
        int vIn = audioOnly ? -1 : inputs.FindIndex(i => i.Info.Video is not null);
        int aIn = inputs.FindIndex(i => i.Info.Audio is not null);
        // Prefer the audio stream from the audio part when there is one.
        if (files.ContainsKey("audio")) aIn = inputs.FindIndex(i => i.Path == files["audio"] && i.Info.Audio is not null);
        // This covers an audio part whose probe found no audio, and downloads with no separate
        // audio part, such as one combined file. In both cases the first input carrying audio is
        // used.
        if (aIn < 0) aIn = inputs.FindIndex(i => i.Info.Audio is not null);
        MediaStream? video = vIn >= 0 ? inputs[vIn].Info.Video : null;
        MediaStream? audio = aIn >= 0 ? inputs[aIn].Info.Audio : null;

        if (!audioOnly && video is null)
            throw new InvalidOperationException("The downloaded file does not contain a video stream.");
        if (audioOnly && audio is null)
            throw new InvalidOperationException("The downloaded file does not contain an audio stream.");

        // The expected duration is the longest positive probed duration; 120.4 s and 120.0 s give
        // 120.4. If no probe reports one, the option's DurationSeconds is used, which may be null
        // and then disables the duration check.
        double? expected = inputs.Select(i => i.Info.Duration).Where(d => d > 0)
            .DefaultIfEmpty(info.DurationSeconds).Max();

        var output = Path.Combine(WorkDir, "output." + container);
        // A leftover output from an earlier failed run is removed so it cannot be mistaken for a
        // new result.
        if (File.Exists(output)) File.Delete(output);

        // A single input that already matches the target needs no ffmpeg pass.
        if (inputs.Count == 1 && IsAlreadyTarget(inputs[0].Info, container))
        {
            _item.Stage = "Verifying";
            // The single input is renamed to the output name rather than copied, so no ffmpeg pass
            // or extra disk space is needed.
            File.Move(inputs[0].Path, output);
            await VerifyAsync(output, !audioOnly, audio is not null, expected, ct).ConfigureAwait(false);
            return output;
        }

        // The path list keeps the order of inputs, which keeps vIn and aIn pointing at the right
        // ffmpeg inputs.
        await ConvertAsync(_item, [.. inputs.Select(i => i.Path)], vIn, aIn, container,
            video, audio, output, _useHardware, expected, ct).ConfigureAwait(false);
        return output;
    }

    /// <summary>
    /// Run the conversion, falling back to progressively more compatible strategies:
    /// stream copy → audio-only extraction → stream copy with audio re-encode →
    /// full re-encode → software encoder when hardware encoding fails.
    /// </summary>
    private static async Task ConvertAsync(DownloadItem item, List<string> inputs, int vIn, int aIn,
                                           string container, MediaStream? video, MediaStream? audio,
                                           string output, bool useHardware, double? duration, CancellationToken ct)
    {
        bool audioOnly = container is "m4a" or "mp3";

        // Attempts run in list order, and the first one that converts and passes verification ends
        // the loop.
        var attempts = BuildAttempts(container, video, audio);
        Exception? last = null;
        foreach (var attempt in attempts)
        {
            item.Stage = attempt.Label;
            item.StageProgress = 0;
            string? hw = null;
            // The hardware encoder is looked up only for attempts that re-encode video and only
            // when hardware use is enabled. A null result means the software encoder arguments are
            // used.
            if (attempt.EncodeVideo && useHardware)
                hw = await Ffmpeg.DetectHardwareEncoderAsync(ct).ConfigureAwait(false);
            var args = BuildArgs(inputs, vIn, aIn, container, attempt, hw, output);
            try
            {
                await Ffmpeg.RunAsync(args, duration, p => item.StageProgress = p, ct).ConfigureAwait(false);
                item.Stage = "Verifying";
                item.StageProgress = -1;
                await VerifyAsync(output, !audioOnly, audio is not null, duration, ct).ConfigureAwait(false);
                return;
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex) when (hw is not null && attempt.EncodeVideo)
            {
                Log.Warn($"Hardware encode failed ({hw}), using software: {ex.Message}");
                args = BuildArgs(inputs, vIn, aIn, container, attempt, null, output);
                try
                {
                    await Ffmpeg.RunAsync(args, duration, p => item.StageProgress = p, ct).ConfigureAwait(false);
                    item.Stage = "Verifying";
                    await VerifyAsync(output, !audioOnly, audio is not null, duration, ct).ConfigureAwait(false);
                    return;
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception ex2) { last = ex2; }
            }
            catch (Exception ex)
            {
                Log.Warn($"{attempt.Label} failed: {ex.Message}");
                last = ex;
            }
            // Partial/invalid output must not poison the next attempt.
            try { if (File.Exists(output)) File.Delete(output); } catch { }
            hw = null;
        }
        // After every attempt has failed, the final error's message is appended and that error is
        // chained as the inner exception.
        throw new InvalidOperationException($"Could not produce the output file. {last?.Message}", last);
    }

    /// <summary>
    /// Remux an already-downloaded direct file into a real MP4 stored next to the source.
    /// The source file is removed only after the converted output is verified, so a
    /// failure loses nothing.
    /// </summary>
    public static async Task<string> ConvertFileToMp4Async(DownloadItem item, bool useHardware,
                                                           Func<string, string, string> resolveUniquePath,
                                                           CancellationToken ct)
    {
        var input = item.FullPath;
        var info = await Ffmpeg.ProbeAsync(input, ct).ConfigureAwait(false);
        // Conversion to MP4 needs a video stream, so the file is rejected before any output path
        // is chosen.
        if (info.Video is null) throw new InvalidOperationException("the file has no video stream");

        // The target name is the original base name with ".mp4" added, so "clip.webm" becomes
        // "clip.mp4". Any collision with an existing file is left to resolveUniquePath.
        var finalPath = resolveUniquePath(item.Directory,
            Path.GetFileNameWithoutExtension(item.FileName) + ".mp4");

        // Already MP4-compatible: fix the name and keep the streams, with no conversion at all.
        if (IsAlreadyTarget(info, "mp4"))
        {
            item.Stage = "Verifying";
            await VerifyAsync(input, true, info.Audio is not null, info.Duration, ct).ConfigureAwait(false);
            File.Move(input, finalPath);
            return finalPath;
        }

        // The item's work directory holds the temporary output, and the finally block removes it
        // whether the conversion succeeds or throws.
        var work = WorkDirFor(item);
        Directory.CreateDirectory(work);
        try
        {
            var output = Path.Combine(work, "output.mp4");
            if (File.Exists(output)) File.Delete(output);
            List<string> inputs = [input];
            // There is only one input, so every mapped stream comes from input 0.
            await ConvertAsync(item, inputs, info.Video is not null ? 0 : -1,
                                                     info.Audio is not null ? 0 : -1, "mp4",
                               info.Video, info.Audio, output, useHardware, info.Duration, ct).ConfigureAwait(false);
            File.Move(output, finalPath);
            // The source is deleted only after the verified output has been moved into place. If
            // deletion fails, the error is just logged and both files remain.
            try { File.Delete(input); } catch (Exception ex) { Log.Warn($"Could not delete {input}: {ex.Message}"); }
            return finalPath;
        }
        finally
        {
            try { if (Directory.Exists(work)) Directory.Delete(work, true); } catch { }
        }
    }

    /// <summary>True when the file already carries the wanted streams in the wanted
    /// container — the signal to skip ffmpeg entirely.</summary>
    private static bool IsAlreadyTarget(MediaInfo info, string container) => container switch
    {
        "mp4" => info.FormatName.Contains("mp4") && Ffmpeg.CanCopyToMp4(info.Video)
                 && Ffmpeg.CanCopyToMp4(info.Audio) && info.Video is not null,
        "ts" => info.FormatName == "mpegts" && info.Video is not null,
        "m4a" => info.FormatName.Contains("mp4") && info.Video is null
                 && info.Audio?.Codec is "aac",
        "mp3" => info.FormatName == "mp3" && info.Video is null,
        _ => false,
    };

    /// <summary>One of the progressively more tolerant conversion strategies.</summary>
    private sealed record Attempt(string Label, bool CopyVideo, bool CopyAudio, bool EncodeVideo);

    /// <summary>
    /// TS allows only a stream copy and refuses upfront streams it cannot copy. M4A and MP3 copy
    /// the audio only when its codec already matches, then fall back to encoding the audio. Every
    /// other container gets, in order: a full copy when both streams are MP4-compatible, a video
    /// copy with the audio converted to AAC when audio exists, and finally a full H.264 re-encode.
    /// </summary>
    private static List<Attempt> BuildAttempts(string container, MediaStream? video, MediaStream? audio)
    {
        var list = new List<Attempt>();
        switch (container)
        {
            case "ts":
                if (!Ffmpeg.CanCopyToTs(video) || !Ffmpeg.CanCopyToTs(audio))
                    throw new InvalidOperationException(
                        $"These streams ({video?.Codec}/{audio?.Codec}) can't be saved as TS without re-encoding. Choose MP4 instead.");
                list.Add(new Attempt("Remuxing to TS", true, true, false));
                break;
            case "m4a":
                if (audio?.Codec == "aac") list.Add(new Attempt("Extracting audio", false, true, false));
                list.Add(new Attempt("Converting audio to AAC", false, false, false));
                break;
            case "mp3":
                if (audio?.Codec == "mp3") list.Add(new Attempt("Extracting audio", false, true, false));
                list.Add(new Attempt("Converting audio to MP3", false, false, false));
                break;
            default:
                var vCopy = Ffmpeg.CanCopyToMp4(video);
                var aCopy = Ffmpeg.CanCopyToMp4(audio);
                if (vCopy && aCopy)
                    list.Add(new Attempt(audio is not null && video is not null ? "Merging into MP4" : "Remuxing to MP4", true, true, false));
                if (vCopy && audio is not null)
                    list.Add(new Attempt("Converting audio to AAC", true, false, false));
                // Re-encoding the video is the only way a VP9/AV1 stream gets into an MP4.
                list.Add(new Attempt("Converting video to H.264", false, false, true));
                break;
        }
        return list;
    }

    /// <summary>
    /// For a two-input merge the result is "-i video -i audio -map 0:v:0 -map 1:a:0 -dn -sn -c:v
    /// copy -c:a copy -movflags +faststart -f mp4 output".
    /// </summary>
    private static List<string> BuildArgs(List<string> inputs, int vIn, int aIn, string container,
                                          Attempt a, string? hw, string output)
    {
        var args = new List<string>();
        foreach (var i in inputs) { args.Add("-i"); args.Add(i); }

        bool audioOnly = container is "m4a" or "mp3";
        // "N:v:0" selects the first video stream of input N. Explicit maps stop ffmpeg from
        // choosing streams on its own.
        if (!audioOnly && vIn >= 0) { args.Add("-map"); args.Add($"{vIn}:v:0"); }
        if (aIn >= 0) { args.Add("-map"); args.Add($"{aIn}:a:0"); }
        // Drop data and subtitle streams; keep only what the output needs.
        args.Add("-dn"); args.Add("-sn");

        if (!audioOnly)
        {
            if (a.CopyVideo) { args.Add("-c:v"); args.Add("copy"); }
            else args.AddRange(Ffmpeg.VideoEncoderArgs(hw));
        }
        else args.Add("-vn");

        // With no audio input selected, no audio codec options are added.
        if (aIn >= 0)
        {
            if (a.CopyAudio) { args.Add("-c:a"); args.Add("copy"); }
            else if (container == "mp3") { args.AddRange(["-c:a", "libmp3lame", "-q:a", "2"]); }
            else args.AddRange(["-c:a", "aac", "-b:a", "192k"]);
        }

        switch (container)
        {
            case "ts": args.AddRange(["-f", "mpegts"]); break;
            case "mp3": args.AddRange(["-f", "mp3"]); break;
            // M4A output also takes this branch and is written by the mp4 muxer. +faststart moves
            // the index to the front so playback can start before the whole file is read.
            default: args.AddRange(["-movflags", "+faststart", "-f", "mp4"]); break;
        }
        args.Add(output);
        return args;
    }

    /// <summary>
    /// Never call a truncated or broken output a success: the file must exist, carry the
    /// expected streams and have a duration close to the source's.
    /// </summary>
    private static async Task VerifyAsync(string path, bool expectVideo, bool expectAudio,
                                          double? expectedDuration, CancellationToken ct)
    {
        var fi = new FileInfo(path);
        // Checking for an empty file first avoids probing a file that is missing or has no
        // content.
        if (!fi.Exists || fi.Length == 0)
            throw new InvalidOperationException("The output file is empty.");
        var info = await Ffmpeg.ProbeAsync(path, ct).ConfigureAwait(false);
        if (expectVideo && info.Video is null)
            throw new InvalidOperationException("The output file has no video stream.");
        if (expectAudio && info.Audio is null)
            throw new InvalidOperationException("The output file has no audio stream.");
        // The pattern "is not > 0" also rejects a null duration.
        if (info.Duration is not > 0)
            throw new InvalidOperationException("The output file has no playable duration.");
        // The allowed difference is the larger of 2 seconds and 3 % of the expected length. A 60 s
        // source tolerates 2 s, and a 600 s source tolerates 18 s.
        if (expectedDuration is > 0 &&
            Math.Abs((info.Duration ?? 0) - expectedDuration.Value) > Math.Max(2, expectedDuration.Value * 0.03))
            throw new InvalidOperationException(
                $"The output duration ({info.Duration:0.0}s) does not match the source ({expectedDuration:0.0}s).");
    }
}
