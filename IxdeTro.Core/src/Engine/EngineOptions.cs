namespace IxdeTro.Core.Engine;

/// <summary>
/// Per-job knobs the GUI picks in its Options dialog, plus the engine defaults.
/// </summary>
public sealed class EngineOptions
{
    /// <summary>1 = a single plain stream. >1 = segmented parallel.</summary>
    public int MaxConnections { get; set; } = 8;

    /// <summary>Retry attempts per failed HTTP operation.</summary>
    public int MaxRetries { get; set; } = 10;

    /// <summary>Parallelism is only used when the file is at least this big.</summary>
    public long MinSegmentSize { get; set; } = 1048576;

    /// <summary>Read/connect timeouts. A stalled stream surfaces as a retryable error.</summary>
    public TimeSpan ReadTimeout { get; set; } = TimeSpan.FromSeconds(30);
    public TimeSpan ConnectTimeout { get; set; } = TimeSpan.FromSeconds(30);

    /// <summary>How often job state is flushed to the catalog mid-transfer.</summary>
    public TimeSpan CheckpointInterval { get; set; } = TimeSpan.FromSeconds(3);

    /// <summary>Delay before retry attempt n (1-based). Default: 1,2,4,...capped at 30s.</summary>
    public Func<int, TimeSpan> Backoff { get; set; } = attempt =>
        TimeSpan.FromSeconds(Math.Min(30, Math.Pow(2, Math.Min(attempt - 1, 5))));

    /// <summary>
    /// 64 KiB, that is 65,536 bytes.
    /// </summary>
    public int BufferSize { get; set; } = 64 * 1024;
}

/// <summary>
/// A failed transfer. Retryable means a transient condition (timeout, DNS, reset, 429/5xx); not
/// retryable is a permanent one (404, other 4xx, permission, disk full) that no number of retries fixes.
/// </summary>
public sealed class DownloadException : Exception
{
    public bool Retryable { get; }
    /// <summary>
    /// Null when the failure came with no HTTP status.
    /// </summary>
    public int? StatusCode { get; }

    public DownloadException(string message, bool retryable, int? statusCode = null, Exception? inner = null)
        : base(message, inner)
    {
        Retryable = retryable;
        StatusCode = statusCode;
    }
}

/// <summary>
/// The file on the server changed under an in-progress multi-connection download, so the parts already
/// fetched no longer line up with it and no amount of retrying fixes that. The engine discards this
/// attempt and starts the file over; the counter bounds how often that happens.
/// </summary>
internal sealed class RestartRequiredException : Exception
{
    public RestartRequiredException(string reason, bool webPage = false) : base(reason)
    {
        WebPage = webPage;
    }

    public bool WebPage { get; }
}

/// <summary>
/// The lease has gone for good: the address that was handed in no longer names anything the server will
/// serve, and asking again cannot change that.
/// </summary>
public sealed class LinkExpiredException : Exception
{
    public LinkExpiredException(string message) : base(message)
    {
    }
}
