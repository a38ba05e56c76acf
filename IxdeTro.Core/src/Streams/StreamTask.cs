using IxdeTro.Core.Engine;
using IxdeTro.Core.Models;
using IxdeTro.Core.Util;

namespace IxdeTro.Core.Streams;

/// <summary>
/// An HLS stream download: reads the chosen variant's media playlist (and its separate audio
/// playlist), fetches every part into the work folder over several connections, then joins them
/// into one file. Parts already on disk are kept, so a paused stream resumes where it stopped.
/// </summary>
public sealed class StreamTask
{
    private const int BufferSize = 64 * 1024;
    private const int MaxRetries = 6;

    private readonly DownloadItem _item;
    private readonly HttpClient _http;
    private readonly SpeedLimiter _limiter;
    private readonly AppSettings _settings;

    public StreamTask(DownloadItem item, HttpClient http, SpeedLimiter limiter, AppSettings settings)
    {
        _item = item;
        _http = http;
        _limiter = limiter;
        _settings = settings;
    }

    public async Task RunAsync(CancellationToken ct)
    {
        _item.Status = DownloadStatus.Connecting;
        Directory.CreateDirectory(_item.WorkDir);
        // The playlists are read again on every run: the parts' addresses aren't saved with the item.
        var tracks = new List<HlsMediaPlaylist> { await ReadAsync(_item.VideoPlaylist ?? _item.Url, ct).ConfigureAwait(false) };
        if (!string.IsNullOrEmpty(_item.AudioPlaylist))
            tracks.Add(await ReadAsync(_item.AudioPlaylist, ct).ConfigureAwait(false));

        var pending = PlanParts(tracks);
        DownloadLog.Write(_item.FileName, $"stream: {_item.Parts.Count} parts, {pending.Count} to fetch");
        _item.Status = DownloadStatus.Downloading;
        await FetchAllAsync(pending, ct).ConfigureAwait(false);
        _item.RecalcDownloaded();
        await FinishAsync(tracks, ct).ConfigureAwait(false);
    }

    private async Task<HlsMediaPlaylist> ReadAsync(string url, CancellationToken ct)
    {
        var media = await StreamProbe.GetMediaAsync(_http, url, _item.Referrer, _item.Cookies, _item.UserAgent, ct)
            .ConfigureAwait(false);
        return StreamProbe.ProblemOf(media) is string problem ? throw new IOException(problem) : media;
    }

    private string PathOf(StreamPart p) => Path.Combine(_item.WorkDir, $"{p.Track}-{(p.IsInit ? "init" : p.Index.ToString("00000"))}.part");

    /// <summary>
    /// Fills item.Parts from the playlists, keeping a part the last run finished when its file is still
    /// whole; returns the parts left to fetch with their addresses.
    /// </summary>
    private Queue<(StreamPart Part, string Url)> PlanParts(List<HlsMediaPlaylist> tracks)
    {
        var all = new List<(StreamPart Part, string Url)>();
        for (int t = 0; t < tracks.Count; t++)
        {
            if (tracks[t].InitUrl is string init)
                all.Add((new StreamPart { Track = t, Index = -1, IsInit = true }, init));
            all.AddRange(tracks[t].Segments.Select((url, i) => (new StreamPart { Track = t, Index = i + 1 }, url)));
        }
        lock (_item.SegLock)
        {
            foreach (var (p, _) in all)
            {
                var old = _item.Parts.FirstOrDefault(o => o.Track == p.Track && o.Index == p.Index && o.IsInit == p.IsInit);
                var file = new FileInfo(PathOf(p));
                if (old is { Done: true } && file.Exists && file.Length == old.Bytes)
                    (p.Done, p.Bytes) = (true, old.Bytes);
            }
            _item.Parts = all.Select(a => a.Part).ToList();
        }
        _item.RecalcDownloaded();
        return new Queue<(StreamPart, string)>(all.Where(a => !a.Part.Done));
    }

