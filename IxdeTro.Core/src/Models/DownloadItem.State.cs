using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;
using IxdeTro.Core.Streams;
using IxdeTro.Core.Util;

namespace IxdeTro.Core.Models;

/// <summary>Lifecycle of a single download.</summary>
public sealed partial class DownloadItem : INotifyPropertyChanged
{
    /// <summary>
    /// Strings start empty rather than null, so FullPath and the text properties can combine them
    /// without null checks.
    /// </summary>
    private string _url = "";
    private string _fileName = "";
    private string _folder = "";
    private string _category = "Other";
    /// <summary>
    /// -1 means the size is unknown; SizeText, Progress, DownloadedText and EtaText all treat any
    /// value of zero or below as unknown.
    /// </summary>
    private long _totalBytes = -1;
    private long _downloadedBytes;
    private bool _supportsRange;
    private DownloadStatus _status;
    private string? _error;
    private double _speed;
    private DateTime? _completedAt;
    private int _activeConnections;
    private bool _awaitingConfirm;
    private string? _note;
    /// <summary>
    /// Stored in KB/s and multiplied by 1024 whenever it reaches the limiter, so a cap of 500 gives
    /// 512000 bytes per second.
    /// </summary>
    private long _itemSpeedLimitKBps;
    /// <summary>
    /// Created only when first read through ItemLimiter, so downloads that never use a cap never
    /// allocate one.
    /// </summary>
    private Engine.SpeedLimiter? _itemLimiter;

    public event PropertyChangedEventHandler? PropertyChanged;

    // -------- persisted --------
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Url { get => _url; set => Set(ref _url, value); }
    /// <summary>
    /// FullPath is derived from FileName and Folder, so a change to either also announces FullPath.
    /// </summary>
    public string FileName { get => _fileName; set { if (Set(ref _fileName, value)) Raise(nameof(FullPath)); } }
    public string Folder { get => _folder; set { if (Set(ref _folder, value)) Raise(nameof(FullPath)); } }
    public string Category { get => _category; set => Set(ref _category, value); }
    public string? Referrer { get; set; }
    public string? Cookies { get; set; }
    public string? UserAgent { get; set; }
    public DateTime AddedAt { get; set; } = DateTime.Now;
    /// <summary>
    /// These derived texts depend on the total, so they are re-announced only when Set reports an
    /// actual change.
    /// </summary>
    public long TotalBytes { get => _totalBytes; set { if (Set(ref _totalBytes, value)) Raise(nameof(SizeText), nameof(Progress), nameof(EtaText), nameof(DownloadedText), nameof(StatusText)); } }
    public long DownloadedBytes { get => _downloadedBytes; set { if (Set(ref _downloadedBytes, value)) Raise(nameof(SizeText), nameof(Progress), nameof(EtaText), nameof(DownloadedText), nameof(StatusText)); } }
    public bool SupportsRange { get => _supportsRange; set { if (Set(ref _supportsRange, value)) Raise(nameof(ResumeText)); } }
    /// <summary>
    /// IsActive gates SpeedText and EtaText, and Completed always reads 100, so a status change has
    /// to refresh them even when Speed and the byte counts stay the same.
    /// </summary>
    public DownloadStatus Status { get => _status; set { if (Set(ref _status, value)) Raise(nameof(StatusText), nameof(IsActive), nameof(EtaText), nameof(SpeedText), nameof(IsCompleted), nameof(Progress), nameof(DownloadedText)); } }
    public string? Error { get => _error; set { if (Set(ref _error, value)) Raise(nameof(StatusText)); } }
    public DateTime? CompletedAt
    {
        get => _completedAt;
        set { if (Set(ref _completedAt, value)) Raise(nameof(CompletedText)); }
    }

    /// <summary>"Completed · Today, 9:41 PM" — when the download finished.</summary>
    [JsonIgnore]
    public string CompletedText
    {
        get
        {
            // With no completion time recorded, only the bare word is shown.
            if (_completedAt is not { } c) return "Completed";
            // Today and yesterday get words, dates in the current year drop the year, and older
            // ones keep it, e.g. "Completed · 3 Mar 2023, 9:41 PM".
            var when = c.Date == DateTime.Today ? "Today"
                : c.Date == DateTime.Today.AddDays(-1) ? "Yesterday"
                : c.ToString(c.Year == DateTime.Today.Year ? "d MMM" : "d MMM yyyy");
            return $"Completed · {when}, {c:h:mm tt}";
        }
    }
    public List<Segment> Segments { get; set; } = new();

