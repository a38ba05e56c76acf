/*
 * Downloads one item by running yt-dlp as a child process and reading its tagged output lines for
 * progress, the final file path and the delivered height. RunAsync checks that yt-dlp can be
 * found, creates the target folder and work folder, and gets the command line from BuildArgs. Both
 * output streams feed the local Handle function, which shares one lock with the final readout.
 * After a zero exit code, Finish moves the result into the item's folder and sets its size,
 * quality and note; on cancellation the process tree is killed and the cancellation is rethrown.
 */
using System.Diagnostics;
using System.Text;
using IxdeTro.Core.Engine;
using IxdeTro.Core.Models;
using IxdeTro.Core.Util;

namespace IxdeTro.Core.Streams;

/// <summary>
/// Runs yt-dlp as a normal download, reporting its progress straight into the item.
/// </summary>
internal sealed class SiteTask
{
    /// <summary>
    /// These prefixes are passed to yt-dlp through --progress-template and --print, so Handle can
    /// tell its own tagged lines apart from ordinary output.
    /// </summary>
    const string ProgressTag = "IXDETRO|";
    const string FileTag = "FLUXFILE|";
    const string InfoTag = "FLUXINFO|";

    readonly DownloadItem _item;
    readonly AppSettings _settings;

    public SiteTask(DownloadItem item, AppSettings settings)
    {
        _item = item;
        _settings = settings;
    }