    /// <summary>Several connections take parts off one queue; the first failure stops them all.</summary>
    private async Task FetchAllAsync(Queue<(StreamPart Part, string Url)> pending, CancellationToken ct)
    {
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct);
        Exception? failure = null;
        async Task Worker()
        {
            try
            {
                while (true)
                {
                    (StreamPart Part, string Url) job;
                    lock (pending)
                        if (!pending.TryDequeue(out job)) return;
                    await FetchPartAsync(job.Part, job.Url, linked.Token).ConfigureAwait(false);
                }
            }
            catch (Exception ex)
            {
                // A pause cancels every worker; only a failure of this run's own making is kept.
                if (!linked.IsCancellationRequested) Interlocked.CompareExchange(ref failure, ex, null);
                linked.Cancel();
            }
        }
        int workers = Math.Min(Math.Max(1, _settings.Connections), pending.Count);
        await Task.WhenAll(Enumerable.Range(0, workers).Select(_ => Task.Run(Worker))).ConfigureAwait(false);
        ct.ThrowIfCancellationRequested();
        if (failure != null) throw failure;
    }

    private async Task FetchPartAsync(StreamPart part, string url, CancellationToken ct)
    {
        lock (_item.SegLock) part.Active = true;
        try
        {
            for (int attempt = 1; ; attempt++)
            {
                try
                {
                    await TransferAsync(part, url, ct).ConfigureAwait(false);
                    return;
                }
                catch (Exception ex) when (ex is HttpRequestException or IOException && attempt < MaxRetries && !ct.IsCancellationRequested)
                {
                    // tried again after a short pause, as DownloadTask does
                }
                await Task.Delay(Math.Min(800 * attempt, 8000), ct).ConfigureAwait(false);
            }
        }
        finally
        {
            lock (_item.SegLock) part.Active = false;
        }
    }

    /// <summary>One part, whole, into its own file; a part cut short starts again from its first byte.</summary>
    private async Task TransferAsync(StreamPart part, string url, CancellationToken ct)
    {
        using var req = new HttpRequestMessage(HttpMethod.Get, url);
        HttpProbe.ApplyHeaders(req, _item.Referrer, _item.Cookies, _item.UserAgent);
        using var resp = await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
        if (!resp.IsSuccessStatusCode)
            throw new HttpRequestException($"Server returned {(int)resp.StatusCode} {resp.ReasonPhrase}", null, resp.StatusCode);
        lock (_item.SegLock) part.Bytes = 0;
        await using (Stream source = await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false))
        await using (var dest = new FileStream(PathOf(part), FileMode.Create, FileAccess.Write, FileShare.Read, 0, true))
        {
            byte[] buffer = new byte[BufferSize];
            int read;
            while ((read = await source.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
            {
                await dest.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
                lock (_item.SegLock) part.Bytes += read;
                await _limiter.ConsumeAsync(read, ct).ConfigureAwait(false);
                await _item.ItemLimiter.ConsumeAsync(read, ct).ConfigureAwait(false);
            }
        }
        // Marked only once the file is closed, so a resume never trusts a half-written part.
        lock (_item.SegLock) part.Done = true;
    }

    /// <summary>
    /// Joins each track's parts byte for byte (MPEG-TS is made to be glued together, fMP4 fragments
    /// follow their init section), then lets ffmpeg put the audio track in and/or make it an .mp4.
    /// </summary>
    private async Task FinishAsync(List<HlsMediaPlaylist> tracks, CancellationToken ct)
    {
        var stem = Path.GetFileNameWithoutExtension(_item.FileName);
        if (string.IsNullOrWhiteSpace(stem)) stem = "video";
        var joined = new List<string>();
        for (int t = 0; t < tracks.Count; t++)
        {
            var path = Path.Combine(_item.WorkDir, $"track{t}.{tracks[t].Container}");
            await using (var dest = File.Create(path))
                foreach (var p in _item.SnapshotParts().Where(p => p.Track == t).OrderBy(p => p.Index))
                    await using (var src = File.OpenRead(PathOf(p)))
                        await src.CopyToAsync(dest, ct).ConfigureAwait(false);
            joined.Add(path);
        }

        var ext = tracks[0].Container;
        var ffmpeg = Ffmpeg.Find(_settings.FfmpegPath);
        string saved;
        if (ffmpeg != null && (joined.Count > 1 || (_settings.ConvertStreamsToMp4 && ext != "mp4")))
        {
            var outExt = _settings.ConvertStreamsToMp4 ? "mp4" : ext;
            var output = Path.Combine(_item.WorkDir, "joined." + outExt);
            var args = new List<string> { "-y", "-loglevel", "error", "-i", joined[0] };
            if (joined.Count > 1) args.AddRange(["-i", joined[1], "-map", "0:v:0", "-map", "1:a:0"]);
            args.AddRange(["-c", "copy"]);
            if (outExt == "mp4") args.AddRange(["-movflags", "+faststart"]);
            args.Add(output);
            await Ffmpeg.RunAsync(ffmpeg, args, ct, "ffmpeg couldn't join the stream").ConfigureAwait(false);
            saved = MoveOut(output, stem + "." + outExt);
        }
        else
        {
            saved = MoveOut(joined[0], stem + "." + ext);
            if (joined.Count > 1)
            {
                MoveOut(joined[1], stem + ".audio." + tracks[1].Container);
                _item.Note = "This stream keeps picture and sound apart; without ffmpeg they're saved as two files. Install ffmpeg in Settings → Video to get one video with sound.";
            }
        }

        var work = _item.WorkDir;
        _item.FileName = Path.GetFileName(saved);
        try { Directory.Delete(work, recursive: true); } catch { /* an empty folder left behind is harmless */ }
        var real = new FileInfo(saved).Length;
        _item.TotalBytes = real;
        _item.DownloadedBytes = real;
    }

    private string MoveOut(string source, string desiredName)
    {
        var name = FileNames.Unique(_item.Folder, FileNames.Sanitize(desiredName), File.Exists);
        var dest = Path.Combine(_item.Folder, name);
        File.Move(source, dest);
        return dest;
    }
}