    public DownloadKind Kind { get; set; }
    public string? VideoPlaylist { get; set; }
    public string? AudioPlaylist { get; set; }
    public List<StreamPart> Parts { get; set; } = new();

    /// <summary>"1080p (avc) + Opus".</summary>
    public string? QualityLabel { get; set; }

    /// <summary>Site downloads only: the height cap chosen (1080); 0 = best quality.</summary>
    public int MaxHeight { get; set; }

    /// <summary>Site downloads only: save the audio track and convert it to MP3.</summary>
    public bool AudioOnly { get; set; }

    /// <summary>Browser downloads only: the per-file reference the browser holds (e.g. the page URL).</summary>
    public string? BrowserRef { get; set; }

    /// <summary>Constructed (non-HLS) stream downloads: the audio track's URL.</summary>
    public string? AudioUrl { get; set; }

    /// <summary>YouTube only: the streams chosen at start.</summary>
    public string? ChosenStreams { get; set; }

    /// <summary>YouTube only: visitorData for player fallback URLs.</summary>
    public string? VisitorData { get; set; }

    /// <summary>Title/artist/album/artwork gathered by the handler.</summary>
    public TrackMeta? Meta { get; set; }

    /// <summary>Command held back while the download waits for the user's confirmation.</summary>
    [JsonIgnore]
    public string? PendingCommand { get; set; }

    /// <summary>The download waits until the user explicitly confirms.</summary>
    [JsonIgnore]
    public bool AwaitingConfirm { get => _awaitingConfirm; set => Set(ref _awaitingConfirm, value); }

    /// <summary>Last time the browser reported on this download.</summary>
    [JsonIgnore]
    public DateTime LastBrowserUpdate { get; set; }

    /// <summary>User's private note, shown on the item.</summary>
    public string? Note
    {
        get => _note;
        set => Set(ref _note, value);
    }

    /// <summary>KB/s cap for just this download (0 = no cap).</summary>
    public long ItemSpeedLimitKBps
    {
        get => _itemSpeedLimitKBps;
        set
        {
            // Negative caps are clamped to 0, which means no cap. The live limiter is updated only
            // on a real change, so it follows edits made while the download runs.
            if (Set(ref _itemSpeedLimitKBps, Math.Max(0, value)))
                ItemLimiter.LimitBytesPerSec = _itemSpeedLimitKBps * 1024;
        }
    }

    /// <summary>This download's own throttle, created on demand.</summary>
    [JsonIgnore]
    public Engine.SpeedLimiter ItemLimiter => _itemLimiter ??= new Engine.SpeedLimiter { LimitBytesPerSec = _itemSpeedLimitKBps * 1024 };

    // -------- runtime (not persisted) --------
    [JsonIgnore] public object SegLock { get; } = new();
    /// <summary>
    /// Everything under this heading is marked JsonIgnore and is rebuilt at runtime rather than
    /// saved.
    /// </summary>
    [JsonIgnore] public bool IsStream => Kind == DownloadKind.Stream;

    /// <summary>Site video (YouTube/Vimeo/YT Music).</summary>
    [JsonIgnore] public bool IsSite => Kind == DownloadKind.Site;

    /// <summary>Saved by the browser's own download handling.</summary>
    [JsonIgnore] public bool IsBrowser => Kind == DownloadKind.Browser;

    /// <summary>Media captured playing in the browser.</summary>
    [JsonIgnore] public bool IsCaptured => Kind == DownloadKind.Captured;

    /// <summary>Stream download workspace: parts + manifest live here until the merge.</summary>
    [JsonIgnore] public string WorkDir => FullPath + ".fluxparts";

    /// <summary>Current transfer rate in bytes/second (set by the manager).</summary>
    [JsonIgnore]
    public double Speed
    {
        get => _speed;
        set { if (Set(ref _speed, value)) Raise(nameof(SpeedText), nameof(EtaText)); }
    }

    [JsonIgnore]
    public int ActiveConnections
    {
        get => _activeConnections;
        set => Set(ref _activeConnections, value);
    }

    [JsonIgnore] public string FullPath => Path.Combine(Folder, FileName);
    /// <summary>
    /// The in-progress file sits beside the target until it completes, e.g. "movie.mp4.fluxpart".
    /// </summary>
    [JsonIgnore] public string PartPath => FullPath + ".fluxpart";

    [JsonIgnore] public bool IsActive => Status is DownloadStatus.Connecting or DownloadStatus.Downloading;
    [JsonIgnore] public bool IsCompleted => Status == DownloadStatus.Completed;

