/*
 * Keeps the list of downloads, saves it to a JSON state file and decides which queued items run,
 * up to a concurrency limit, ordered by priority and then by creation time. Pump picks ready
 * items, and StartLocked registers a Running entry and launches RunItemAsync on the thread pool.
 * That task runs a video or HTTP job, sets the final status and calls Finish, which deregisters
 * the run, saves and pumps again so the next item can start. A timer calls Tick every 500 ms to
 * smooth speeds, save when asked (or every 5 seconds while anything runs) and start scheduled
 * items that have become due. Items with expired links are parked in _refreshWaiting, and a link
 * captured in the browser is probed and attached only when it appears to be the same file.
 */
using IxdeTro.Core.Engine;
using IxdeTro.Core.Models;
using IxdeTro.Core.Util;
using IxdeTro.Core.Video;

namespace IxdeTro.Core;

public sealed class DownloadManager : IDisposable
{
    /// <summary>
    /// Guards _items, _running and _refreshWaiting; code that reads or writes those collections
    /// takes this lock first.
    /// </summary>
    private readonly object _lock = new();
    /// <summary>
    /// Every known download, in insertion order; SaveNow writes it as a whole and Load rebuilds it.
    /// </summary>
    private readonly List<DownloadItem> _items = [];
    /// <summary>
    /// Items whose job is executing, keyed by item id. An entry lives from StartLocked until Finish
    /// or Remove deletes it. Pump, Resume and StartNow check for it so an item never runs twice,
    /// and Pump compares its count with the concurrency limit.
    /// </summary>
    private readonly Dictionary<Guid, Running> _running = [];
    /// <summary>
    /// One byte-rate limiter shared by every HTTP job; the constructor's ApplySettings call sets it
    /// from GlobalSpeedLimit.
    /// </summary>
    private readonly RateLimiter _globalLimiter = new(0);
    /// <summary>
    /// Drives Tick; kept so Dispose can stop it.
    /// </summary>
    private readonly System.Threading.Timer _tick;
    private readonly string _stateFile;
    private bool _disposed;

    public HttpClient Http { get; }
    public AppSettings Settings { get; private set; }
    public EngineOptions EngineOptions { get; } = new();

    /// <summary>
    /// The <c>delete file</c> step, used by <see cref="Remove(Guid, bool)"/>.
    /// </summary>
    public Action<string> FileDeleter { get; set; } = File.Delete;

    /// <summary>
    /// How long an item waits for its browser to send back a fresh link.
    /// </summary>
    private static readonly TimeSpan RefreshWindow = TimeSpan.FromMinutes(15);
    /// <summary>
    /// Items parked for a fresh link, mapped to the time their claim lapses (now plus
    /// RefreshWindow). RefreshPending prunes lapsed claims, and TryRefreshFromBrowserAsync ignores
    /// them.
    /// </summary>
    private readonly Dictionary<Guid, DateTimeOffset> _refreshWaiting = [];

    public event Action<DownloadItem>? ItemAdded;
    public event Action<DownloadItem>? ItemRemoved;
    public event Action<DownloadItem>? ItemChanged;
    public event Action<DownloadItem>? ItemCompleted;
    public event Action<DownloadItem>? ItemFailed;

    /// <summary>
    /// ApplySettings runs before the timer exists, so limits are set before the first Tick; the
    /// list is still empty, so its Pump starts nothing.
    /// </summary>
    public DownloadManager(AppSettings settings, string? stateFile = null, HttpMessageHandler? handler = null)
    {
        Settings = settings;
        _stateFile = stateFile ?? AppPaths.StateFile;
        // With disposeHandler true, disposing Http also disposes the handler, including one passed
        // in by the caller.
        Http = new HttpClient(handler ?? CreateHandler(), disposeHandler: true)
        {
            Timeout = System.Threading.Timeout.InfiniteTimeSpan // each request is cancelled explicitly
        };
        ApplySettings(settings);
        // The first Tick fires after 1 s, then every 500 ms.
        _tick = new System.Threading.Timer(_ => Tick(), null, 1000, 500);
    }

    /// <summary>
    /// With UseCookies false the handler keeps no cookie jar, so it stores no response cookies
    /// between requests.
    /// </summary>
    public static SocketsHttpHandler CreateHandler() => new()
    {
        AutomaticDecompression = System.Net.DecompressionMethods.None, // byte ranges must stay raw
        AllowAutoRedirect = true,
        MaxAutomaticRedirections = 20,
        UseCookies = false,
        ConnectTimeout = TimeSpan.FromSeconds(30),
        PooledConnectionLifetime = TimeSpan.FromMinutes(5),
        PooledConnectionIdleTimeout = TimeSpan.FromSeconds(60),
        MaxConnectionsPerServer = 64,
        EnableMultipleHttp2Connections = true
    };

    /// <summary>
    /// Clamps per-download connections to 1..32 and retries to 0..100; for example, 50 connections
    /// becomes 32 and -1 retries becomes 0. The closing Pump lets a raised concurrency limit take
    /// effect at once.
    /// </summary>
    public void ApplySettings(AppSettings s)
    {
        Settings = s;
        _globalLimiter.BytesPerSecond = s.GlobalSpeedLimit;
        EngineOptions.MaxConnections = Math.Clamp(s.MaxConnectionsPerDownload, 1, 32);
        EngineOptions.MaxRetries = Math.Clamp(s.MaxRetries, 0, 100);
        Pump();
    }

    /// <summary>
    /// The list is copied under the lock so callers can iterate while items are added or removed;
    /// the items themselves are shared.
    /// </summary>
    public IReadOnlyList<DownloadItem> Items { get { lock (_lock) return _items.ToList(); } }

