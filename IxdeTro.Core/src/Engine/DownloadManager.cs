using System.Collections.ObjectModel;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using IxdeTro.Core.Bridge;
using IxdeTro.Core.Util;
using IxdeTro.Core.Streams;
using IxdeTro.Core.Models;

namespace IxdeTro.Core.Engine;

/// <summary>
/// Owns every download: the queue, the running tasks, speed sampling, and persistence.
/// UI code subscribes to <see cref="Items"/> (it is marshalled onto the UI thread).
/// </summary>
public sealed class DownloadManager : IDisposable
{
    /// <summary>
    /// Guards _all, _running and _lastSample; _saveLock only serialises writes of the state file,
    /// so Save takes _lock briefly for a snapshot and then writes outside it.
    /// </summary>
    private readonly object _lock = new();
    private readonly List<DownloadItem> _all = new();
    private readonly Dictionary<Guid, CancellationTokenSource> _running = new();
    private readonly Dictionary<Guid, (long bytes, DateTime at)> _lastSample = new();
    private readonly SpeedLimiter _limiter = new();
    private readonly HttpClient _http;
    private readonly object _saveLock = new();
    private readonly System.Threading.Timer _timer;
    private int _ticks;
    private bool _dirty;
    /// <summary>Set by Dispose, under _lock: from then on Pump starts nothing.</summary>
    private bool _disposed;
    /// <summary>
    /// Set by Load or the first Add. Until then Save does nothing, so an early save cannot replace
    /// a queue on disk with an empty list.
    /// </summary>
    private volatile bool _loaded;

    public ObservableCollection<DownloadItem> Items { get; } = new();
    public AppSettings Settings { get; private set; }

    /// <summary>Routes UI updates; replaced by the shell to marshal onto the dispatcher.</summary>
    public Action<Action> Dispatch { get; set; } = a => a();

    public event Action<DownloadItem>? DownloadCompleted;
    public event Action<DownloadItem>? DownloadFailed;
    public event Action<DownloadItem>? DownloadStarted;

    /// <summary>Combined speed of every running download, bytes/sec.</summary>
    public double TotalSpeed { get; private set; }

    public static string StatePath => Path.Combine(AppSettings.DataDir, "downloads.json");

    public DownloadManager(AppSettings settings)
    {
        Settings = settings;
        _http = new HttpClient(new SocketsHttpHandler
        {
            AllowAutoRedirect = true,
            MaxAutomaticRedirections = 10,
            UseCookies = false,
            AutomaticDecompression = DecompressionMethods.None,   // we serve bytes as-is
            MaxConnectionsPerServer = 64,
            ConnectTimeout = TimeSpan.FromSeconds(45),
            PooledConnectionLifetime = TimeSpan.FromMinutes(5),
            ConnectCallback = SmartConnect.ConnectAsync          // try every address, IPv4 and IPv6
        })
        {
            // With the client-wide timeout switched off, a long download is never cut off just for
            // taking a long time.
            Timeout = Timeout.InfiniteTimeSpan               // timeouts are per read, not whole-download
        };
        // The setting is in KB/s and the limiter works in bytes/s: 512 KB/s becomes 524288. Zero
        // leaves the limit at zero.
        _limiter.LimitBytesPerSec = settings.SpeedLimitKBps * 1024;
        // Fires every 200 ms, starting 200 ms from now, on a thread-pool thread. Tick takes _lock
        // itself, because it can run at the same time as any other method here.
        _timer = new System.Threading.Timer(_ => Tick(), null, 200, 200);
    }

    public void ApplySettings(AppSettings settings)
    {
        // Normalize runs before the settings are stored, saved or used by Pump, which reads
        // MaxConcurrent.
        settings.Normalize();   // nothing below can be allowed to back the app into a corner
        Settings = settings;
        _limiter.LimitBytesPerSec = settings.SpeedLimitKBps * 1024;
        settings.Save();
        Pump();
    }

    public void SetSpeedLimit(long kbps)
    {
        // A negative value is clamped to 0, so the byte limit below is never negative.
        Settings.SpeedLimitKBps = Math.Max(0, kbps);
        _limiter.LimitBytesPerSec = Settings.SpeedLimitKBps * 1024;
        Settings.Save();
    }

    // ---- Probing & adding --------------------------------------------------