    [JsonIgnore]
    public double Progress
    {
        get
        {
            // Completed always reads 100, whatever the byte counts say, which covers sizes that
            // change after a merge or conversion.
            if (IsCompleted) return 100;
            // A stream has no byte count until the merge — progress is the share of parts done.
            if (IsStream) { lock (SegLock) return Parts.Count == 0 ? 0 : Math.Min(99.9, Parts.Count(p => p.Done) * 100.0 / Parts.Count); }
            // Clamped to 100 because the downloaded count can overrun a reported total.
            return TotalBytes <= 0 ? 0 : Math.Min(100, DownloadedBytes * 100.0 / TotalBytes);
        }
    }

    /// <summary>"47 of 162 parts" / "4 parts · 2 finished" — shown under the filename.</summary>
    [JsonIgnore]
    public string PartsText
    {
        get
        {
            lock (SegLock)
            {
                // An empty string hides the line when no parts or segments exist yet.
                if (IsStream) return Parts.Count == 0 ? "" : $"{Parts.Count(p => p.Done)} of {Parts.Count} parts";
                return Segments.Count == 0 ? "" : $"{Segments.Count} part{(Segments.Count == 1 ? "" : "s")} · {Segments.Count(s => s.IsComplete)} finished";
            }
        }
    }
    [JsonIgnore]
    public string SizeText
    {
        get
        {
            if (TotalBytes > 0)
                return Format.Bytes(TotalBytes);

            return DownloadedBytes > 0
                ? Format.Bytes(DownloadedBytes)
                : "—";
        }
    }
    [JsonIgnore]
    public string DownloadedText
    {
        get
        {
            if (TotalBytes <= 0)
                return Format.Bytes(DownloadedBytes);

            return
                $"{Format.Bytes(DownloadedBytes)} of {Format.Bytes(TotalBytes)} ({Progress:0.0}%)";
        }
    }
    /// <summary>
    /// The speed is shown only while the download is active, and it is truncated to whole bytes.
    /// </summary>
    [JsonIgnore] public string SpeedText => IsActive && Speed > 0 ? Format.Bytes((long)Speed) + "/s" : "";
    /// <summary>
    /// Requiring Speed of at least 1 keeps the division from producing huge or infinite times; e.g.
    /// 50 MB left at 1 MB/s gives about 50 s.
    /// </summary>
    [JsonIgnore] public string EtaText => IsActive && Speed >= 1 && TotalBytes > 0
        ? Format.Duration(TimeSpan.FromSeconds((TotalBytes - DownloadedBytes) / Speed)) : "";

    [JsonIgnore]
    public string ResumeText
    {
        get
        {
            if (IsBrowser) return "Downloading through the browser (this site only lets the browser download it)";
            if (IsCaptured) return "Yes · YouTube player streams" + (QualityLabel != null ? " · " + QualityLabel : "");
            var baseText = IsSite ? "Yes · site video" + (QualityLabel != null ? " · " + QualityLabel : "")
                                 : IsStream ? "Yes · video stream" + (QualityLabel != null ? " · " + QualityLabel : "")
                                            : SupportsRange ? "Yes" : "No";
            // The MP3 note is skipped when the quality label already says MP3, so it never appears
            // twice.
            var audioMp3 = AudioOnly && !(QualityLabel?.Contains("MP3") ?? false) ? " · saved as MP3" : "";
            return baseText + audioMp3;
        }
    }

    [JsonIgnore]
    public string StatusText => Status switch
    {
        DownloadStatus.Queued => "Queued",
        DownloadStatus.Connecting => "Connecting",
        DownloadStatus.Downloading => $"{Progress:0}%",
        DownloadStatus.Paused => "Paused",
        DownloadStatus.Completed => "Complete",
        DownloadStatus.Error => "Error",
        _ => ""
    };