    public DownloadItem? Find(Guid id)
    {
        // Null when no item has this id.
        lock (_lock) return _items.FirstOrDefault(i => i.Id == id);
    }

    // -------------------------------------------------------------------------
    // persistence

    public void Load(bool resumeInterrupted = false)
    {
        // When JsonStore.Load returns null, the list starts empty.
        var loaded = JsonStore.Load<List<DownloadItem>>(_stateFile) ?? [];
        lock (_lock)
        {
            // Load replaces the whole list, so any items added before it are dropped.
            _items.Clear();
            foreach (var item in loaded)
            {
                // a download that was mid-flight when the app closed becomes resumable
                if (item.Status is DownloadStatus.Downloading or DownloadStatus.Processing or DownloadStatus.Queued)
                    item.Status = Settings.AutoResumeOnStartup || resumeInterrupted
                        ? DownloadStatus.Queued
                        : DownloadStatus.Paused;
                // Restores the byte counter. A completed item counts its full size (an unknown
                // size of -1 becomes 0), and any other item counts the DownloadedBytesSaved
                // persisted with it.
                item.SetDownloaded(item.Status == DownloadStatus.Completed ? Math.Max(0, item.TotalBytes) : item.DownloadedBytesSaved);
                // Stage text from the previous session is meaningless now.
                item.Stage = "";
                // Only unfinished items can still have partial data to move.
                if (!item.IsFinished) AdoptLegacyPartFiles(item);
                _items.Add(item);
            }
        }
        // Starts the items that were just set to Queued.
        Pump();
    }

    /// <summary>
    /// True while any item is waiting for a fresh link. Prunes claims that aged out or
    /// whose item is gone.
    /// </summary>
    public bool RefreshPending
    {
        // Iterates over a copy because entries are removed inside the loop. A claim survives only
        // while its time has not passed and its item still exists unfinished. Find takes _lock
        // again, which a Monitor allows on the same thread.
        get
        {
            lock (_lock)
            {
                foreach (var (id, until) in _refreshWaiting.ToList())
                {
                    if (until >= DateTimeOffset.Now && Find(id) is { IsFinished: false })
                        continue;
                    _refreshWaiting.Remove(id);
                }
                return _refreshWaiting.Count > 0;
            }
        }
    }

    /// <summary>
    /// Parks the item until its browser sends back a working link. Returns the page to
    /// open in the browser, or null when there is nothing to open.
    /// </summary>
    public string? BeginRefresh(Guid id)
    {
        var item = Find(id);
        // Missing or finished items have nothing to refresh.
        if (item == null || item.IsFinished) return null;
        // Video items do not wait for the browser: the flag is cleared and the job simply runs
        // again.
        if (item.Kind == DownloadKind.Video)
        {
            item.LinkExpired = false;
            Resume(id);
            return null;
        }
        // Pause only signals cancellation, so the run may still be registered when the claim is
        // made; TryRefreshFromBrowserAsync skips the item until that run has ended.
        Pause(id);
        lock (_lock) _refreshWaiting[id] = DateTimeOffset.Now + RefreshWindow;
        item.Stage = "Waiting for a fresh link";
        ItemChanged?.Invoke(item);
        // Opens the referring page when it is an http(s) link, and the download link otherwise.
        return UrlValidator.IsHttpUrl(item.Referrer) ? item.Referrer : item.Url;
    }

    public void CancelRefresh(Guid id)
    {
        // Only drops the claim; the item stays paused.
        lock (_lock) _refreshWaiting.Remove(id);
    }

    /// <summary>
    /// Matches a fresh capture to an expired item by filename or known size. When the
    /// first match turns out to be the wrong file, the rest of the candidates are tried
    /// before giving up — a wrong file must never be spliced into an item that just had
    /// its link refreshed.
    /// </summary>
    public async Task<(RefreshResult Result, DownloadItem? Matched)> TryRefreshFromBrowserAsync(
        AddRequest r, CancellationToken ct = default)
    {
        // Snapshot of usable waiting items: unexpired claims whose item still exists, is
        // unfinished and is not running. Matching and probing happen outside the lock.
        List<DownloadItem> waiting;
        lock (_lock)
        {
            waiting = _refreshWaiting
                .Where(kv => kv.Value >= DateTimeOffset.Now)
                .Select(kv => Find(kv.Key))
                .OfType<DownloadItem>()
                .Where(i => !i.IsFinished && !_running.ContainsKey(i.Id))
                .ToList();
        }
        if (waiting.Count == 0) return (RefreshResult.NotWaiting, null);

        // Null when the capture carries no name, so only the size can match.
        var name = string.IsNullOrWhiteSpace(r.FileName) ? null : FileNameHelper.Sanitize(r.FileName!);
        // A capture matches on an equal known size (both sides known and above 0), or on the same
        // sanitized name compared case-insensitively, either whole or without its extension. For
        // example, "report.PDF" and "report.zip" both match an item named "report.pdf", and a
        // 1000-byte capture matches any item with TotalBytes 1000, whatever its name.
        var candidates = waiting.Where(i =>
            (r.KnownSize is long s && i.TotalBytes > 0 && s == i.TotalBytes)
            || (name != null && (string.Equals(name, i.FileName, StringComparison.OrdinalIgnoreCase)
                || string.Equals(Path.GetFileNameWithoutExtension(name),
                                 Path.GetFileNameWithoutExtension(i.FileName),
                                 StringComparison.OrdinalIgnoreCase)))).ToList();
        if (candidates.Count == 0) return (RefreshResult.NotWaiting, null); // a different file, not the waiting one
        // Candidates are tried in order. ReplaceLinkAsync probes the link and attaches it only
        // when IsSameFile holds, so a mismatch leaves that item untouched, and the first Attached
        // result ends the search.
        foreach (var item in candidates)
        {
            var result = await ReplaceLinkAsync(item.Id, r.Url, r.Cookies, r.Referrer, r.UserAgent, ct).ConfigureAwait(false);
            if (result == RefreshResult.Attached) return (result, item);
            // A single candidate reports its own outcome. With several, any result other than
            // Attached falls through to DifferentFile, reported against the first candidate.
            if (candidates.Count == 1) return (result, item); // the only candidate: report its outcome
        }
        return (RefreshResult.DifferentFile, candidates[0]);
    }