    public Task<StreamInfo> ProbeStreamAsync(string url, string? referrer, string? cookies, string? userAgent, CancellationToken ct)
        => StreamProbe.ProbeAsync(_http, url, referrer, cookies, userAgent, ct);

    /// <summary>Whether this page should be read with IxdeTro's own YouTube reader rather than yt-dlp.</summary>
    public bool UseBuiltInYouTube(string url)
    {
        if (!YouTubeDirect.IsYouTubeVideo(url)) return false;
        // Any value other than "BuiltIn" or "YtDlp" uses the built-in reader only when no yt-dlp
        // is found.
        return Settings.YouTubeMethod switch
        {
            "BuiltIn" => true,
            "YtDlp"   => false,
            _         => !HasSiteHelper
        };
    }

    /// <summary>Whether there's any way at all to download this page — yt-dlp installed, or YouTube built in.</summary>
    public bool CanDownloadPage(string url) => HasSiteHelper || UseBuiltInYouTube(url);

    /// <summary>
    /// Reads a page with IxdeTro's own YouTube reader if that's the choice,
    /// otherwise with yt-dlp against every site it knows.
    /// </summary>
    public async Task<SiteVideoInfo> ProbeSiteAsync(string url, string? referrer, string? cookies,
        string? userAgent, CancellationToken ct, string? visitorData = null)
    {
        if (UseBuiltInYouTube(url))
            return YouTubeDirect.ToSiteInfo(await YouTubeDirect.GetAsync(_http, url, ct, visitorData).ConfigureAwait(false));

        return await ProbeWithYtDlpAsync(url, referrer, cookies, userAgent, ct).ConfigureAwait(false);
    }

    private Task<SiteVideoInfo> ProbeWithYtDlpAsync(string url, string? referrer, string? cookies,
        string? userAgent, CancellationToken ct)
    {
        var exe = YtDlp.Find(Settings.YtDlpPath)
            ?? throw new InvalidOperationException("This site needs the free yt-dlp helper. Put yt-dlp.exe next to IxdeTro.exe, or choose it in Settings → Video.");

        return YtDlp.ProbeAsync(exe, url, referrer, cookies, userAgent, ct);
    }

    public bool HasSiteHelper => YtDlp.Find(Settings.YtDlpPath) != null;

    /// <summary>Installs a helper next to the app with one click.</summary>
    public Task InstallHelperAsync(Helper helper, IProgress<(long done, long total)>? progress, CancellationToken ct)
        => HelperInstaller.InstallAsync(_http, helper, progress, ct);

    /// <summary>
    /// Checks whether IxdeTro can fetch the same file the browser was about to download: a web page instead of
    /// the file, or a file of a different size, means it can't. Returns the reason, or null when it plainly is the file.
    /// </summary>
    public async Task<string?> CheckBrowserLinkAsync(BrowserRequest request, CancellationToken ct)
    {
        try
        {
            var meta = await ProbeAsync(request.Url, request.Referrer, request.Cookies, request.UserAgent, ct)
                .ConfigureAwait(false);

            // The answer only counts as a web page when the browser did not expect one itself. A
            // page the browser saved as HTML is not rejected.
            if (!(request.Mime ?? "").Contains("html", StringComparison.OrdinalIgnoreCase)
                && (meta.ContentType ?? "").Contains("html", StringComparison.OrdinalIgnoreCase))
                return "the site sent IxdeTro a web page instead of the file";

            // Sizes are compared only when both sides know one. A zero or negative size on either
            // side skips the check.
            if (request.FileSize > 0 && meta.Length > 0 && meta.Length != request.FileSize)
                return "the site sent IxdeTro a different file than the browser got";

            return null;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception ex)
        {
            // The site refused us; the short error is the reason to leave it to the browser.
            return NetErrors.Short(ex, request.Url);
        }
    }

    public Task<ProbeResult> ProbeAsync(string url, string? referrer, string? cookies, string? userAgent, CancellationToken ct)
        => HttpProbe.ProbeAsync(_http, url, referrer, cookies, userAgent, ct);