    public async Task RunAsync(CancellationToken ct)
    {
        _item.Status = DownloadStatus.Connecting;

        var exe = YtDlp.Find(_settings.YtDlpPath)
                  ?? throw new InvalidOperationException("This video needs the free yt-dlp helper. Put yt-dlp.exe next to IxdeTro.exe, or choose it in Settings → Video.");
        var ffmpeg = Ffmpeg.Find(_settings.FfmpegPath);

        Directory.CreateDirectory(_item.Folder);

        var work = _item.WorkDir;
        Directory.CreateDirectory(work);
        
        var args = BuildArgs(exe, work, ffmpeg);
        var startInfo = YtDlp.NewStartInfo(exe, args);
        YtDlp.Log($"\n=== {DateTime.Now:yyyy-MM-dd HH:mm:ss} download \"{_item.FileName}\"\n{exe} {YtDlp.Describe(args)}");

        var output = new StringBuilder();

        using var proc = new Process { StartInfo = startInfo };

        // Progress is kept per reported filename because a separate video and audio download
        // reports each file on its own; for example, video 80/100 and audio 20/40 show as 100 of
        // 140 bytes.
        var progress = new Dictionary<string, (long Done, long Total)>();
        string? finalFile = null;
        var gotHeight = 0;
        var errors = new List<string>();
        // Output and error events can run on different threads, so gate guards progress, output
        // and errors.
        var gate = new object();

        void Handle(string? line)
        {
            if (line is null)
            {
                return;
            }

            // The progress tag is searched anywhere in the line, while the file and info tags
            // below must start it.
            var at = line.IndexOf(ProgressTag, StringComparison.Ordinal);
            if (at >= 0)
            {
                var parts = line[(at + ProgressTag.Length)..].Split('|');
                if (parts.Length < 4)
                {
                    return;
                }

                var done = YtDlp.ParseLong(parts[1]);
                var total = YtDlp.ParseLong(parts[2]);
                // Falls back to the estimated size when the exact total is missing or zero.
                if (total <= 0)
                {
                    total = YtDlp.ParseLong(parts[3]);
                }

                lock (gate)
                {
                    // Done is kept at zero or more and total at least done, so a low estimate
                    // never shows more than complete; done 150 with total 120 is stored as (150,
                    // 150).
                    progress[parts[0]] = (Math.Max(0, done), Math.Max(total, done));
                    _item.DownloadedBytes = progress.Values.Sum(p => p.Done);
                    var sum = progress.Values.Sum(p => p.Total);
                    // TotalBytes changes only once some positive total is known, so an unknown
                    // size doesn't overwrite the earlier value with zero.
                    if (sum > 0)
                    {
                        _item.TotalBytes = sum;
                    }
                }

                if (_item.Status != DownloadStatus.Downloading)
                {
                    _item.Status = DownloadStatus.Downloading;
                }
                return;
            }

            if (line.StartsWith(FileTag, StringComparison.Ordinal))
            {
                finalFile = line[FileTag.Length..].Trim();
                return;
            }

            if (line.StartsWith(InfoTag, StringComparison.Ordinal))
            {
                // Only the height before the first '|' is read; a non-numeric height leaves
                // gotHeight at 0, because TryParse sets it to 0 on failure.
                int.TryParse(line[InfoTag.Length..].Split('|')[0], out gotHeight);
                return;
            }

            // Untagged lines are kept for the log, and lines starting with "ERROR:" are also
            // collected for the failure message.
            lock (gate)
            {
                output.AppendLine(line);
                if (line.StartsWith("ERROR:", StringComparison.Ordinal))
                {
                    errors.Add(line);
                }
            }
        }

        proc.OutputDataReceived += (_, e) => Handle(e.Data);
        proc.ErrorDataReceived += (_, e) => Handle(e.Data);

        if (!proc.Start())
        {
            throw new IOException("Couldn't start yt-dlp.");
        }

        proc.BeginOutputReadLine();
        proc.BeginErrorReadLine();

        try
        {
            await proc.WaitForExitAsync(ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // The whole tree is killed so child processes stop with yt-dlp; a failed kill is
            // ignored so the cancellation itself still propagates.
            try { proc.Kill(entireProcessTree: true); } catch { }
            throw;
        }

        // Wait for the error output too, so every line is counted before judging the result.
        proc.WaitForExit();

        string all;

        lock (gate)
        {
            all = output.ToString();
        }

        YtDlp.Log(all.Trim() + "\n(exit code " + proc.ExitCode + ")");

        if (proc.ExitCode != 0)
        {
            string? detail;

            lock (gate)
            {
                // An explanation drawn from the full output wins, then the cleaned ERROR lines,
                // and last a generic message that points to the log.
                detail = YtDlp.ExplainWarnings(all) ?? YtDlp.CleanError(string.Join("\n", errors));
            }

            throw new InvalidOperationException(detail
                ?? $"yt-dlp stopped with exit code {proc.ExitCode}. Details: {YtDlp.LogPath}");
        }

        // Reached only after a zero exit code.
        Finish(work, finalFile, ffmpeg is not null, gotHeight);
    }

    List<string> BuildArgs(string exe, string work, string? ffmpeg)
    {
        // With MaxHeight 720 this gives "[height<=720]"; with 0 there is no cap.
        var caps = _item.MaxHeight > 0 ? $"[height<={_item.MaxHeight}]" : "";

        // Audio-only takes the best audio, else the best file. With ffmpeg, separate video and
        // audio streams can be merged, trying the capped height first and then any height. Without
        // ffmpeg, only single-file formats are allowed, capped first and then uncapped.
        var format = _item.AudioOnly
            ? "ba/b"
            : ffmpeg is not null
                ? $"bv*{caps}+ba/b{caps}/bv*+ba/b"
                : "b" + caps + "/b";

        // Connections are clamped to 1..16. The fixed name media.<ext> in the work folder is what
        // Finish searches when no printed path exists.
        var args = new List<string>
        {
            "--newline","--no-colors","--no-playlist",
            "--continue","--progress",
            "-f", format,
            "-N", Math.Clamp(_settings.Connections, 1, 16).ToString(),
            "-o", Path.Combine(work, "media.%(ext)s"),

            "--progress-template", "download:" + ProgressTag
                + "%(progress.filename)s|%(progress.downloaded_bytes)s|%(progress.total_bytes)s|%(progress.total_bytes_estimate)s",

            "--print", "after_move:" + FileTag + "%(filepath)s",
            "--print", "after_move:" + InfoTag + "%(height)s|%(format_id)s",
        };

        if (ffmpeg is not null)
        {
            args.AddRange(["--ffmpeg-location", ffmpeg]);

            if (!_item.AudioOnly)
            {
                args.AddRange(["--merge-output-format", "mp4"]);
                if (_settings.ConvertStreamsToMp4)
                {
                    args.AddRange(["--remux-video", "mp4"]);
                }
            }
        }

        // Takes the smaller of the global and per-item limits, ignoring zeros: 500 and 0 give 500,
        // 500 and 200 give 200, and 0 and 0 add no limit.
        var limit = new[] { _settings.SpeedLimitKBps, _item.ItemSpeedLimitKBps }.Where(v => v > 0).DefaultIfEmpty(0).Min();
        if (limit > 0)
        {
            args.AddRange(["--limit-rate", $"{limit}K"]);
        }

        args.AddRange(YtDlp.RuntimeArgs(exe));
        args.AddRange(YtDlp.HeaderArgs(_item.Referrer, _item.Cookies, _item.UserAgent, _item.Url));
        // The URL goes last, after every option.
        args.Add(_item.Url);

        return args;
    }

    void Finish(string work, string? reported, bool hadFfmpeg, int gotHeight)
    {
        string? file = null;

        // If the printed path is missing or gone, the largest file in the work folder is used,
        // skipping partial and fragment files.
        if (reported is null || !File.Exists(reported))
        {
            file = Directory.EnumerateFiles(work)
                .Where(f => !f.EndsWith(".part") && !f.EndsWith(".ytdl") && !f.Contains(".part-Frag"))
                .OrderByDescending(f => new FileInfo(f).Length)
                .FirstOrDefault()
                ?? throw new IOException("yt-dlp finished but no video file was found.");
        }
        else
        {
            file = reported;
        }

        // The name comes from the item's own file name with the real file's extension, or "video"
        // when that name is blank.
        var title = Path.GetFileNameWithoutExtension(_item.FileName);
        if (string.IsNullOrWhiteSpace(title))
        {
            title = "video";
        }

        // Rename into place before tidying up, so an error below can't strand a completed download.
        var saveName = FileNames.Unique(_item.Folder, FileNames.Sanitize(title + Path.GetExtension(file)), File.Exists);
        var saved = Path.Combine(_item.Folder, saveName);
        File.Move(file, saved);

        // A failed cleanup is ignored, because the finished file has already been moved out.
        try { Directory.Delete(work, recursive: true); } catch { }

        _item.FileName = saveName;
        // Both sizes are set from the saved file, so the item shows as fully downloaded.
        var savedSize = new FileInfo(saved).Length;
        _item.TotalBytes = savedSize;
        _item.DownloadedBytes = savedSize;

        if (_item.AudioOnly)
        {
            return;
        }

        if (gotHeight > 0)
        {
            _item.QualityLabel = $"{gotHeight}p";
        }

        // Example: a 1080p cap with 360p delivered and no ffmpeg gives the install-ffmpeg note,
        // while with ffmpeg it blames the site. Without a shortfall, a height of 480 or less
        // without ffmpeg still gets an HD hint.
        if (_item.MaxHeight > 0 && gotHeight > 0 && gotHeight < _item.MaxHeight)
        {
            _item.Note = hadFfmpeg
                ? $"You picked {_item.MaxHeight}p but the site only delivered {gotHeight}p this time. Details are in the yt-dlp log (Settings → Video)."
                : $"Saved {gotHeight}p instead of {_item.MaxHeight}p: higher qualities need ffmpeg to join video and sound. Install it in Settings → Video, then download again.";
        }
        else if (!hadFfmpeg && gotHeight > 0 && gotHeight <= 480)
        {
            _item.Note = $"Saved {gotHeight}p. For HD, install ffmpeg in Settings → Video (YouTube keeps HD video and sound separate).";
        }
    }
}
