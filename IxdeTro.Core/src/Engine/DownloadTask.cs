using System.IO;
using System.Net;
using IxdeTro.Core.Models;
using IxdeTro.Core.Util;

namespace IxdeTro.Core.Engine;

/// <summary>
/// One download: probes the file, splits it into parts when the server allows it,
/// and downloads the parts in parallel.
/// </summary>
internal sealed class DownloadTask
{
    private const long MinSplitBytes = 1_048_576; // never split smaller than this
    private const int BufferSize = 64 * 1024;
    private const int MaxRetries = 6;

    private readonly DownloadItem _item;
    private readonly HttpClient _http;
    private readonly SpeedLimiter _limiter;
    private volatile int _maxConnections;

    private sealed class RangeTroubleException : IOException
    {
        public RangeTroubleException(string message) : base(message) { }
    }

    // set once the download has been started again in one piece
    private bool _singleTried;

    private long _expected = -1; // the size the browser reported when the download was asked for

    public DownloadTask(DownloadItem item, HttpClient http, SpeedLimiter limiter, int maxConnections)
    {
        _item = item;
        _http = http;
        _limiter = limiter;
        // At least one connection is always used.
        _maxConnections = Math.Max(1, maxConnections);
    }

    public async Task RunAsync(CancellationToken ct)
    {
        _item.Status = DownloadStatus.Connecting;
        Directory.CreateDirectory(_item.Folder);
        await PrepareAsync(ct).ConfigureAwait(false);
        // A file of zero bytes has no segments to fetch, so it goes straight to Finish.
        if (_item.TotalBytes == 0)
        {
            Finish();
            return;
        }
        while (true)
        {
            // The one-piece fallback is taken at most once. After that, or once cancelled, range
            // trouble propagates to the caller.
            try { await DownloadPartsAsync(ct).ConfigureAwait(false); }
            catch (RangeTroubleException ex) when (!_singleTried && !ct.IsCancellationRequested)
            {
                Log("ranges unreliable (" + ex.Message + "): downloading again in one piece");
                RestartInOnePiece();
                continue;
            }
            string? problem = CheckResult();
            if (problem == null) break;
            Log("check failed: " + problem);
            // Give up when a one-piece download has already failed the check, or when the download
            // was a single unranged part from the start, because restarting would repeat the same
            // request.
            if (_singleTried || (!_item.SupportsRange && _item.Segments.Count <= 1))
                throw new IOException("The download came out damaged: " + problem + ". The server may be sending IxdeTro something different from what it sends the browser; download this file in the browser (switch IxdeTro off in the extension first).");
            Log("downloading again in one piece, the way a browser does");
            RestartInOnePiece();
        }
        Finish();
    }

    private void Log(string text) => DownloadLog.Write(_item.FileName, text);

    private void RestartInOnePiece()
    {
        _singleTried = true;
        _maxConnections = 1;
        lock (_item.SegLock)
        {
            _item.SupportsRange = false;
            _item.Segments.Clear();
            // An End of -1 marks an open-ended part of unknown size.
            _item.Segments.Add(new Segment { Start = 0, End = _item.TotalBytes > 0 ? _item.TotalBytes - 1 : -1 });
        }
        // FileMode.Create truncates the file, so bytes from the ranged attempt are discarded
        // before the one-piece download starts writing at offset 0.
        using (var fs = new FileStream(_item.PartPath, FileMode.Create, FileAccess.Write, FileShare.ReadWrite))
            if (_item.TotalBytes > 0)
                fs.SetLength(_item.TotalBytes);
        _item.RecalcDownloaded();
    }

    /// <summary>What is wrong with a download that has just come through, or null if nothing is.</summary>
    private string? CheckResult()
    {
        long got;
        lock (_item.SegLock)
            got = _item.Segments.Sum(s => s.Downloaded);
        if (_expected > 0 && got < _expected)
            return $"it stopped early ({Format.Bytes(got)} of {Format.Bytes(_expected)})";
        try
        {
            return File.Exists(_item.PartPath) ? FileCheck.Problem(_item.PartPath, _item.FileName) : null;
        }
        catch (IOException)
        {
            // the part is already gone, the whole download was stopped; there is nothing to misjudge
            return null;
        }
    }