    public DownloadItem Add(NewDownload req, bool startNow)
    {
        // Marks the queue as loaded so the Save below can write. Otherwise an item added before
        // Load would never be saved.
        _loaded = true;
        var fileName = FileNames.Sanitize(string.IsNullOrWhiteSpace(req.FileName)
            ? FileNames.FromUrl(req.Url) : req.FileName!);
        var category = string.IsNullOrWhiteSpace(req.Category) ? Categories.FromFileName(fileName) : req.Category!;
        var folder = string.IsNullOrWhiteSpace(req.Folder) ? Settings.FolderFor(category) : req.Folder!;

        DownloadItem item;
        lock (_lock)
        {
            // Never collide with a file that already exists on disk or is being downloaded right now.
            var taken = new HashSet<string>(_all.Select(i => i.FullPath), StringComparer.OrdinalIgnoreCase);
            // Checks the finished name, the single-part file and the folder of a segmented
            // download. This way a new item cannot adopt the leftover parts of another download
            // with the same name.
            fileName = FileNames.Unique(folder, fileName,
                p => taken.Contains(p) || File.Exists(p) || File.Exists(p + ".fluxpart") || Directory.Exists(p + ".fluxparts"));

            item = new DownloadItem
            {
                Url = req.Url,
                FileName = fileName,
                Folder = folder,
                Category = category,
                TotalBytes = req.KnownSize,
                Referrer = req.Referrer,
                Cookies = req.Cookies,
                UserAgent = req.UserAgent,
                Kind = req.Kind,
                VideoPlaylist = req.VideoPlaylist,
                AudioPlaylist = req.AudioPlaylist,
                QualityLabel = req.QualityLabel,
                MaxHeight = req.MaxHeight,
                AudioOnly = req.AudioOnly,
                AudioUrl = req.AudioUrl,
                VisitorData = req.VisitorData,
                Meta = req.Meta,
                AwaitingConfirm = req.AwaitingConfirm,
                Status = DownloadStatus.Queued
            };
            _all.Add(item);
        }

        // The item goes to the top of the list, so the newest download shows first. This matches
        // the newest-first order Load uses.
        Dispatch(() => Items.Insert(0, item));
        Save();

        // When startNow is true, Start runs even if every concurrent slot is in use. Otherwise
        // Pump starts the item only if a slot is free.
        if (startNow) Start(item); else Pump();
        return item;
    }

    /// <summary>
    /// Takes over a download the browser already accepted. The browser has the file and is writing it to disk wherever
    /// it decides, so this item only follows it: copy of its URL and cookies (so a lost connection, or a cancel,
    /// has somewhere to go) and a placeholder spot in the list until the browser reports in.
    /// </summary>
    public DownloadItem AddBrowserDownload(string browserRef, string url, string fileName, long size,
        string? referrer, string reason)
    {
        fileName = FileNames.Sanitize(string.IsNullOrWhiteSpace(fileName) ? FileNames.FromUrl(url) : fileName);
        var category = Categories.FromFileName(fileName);
        var folder = Settings.FolderFor(category);

        DownloadItem item;
        lock (_lock)
        {
            var taken = new HashSet<string>(_all.Select(i => i.FullPath), StringComparer.OrdinalIgnoreCase);
            // Only the final path is checked. The browser writes the file, so there are no part
            // files to collide with.
            fileName = FileNames.Unique(folder, fileName,
                p => taken.Contains(p) || File.Exists(p));

            item = new DownloadItem
            {
                Url = url, FileName = fileName, Folder = folder, Category = category,
                Referrer = referrer, Kind = DownloadKind.Browser, BrowserRef = browserRef,
                TotalBytes = size > 0 ? size : -1,
                Status = DownloadStatus.Downloading, LastBrowserUpdate = DateTime.UtcNow,
                Note = $"The browser is downloading this one for IxdeTro: {reason}."
            };
            _all.Add(item);
        }
        Dispatch(() => Items.Insert(0, item));
        Save();
        return item;
    }

