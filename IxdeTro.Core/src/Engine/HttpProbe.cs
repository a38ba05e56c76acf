using System.Net;
using IxdeTro.Core.Models;
using IxdeTro.Core.Util;

namespace IxdeTro.Core.Engine;

/// <summary>
/// Cheap pre-flight against a URL: a ranged GET (NOT a HEAD request, which some hosts
/// without a HEAD implementation answer with a hard error) reveals the filename, size,
/// range support and a final URL. Cookies / referer / authorization are replayed on the
/// ranged GET so it sees the same response a real download would.
/// </summary>
public sealed record ProbeResult(
    string FileName,
    long Size,                // -1 when unknown
    bool ResumeSupported,
    string? MimeType,
    string FinalUrl,
    bool IsWebPage,
    string? ETag = null,      // strong/weak validators for resume
    bool ETagIsWeak = false,
    string? LastModified = null,
    string Raw = "")          // the response as the download log describes it
{
    public long Length => Size;
    public bool SupportsRange => ResumeSupported;
    public string? ContentType => MimeType;
}

public static class HttpProbe
{
    /// <summary>Replays what the browser sent with the link: referrer, cookies and user agent.</summary>
    public static void ApplyHeaders(HttpRequestMessage req, string? referrer, string? cookies, string? userAgent)
    {
        if (Uri.TryCreate(referrer, UriKind.Absolute, out var r)) req.Headers.Referrer = r;
        if (!string.IsNullOrEmpty(cookies)) req.Headers.TryAddWithoutValidation("Cookie", cookies);
        if (!string.IsNullOrEmpty(userAgent)) req.Headers.TryAddWithoutValidation("User-Agent", userAgent);
    }

    public static async Task<ProbeResult> ProbeAsync(HttpClient http, string url, string? referrer, string? cookies,
        string? userAgent, CancellationToken ct)
    {
        using var req = new HttpRequestMessage(HttpMethod.Get, url) { Version = HttpVersion.Version11 };
        ApplyHeaders(req, referrer, cookies, userAgent);
        // A one-byte range asks for almost no body, and a 206 reply tells us the server honours
        // ranges, which resume needs.
        req.Headers.Range = new System.Net.Http.Headers.RangeHeaderValue(0, 0);

        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // Linked to the caller's token, so a 20 s ceiling is added without losing the caller's own
        // cancellation.
        timeout.CancelAfter(TimeSpan.FromSeconds(20));

        // Only headers are awaited, so the body is never buffered.
        using var resp = await http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, timeout.Token)
            .ConfigureAwait(false);
        // A 416 is still accepted, because its Content-Range can carry the total size.
        if (!resp.IsSuccessStatusCode && resp.StatusCode != HttpStatusCode.RequestedRangeNotSatisfiable)
            throw new DownloadException($"The server returned HTTP {(int)resp.StatusCode} {resp.ReasonPhrase}.",
                retryable: false, statusCode: (int)resp.StatusCode);

        // 206 + Content-Range carries the real total size; plain 200 -> Content-Length.
        long size = -1;
        bool ranged = false;
        var crange = resp.Content.Headers.ContentRange;
        // Resume counts as supported only for a 206 with a known total. "bytes 0-0/5000" gives
        // size 5000.
        if (resp.StatusCode == HttpStatusCode.PartialContent && crange?.Length is { } len)
        {
            size = len;
            ranged = true;
        }
        else if (resp.StatusCode == HttpStatusCode.OK)
        {
            // A 200 means the range was ignored, so resume stays false.
            size = resp.Content.Headers.ContentLength ?? -1;
        }
        else if (resp.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable && crange?.Length is { } rnsLen)
        {
            size = rnsLen; // "bytes */TOTAL" gave us the total even on a bad range
        }

        var mime = resp.Content.Headers.ContentType?.MediaType;
        var disposition = resp.Content.Headers.ContentDisposition;
        var name = FileNames.Sanitize(disposition?.FileNameStar ?? disposition?.FileName?.Trim('"') ?? FileNames.FromUrl(url));
        // HTML served with Content-Disposition is treated as a file, not a web page.
        bool isWeb = mime is "text/html" or "application/xhtml+xml"
                     && resp.Content.Headers.ContentDisposition == null;

        // Report the URL AFTER redirects so the item's host matches where the file actually lives.
        string finalUrl = resp.RequestMessage?.RequestUri?.ToString() ?? url;

        var etag = resp.Headers.ETag;
        return new ProbeResult(name, size, ranged, mime, finalUrl, isWeb,
            ETag: etag?.Tag, ETagIsWeak: etag?.IsWeak ?? false,
            LastModified: resp.Content.Headers.LastModified?.ToString("R"), Raw: DownloadLog.Describe(resp));
    }
}