    public async Task<RefreshResult> ReplaceLinkAsync(Guid id, string url, string? cookies,
        string? referrer, string? userAgent, CancellationToken ct = default)
    {
        var item = Find(id);
        // This does not check for a refresh claim, so it can swap the link of any unfinished item.
        if (item == null || item.IsFinished || !UrlValidator.IsHttpUrl(url, out var uri)) return RefreshResult.NotWaiting;

        // Prove the new link is the same file before touching the download — swapping in
        // the wrong file would quietly corrupt the one already half on disk.
        var probeItem = new DownloadItem
        {
            Url = uri!.AbsoluteUri,
            Referrer = UrlValidator.IsHttpUrl(referrer) ? referrer : item.Referrer,
            UserAgent = UrlValidator.CleanHeaderValue(userAgent, 1024) ?? item.UserAgent,
            ProtectedCookies = SecretProtector.Protect(UrlValidator.CleanHeaderValue(cookies, 32 * 1024)),
        };
        // The probe runs on a throwaway item, so the real item is untouched if the probe throws or
        // shows another file. Exceptions from ProbeAsync reach the caller.
        var probe = await HttpProber.ProbeAsync(Http, probeItem, ct).ConfigureAwait(false);
        if (!IsSameFile(item, probe)) return RefreshResult.DifferentFile;

        Task? old;
        // The task is captured before Pause because Finish removes the entry once the run ends.
        lock (_lock) old = _running.TryGetValue(id, out var r) ? r.Task : null;
        Pause(id); // stop any download still using the old link before swapping it
        // Resume starts nothing while the old run is still registered, so its end is awaited first.
        if (old != null) await old.ConfigureAwait(false);
        // The claim is cleared only after any old run has ended.
        lock (_lock) _refreshWaiting.Remove(id);
        item.Url = probeItem.Url;
        item.Referrer = probeItem.Referrer;
        item.UserAgent = probeItem.UserAgent;
        // When the new capture has no cookies, the old ones are kept.
        if (probeItem.ProtectedCookies != null) item.ProtectedCookies = probeItem.ProtectedCookies;
        item.LinkExpired = false;
        item.Error = null;
        // The new link starts with a full set of three automatic retries.
        item.AutoRetryCount = 0;
        Log.Info("New link attached to " + item.FileName);
        // Saved before Resume so the new link is on disk even if the process stops right away.
        SaveNow();
        Resume(id);
        return RefreshResult.Attached;
    }

    /// <summary>
    /// Whether a freshly probed link is the same file as the one being downloaded. Weak
    /// ETags are not compared, and an Nginx ETag that identifies the same file overrides
    /// differing validators.
    /// </summary>
    internal static bool IsSameFile(DownloadItem item, ProbeResult probe)
    {
        // A web page is accepted only when the item itself is HTML.
        if (probe.IsWebPage && item.MimeType?.Contains("html", StringComparison.OrdinalIgnoreCase) != true)
            return false;
        // Any probe size other than exactly TotalBytes is rejected; for example, an item of 5000
        // bytes and a probe of 4999 fail here.
        if (item.TotalBytes > 0 && probe.Size != item.TotalBytes)
            return false;

        // Without a known size nothing proves which file a link points at. Having
        // downloaded nothing yet there is nothing to corrupt, but once bytes exist
        // the other file must be treated as the wrong one.
        if (item.TotalBytes <= 0 && item.DownloadedBytes > 0)
            return false;

        // SameNginxFile is consulted only when both sides have an ETag; a match skips both
        // validator checks below.
        var sameNginxFile = item.ETag != null && probe.ETag != null &&
                            EtagRules.SameNginxFile(item.ETag, probe.ETag, item.TotalBytes);
        // A strong ETag that differs rejects the link; a weak probe ETag is not compared.
        if (!sameNginxFile && item.ETag != null && probe.ETag != null &&
            !probe.ETagIsWeak && probe.ETag != item.ETag)
            return false;

        // Last-Modified is compared only when both sides have one.
        if (!sameNginxFile && item.LastModified != null && probe.LastModified != null &&
            probe.LastModified != item.LastModified)
            return false;

        // A server that cannot resume is still fine when nothing was downloaded, since the file
        // then restarts from byte 0. For example, 0 bytes and no range support gives true.
        return probe.ResumeSupported || item.DownloadedBytes == 0;
    }

    // Move partial files left by older versions to where the current version looks for them.
    private static void AdoptLegacyPartFiles(DownloadItem item)
    {
        // Each move happens only when the target does not exist yet, so newer progress is never
        // overwritten. A failure is logged and the item is still loaded.
        try
        {
            // The old partial file sat next to the final path with an extra suffix.
            var legacy = item.FullPath + ".ixdetro";
            if (File.Exists(legacy) && !File.Exists(item.TempPath))
                File.Move(legacy, item.TempPath);

            // older video jobs kept their progress in a different work directory
            var legacyDir = VideoJob.LegacyWorkDirFor(item);
            var dir = VideoJob.WorkDirFor(item);
            if (Directory.Exists(legacyDir) && !Directory.Exists(dir))
                Directory.Move(legacyDir, dir);
        }
        catch (Exception ex)
        {
            Log.Warn("Could not adopt the old partial file for " + item.FileName + ": " + ex.Message);
        }
    }