    /// <summary>Sum of segment progress (used to pull the live byte count).</summary>
    public void RecalcDownloaded()
    {
        // These download kinds set DownloadedBytes themselves, and summing their empty Segments
        // would reset it to zero.
        if (IsSite || IsBrowser || IsCaptured) return; // size/progress tracked by the site/browser downloader
        // After conversion the MP3's size replaces the byte tally, so recalculating from parts
        // would overwrite it.
        if (AudioOnly && Status == DownloadStatus.Completed) return; // a converted MP3 size is authoritative
        // Results are gathered under the lock but assigned after it, so property-change handlers
        // never run while SegLock is held.
        long total; int active; long estimate = -1;
        lock (SegLock)
        {
            if (IsStream)
            {
                total = Parts.Sum(p => p.Bytes);
                active = Parts.Count(p => p.Active);
                // Total isn't known for streams — estimate once enough parts have landed.
                var data = Parts.Where(p => p.Done && !p.IsInit).ToList();
                // Init parts are left out because they are small headers that would pull down the
                // per-part average.
                var dataCount = Parts.Count(p => !p.IsInit);
                // Don't overwrite a completed stream's authoritative final size.
                if (data.Count > 0 && Status != DownloadStatus.Completed)
                    estimate = (long)((double)data.Sum(p => p.Bytes) / data.Count * dataCount);
            }
            else
            {
                total = Segments.Sum(s => s.Downloaded);
                active = Segments.Count(s => s.Active);
            }
        }
        DownloadedBytes = total;
        ActiveConnections = active;
        // The estimate is never allowed to fall below what has already arrived.
        if (estimate > 0) TotalBytes = Math.Max(estimate, total);
        // For streams, Progress and PartsText come from Parts rather than from byte totals, so
        // they are raised here explicitly.
        if (IsStream) Raise(nameof(Progress), nameof(StatusText), nameof(PartsText));
    }

    /// <summary>Engine workers must see a stable snapshot while live counters keep updating.</summary>
    public List<StreamPart> SnapshotParts()
    {
        // Each part is copied field by field, so workers reading the copies are unaffected by
        // later updates to the live objects.
        lock (SegLock) return Parts.Select(p => new StreamPart
        {
            Track = p.Track, Index = p.Index, IsInit = p.IsInit, Done = p.Done, Bytes = p.Bytes, Active = p.Active,
        }).ToList();
    }

    public List<Segment> SnapshotSegments()
    {
        lock (SegLock) return Segments.Select(s => new Segment { Start = s.Start, End = s.End, Downloaded = s.Downloaded, Active = s.Active }).ToList();
    }

    /// <summary>Snapshot suitable for persistence (copies segment progress under lock).</summary>
    public DownloadItem CloneForSave()
    {
        // Writing the backing fields directly fills the copy without firing change events.
        // PendingCommand, AwaitingConfirm and runtime counters are not carried over.
        var copy = new DownloadItem
        {
            Id = Id, AddedAt = AddedAt, _url = _url, _fileName = _fileName, _folder = _folder,
            _category = _category, Referrer = Referrer, Cookies = Cookies, UserAgent = UserAgent,
            _totalBytes = _totalBytes, _supportsRange = _supportsRange, _status = _status,
            _error = _error, _completedAt = _completedAt, _note = _note,
            Kind = Kind, MaxHeight = MaxHeight,
            AudioOnly = AudioOnly,
            BrowserRef = BrowserRef, AudioUrl = AudioUrl, ChosenStreams = ChosenStreams,
            VisitorData = VisitorData,
            Meta = Meta, _itemSpeedLimitKBps = _itemSpeedLimitKBps,
            VideoPlaylist = VideoPlaylist, AudioPlaylist = AudioPlaylist, QualityLabel = QualityLabel,
        };
        lock (SegLock)
        {
            copy.Segments = Segments.Select(s => s.Clone()).ToList();
            copy.Parts = Parts.Select(p => p.Clone()).ToList();
            // Site, browser and captured downloads keep their own tallies — summing the
            // empty Segments would wrongly zero them.
            copy._downloadedBytes = IsSite || IsBrowser || IsCaptured ? _downloadedBytes
                : IsStream ? Parts.Sum(p => p.Bytes) : Segments.Sum(s => s.Downloaded);
        }
        // A completed item keeps the larger tally, so a final size set after merge or conversion
        // survives a smaller sum from segments or parts.
        if (_status == DownloadStatus.Completed)
            copy._downloadedBytes = Math.Max(copy._downloadedBytes, _downloadedBytes);
        return copy;
    }

    private bool Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        // Equal values return false and raise nothing, which callers rely on to skip their
        // dependent Raise calls.
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        Raise(name);
        return true;
    }

    public void Raise(params string?[] names)
    {
        // The handler is read once, so a later unsubscribe cannot null it out between the check
        // and the dispatch.
        if (PropertyChanged is not { } handler) return;
        // Always deliver on the UI thread: events fired from a background download thread are
        // marshalled once, here at the source.
        UiDispatch(() => { foreach (var n in names) handler(this, new PropertyChangedEventArgs(n)); });
    }

    /// <summary>
    /// Runs an action on the viewmodel-owning (UI) thread. Wired by the application layer at
    /// startup; the default runs inline, which is correct in single-threaded contexts like tests
    /// that never raise PropertyChanged from a worker thread.
    /// </summary>
    public static Action<Action> UiDispatch { get; set; } = a => a();
}