    /// <summary>
    /// The extension's report on one of its downloads, and its answer: what to do next
    /// (pause / resume / cancel / done). When the browser has finished, this is where the file gets moved
    /// into the download folder — so nothing larger than one small message ever crosses the bridge.
    /// </summary>
    public string? UpdateBrowserDownload(string browserRef, long received, long total, string state, bool paused,
        string? path, string? error)
    {
        DownloadItem item;
        lock (_lock)
        {
            // LastOrDefault picks the newest unfinished item for this reference, in case a
            // reference is reused after an earlier download completed.
            item = _all.LastOrDefault(i => i.IsBrowser && i.BrowserRef == browserRef && i.Status != DownloadStatus.Completed);
            // A download removed from the list is told to cancel; anything else unknown is simply done.
            if (item == null)
                return _droppedBrowserRefs.Remove(browserRef) ? "cancel" : "done";
        }

        var now = DateTime.UtcNow;
        var seconds = (now - item.LastBrowserUpdate).TotalSeconds;
        // Speed is updated only when time has passed and the count did not go backwards. A restart
        // or a duplicate report leaves the old speed in place.
        if (seconds > 0 && received >= item.DownloadedBytes)
        {
            var instant = (received - item.DownloadedBytes) / seconds;
            // The average weighs the new reading at 40%. Old 100 KB/s with a new 200 KB/s gives
            // 140 KB/s. The first reading is used as it is.
            item.Speed = item.Speed <= 0 ? instant : item.Speed * 0.6 + instant * 0.4;
        }
        item.LastBrowserUpdate = now;
        item.DownloadedBytes = Math.Max(0, received);
        if (total > 0) item.TotalBytes = total;

        switch (state)
        {
            case "complete":
                item.Speed = 0;
                var adopted = MoveIntoPlace(item, path, received);
                // The size is taken from the file on disk if it is where the item points. If not,
                // the browser's count is used.
                item.DownloadedBytes = item.TotalBytes = !File.Exists(item.FullPath) ? received : new FileInfo(item.FullPath).Length;
                item.Note = adopted ? null : "Downloaded by the browser; it's still in the browser's download folder.";
                item.CompletedAt = DateTime.Now;
                item.Status = DownloadStatus.Completed;
                Save();
                DownloadCompleted?.Invoke(item);
                // "erase" only when the file was adopted, so the extension forgets a download
                // whose file it no longer holds.
                return adopted ? "erase" : "done";

            case "interrupted":
                item.Speed = 0;
                item.Error = "The browser stopped this download" + (string.IsNullOrEmpty(error) ? "" : $" ({error})") +
                             ". Start it again from the page, or resume it in the browser's downloads (Ctrl+J).";
                item.Status = DownloadStatus.Error;
                Save();
                return "done";
        }

        // A pending pause or resume is sent once, then cleared. While one is pending the status is
        // left as the user set it, not as the report says.
        var command = item.PendingCommand;
        item.PendingCommand = null;
        if (command == null)
        {
            item.Status = paused ? DownloadStatus.Paused : DownloadStatus.Downloading;
        }
        if (paused) item.Speed = 0;
        // Progress reports only mark the state as dirty. Tick saves it at most about every 3 s
        // instead of writing the file on each message.
        _dirty = true;
        return command;
    }

    /// <summary>
    /// Moves a browser-finished download into the download folder, so "Open folder" means something.
    /// Returns whether the file ended up where IxdeTro expects it.
    /// </summary>
    private bool MoveIntoPlace(DownloadItem item, string? path, long size)
    {
        // When the browser's report does not match the file on disk (no path, no file, or the
        // wrong size), the file is left alone.
        if (string.IsNullOrEmpty(path) || !File.Exists(path) || (size > 0 && new FileInfo(path).Length != size))
            return false;   // browser's record is wrong
        try
        {
            // The file is already in place, and moving it onto itself would fail.
            if (string.Equals(Path.GetFullPath(path), Path.GetFullPath(item.FullPath), StringComparison.OrdinalIgnoreCase))
                return true;

            Directory.CreateDirectory(item.Folder);
            // The name is made unique against existing files at the time of the move. The name
            // chosen when the item was added may have been taken since.
            var name = FileNames.Unique(item.Folder, item.FileName, File.Exists);
            File.Move(path, Path.Combine(item.Folder, name));
            item.FileName = name;
            return true;
        }
        catch
        {
            // Couldn't move it — point the item at the file where it is.
            item.Folder = Path.GetDirectoryName(path)!;
            item.FileName = Path.GetFileName(path);
            return false;
        }
    }

    // ---- Moving a download from one folder to another ----------------------