    /// <summary>
    /// Only sets a flag; Tick saves on its next run and clears it. Interlocked lets job threads
    /// call this without _lock.
    /// </summary>
    public void RequestSave() => Interlocked.Exchange(ref _saveRequested, 1);
    private int _saveRequested;
    /// <summary>
    /// Tick count of the last successful save; Tick forces a save once 5000 ms have passed while
    /// any run is active.
    /// </summary>
    private long _lastSaveTicks;

    public void SaveNow()
    {
        List<DownloadItem> snapshot;
        // The snapshot is taken under _lock and written outside it, so a slow disk does not block
        // the scheduler.
        lock (_lock) snapshot = _items.ToList();
        try
        {
            // A second lock on the state-file path string keeps concurrent saves from writing at
            // the same time. Failures are logged rather than thrown, and the save time advances
            // only on success.
            lock (_stateFile) JsonStore.Save(_stateFile, snapshot);
            _lastSaveTicks = Environment.TickCount64;
        }
        catch (Exception ex) { Log.Error("Saving download list failed", ex); }
    }

    /// <summary>
    /// Finds an existing download of the same link, compared by normalized URL.
    /// </summary>
    public DownloadItem? FindDuplicate(string url, string? videoFormatKey = null)
    {
        // A match needs all of these: the item is not canceled; its URL or its video source URL
        // normalizes to the same value; the format key agrees when both the key and the item's
        // video info exist (for example, "v1+a1+mp4" means video format v1, audio format a1 and
        // container mp4); and a completed item's file still exists.
        var normalized = UrlValidator.Normalize(url);
        lock (_lock)
        {
            return _items.FirstOrDefault(i =>
                i.Status != DownloadStatus.Canceled &&
                (UrlValidator.Normalize(i.Url) == normalized ||
                 (i.Video != null && UrlValidator.Normalize(i.Video.SourceUrl) == normalized)) &&
                (videoFormatKey == null || i.Video == null ||
                    $"{i.Video.VideoFormatId}+{i.Video.AudioFormatId}+{i.Video.Container}" == videoFormatKey) &&
                (i.Status != DownloadStatus.Completed || File.Exists(i.FullPath)));
        }
    }

    public string ResolveDirectory(string? requested, string fileName)
    {
        // A valid requested directory wins and is made absolute.
        if (FileNameHelper.IsValidDirectory(requested)) return Path.GetFullPath(requested!);
        // Otherwise the configured directory is used when valid, and the default download
        // directory when not.
        var dir = FileNameHelper.IsValidDirectory(Settings.DownloadDirectory) ? Settings.DownloadDirectory : AppPaths.DefaultDownloadDir;
        if (Settings.SortIntoCategoryFolders)
        {
            var cat = FileNameHelper.CategoryFor(fileName);
            // The category "Other" gets no subfolder, because combining with "" returns dir
            // unchanged.
            return Path.Combine(dir, cat == "Other" ? "" : cat);
        }
        return dir;
    }

    public DownloadItem Add(AddRequest r)
    {
        // Rejects anything that is not an http(s) link with an ArgumentException.
        if (!UrlValidator.IsHttpUrl(r.Url, out var uri))
            throw new ArgumentException("Only http:// and https:// links can be downloaded.");

        var item = new DownloadItem
        {
            Url = uri!.AbsoluteUri,
            Referrer = UrlValidator.IsHttpUrl(r.Referrer) ? r.Referrer : null,
            UserAgent = UrlValidator.CleanHeaderValue(r.UserAgent, 1024),
            ProtectedCookies = SecretProtector.Protect(UrlValidator.CleanHeaderValue(r.Cookies, 32 * 1024)),
            Headers = SanitizeHeaders(r.Headers),
            Priority = r.Priority,
            MaxConnections = Math.Clamp(r.MaxConnections, 0, 32),
            ScheduledAt = r.ScheduledAt,
            MimeType = r.MimeType,
        };

        if (r.Video != null)
        {
            item.Kind = DownloadKind.Video;
            item.Video = r.Video;
            // Without a usable source URL, the video falls back to the download link itself.
            if (!UrlValidator.IsHttpUrl(item.Video.SourceUrl)) item.Video.SourceUrl = item.Url;
            item.Video.ProtectedNetscapeCookies = SecretProtector.Protect(r.NetscapeCookies);
            // An unsupported container is replaced; for example, "mkv" becomes "mp4".
            if (item.Video.Container is not ("mp4" or "ts" or "m4a" or "mp3")) item.Video.Container = "mp4";
            // The user's name loses its extension so that the container decides it; for example,
            // "clip.webm" with container mp4 becomes "clip.mp4". When the name is blank, the title
            // is used instead.
            var userName = !string.IsNullOrWhiteSpace(r.FileName)
                ? Path.GetFileNameWithoutExtension(FileNameHelper.Sanitize(r.FileName!)) : null;
            var baseName = userName ?? FileNameHelper.FromTitle(item.Video.Title, "video");
            item.FileName = (string.IsNullOrWhiteSpace(baseName) ? FileNameHelper.FromTitle(item.Video.Title, "video") : baseName)
                            + "." + item.Video.Container;
            // Set even when the name came from the title.
            item.FileNameFromUser = true;
            // -1 means the size is unknown; video sizes are marked as estimates.
            item.TotalBytes = r.KnownSize ?? -1;
            item.TotalIsEstimate = true;
        }
        else
        {
            // The user's name is only sanitized. A name taken from the URL also gets an extension
            // from the MIME type where needed.
            var fileName = !string.IsNullOrWhiteSpace(r.FileName)
                ? FileNameHelper.Sanitize(r.FileName!)
                : FileNameHelper.EnsureExtension(FileNameHelper.Sanitize(FileNameHelper.FromUrl(item.Url)), r.MimeType);
            item.FileName = fileName;
            item.FileNameFromUser = !string.IsNullOrWhiteSpace(r.FileName);
            item.TotalBytes = r.KnownSize ?? -1;
            // Conversion is requested only when the name does not already end in .mp4.
            if (r.ConvertTo == "mp4" && !fileName.EndsWith(".mp4", StringComparison.OrdinalIgnoreCase))
                item.ConvertTo = "mp4";
        }

        item.Category = FileNameHelper.CategoryFor(item.FileName);
        item.Directory = ResolveDirectory(r.Directory, item.FileName);
        // The unique path avoids existing files and names reserved by other unfinished items; only
        // the file name is kept, since the directory is already set.
        item.FileName = Path.GetFileName(ResolveUniquePath(item.Directory, item.FileName, item.Id));
        // Scheduled items are queued too, and Pump holds them until they are due; other items not
        // started now wait as Paused.
        item.Status = r.StartNow || r.ScheduledAt != null ? DownloadStatus.Queued : DownloadStatus.Paused;

        lock (_lock) _items.Add(item);
        ItemAdded?.Invoke(item);
        SaveNow();
        Pump();
        return item;
    }

