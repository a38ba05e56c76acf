using System.Text.Json.Serialization;

namespace IxdeTro.Core.Models;

/// <summary>One portion of a segmented download: a byte range with its own progress.</summary>
public sealed class Segment
{
    /// <summary>First byte of the range (inclusive).</summary>
    public long Start { get; set; }

    /// <summary>Last byte of the range (inclusive, -1 while the size is unknown).</summary>
    public long End { get; set; } = -1;

    /// <summary>Bytes of this segment already on disk, contiguous from Start.</summary>
    public long Downloaded { get; set; }

    /// <summary>Next byte to write.</summary>
    [JsonIgnore]
    public long Position => Start + Downloaded;

    /// <summary>Bytes left in this segment (-1 while the size is unknown).</summary>
    [JsonIgnore]
    public long Remaining => End >= 0 ? Math.Max(0, End - Position + 1) : -1;

    /// <summary>True once the whole range is downloaded.</summary>
    [JsonIgnore]
    public bool IsComplete => End >= 0 && Position > End;

    /// <summary>A worker is currently attached to this range.</summary>
    [JsonIgnore]
    public bool Active { get; set; }

    /// <summary>
    /// Only the persisted fields are copied; Active stays false, so a cloned range starts with no
    /// worker attached.
    /// </summary>
    public Segment Clone() => new() { Start = Start, End = End, Downloaded = Downloaded };
}

/// <summary>Video options: what formats to fetch and how to merge them.</summary>
public sealed class VideoOptions
{
    public string SourceUrl { get; set; } = "";
    public string? Title { get; set; }
    /// <summary>Chosen video-only format id, or "bestvideo" when not yet resolved.</summary>
    public string? VideoFormatId { get; set; }
    /// <summary>Chosen audio-only format id, or null for progressive (video+audio in one file).</summary>
    public string? AudioFormatId { get; set; }
    /// <summary>"mp4" or "mkv".</summary>
    public string Container { get; set; } = "mp4";
    public string? QualityLabel { get; set; }
    /// <summary>Thumbnail for the downloads list.</summary>
    public string? ThumbnailUrl { get; set; }
    /// <summary>Duration in seconds.</summary>
    public double? DurationSeconds { get; set; }
    public bool IsHls { get; set; }
    public string? ProtectedNetscapeCookies { get; set; }
    /// <summary>Per-part progress of a multi-part download.</summary>
    public Dictionary<string, string>? CompletedParts { get; set; }
    /// <summary>Byte count of each part in <see cref="CompletedParts"/>.</summary>
    public Dictionary<string, long>? PartSizes { get; set; }
}

/// <summary>One download item: a file that is (or was) downloaded by the app.</summary>
public sealed partial class DownloadItem
{
    public string Directory { get; set; } = "";

    /// <summary>
    /// Interlocked because several segment workers may add to the same counter at once.
    /// </summary>
    public void AddDownloaded(long n) => Interlocked.Add(ref _downloaded, n);

    /// <summary>Raw write, for restoring a known count; runtime progress uses AddDownloaded.</summary>
    public void SetDownloaded(long n) => Interlocked.Exchange(ref _downloaded, n);

    /// <summary>
    /// This private field and the JsonIgnore'd DownloadedBytes are never serialized. After loading,
    /// the count starts at zero until SetDownloaded restores it.
    /// </summary>
    private long _downloaded;

    /// <summary>Latest segment ranges for UI surfaces that need live per-connection progress; never written to JSON.</summary>
    [JsonIgnore]
    public IReadOnlyList<Segment> LiveSegments { get; set; } = Array.Empty<Segment>();

    public bool ResumeSupported { get; set; }
    public string? ETag { get; set; }
    public string? LastModified { get; set; }
    public string? MimeType { get; set; }

    /// <summary>Last speed samples.</summary>
    [JsonIgnore]
    public SpeedHistory SpeedHistory { get; } = new();

    // Request context for the engine.
    public string? ProtectedCookies { get; set; }
    /// <summary>Extra request headers.</summary>
    public Dictionary<string, string>? Headers { get; set; }

    /// <summary>True when the user typed/picked the save name — the redirect-derived name must not override it.</summary>
    public bool FileNameFromUser { get; set; }

    /// <summary>Bytes already downloaded before this session.</summary>
    public long DownloadedBytesSaved { get; set; }

    /// <summary>The current step of the operation; empty while there is none.</summary>
    [JsonIgnore]
    public string Stage { get; set; } = "";

    /// <summary>0..1 within the current stage, or -1 when there is no stage progress.</summary>
    [JsonIgnore]
    public double StageProgress { get; set; } = -1;

    /// <summary>Zero-based index of the current <see cref="Stage"/> and the total number of stages for this kind of operation.</summary>
    [JsonIgnore]
    public int StepIndex { get; set; }
    /// <summary>
    /// Pairs with StepIndex; for example, StepIndex 1 with StepCount 3 means the second of three
    /// stages.
    /// </summary>
    [JsonIgnore]
    public int StepCount { get; set; }

    /// <summary>True when the total size is an estimate.</summary>
    [JsonIgnore]
    public bool TotalIsEstimate { get; set; }

    /// <summary>
    /// Set when the object is constructed; when loading, a value present in the JSON replaces it.
    /// </summary>
    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.Now;
    /// <summary>When the download was scheduled to start, if any.</summary>
    public DateTimeOffset? ScheduledAt { get; set; }

    /// <summary>Queue priority — higher-priority items start first when slots are available.</summary>
    public DownloadPriority Priority { get; set; } = DownloadPriority.Normal;

    /// <summary>Per-download connection cap; 0 = use the global default. Persisted with the item.</summary>
    public int MaxConnections { get; set; }

    /// <summary>Per-download speed limit in bytes per second; 0 = unlimited. Persisted with the item.</summary>
    public long SpeedLimit { get; set; }

    /// <summary>Automatic retry attempts so far.</summary>
    public int AutoRetryCount { get; set; }

    // ------------------------------ video fields ------------------------------

    /// <summary>Video mode options; null for plain downloads.</summary>
    public VideoOptions? Video { get; set; }

    // ------------------------------ the end step ------------------------------

    /// <summary>Post-download conversion target.</summary>
    public string? ConvertTo { get; set; }

    /// <summary>True while the conversion is still to be done.</summary>
    public bool ConvertPending { get; set; }

    /// <summary>True when the link is no longer valid.</summary>
    public bool LinkExpired { get; set; }

    // Temp and final paths generated from Directory and FileName.
    /// <summary>
    /// Derived from FullPath with a fixed suffix, so changing Directory or FileName also moves
    /// where the partial file is expected.
    /// </summary>
    [JsonIgnore]
    public string TempPath => FullPath + ".ghazidm";

    /// <summary>
    /// Canceled counts as finished together with Completed.
    /// </summary>
    [JsonIgnore]
    public bool IsFinished => Status is DownloadStatus.Completed or DownloadStatus.Canceled;

    /// <summary>Seconds remaining at the current speed; null when unknown.</summary>
    [JsonIgnore]
    public TimeSpan? Eta
    {
        get
        {
            // An unknown total or a speed below 1 B/s yields null, avoiding division by zero and
            // huge estimates.
            if (TotalBytes <= 0 || Speed < 1)
                return null;
            var remaining = TotalBytes - DownloadedBytes;
            // Example: 10000000 total, 4000000 downloaded, 500000 B/s gives 12 seconds. A count
            // past the total gives zero.
            return remaining <= 0 ? TimeSpan.Zero : TimeSpan.FromSeconds(remaining / Speed);
        }
    }
}
