using System.Net;
using System.Net.Http.Headers;
using IxdeTro.Core.Engine;
using IxdeTro.Core.Util;

namespace IxdeTro.Core.Streams;

internal sealed partial class CapturedTask
{
    /// <summary>
    /// Fetches one track slice by slice, appending to its file: what is already on disk is kept, so
    /// a paused download goes on where it stopped.
    /// </summary>
    private async Task FetchAsync(Track track, List<Track> tracks, CancellationToken ct)
    {
        var buffer = new byte[81920];
        // No write buffer, so the file's length on disk is always what has arrived.
        await using var file = new FileStream(track.Path, FileMode.Append, FileAccess.Write, FileShare.Read, 0, true);
        while (file.Length < track.Length)
        {
            var from = file.Length;
            var to = Math.Min(from + Chunk, track.Length) - 1;
            var queryRange = _queryRange;
            using var req = new HttpRequestMessage(HttpMethod.Get, queryRange ? WithRangeParam(track.Url, from, to) : track.Url);
            HttpProbe.ApplyHeaders(req, _item.Referrer, null, _userAgent);
            if (!queryRange) req.Headers.Range = new RangeHeaderValue(from, to);
            using var resp = await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
            if (resp.StatusCode is HttpStatusCode.Forbidden or HttpStatusCode.Gone)
                throw new DownloadException(_builtIn
                    ? Site + " stopped the link to this video (links expire). Resume to get a new one."
                    : Site + " stopped the link to this video (links expire). Play it again in the browser and retry.",
                    retryable: false, statusCode: (int)resp.StatusCode);
            if (!resp.IsSuccessStatusCode)
                throw new DownloadException($"The server returned HTTP {(int)resp.StatusCode} {resp.ReasonPhrase}.",
                    retryable: true, statusCode: (int)resp.StatusCode);

            long want = to - from + 1;
            // A whole file in answer to a slice: the site only cuts slices through the range=
            // parameter, which every track then uses.
            if (resp.StatusCode == HttpStatusCode.OK && resp.Content.Headers.ContentLength is long len && len != want)
            {
                DownloadLog.Write(_item.FileName, $"asked for bytes {from}-{to}, got: {DownloadLog.Describe(resp)}");
                if (queryRange) throw new IOException(Site + " won't send this video in pieces.");
                _queryRange = true;
                continue;
            }

            await using var body = await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
            int read;
            while (want > 0 && (read = await body.ReadAsync(buffer.AsMemory(0, (int)Math.Min(buffer.Length, want)), ct).ConfigureAwait(false)) > 0)
            {
                await _limiter.ConsumeAsync(read, ct).ConfigureAwait(false);
                await _item.ItemLimiter.ConsumeAsync(read, ct).ConfigureAwait(false);
                await file.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
                want -= read;
                // Both tracks report through one clock, at most five times a second.
                var now = Environment.TickCount64;
                var last = Interlocked.Read(ref _lastReport);
                if (now - last >= 200 && Interlocked.CompareExchange(ref _lastReport, now, last) == last)
                    UpdateProgress(tracks);
            }
            if (file.Length == from)
                throw new IOException(Site + " stopped sending the video.");
        }
        UpdateProgress(tracks);
    }
}