    private static Dictionary<string, string>? SanitizeHeaders(Dictionary<string, string>? h)
    {
        // Null in, null out.
        if (h == null) return null;
        // only the headers a site needs to accept the request; cookies are handled separately
        var allowed = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            { "Origin", "Accept", "Accept-Language", "Authorization", "X-Requested-With" };
        var result = new Dictionary<string, string>();
        // Keys outside the allow-list are dropped, comparing case-insensitively but keeping the
        // caller's spelling. A value that CleanHeaderValue rejects (limit 4096) is dropped too.
        foreach (var (k, v) in h)
        {
            if (!allowed.Contains(k)) continue;
            var cleaned = UrlValidator.CleanHeaderValue(v, 4096);
            if (cleaned != null) result[k] = cleaned;
        }
        // When nothing survives, null is stored rather than an empty dictionary.
        return result.Count == 0 ? null : result;
    }

    private bool IsReserved(string path, Guid except)
    {
        // A path counts as taken when another unfinished, non-failed item targets it, compared
        // case-insensitively; failed items release their names.
        lock (_lock)
            return _items.Any(i => i.Id != except && !i.IsFinished && i.Status != DownloadStatus.Failed
                                   && string.Equals(i.FullPath, path, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// The item's own id is excluded so its current path never collides with itself.
    /// </summary>
    public string ResolveUniquePath(string dir, string name, Guid self) =>
        FileNameHelper.GetUniquePath(dir, name, p => IsReserved(p, self));

    // -------------------------------------------------------------------------
    // queue control

    public void Pause(Guid id)
    {
        // For a running item, this only cancels; RunItemAsync then sets Paused, and Finish raises
        // ItemChanged, so this returns early. Otherwise only a Queued item changes to Paused,
        // though ItemChanged is raised either way.
        lock (_lock)
        {
            var item = _items.FirstOrDefault(i => i.Id == id);
            if (item == null) return;
            if (_running.TryGetValue(id, out var r))
            {
                r.Cts.Cancel(); // the task finishes as Paused
                return;
            }
            if (item.Status == DownloadStatus.Queued) item.Status = DownloadStatus.Paused;
        }
        Changed(id);
    }

    public void Resume(Guid id)
    {
        // A running item is left alone. Paused, Failed and Error items are requeued, which clears
        // their error, schedule and retry count; a Queued item keeps its schedule.
        lock (_lock)
        {
            var item = _items.FirstOrDefault(i => i.Id == id);
            if (item == null || _running.ContainsKey(id)) return;
            if (item.Status is DownloadStatus.Paused or DownloadStatus.Failed or DownloadStatus.Error)
            {
                item.Status = DownloadStatus.Queued;
                item.Error = null;
                item.ScheduledAt = null;
                item.AutoRetryCount = 0;
            }
        }
        // Changed and Pump run even when the status did not change.
        Changed(id);
        Pump();
    }

    public void StartNow(Guid id)
    {
        // Skips Pump's concurrency limit and schedule: the item starts at once under the lock. Any
        // status except Completed is restarted, Canceled included, and StartLocked raises
        // ItemChanged.
        lock (_lock)
        {
            var item = _items.FirstOrDefault(i => i.Id == id);
            if (item == null || _running.ContainsKey(id) || item.Status == DownloadStatus.Completed) return;
            item.Status = DownloadStatus.Queued;
            item.ScheduledAt = null;
            item.Error = null;
            StartLocked(item);
        }
    }

    public void Cancel(Guid id)
    {
        DownloadItem? item;
        lock (_lock)
        {
            // For a running item, the flag is set before cancelling so that RunItemAsync marks it
            // Canceled and cleans up its temp data.
            item = _items.FirstOrDefault(i => i.Id == id);
            if (item == null) return;
            if (_running.TryGetValue(id, out var r))
            {
                r.CancelRequested = true;
                r.Cts.Cancel();
                return;
            }
            // A completed item is left as it is; any other idle item becomes Canceled, and its
            // temp data is deleted outside the lock.
            if (item.Status == DownloadStatus.Completed) return;
            item.Status = DownloadStatus.Canceled;
        }
        CleanupTemp(item);
        Changed(id);
    }

    public void Remove(Guid id, bool deleteFile)
    {
        DownloadItem? item;
        Task? task = null;
        lock (_lock)
        {
            item = _items.FirstOrDefault(i => i.Id == id);
            if (item == null) return;
            if (_running.TryGetValue(id, out var r))
            {
                r.CancelRequested = true;
                r.Cts.Cancel();
                task = r.Task;
            }
        }
        // Waits outside the lock because Finish needs _lock to deregister the run. A timeout or a
        // task failure is ignored and removal goes ahead; a run still going is deregistered here,
        // so Tick never looks for its removed item.
        try { task?.Wait(TimeSpan.FromSeconds(10)); } catch { }
        // The run entry is dropped too, in case the wait timed out.
        lock (_lock) { _items.Remove(item); _running.Remove(id); }
        // Partial data of unfinished items is always deleted.
        if (item.Status != DownloadStatus.Completed) CleanupTemp(item);
        // A finished file is deleted only on request, through the replaceable FileDeleter.
        if (deleteFile && item.Status == DownloadStatus.Completed)
        {
            try { if (File.Exists(item.FullPath)) FileDeleter(item.FullPath); }
            catch (Exception ex) { Log.Warn("Delete failed: " + ex.Message); }
        }
        ItemRemoved?.Invoke(item);
        SaveNow();
    }

    public void PauseAll()
    {
        // Takes its snapshot from Items, so Pause, which takes the lock, runs outside it.
        foreach (var item in Items.Where(i => i.IsActive || i.Status == DownloadStatus.Queued).ToList())
            Pause(item.Id);
    }

    public void ResumeAll()
    {
        // Failed items are resumed as well; Error items are not selected here, though Resume
        // accepts them.
        foreach (var item in Items.Where(i => i.Status is DownloadStatus.Paused or DownloadStatus.Failed).ToList())
            Resume(item.Id);
    }

    public void SetPriority(Guid id, DownloadPriority p)
    {
        var item = Find(id);
        if (item == null) return;
        // Running items are not affected; Pump uses the new priority for later starts.
        item.Priority = p;
        Changed(id);
        Pump();
    }

    public void SetSpeedLimit(Guid id, long bytesPerSecond)
    {
        var item = Find(id);
        if (item == null) return;
        // Negative values become 0. Only a deferred save follows, with no ItemChanged.
        item.SpeedLimit = Math.Max(0, bytesPerSecond);
        RequestSave();
    }

    private static void CleanupTemp(DownloadItem item)
    {
        // Failures while deleting the temp file are ignored. The counters and segments are reset
        // so a later restart begins at byte 0.
        try { if (File.Exists(item.TempPath)) File.Delete(item.TempPath); } catch { }
        if (item.Kind == DownloadKind.Video) VideoJob.DeleteWorkDir(item);
        item.Segments = [];
        item.SetDownloaded(0);
        item.DownloadedBytesSaved = 0;
        item.Speed = 0;
    }

    private void Changed(Guid id)
    {
        var item = Find(id);
        // Raises ItemChanged only when the item still exists; the save is always requested.
        if (item != null) ItemChanged?.Invoke(item);
        RequestSave();
    }

    public int RunningCount { get { lock (_lock) return _running.Count; } }

    // -------------------------------------------------------------------------
    // scheduler

    public void Pump()
    {
        // Once ShutdownAsync has run, nothing new starts.
        if (_disposed) return;
        lock (_lock)
        {
            var now = DateTimeOffset.Now;
            // The limit is clamped to 1..20. For example, with a limit of 3 and 2 running, only
            // the first ready item starts: highest priority first, with ties going to the earliest
            // CreatedAt. Items scheduled for later are skipped, and Tick pumps again when one
            // becomes due.
            var limit = Math.Clamp(Settings.MaxConcurrentDownloads, 1, 20);
            var ready = _items
                .Where(i => i.Status == DownloadStatus.Queued && !_running.ContainsKey(i.Id) &&
                            (i.ScheduledAt == null || i.ScheduledAt <= now))
                .OrderByDescending(i => i.Priority)
                .ThenBy(i => i.CreatedAt)
                .ToList();
            foreach (var item in ready)
            {
                if (_running.Count >= limit) break;
                StartLocked(item);
            }
        }
    }

    /// <summary>
    /// Needs _lock held by the caller. The run is registered before the task is launched, so a
    /// concurrent Pump cannot start the item twice.
    /// </summary>
    private void StartLocked(DownloadItem item)
    {
        // LastBytes and LastTicks seed Tick's speed estimate so that the first sample measures
        // from this start.
        var run = new Running { Cts = new CancellationTokenSource(), LastBytes = item.DownloadedBytes, LastTicks = Environment.TickCount64 };
        _running[item.Id] = run;
        item.Status = DownloadStatus.Downloading;
        item.Error = null;
        item.Stage = "Starting";
        item.SpeedHistory.Clear();
        // Task.Run keeps the job off the caller's thread, which is holding _lock.
        run.Task = Task.Run(() => RunItemAsync(item, run));
        ItemChanged?.Invoke(item);
    }

    private async Task RunItemAsync(DownloadItem item, Running run)
    {
        try
        {
            if (item.Kind == DownloadKind.Video)
            {
                // Connections come from the item when set, else from the settings, clamped to
                // 1..16.
                var job = new VideoJob(item, Math.Clamp(item.MaxConnections > 0 ? item.MaxConnections : Settings.MaxConnectionsPerDownload, 1, 16), Settings.GlobalSpeedLimit,
                    Settings.UseHardwareAcceleration, RequestSave, (d, n) => ResolveUniquePath(d, n, item.Id));
                await job.RunAsync(run.Cts.Token).ConfigureAwait(false);
            }
            else
            {
                // When a conversion was interrupted and the downloaded file exists, the download
                // is skipped and only the conversion runs again.
                if (!(item.ConvertPending && File.Exists(item.FullPath)))
                {
                    var job = new HttpDownloadJob(item, Http, _globalLimiter, EngineOptions, RequestSave,
                        (d, n) => ResolveUniquePath(d, n, item.Id));
                    // Stored so Tick can take snapshots of the live segments.
                    run.Job = job;
                    await job.RunAsync(run.Cts.Token).ConfigureAwait(false);
                    item.LinkExpired = false; // the link is evidently good again
                }
                if (item.ConvertTo == "mp4")
                    await ConvertDirectAsync(item, run.Cts.Token).ConfigureAwait(false);
            }

            item.Status = DownloadStatus.Completed;
            item.CompletedAt = DateTimeOffset.Now;
            item.Stage = "Completed";
            item.Error = null;
            // Cookies are cleared once the item completes.
            item.ProtectedCookies = null; // no longer needed once done
            // Recomputed because a conversion may have changed the extension.
            item.Category = FileNameHelper.CategoryFor(item.FileName);
            Log.Info("Completed " + item.FullPath);
            Finish(item, completed: true);
        }
        catch (OperationCanceledException) when (run.Cts.IsCancellationRequested)
        {
            // Only cancellations from this run's token land here. Cancel and Remove set
            // CancelRequested and end as Canceled; Pause and ShutdownAsync do not, so the item
            // ends as Paused.
            if (run.CancelRequested)
            {
                item.Status = DownloadStatus.Canceled;
                item.Stage = "Canceled";
                CleanupTemp(item);
            }
            else
            {
                item.Status = DownloadStatus.Paused;
                item.Stage = "Paused";
            }
            Finish(item, completed: false);
        }
        catch (LinkExpiredException ex)
        {
            // No automatic retry here; the flag lets BeginRefresh and the UI offer a fresh link.
            item.LinkExpired = true;
            item.Error = ex.Message;
            item.Status = DownloadStatus.Failed;
            item.Stage = "Link expired";
            Finish(item, completed: false);
            ItemFailed?.Invoke(item);
        }
        catch (Exception ex)
        {
            Log.Error("Download failed: " + item.Url, ex);
            // Known exception types show their message as is; any other is prefixed.
            item.Error = ex is DownloadException or InvalidOperationException or IOException or UnauthorizedAccessException
                         or ArgumentException or TimeoutException ? ex.Message : "Unexpected error: " + ex.Message;
            item.Status = DownloadStatus.Failed;
            item.Stage = "Failed";
            var retryable = ex is DownloadException { Retryable: true } ||
                            ex is HttpRequestException ||
                            ex is TimeoutException ||
                            (ex is IOException && ex is not FileNotFoundException);
            // Up to three retries, 30 s apart times the attempt: the delays are 30, 60 and then 90
            // s. A requeued item keeps a ScheduledAt, so Tick starts it when due, and ItemFailed
            // is raised only when no retry was queued.
            if (retryable && Settings.AutoRetryFailed && item.AutoRetryCount < 3 && !run.CancelRequested)
            {
                item.AutoRetryCount++;
                item.Status = DownloadStatus.Queued;
                item.ScheduledAt = DateTimeOffset.Now.AddSeconds(30 * item.AutoRetryCount);
                item.Stage = $"Waiting to retry ({item.AutoRetryCount}/3)";
            }
            Finish(item, completed: false);
            if (item.Status == DownloadStatus.Failed) ItemFailed?.Invoke(item);
        }
    }

    private async Task ConvertDirectAsync(DownloadItem item, CancellationToken ct)
    {
        // ConvertPending is saved before converting. If the process stops, RunItemAsync later
        // skips the download and retries only the conversion.
        item.ConvertPending = true;
        item.Status = DownloadStatus.Processing;
        item.Stage = "Checking the video";
        item.Speed = 0;
        ItemChanged?.Invoke(item);
        SaveNow(); // a crash right here must not lose the original bytes
        try
        {
            var output = await VideoJob.ConvertFileToMp4Async(item, Settings.UseHardwareAcceleration,
                (d, n) => ResolveUniquePath(d, n, item.Id), ct).ConfigureAwait(false);
            item.FileName = Path.GetFileName(output);
            MarkOfTheWeb.Apply(output, item.Url, item.Referrer); // the rename must keep the mark
            // Size and progress now describe the converted file.
            item.TotalBytes = new FileInfo(output).Length;
            item.SetDownloaded(item.TotalBytes);
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            // the original download is fine; never lose it over a failed optimisation
            Log.Warn("Could not convert " + item.FileName + " to MP4; keeping the original: " + ex.Message);
            item.Note = "Kept the original format: " + ex.Message;
        }
        // Cleared after success or failure, so a failed conversion is not attempted again.
        item.ConvertTo = null;
        item.ConvertPending = false;
    }

    private void Finish(DownloadItem item, bool completed)
    {
        // Deregistering first frees the slot before Pump runs below.
        lock (_lock) _running.Remove(item.Id);
        item.Speed = 0;
        item.ActiveConnections = 0;
        ItemChanged?.Invoke(item);
        if (completed) ItemCompleted?.Invoke(item);
        SaveNow();
        Pump();
    }

    // -------------------------------------------------------------------------
    // periodic bookkeeping: speeds, snapshots, periodic save

    private void Tick()
    {
        // Failures are logged, because an exception escaping a timer callback would be unhandled.
        try
        {
            List<(DownloadItem, Running)> active;
            // Item and run pairs are copied under the lock; the work happens outside it.
            lock (_lock)
                active = _running.Select(r => (_items.First(i => i.Id == r.Key), r.Value)).ToList();

            var now = Environment.TickCount64;
            foreach (var (item, run) in active)
            {
                if (item.Kind == DownloadKind.Http)
                {
                    var bytes = item.DownloadedBytes;
                    var dt = (now - run.LastTicks) / 1000.0;
                    // Samples at least 0.2 s apart feed a moving average weighted 0.6 old to 0.4
                    // new. For example, 1000 B/s followed by 2000 bytes in 1 s gives 1400 B/s.
                    if (dt > 0.2)
                    {
                        var instant = Math.Max(0, (bytes - run.LastBytes) / dt);
                        item.Speed = item.Speed <= 0 ? instant : item.Speed * 0.6 + instant * 0.4;
                        // With no new bytes, a speed below 1 KiB/s is snapped to 0 rather than
                        // decaying forever.
                        if (instant == 0 && item.Speed < 1024) item.Speed = 0;
                        run.LastBytes = bytes;
                        run.LastTicks = now;
                    }
                    if (run.Job != null)
                        item.LiveSegments = run.Job.SnapshotSegments();
                }
                // Video items get no speed update here; their current Speed is still appended to
                // the history.
                item.SpeedHistory.Add(item.Speed);
            }

            // Saves when one was requested, or every 5 seconds while anything runs.
            if (Interlocked.Exchange(ref _saveRequested, 0) == 1 ||
                (active.Count > 0 && now - _lastSaveTicks > 5000))
                SaveNow();

            // start whatever became due
            bool due;
            // Only scheduled items are checked here; unscheduled queued ones rely on other Pump
            // calls.
            lock (_lock)
                due = _items.Any(i => i.Status == DownloadStatus.Queued && !_running.ContainsKey(i.Id) &&
                                      i.ScheduledAt is DateTimeOffset t && t <= DateTimeOffset.Now);
            if (due) Pump();
        }
        catch (Exception ex) { Log.Warn("Tick failed: " + ex.Message); }
    }

    public double TotalSpeed
    {
        // Sums the speeds of running items only.
        get { lock (_lock) return _items.Where(i => _running.ContainsKey(i.Id)).Sum(i => i.Speed); }
    }

    /// <summary>
    /// Stops all running downloads, waits for them up to the timeout, and saves them as
    /// queued so they continue on the next start.
    /// </summary>
    public async Task ShutdownAsync(TimeSpan timeout)
    {
        List<Guid> wasRunning;
        List<Task> tasks;
        lock (_lock)
        {
            // Set first so that Pump, including the one in Finish, starts nothing new.
            _disposed = true;
            wasRunning = _running.Keys.ToList();
            foreach (var r in _running.Values) r.Cts.Cancel();
            tasks = _running.Values.Select(r => r.Task).Where(t => t != null).Cast<Task>().ToList();
        }
        // A timeout or a task failure is ignored so the save still happens.
        try { await Task.WhenAll(tasks).WaitAsync(timeout).ConfigureAwait(false); } catch { }
        // Items that were running, or still show an active status, are saved as Queued unless they
        // ended Completed, Canceled or Failed. A download paused by this cancellation is therefore
        // stored as Queued, and Load then picks Queued or Paused.
        lock (_lock)
            foreach (var item in _items.Where(i => wasRunning.Contains(i.Id) ||
                                                  i.Status is DownloadStatus.Downloading or DownloadStatus.Processing))
                if (item.Status is not (DownloadStatus.Completed or DownloadStatus.Canceled or DownloadStatus.Failed))
                    item.Status = DownloadStatus.Queued;
        SaveNow();
    }

    public void Dispose()
    {
        // Stops the timer and the client but does not cancel running downloads, as ShutdownAsync
        // does.
        _tick.Dispose();
        Http.Dispose();
    }

    /// <summary>
    /// Per-run state, shared by the scheduler, Tick and the task running the item.
    /// </summary>
    private sealed class Running
    {
        /// <summary>
        /// Created in StartLocked; Pause, Cancel, Remove and ShutdownAsync cancel it.
        /// </summary>
        public CancellationTokenSource Cts = null!;
        /// <summary>
        /// Assigned only after the task has been launched, so ShutdownAsync filters out nulls.
        /// </summary>
        public Task? Task;
        /// <summary>
        /// Set only for HTTP jobs.
        /// </summary>
        public HttpDownloadJob? Job;
        /// <summary>
        /// Set by Cancel and Remove, so cancellation ends as Canceled rather than Paused.
        /// </summary>
        public bool CancelRequested;
        /// <summary>
        /// Byte count at Tick's last speed sample.
        /// </summary>
        public long LastBytes;
        /// <summary>
        /// Tick count at Tick's last speed sample.
        /// </summary>
        public long LastTicks;
    }

    /// <summary>
    /// The outcome of offering a browser-captured link to an expired item.
    /// </summary>
    public enum RefreshResult
    {
        /// <summary>
        /// No usable waiting item matched, or the item or link was unusable.
        /// </summary>
        NotWaiting,
        /// <summary>
        /// The link passed IsSameFile and the item was resumed with it.
        /// </summary>
        Attached,
        /// <summary>
        /// The probe showed another file, so nothing was changed.
        /// </summary>
        DifferentFile,
    }
}
