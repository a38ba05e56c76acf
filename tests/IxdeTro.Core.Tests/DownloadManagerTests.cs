/*
 * Exercises DownloadManager end to end against the shared Stubs fixture, which publishes files
 * under a base URL and a local root, with every download saved into a fresh temp folder. The
 * Manager helper builds managers with fixed defaults, lets a test override settings, and records
 * each manager so Dispose can dispose it. SiteFile publishes random bytes under a unique path, and
 * WaitForAsync polls a condition until a deadline. Most tests add a download, wait until it is
 * Completed or Error, and then compare the saved file with the published bytes.
 */
using System.Security.Cryptography;
using IxdeTro.Core.Bridge;
using IxdeTro.Core.Engine;
using IxdeTro.Core.Models;
using IxdeTro.Core.Streams;

namespace IxdeTro.Core.Tests;

/// <summary>
/// Joining the stubs collection gives every test here the same Stubs instance, and xUnit runs tests
/// in one collection one after another rather than in parallel.
/// </summary>
[Collection(StubsCollection.Name)]
public sealed class DownloadManagerTests(Stubs stubs) : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets its own download folder and
    /// file names such as "big.bin" cannot clash between tests.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("ixdetro-dl-").FullName;
    /// <summary>
    /// Holds every manager that Manager creates so Dispose can dispose it; a test that disposes a
    /// manager itself must also remove it from this list.
    /// </summary>
    private readonly List<DownloadManager> _managers = new();

    private DownloadManager Manager(Action<AppSettings>? set = null)
    {
        // With category folders off, files land directly in _folder, which the FullPath assertions
        // depend on; four connections is why the first test expects four segments.
        var settings = new AppSettings { BaseFolder = _folder, UseCategoryFolders = false, Connections = 4 };
        // The override runs after the defaults are set, so a test can change any of them,
        // including the ones above.
        set?.Invoke(settings);
        var mgr = new DownloadManager(settings);
        _managers.Add(mgr);
        return mgr;
    }

    /// <summary>
    /// The GUID folder keeps each published URL unique, while the file name stays as given so tests
    /// can assert the saved name.
    /// </summary>
    private (string url, byte[] data) SiteFile(string name, int size)
    {
        var data = RandomNumberGenerator.GetBytes(size);
        return (stubs.AddSiteFile($"dm/{Guid.NewGuid():N}/{name}", data), data);
    }

    /// <summary>
    /// Checks the condition every 50 ms and fails with "timed out" once the deadline (30 s by
    /// default) has passed; if the condition is already true, it returns at once.
    /// </summary>
    private static async Task WaitForAsync(Func<bool> done, int seconds = 30)
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        while (!done())
        {
            Assert.True(DateTime.UtcNow < until, "timed out");
            await Task.Delay(50);
        }
    }

    /// <summary>
    /// Error also counts as finished, so a failing download ends the wait instead of running into
    /// the timeout; callers then assert the status and pass item.Error as the message.
    /// </summary>
    private static Task Finished(DownloadItem item) =>
        WaitForAsync(() => item.Status is DownloadStatus.Completed or DownloadStatus.Error);

    [Fact]
    public async Task FileWithSeveralConnectionsArrivesByteForByte()
    {
        // The size, 4,194,427 bytes, is not a multiple of four, so the four segments cannot all be
        // the same length.
        var (url, data) = SiteFile("big.bin", 4 * 1024 * 1024 + 123);
        var mgr = Manager();
        var shown = new List<string>();
        // Every started item gets a handler that records each StatusText change; the handler and
        // the final assertion both lock the list.
        mgr.DownloadStarted += started => started.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(DownloadItem.StatusText)) lock (shown) shown.Add(started.StatusText);
        };

        var item = mgr.Add(new NewDownload { Url = url }, startNow: true);
        await Finished(item);

        Assert.True(item.Status == DownloadStatus.Completed, item.Error);
        Assert.Equal(Path.Combine(_folder, "big.bin"), item.FullPath);
        Assert.Equal(4, item.Segments.Count);
        Assert.Equal(data, await File.ReadAllBytesAsync(item.FullPath));
        // Once the download completes, the test expects the part file to be gone and only the
        // final file left.
        Assert.False(File.Exists(item.PartPath));
        // the percentage shown while downloading follows the bytes that arrive
        lock (shown) Assert.Contains("100%", shown);
    }

    [Theory]
    [InlineData("end")]
    [InlineData("reset")]
    [InlineData("unsized")]
    public async Task AnswerCutShortOrOfUnknownSizeStillGivesTheWholeFile(string how)
    {
        var (url, data) = SiteFile("cut.bin", 100 * 1024);
        var mgr = Manager();

        // Swapping "/site/" for "/broken/{how}/" serves the same file through a stub route that
        // misbehaves in the named way; in every case the whole file must still arrive.
        var item = mgr.Add(new NewDownload { Url = url.Replace("/site/", $"/broken/{how}/") }, startNow: true);
        await Finished(item);

        Assert.True(item.Status == DownloadStatus.Completed, item.Error);
        Assert.Equal(data, await File.ReadAllBytesAsync(item.FullPath));
    }

    [Fact]
    public async Task ServerWithoutRangesIsFetchedInOnePiece()
    {
        var (url, data) = SiteFile("whole.bin", 3 * 1024 * 1024);
        var mgr = Manager();

        // The "/plain/" route serves the file without range support, so the test expects
        // SupportsRange false and a single segment.
        var item = mgr.Add(new NewDownload { Url = url.Replace("/site/", "/plain/") }, startNow: true);
        await Finished(item);

        Assert.True(item.Status == DownloadStatus.Completed, item.Error);
        Assert.False(item.SupportsRange);
        Assert.Single(item.Segments);
        Assert.Equal(data, await File.ReadAllBytesAsync(item.FullPath));
    }

    [Fact]
    public async Task RangesThatComeBackWholeRestartTheDownloadInOnePiece()
    {
        var (url, data) = SiteFile("fromstart.bin", 3 * 1024 * 1024);
        var mgr = Manager();

        // The "/fromstart/" route sends the whole body even when a range is requested; the test
        // expects the download to finish as a single segment with the correct bytes.
        var item = mgr.Add(new NewDownload { Url = url.Replace("/site/", "/fromstart/") }, startNow: true);
        await Finished(item);

        Assert.True(item.Status == DownloadStatus.Completed, item.Error);
        Assert.Single(item.Segments);
        Assert.Equal(data, await File.ReadAllBytesAsync(item.FullPath));
    }

    [Fact]
    public async Task PageSavedUnderAFilesNameEndsInAnError()
    {
        // HTML is published under a .zip name; the test expects an Error that mentions "web page"
        // and a DownloadFailed event for the same item.
        var url = stubs.AddSiteFile($"dm/{Guid.NewGuid():N}/setup.zip", "<!DOCTYPE html><html>Please sign in</html>"u8.ToArray());
        var mgr = Manager();
        DownloadItem? failed = null;
        mgr.DownloadFailed += i => failed = i;

        var item = mgr.Add(new NewDownload { Url = url }, startNow: true);
        await Finished(item);

        Assert.Equal(DownloadStatus.Error, item.Status);
        Assert.Contains("web page", item.Error);
        Assert.Same(item, failed);
    }

    [Fact]
    public async Task PausedDownloadResumesFromTheBytesOnDisk()
    {
        var (url, data) = SiteFile("slow.bin", 2 * 1024 * 1024);
        // At 1024 KB/s, a 2 MiB file takes about two seconds, which leaves time to pause it
        // partway through.
        var mgr = Manager(s => s.SpeedLimitKBps = 1024);

        var item = mgr.Add(new NewDownload { Url = url }, startNow: true);
        await WaitForAsync(() => item.Segments.Sum(s => s.Downloaded) > 300_000);
        mgr.Pause(item);
        await WaitForAsync(() => item.Status == DownloadStatus.Paused);
        // Per-segment byte counts at the moment of pausing; Zip below pairs them with the segments
        // by index.
        var atPause = item.Segments.Select(s => s.Downloaded).ToList();
        Assert.True(File.Exists(item.PartPath));

        mgr.Start(item);
        await Task.Delay(100);
        // After a restart, no segment may fall below its count at pause, which shows the download
        // resumed from disk instead of starting over.
        Assert.All(item.Segments.Zip(atPause), p => Assert.True(p.First.Downloaded >= p.Second));
        await Finished(item);

        Assert.True(item.Status == DownloadStatus.Completed, item.Error);
        Assert.Equal(data, await File.ReadAllBytesAsync(item.FullPath));
    }

    [Fact]
    public async Task QueueRunsNoMoreThanMaxConcurrentAtOnce()
    {
        // With only one download allowed at a time and a speed cap, each 600,000-byte file takes
        // long enough that any overlap would show in the count.
        var mgr = Manager(s => { s.MaxConcurrent = 1; s.SpeedLimitKBps = 2048; });
        int most = 0;
        // Each time a download starts, the handler records the number of items active at that
        // moment; the highest value must stay at 1.
        mgr.DownloadStarted += _ => most = Math.Max(most, mgr.Items.Count(i => i.IsActive));

        var items = Enumerable.Range(0, 3)
            .Select(n => mgr.Add(new NewDownload { Url = SiteFile($"q{n}.bin", 600_000).url }, startNow: false)).ToList();
        // Three items are added with startNow false, and the test expects exactly two of them to
        // be Queued right away; all three must still finish.
        Assert.Equal(2, items.Count(i => i.Status == DownloadStatus.Queued));
        foreach (var item in items) await Finished(item);

        Assert.All(items, i => Assert.Equal(DownloadStatus.Completed, i.Status));
        Assert.Equal(1, most);
    }

    [Fact]
    public async Task RemoveWithDeleteTakesThePartFileAway()
    {
        var (url, _) = SiteFile("removed.bin", 2 * 1024 * 1024);
        var mgr = Manager(s => s.SpeedLimitKBps = 512);
        var item = mgr.Add(new NewDownload { Url = url }, startNow: true);
        // Waits until a part file exists and some bytes have arrived, so Remove hits a download
        // that is still running.
        await WaitForAsync(() => File.Exists(item.PartPath) && item.Segments.Sum(s => s.Downloaded) > 0);

        mgr.Remove(item, deleteFiles: true);

        Assert.DoesNotContain(item, mgr.Items);
        // The part file may disappear shortly after Remove returns, so the test polls for up to
        // five seconds.
        await WaitForAsync(() => !File.Exists(item.PartPath), 5);
    }

    [Fact]
    public async Task RelocateMovesFinishedFilesAndPausedParts()
    {
        var (doneUrl, doneData) = SiteFile("done.bin", 100_000);
        var (slowUrl, slowData) = SiteFile("paused.bin", 2 * 1024 * 1024);
        var mgr = Manager(s => s.SpeedLimitKBps = 1024);
        var done = mgr.Add(new NewDownload { Url = doneUrl }, startNow: true);
        await Finished(done);
        var paused = mgr.Add(new NewDownload { Url = slowUrl }, startNow: true);
        await WaitForAsync(() => paused.Segments.Sum(s => s.Downloaded) > 100_000);
        mgr.Pause(paused);
        await WaitForAsync(() => paused.Status == DownloadStatus.Paused);
        var target = Path.Combine(_folder, "moved");

        // The finished file is moved with a new name and category; the paused download is moved
        // with its name kept and a null category.
        await mgr.RelocateAsync(done, target, "renamed.bin", "Documents");
        await mgr.RelocateAsync(paused, target, "paused.bin", null);

        Assert.Equal(doneData, await File.ReadAllBytesAsync(Path.Combine(target, "renamed.bin")));
        Assert.Equal("Documents", done.Category);
        // A paused download's part file moves with it, keeping the ".fluxpart" suffix next to its
        // final name.
        Assert.True(File.Exists(Path.Combine(target, "paused.bin.fluxpart")));
        // Restarting after the move must complete into the new folder with the original bytes.
        mgr.Start(paused);
        await Finished(paused);
        Assert.True(paused.Status == DownloadStatus.Completed, paused.Error);
        Assert.Equal(slowData, await File.ReadAllBytesAsync(Path.Combine(target, "paused.bin")));
    }

    [Fact]
    public async Task SaveAndLoadKeepTheQueueAcrossManagers()
    {
        var (url, _) = SiteFile("kept.bin", 1000);
        var first = Manager();
        var item = first.Add(new NewDownload { Url = url, Referrer = "http://127.0.0.1/page" }, startNow: true);
        await Finished(item);
        // The first manager is disposed here and taken out of _managers so the class's Dispose
        // does not dispose it again.
        first.Dispose();
        _managers.Remove(first);

        var second = Manager();
        // The second manager uses the same base folder, and Load must bring back the first
        // manager's item with its URL, referrer, status, path and byte count.
        second.Load();

        var loaded = Assert.Single(second.Items, i => i.Id == item.Id);
        Assert.Equal((url, "http://127.0.0.1/page", DownloadStatus.Completed, item.FullPath, 1000L),
            (loaded.Url, loaded.Referrer, loaded.Status, loaded.FullPath, loaded.DownloadedBytes));
    }

    [Fact]
    public async Task BrowserDownloadFollowsTheBrowsersReports()
    {
        var mgr = Manager();
        // This download runs in the browser; each UpdateBrowserDownload report returns a command
        // string, or null when nothing needs to change.
        var item = mgr.AddBrowserDownload("ref-1", "http://127.0.0.1/file.zip", "file.zip", 1000, null, "the site wants the browser");

        Assert.Null(mgr.UpdateBrowserDownload("ref-1", 400, 1000, "in_progress", false, null, null));
        Assert.Equal((400L, DownloadStatus.Downloading), (item.DownloadedBytes, item.Status));
        mgr.Pause(item);
        // After Pause, the browser's next in-progress report gets "pause" back, and the item's
        // status becomes Paused.
        Assert.Equal("pause", mgr.UpdateBrowserDownload("ref-1", 450, 1000, "in_progress", false, null, null));
        Assert.Equal(DownloadStatus.Paused, item.Status);
        mgr.Start(item);
        // After Start, a report with the sixth argument set to true gets "resume".
        Assert.Equal("resume", mgr.UpdateBrowserDownload("ref-1", 450, 1000, "in_progress", true, null, null));

        var browserFile = Path.Combine(Directory.CreateTempSubdirectory().FullName, "file.zip");
        await File.WriteAllBytesAsync(browserFile, new byte[1000]);
        // On "complete" with the browser's file path, the file is moved into _folder under its
        // name and "erase" is returned.
        Assert.Equal("erase", mgr.UpdateBrowserDownload("ref-1", 1000, 1000, "complete", false, browserFile, null));
        Assert.True(item.Status == DownloadStatus.Completed, item.Error);
        Assert.Equal(Path.Combine(_folder, "file.zip"), item.FullPath);
        Assert.True(File.Exists(item.FullPath) && !File.Exists(browserFile));

        var other = mgr.AddBrowserDownload("ref-2", "http://127.0.0.1/b.zip", "b.zip", 0, null, "reason");
        // An interrupted report moves the item to Error with the browser's reason in the message
        // and returns "done"; a report for an item that was removed gets "cancel".
        Assert.Equal("done", mgr.UpdateBrowserDownload("ref-2", 10, 0, "interrupted", false, null, "NETWORK_FAILED"));
        Assert.Equal(DownloadStatus.Error, other.Status);
        Assert.Contains("NETWORK_FAILED", other.Error);
        var removed = mgr.AddBrowserDownload("ref-3", "http://127.0.0.1/c.zip", "c.zip", 0, null, "reason");
        mgr.Remove(removed, deleteFiles: false);
        Assert.Equal("cancel", mgr.UpdateBrowserDownload("ref-3", 10, 0, "in_progress", false, null, null));
    }

    [Fact]
    public async Task CheckBrowserLinkTellsAPageOrAnotherFileFromTheSameFile()
    {
        var (url, data) = SiteFile("same.bin", 5000);
        var page = stubs.AddSiteFile($"dm/{Guid.NewGuid():N}/login.html", "<html>sign in</html>"u8.ToArray());
        var mgr = Manager();

        // Null means the link serves the same file; a size mismatch, an HTML page where a zip was
        // expected, and a 404 each produce a message that names the problem.
        Assert.Null(await mgr.CheckBrowserLinkAsync(new BrowserRequest { Url = url, FileSize = data.Length }, CancellationToken.None));
        Assert.Contains("different file", await mgr.CheckBrowserLinkAsync(new BrowserRequest { Url = url, FileSize = 4000 }, CancellationToken.None));
        Assert.Contains("web page", await mgr.CheckBrowserLinkAsync(new BrowserRequest { Url = page, Mime = "application/zip" }, CancellationToken.None));
        Assert.Contains("404", await mgr.CheckBrowserLinkAsync(new BrowserRequest { Url = url + ".gone" }, CancellationToken.None));
    }

    [Fact]
    public async Task FormatsOfAPlainFileAndItsPickQueued()
    {
        var (url, data) = SiteFile("clip.webm", 70_000);
        var mgr = Manager();
        var request = new BrowserRequest { Url = url, FileName = "clip.webm", FileSize = data.Length };

        // A plain file offers a "file" option plus an MP3 option; choosing "file" queues it under
        // its own name, with a label and category taken from the .webm extension.
        var list = await BrowserFormats.ListAsync(mgr, request, CancellationToken.None);
        request.Format = "file";
        var item = await BrowserFormats.AddChosenAsync(mgr, request, CancellationToken.None);
        await Finished(item);

        Assert.Equal(["file", BrowserFormats.Mp3], list.Options.Select(o => o.Id));
        Assert.Equal(("Video (WEBM)", (long)data.Length), (list.Options[0].Label, list.Options[0].Size));
        Assert.Equal(("clip.webm", "Video", DownloadStatus.Completed), (item.FileName, item.Category, item.Status));
        Assert.Equal(data, await File.ReadAllBytesAsync(item.FullPath));
    }

    [Fact]
    public async Task FormatsOfAStreamAndItsVariantQueued()
    {
        // Builds an HLS stream under the stub site root: a 2-second test clip cut into 1-second
        // segments, and a master playlist with one 320x240 variant.
        var dir = Path.Combine(stubs.Root, "site", "dm-hls-" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(dir);
        Media.Make(Path.Combine(dir, "v.m3u8"), "-f lavfi -i testsrc=size=320x240:rate=10:duration=2 -c:v libx264 -g 10 -f hls -hls_time 1 -hls_list_size 0");
        await File.WriteAllTextAsync(Path.Combine(dir, "master.m3u8"), "#EXTM3U\n#EXT-X-STREAM-INF:BANDWIDTH=300000,RESOLUTION=320x240\nv.m3u8\n");
        var mgr = Manager(s => s.FfmpegPath = "/usr/bin/ffmpeg");
        var request = new BrowserRequest { Url = $"{stubs.BaseUrl}/site/{Path.GetFileName(dir)}/master.m3u8", IsStream = true };

        var list = await BrowserFormats.ListAsync(mgr, request, CancellationToken.None);
        request.Format = "v0";
        var item = await BrowserFormats.AddChosenAsync(mgr, request, CancellationToken.None);
        await Finished(item);

        Assert.True(list.Ok, list.Error);
        Assert.Equal(["v0", BrowserFormats.Mp3], list.Options.Select(o => o.Id));
        Assert.Equal("240p", list.Options[0].Label);
        // Choosing "v0" queues a Stream item whose VideoPlaylist is the variant's URL; the saved
        // name comes from the master playlist's name with an .mp4 extension.
        Assert.Equal((DownloadKind.Stream, request.Url.Replace("master", "v")), (item.Kind, item.VideoPlaylist));
        Assert.True(item.Status == DownloadStatus.Completed, item.Error);
        Assert.Equal("master.mp4", item.FileName);
        Assert.True(new FileInfo(item.FullPath).Length > 0);
    }

    [Fact]
    public async Task FormatsOfAPageAndItsHeightQueued()
    {
        var dir = "dm-page-" + Guid.NewGuid().ToString("N")[..8];
        Directory.CreateDirectory(Path.Combine(stubs.Root, "site", dir));
        Media.Make(Path.Combine(stubs.Root, "site", dir, "v240.mp4"),
            "-f lavfi -i testsrc=size=320x240:rate=10:duration=2 -f lavfi -i sine=duration=2 -c:v libx264 -c:a aac");
        // A page whose video source is marked res="240", so the listing offers a single "h240"
        // height option.
        var page = stubs.AddSiteFile($"{dir}/watch.html", """
            <html><head><title>Page clip</title></head><body><video controls>
            <source src="v240.mp4" type='video/mp4; codecs="avc1.42E01E, mp4a.40.2"' res="240">
            </video></body></html>
            """u8.ToArray());
        var mgr = Manager(s => { s.YtDlpPath = "/usr/bin/yt-dlp"; s.FfmpegPath = "/usr/bin/ffmpeg"; });
        var request = new BrowserRequest { Url = page, IsPage = true };

        var list = await BrowserFormats.ListAsync(mgr, request, CancellationToken.None);
        request.Format = "h240";
        var item = await BrowserFormats.AddChosenAsync(mgr, request, CancellationToken.None);
        await Finished(item);

        Assert.True(list.Ok, list.Error);
        // yt-dlp numbers the page's videos: "Page clip (1)".
        Assert.StartsWith("Page clip", list.Title);
        Assert.Equal(["h240", BrowserFormats.Mp3], list.Options.Select(o => o.Id));
        // The pick becomes a Site item capped at height 240 and named after the listed title.
        Assert.Equal((DownloadKind.Site, 240, list.Title + ".mp4"), (item.Kind, item.MaxHeight, item.FileName));
        Assert.True(item.Status == DownloadStatus.Completed, item.Error);
        Assert.True(File.Exists(item.FullPath));
    }

    [Fact]
    public async Task SongIsSavedAsATaggedMp3()
    {
        var dir = "dm-song-" + Guid.NewGuid().ToString("N")[..8];
        var site = Path.Combine(stubs.Root, "site", dir);
        Directory.CreateDirectory(site);
        Media.Make(Path.Combine(site, "song.mp4"), "-f lavfi -i testsrc=size=160x120:rate=5:duration=2 -f lavfi -i sine=duration=2 -c:v libx264 -c:a aac");
        Media.Make(Path.Combine(site, "cover.jpg"), "-f lavfi -i color=red:size=32x32 -frames:v 1");
        var mgr = Manager(s => { s.YtDlpPath = "/usr/bin/yt-dlp"; s.FfmpegPath = "/usr/bin/ffmpeg"; });
        // Artists are given as one comma-separated string; the test expects them stored as two
        // separate performers.
        var meta = new TrackMeta { Title = "Song", Artists = "A, B", Album = "Album", CoverUrl = $"{stubs.BaseUrl}/site/{dir}/cover.jpg" };

        var item = mgr.Add(new NewDownload
        {
            Url = $"{stubs.BaseUrl}/site/{dir}/song.mp4", FileName = "A - Song.mp3", Kind = DownloadKind.Site,
            AudioOnly = true, Meta = meta,
        }, startNow: true);
        await Finished(item);

        Assert.True(item.Status == DownloadStatus.Completed, item.Error);
        Assert.Equal("A - Song.mp3", item.FileName);
        using var tags = TagLib.File.Create(item.FullPath);
        Assert.Equal(("Song", "Album"), (tags.Tag.Title, tags.Tag.Album));
        Assert.Equal(["A", "B"], tags.Tag.Performers);
        Assert.Equal(await File.ReadAllBytesAsync(Path.Combine(site, "cover.jpg")), tags.Tag.Pictures[0].Data.Data);
        // TotalBytes must equal the size of the tagged file on disk.
        Assert.Equal(new FileInfo(item.FullPath).Length, item.TotalBytes);
    }

    [Theory]
    [InlineData("ERROR: [generic] Unable to extract video data", true)]
    [InlineData("ERROR: [generic] Private video. Sign in if you've been granted access", false)]
    public async Task SiteVideoIsTriedOnceMoreOnAFreshYtDlpOnlyWhenTheSiteChanged(string failure, bool retried)
    {
        var dir = "dm-retry-" + Guid.NewGuid().ToString("N")[..8];
        Directory.CreateDirectory(Path.Combine(stubs.Root, "site", dir));
        Media.Make(Path.Combine(stubs.Root, "site", dir, "clip.mp4"), "-f lavfi -i testsrc=size=160x120:rate=5:duration=1 -c:v libx264");
        // A fake yt-dlp script in the download folder that writes the given failure to stderr and
        // exits with code 1.
        var ytDlp = Path.Combine(_folder, "yt-dlp");
        void Script(string body)
        {
            File.WriteAllText(ytDlp, "#!/bin/sh\n" + body + "\n");
            // The script must be executable by the user, or the manager could not run it.
            File.SetUnixFileMode(ytDlp, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        }
        Script($"echo \"{failure}\" >&2; exit 1");
        var mgr = Manager(s => { s.YtDlpPath = ytDlp; s.FfmpegPath = "/usr/bin/ffmpeg"; });
        var updates = 0;
        // Replaces the updater: it counts calls and rewrites the script to run the installed
        // yt-dlp, so a retry after an update can succeed.
        mgr.UpdateSiteHelperAsync = () => { updates++; Script("exec /usr/bin/yt-dlp \"$@\""); return Task.FromResult(true); };

        var item = mgr.Add(new NewDownload { Url = $"{stubs.BaseUrl}/site/{dir}/clip.mp4", Kind = DownloadKind.Site }, startNow: true);
        await Finished(item);

        // Only the "Unable to extract" failure is expected to trigger an update and a second try;
        // a private video fails straight away with its message.
        Assert.Equal(retried ? 1 : 0, updates);
        Assert.Equal(retried ? DownloadStatus.Completed : DownloadStatus.Error, item.Status);
        if (!retried) Assert.Contains("Private video", item.Error);
    }

    public void Dispose()
    {
        // Disposes every manager still on the list, including any still running a download.
        foreach (var mgr in _managers) mgr.Dispose();
    }
}