    /// <summary>
    /// Moves a finished file or a paused download's parts to a new folder and/or name.
    /// Running downloads are paused first and resumed where they stopped.
    /// </summary>
    public async Task RelocateAsync(DownloadItem item, string folder, string fileName, string? category)
    {
        fileName = FileNames.Sanitize(fileName);
        // "unchanged" is true when nothing changed: same folder and same name, ignoring case. In that
        // case only the category needs saving.
        var unchanged = string.Equals(Path.GetFullPath(folder), Path.GetFullPath(item.Folder), StringComparison.OrdinalIgnoreCase)
                    && string.Equals(fileName, item.FileName, StringComparison.OrdinalIgnoreCase);
        if (category != null) item.Category = category;
        if (unchanged) { Save(); return; }

        var wasRunning = false;
        lock (_lock) wasRunning = _running.ContainsKey(item.Id);
        if (wasRunning)
        {
            Pause(item);
            // Waits up to 100 × 50 ms = 5 s for the worker to finish, so the part files are closed
            // before they are moved. After that the move goes ahead anyway.
            for (var i = 0; i < 100; i++)
            {
                lock (_lock) if (!_running.ContainsKey(item.Id)) break;
                await Task.Delay(50).ConfigureAwait(false);
            }
        }

        Directory.CreateDirectory(folder);

        string target;
        lock (_lock)
        {
            // The item's own current path is left out of the taken set, so renaming back to the
            // same name is not counted as a collision.
            var taken = new HashSet<string>(_all.Where(i => i != item).Select(i => i.FullPath), StringComparer.OrdinalIgnoreCase);
            fileName = FileNames.Unique(folder, fileName,
                p => taken.Contains(p) || File.Exists(p) || File.Exists(p + ".fluxpart") || Directory.Exists(p + ".fluxparts"));
        }
        target = Path.Combine(folder, fileName);
        if (item.Status == DownloadStatus.Completed)
        {
            if (File.Exists(item.FullPath)) File.Move(item.FullPath, target);
        }
        else if (!item.IsBrowser)
        {
            // The single part file and the segment folder move with the new name, so a later
            // resume finds them next to the target.
            if (File.Exists(item.PartPath)) File.Move(item.PartPath, target + ".fluxpart");
            if (Directory.Exists(item.WorkDir)) Directory.Move(item.WorkDir, target + ".fluxparts");
        }

        item.Folder = folder;
        item.FileName = fileName;
        Save();

        // Restarts only what this call paused. A download paused before the call stays paused.
        if (wasRunning) Start(item);
    }

    private readonly HashSet<string> _droppedBrowserRefs = new();

    // ---- Control -----------------------------------------------------------

    public void Start(DownloadItem item)
    {
        if (item.IsBrowser)
        {
            if (item.Status == DownloadStatus.Completed) return;
            // Browser has the file; this is a request, not an order. If the browser hasn't reported lately,
            // tell the user where to resume it.
            if ((DateTime.UtcNow - item.LastBrowserUpdate).TotalSeconds > 10)
                item.Note = "The browser isn't reporting this download any more. Resume it in the browser's downloads (Ctrl+J).";
            item.PendingCommand = "resume";
            item.Error = null;
            item.Status = DownloadStatus.Downloading;
            return;
        }

        CancellationTokenSource cts;
        lock (_lock)
        {
            // Checked under the lock so two calls cannot start two workers for one item. A
            // finished item is never restarted.
            if (_running.ContainsKey(item.Id) || item.Status == DownloadStatus.Completed) return;
            cts = new CancellationTokenSource();
            _running[item.Id] = cts;
            // Sets the starting point for Tick, so the first speed reading counts only bytes
            // received after this start.
            _lastSample[item.Id] = (item.DownloadedBytes, DateTime.UtcNow);
        }

        item.Error = null;
        item.Status = DownloadStatus.Connecting;
        DownloadStarted?.Invoke(item);
        // Fire-and-forget. RunAsync handles all of its own failures, and its finally block frees
        // the slot.
        _ = RunAsync(item, cts);
    }

    public void Pause(DownloadItem item)
    {
        if (item.IsBrowser)
        {
            if (item.IsActive)
            {
                item.PendingCommand = "pause";
                item.Status = DownloadStatus.Paused;   // the command goes out with the answer to the next progress report
                item.Speed = 0;
            }
            Save();
            return;
        }

        CancellationTokenSource? cts;
        lock (_lock) _running.TryGetValue(item.Id, out cts);
        if (cts != null) SafeCancel(cts);
        else if (item.Status == DownloadStatus.Queued) item.Status = DownloadStatus.Paused;
        Save();
    }