    private async Task DownloadPartsAsync(CancellationToken ct)
    {
        _item.Status = DownloadStatus.Downloading;
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct);
        var workers = new List<Task>();
        Exception? failure = null;
        StartMoreWorkers(workers, linked.Token);
        while (workers.Count > 0)
        {
            Task done = await Task.WhenAny(workers).ConfigureAwait(false);
            workers.Remove(done);
            if (done.IsFaulted || done.IsCanceled)
            {
                // Only the first real failure is kept. Faults that follow a user cancel are not
                // reported as failures.
                if (done.IsFaulted && failure == null && !ct.IsCancellationRequested)
                    failure = done.Exception!.GetBaseException();
                // One failed part cancels all the others through the linked token, while the loop
                // keeps draining the tasks that are still running.
                linked.Cancel(); // stop the other parts
            }
            else if (!linked.IsCancellationRequested)
            {
                // A finished part frees a connection, which can then take a waiting part or half
                // of a large one.
                StartMoreWorkers(workers, linked.Token);
            }
        }
        // A user cancel takes precedence over any part failure.
        ct.ThrowIfCancellationRequested();
        if (failure != null) throw failure;
        lock (_item.SegLock)
            if (!_item.Segments.All(s => s.IsComplete))
                throw new IOException("Download ended before all parts were received.");
    }

    /// <summary>Ask the server about the file and split it into parts.</summary>
    private async Task PrepareAsync(CancellationToken ct)
    {
        lock (_item.SegLock)
            if (_item.Segments.Count > 0 && File.Exists(_item.PartPath))
            {
                // resuming: parts with ranges carry on where they were, a download
                // without ranges starts again from zero in one piece
                if (_item.SupportsRange)
                    return;
                var first = _item.Segments[0];
                _item.Segments.Clear();
                _item.Segments.Add(new Segment { Start = 0, End = first.End });
                // Without ranges the server can only resend from byte 0, so earlier bytes are
                // dropped and the file is emptied.
                using (new FileStream(_item.PartPath, FileMode.Create)) { }
                return;
            }

        long browserSize = _item.TotalBytes; // what the browser said when the download was asked
        ProbeResult probe = await HttpProbe.ProbeAsync(_http, _item.Url, _item.Referrer, _item.Cookies, _item.UserAgent, ct)
            .ConfigureAwait(false);
        Log("probe: " + probe.Raw);
        // The browser's size is only kept as the expected size when the probe reports none.
        // CheckResult uses it to detect a download that stopped early.
        if (probe.Length <= 0 && browserSize > 0) _expected = browserSize;
        _item.TotalBytes = probe.Length;
        _item.SupportsRange = probe.SupportsRange;
        var seg = new List<Segment>();
        if (probe.SupportsRange && probe.Length > 0)
        {
            // One part per whole MiB, but never more parts than connections and never fewer than
            // one. For example, a 10 MiB file with 8 connections gives 8 parts of 1,310,720 bytes
            // each, and the last part also takes any remainder from the division.
            int partCount = (int)Math.Clamp(probe.Length / MinSplitBytes, 1L, _maxConnections);
            long size = probe.Length / partCount;
            for (int i = 0; i < partCount; i++)
            {
                long start = i * size;
                long end = i == partCount - 1 ? probe.Length - 1 : start + size - 1;
                seg.Add(new Segment { Start = start, End = end });
            }
        }
        else if (probe.Length != 0)
        {
            seg.Add(new Segment { Start = 0, End = probe.Length > 0 ? probe.Length - 1 : -1 });
        }
        lock (_item.SegLock)
        {
            _item.Segments.Clear();
            _item.Segments.AddRange(seg);
        }
        // grow the file to its final size so parts can be written independently
        using var fs = new FileStream(_item.PartPath, FileMode.Create, FileAccess.Write, FileShare.ReadWrite);
        if (probe.Length > 0) fs.SetLength(probe.Length);
    }

    private void StartMoreWorkers(List<Task> workers, CancellationToken ct)
    {
        lock (_item.SegLock)
        {
            // The counting and claiming of parts happens under SegLock, so a segment is never
            // marked Active twice.
            while (_item.Segments.Count(s => s.Active) < _maxConnections)
            {
                Segment? seg = _item.Segments.FirstOrDefault(s => !s.Active && !s.IsComplete);
                if (seg == null && _item.SupportsRange)
                    seg = SplitLargest();
                if (seg == null) return;
                seg.Active = true;
                // The part lets its connection go when its worker ends, so a finished part frees it
                // and a paused part can be taken up again on resume.
                workers.Add(Task.Run(async () => { try { await RunSegmentAsync(seg, ct).ConfigureAwait(false); } finally { lock (_item.SegLock) seg.Active = false; } }));
            }
        }
    }

    /// <summary>Find the part with the most left over and split its unfinished rest in two.</summary>
    private Segment? SplitLargest()
    {
        // Only active parts with a known end and at least 2 MiB left are split, so each half keeps
        // at least the 1 MiB minimum.
        Segment? biggest = _item.Segments
            .Where(s => s.Active && s.End >= 0 && s.Remaining >= 2 * MinSplitBytes)
            .OrderByDescending(s => s.Remaining)
            .FirstOrDefault();
        if (biggest == null) return null;
        // Splits what is left, not the whole range. For example, Position 1,000,000 with 4,000,000
        // remaining gives a mid of 3,000,000. The first part keeps the bytes up to 2,999,999 and
        // the new part starts at 3,000,000.
        long mid = biggest.Position + biggest.Remaining / 2;
        var second = new Segment { Start = mid, End = biggest.End };
        // This shortens a part that a worker is still writing. The worker rereads End under
        // SegLock on every read, so it stops at the new boundary.
        biggest.End = mid - 1;
        _item.Segments.Insert(_item.Segments.IndexOf(biggest) + 1, second);
        return second;
    }

    /// <summary>Download one part, staying within its own range.</summary>
    private async Task RunSegmentAsync(Segment seg, CancellationToken ct)
    {
        for (int attempt = 1; ; attempt++)
        {
            long pos;
            long end;
            lock (_item.SegLock)
            {
                if (seg.IsComplete) return;
                // Without ranges the server sends from byte 0 again, so a retry starts the part over.
                if (!_item.SupportsRange) seg.Downloaded = 0;
                pos = seg.Position;
                end = seg.End;
            }
            try
            {
                bool wrote = await TransferAsync(seg, pos, end, ct).ConfigureAwait(false);
                if (wrote)
                {
                    // A part of unknown size ends where the server stops sending. A part with a
                    // known end that stopped early is taken up again by a fresh worker.
                    lock (_item.SegLock)
                        if (seg.End < 0) seg.End = seg.Position - 1;
                    return;
                }
                if (attempt >= MaxRetries && !seg.IsComplete)
                    throw new IOException("The server keeps sending nothing for part of the file.");
            }
            // A connection lost while the body arrives is tried again too; range trouble goes to
            // the caller, which restarts the download in one piece.
            catch (Exception ex) when (ex is HttpRequestException or IOException and not RangeTroubleException
                                       && attempt < MaxRetries && !ct.IsCancellationRequested)
            {
                // tried again after a short pause
            }
            // The wait grows by 800 ms per attempt and is capped at 8 s, so attempt 10 and later
            // wait 8000 ms. A transfer that wrote nothing also waits here before trying again.
            await Task.Delay(Math.Min(800 * attempt, 8000), ct).ConfigureAwait(false);
        }
    }

    /// <summary>Stream one part to disk. Returns whether anything was written.</summary>
    private async Task<bool> TransferAsync(Segment seg, long pos, long end, CancellationToken ct)
    {
        using var req = new HttpRequestMessage(HttpMethod.Get, _item.Url);
        HttpProbe.ApplyHeaders(req, _item.Referrer, _item.Cookies, _item.UserAgent);
        if (_item.SupportsRange)
            req.Headers.Range = new System.Net.Http.Headers.RangeHeaderValue(pos, end < 0 ? null : end);
        using var resp = await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
        if (!resp.IsSuccessStatusCode)
            throw new HttpRequestException($"Server returned {(int)resp.StatusCode} {resp.ReasonPhrase}", null, resp.StatusCode);

        if (_item.SupportsRange)
        {
            // A part request must come back as a 206 that starts at the byte asked for;
            // anything else would be written at the wrong place in the file.
            if (resp.StatusCode != HttpStatusCode.PartialContent)
            {
                Log($"asked for bytes {pos}-{end}, got: {DownloadLog.Describe(resp)}");
                throw new RangeTroubleException("the server sent the whole file instead of the part asked for");
            }
            var cr = resp.Content.Headers.ContentRange;
            // If the body starts at another byte, it would land at the wrong offset. The caller
            // then retries the whole download in one piece.
            if (cr?.From is long from && from != pos)
            {
                Log($"asked for bytes {pos}-{end}, got: {DownloadLog.Describe(resp)}");
                throw new RangeTroubleException($"asked for byte {pos}, the server sent from byte {from}");
            }
            // A different total in Content-Range means the file on the server is not the one that
            // was sized, so the parts cannot be joined.
            if (cr?.Length is long total && _item.TotalBytes > 0 && total != _item.TotalBytes)
                throw new IOException("The file changed on the server while downloading. Start the download again.");
        }

        await using Stream source = await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        // FileShare.ReadWrite lets several parts write the same file at once, and each part seeks
        // to its own offset.
        await using var dest = new FileStream(_item.PartPath, FileMode.Open, FileAccess.Write, FileShare.ReadWrite, 0, true);
        dest.Seek(pos, SeekOrigin.Begin);
        byte[] buffer = new byte[BufferSize];
        bool wrote = false;
        while (true)
        {
            int read = await source.ReadAsync(buffer.AsMemory(0, buffer.Length), ct).ConfigureAwait(false);
            if (read == 0) break;
            // never write past where this part is meant to end: the last read of a
            // part can run a few bytes over, and those bytes already belong to the
            // next part
            lock (_item.SegLock)
            {
                if (seg.End >= 0)
                {
                    // This is read under the lock because SplitLargest may have moved End since
                    // this request was sent.
                    long wantedLeft = seg.End - seg.Position + 1;
                    if (wantedLeft <= 0) break;
                    if (read > wantedLeft) read = (int)wantedLeft;
                }
            }
            await dest.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
            wrote = true;
            bool complete;
            lock (_item.SegLock)
            {
                seg.Downloaded += read;
                complete = seg.IsComplete;
            }
            await _limiter.ConsumeAsync(read, ct).ConfigureAwait(false);
            await _item.ItemLimiter.ConsumeAsync(read, ct).ConfigureAwait(false);
            // Stop as soon as the range is filled, even if the server keeps sending.
            if (complete) break;
        }
        return wrote;
    }

    /// <summary>Put the finished file in its place and clean up.</summary>
    private void Finish()
    {
        // Make sure there is a file to move, even if nothing was ever written.
        if (!File.Exists(_item.PartPath))
            File.Create(_item.PartPath).Dispose();

        string target = FileNames.Unique(_item.Folder, _item.FileName, p => File.Exists(p));
        File.Move(_item.PartPath, Path.Combine(_item.Folder, target));
        _item.FileName = target;
        _item.RecalcDownloaded();
        // When the size was never known, what actually arrived becomes the total.
        if (_item.TotalBytes < 0) _item.TotalBytes = _item.DownloadedBytes;
    }
}