    public void PauseAll()
    {
        List<DownloadItem> snapshot;
        lock (_lock) snapshot = _all.ToList();
        foreach (var item in snapshot)
            if (item.IsActive || item.Status == DownloadStatus.Queued) Pause(item);
    }

    public void StartQueue()
    {
        List<DownloadItem> snapshot;
        lock (_lock) snapshot = _all.ToList();
        foreach (var item in snapshot)
            if (item.Status is DownloadStatus.Paused or DownloadStatus.Error)
            {
                // Browser items never go through the queue. Pump skips them, so they are resumed
                // directly.
                if (item.IsBrowser) Start(item);        // resume / retry in the browser
                else item.Status = DownloadStatus.Queued;
            }
        Pump();
    }

    public void Remove(DownloadItem item, bool deleteFiles)
    {
        CancellationTokenSource? cts;
        lock (_lock)
        {
            _running.TryGetValue(item.Id, out cts);
            _all.Remove(item);
            // Keeps the reference so the next browser report on it is answered with "cancel".
            if (item.IsBrowser && item.BrowserRef != null && item.Status != DownloadStatus.Completed)
                _droppedBrowserRefs.Add(item.BrowserRef);
        }
        if (cts != null) SafeCancel(cts);
        Dispatch(() => Items.Remove(item));

        if (deleteFiles)
            Task.Run(async () =>
            {
                // give the OS a moment to release the file handles
                await Task.Delay(500);
                TryDelete(item.PartPath);
                // The working files of a segmented download live in a folder of their own.
                try { if (Directory.Exists(item.WorkDir)) Directory.Delete(item.WorkDir, true); } catch { }
                if (item.Status == DownloadStatus.Completed) TryDelete(item.FullPath);
            });

        Save();
    }

    // ---- The worker --------------------------------------------------------

    private async Task RunAsync(DownloadItem item, CancellationTokenSource cts)
    {
        try
        {
            // The built-in check runs again here, so a change in settings while the item was
            // queued takes effect when it starts.
            if (item.IsSite && UseBuiltInYouTube(item.Url))
                await Task.Run(() => new YouTubeBuiltInTask(item, _http, _limiter, Settings).RunAsync(cts.Token));
            else if (item.IsSite)
                // When yt-dlp fails because the site changed, a newer yt-dlp is fetched and tried once more.
                await RunSiteWithRetryAsync(item, cts.Token);
            else if (item.IsCaptured)
                await Task.Run(() => new CapturedTask(item, _http, _limiter, Settings).RunAsync(cts.Token));
            else if (item.IsStream)
                await Task.Run(() => new StreamTask(item, _http, _limiter, Settings).RunAsync(cts.Token));
            else
                await Task.Run(() => new DownloadTask(item, _http, _limiter, Settings.Connections).RunAsync(cts.Token));

            if (item.AudioOnly)
                await Task.Run(() => AudioConverter.ToMp3Async(item, Settings, CancellationToken.None));
            if (item.Meta is not null) await TagSongAsync(item);

            item.CompletedAt = DateTime.Now;
            item.Status = DownloadStatus.Completed;
            DownloadCompleted?.Invoke(item);
        }
        catch (OperationCanceledException) when (cts.IsCancellationRequested)
        {
            // paused (or removed) -- the part files stay so a later run can resume
            if (item.Status != DownloadStatus.Queued) item.Status = DownloadStatus.Paused;
        }
        catch (Exception ex)
        {
            item.Error = NetErrors.Describe(ex, item.Url);
            item.Status = DownloadStatus.Error;
            DownloadFailed?.Invoke(item);
        }
        finally
        {
            // Frees the slot before Pump below, so the next queued item can take it.
            lock (_lock) { _running.Remove(item.Id); _lastSample.Remove(item.Id); }
            cts.Dispose();
            item.RecalcDownloaded();
            item.Speed = 0;
            Save();
            Pump();
        }
    }

    /// <summary>Fetches a newer yt-dlp and returns whether it actually replaced the old one.</summary>
    public Func<Task<bool>>? UpdateSiteHelperAsync { get; set; }

    /// <summary>Runs the yt-dlp part of a download once, and once more on a fresh yt-dlp if the site changed under it.</summary>
    private async Task RunSiteWithRetryAsync(DownloadItem item, CancellationToken ct)
    {
        try
        {
            await Task.Run(() => new SiteTask(item, Settings).RunAsync(ct));
        }
        catch (Exception ex) when (ex is not OperationCanceledException && UpdateSiteHelperAsync != null
                                   && WorthUpdating(ex.Message))
        {
            DownloadLog.Write(item.FileName, $"yt-dlp failed ({ex.Message}); updating it and trying again");
            item.Note = "Updating yt-dlp and trying again…";

            var updated = false;
            try { updated = await UpdateSiteHelperAsync().ConfigureAwait(false); }
            catch { }

            item.Note = null;
            // If the update failed or changed nothing, the original yt-dlp error is what the user
            // sees.
            if (!updated) throw;

            // The update may have taken a while, so a pause during it stops the second try from
            // starting.
            ct.ThrowIfCancellationRequested();
            await Task.Run(() => new SiteTask(item, Settings).RunAsync(ct));
        }
    }

    /// <summary>True when the error is "the site changed", as opposed to the file being private or needing a login.</summary>
    private static bool WorthUpdating(string message)
    {
        var m = message ?? "";
        return !m.Contains("Private video", StringComparison.OrdinalIgnoreCase)
            && !m.Contains("sign in", StringComparison.OrdinalIgnoreCase)
            && !m.Contains("ffmpeg", StringComparison.OrdinalIgnoreCase)
            && !m.Contains("isn't installed", StringComparison.OrdinalIgnoreCase)
            && !m.Contains("Couldn't find the server", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Adds the artist, title, album and cover from the track's metadata.</summary>
    private async Task TagSongAsync(DownloadItem item)
    {
        // Tags are only written into MP3 files that exist.
        var meta = item.Meta!;
        if (!item.FullPath.EndsWith(".mp3", StringComparison.OrdinalIgnoreCase) || !File.Exists(item.FullPath)) return;

        byte[]? cover = null;
        if (!string.IsNullOrEmpty(meta.CoverUrl))
            try { cover = await _http.GetByteArrayAsync(meta.CoverUrl).ConfigureAwait(false); }
            catch (Exception ex) { DownloadLog.Write(item.FileName, $"cover: {ex.Message}"); }

        try
        {
            Util.Id3.Write(item.FullPath, meta.Title, meta.Artists, meta.Album, cover);
            // Writing tags changes the file size, so the byte counts are taken again from disk.
            item.TotalBytes = item.DownloadedBytes = new FileInfo(item.FullPath).Length;
        }
        catch (Exception ex) { DownloadLog.Write(item.FileName, $"tags: {ex.Message}"); }
    }

    /// <summary>The tracks behind a Spotify link.</summary>
    public Task<SpotifyCollection> ReadSpotifyAsync(string url, CancellationToken ct)
        => Spotify.FetchAsync(_http, url, ct);

    /// <summary>Starts queued downloads while there is room.</summary>
    private void Pump()
    {
        var toStart = new List<DownloadItem>();
        lock (_lock)
        {
            // The cancelled workers' finally blocks call Pump while the app closes: the queue waits
            // for the next start instead of running on a disposed HttpClient.
            if (_disposed) return;
            // Slots can be zero or negative when Start was called directly past the limit. Then
            // nothing new starts.
            int slots = Settings.MaxConcurrent - _running.Count;
            foreach (var item in _all.Where(i => i.Status == DownloadStatus.Queued && !i.IsBrowser && !_running.ContainsKey(i.Id))
                                     .OrderBy(i => i.AddedAt))
            {
                if (slots-- <= 0) break;
                toStart.Add(item);
            }
        }
        foreach (var item in toStart) Start(item);
    }

    // ---- Periodic: speed sampling + persistence ----------------------------

    private void Tick()
    {
        // Sample only the running workers, not every item in the list.
        List<DownloadItem> running;
        lock (_lock) running = _all.Where(i => _running.ContainsKey(i.Id)).ToList();

        double total = 0;
        var now = DateTime.UtcNow;
        foreach (var item in running)
        {
            item.RecalcDownloaded();
            (long bytes, DateTime at) sample;
            lock (_lock)
            {
                // A worker that finished between the two locks has no sample left, so it is
                // skipped.
                if (!_lastSample.TryGetValue(item.Id, out sample)) continue;
                _lastSample[item.Id] = (item.DownloadedBytes, now);
            }
            var secs = (now - sample.at).TotalSeconds;
            if (secs <= 0) continue;

            // Exponential moving average keeps the displayed speed steady.
            double instant = Math.Max(0, (item.DownloadedBytes - sample.bytes) / secs);
            // Keep the decay independent of the timer interval instead of flattening the speed on every tick.
            var alpha = 1 - Math.Exp(-secs / 1.5);
            item.Speed = item.Speed <= 0 ? instant : item.Speed + (instant - item.Speed) * alpha;   // 1.5 s time constant
            total += item.Speed;
        }

        List<DownloadItem> active;
        lock (_lock) active = _all.Where(i => i.IsBrowser && i.IsActive).ToList();
        foreach (var item in active)
        {
            // No report in 5 s means the browser download is stalled, so its speed drops to zero
            // instead of showing the last value.
            if ((now - item.LastBrowserUpdate).TotalSeconds > 5) item.Speed = 0;   // no update in 5 s: not moving
            total += item.Speed;
        }
        TotalSpeed = total;

        if (running.Count > 0) _dirty = true;
        // 15 ticks × 200 ms = 3 s.
        if (++_ticks % 15 == 0 && _dirty) Save();   // about once per 3 s
    }

    // ---- Persistence -------------------------------------------------------

    public void Load()
    {
        _loaded = true;
        try
        {
            if (!File.Exists(StatePath)) return;
            var json = File.ReadAllText(StatePath);
            var items = JsonSerializer.Deserialize<List<DownloadItem>>(json) ?? new();
            foreach (var item in items)
            {
                // No worker survives a restart, so items that were running come back paused.
                if (item.Status is DownloadStatus.Downloading or DownloadStatus.Connecting) item.Status = DownloadStatus.Paused;
                // A browser download that was running when IxdeTro closed gets a note on how to resume it.
                if (item.IsBrowser && item.Status == DownloadStatus.Paused)
                    item.Note = "This was downloading in the browser when IxdeTro closed. Resume it in the browser's downloads (Ctrl+J), or click Resume here.";
                // A completed item with a known size counts as fully downloaded.
                if (item.Status == DownloadStatus.Completed && item.TotalBytes > 0)
                    item.DownloadedBytes = item.TotalBytes;
                else
                    item.RecalcDownloaded();
            }
            // Added to _all before the UI list. Items that Add put in first stay on top, because
            // Load appends after them.
            lock (_lock) _all.AddRange(items);
            Dispatch(() =>
            {
                foreach (var item in items.OrderByDescending(i => i.AddedAt)) Items.Add(item);
            });
            Pump();
        }
        catch
        {
            // corrupt state file: keep it aside and start fresh rather than crashing
            try { File.Copy(StatePath, StatePath + ".bad", true); } catch { }
        }
    }

    public void Save()
    {
        // Never overwrite the saved queue before it has been loaded.
        if (!_loaded) return;
        List<DownloadItem> snapshot;
        // Clones are taken under the lock, so serialising them cannot race with live items being
        // changed.
        lock (_lock) snapshot = _all.Select(i => i.CloneForSave()).ToList();

        lock (_saveLock)
        {
            // Write to a temp file then atomically replace: a crash mid-write must never
            // corrupt the queue that survives it.
            try
            {
                var tmp = StatePath + ".tmp";
                File.WriteAllText(tmp, JsonSerializer.Serialize(snapshot));
                File.Move(tmp, StatePath, true);
                _dirty = false;
            }
            catch
            {
                // A read-heavy scan or antivirus can keep the state file busy for a moment.
                // Keep _dirty set so the next tick retries; closing still performs a final save.
            }
        }
    }

    // ---- Helpers -----------------------------------------------------------

    /// <summary>A download can be deleted on another thread while we're aborting it; that race is expected and harmless.</summary>
    private static void SafeCancel(CancellationTokenSource cts)
    {
        try { cts.Cancel(); }
        catch (ObjectDisposedException) { }
    }

    private static void TryDelete(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); }
        catch { }
    }

    public void Dispose()
    {
        _timer.Dispose();
        // Cancelling stops the workers. Their finally blocks may still try to save afterward, and
        // _saveLock keeps those writes apart.
        lock (_lock)
        {
            _disposed = true;
            foreach (var cts in _running.Values) SafeCancel(cts);
        }
        Save();
        _http.Dispose();
    }
}
