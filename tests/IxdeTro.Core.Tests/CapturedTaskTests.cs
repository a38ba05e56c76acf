using IxdeTro.Core.Bridge;
using IxdeTro.Core.Engine;
using IxdeTro.Core.Models;
using IxdeTro.Core.Streams;

namespace IxdeTro.Core.Tests;

/// <summary>Picture and sound links as the browser captured them from the stand-in YouTube's player.</summary>
[Collection(StubsCollection.Name)]
public sealed class CapturedTaskTests(Stubs stubs)
{
    private string Source(int itag) => Directory.GetFiles(Path.Combine(stubs.Root, "youtube", YtMedia.Clip), itag + ".*")[0];

    private string Link(int itag, string mime, string extra = "") =>
        $"{stubs.BaseUrl}/videoplayback?id={YtMedia.Clip}&itag={itag}&clen={new FileInfo(Source(itag)).Length}&mime={Uri.EscapeDataString(mime)}{extra}";

    private DownloadItem Captured(string fileName, bool withSound = true) => new()
    {
        Url = withSound ? Link(133, "video/mp4") : Link(140, "audio/mp4", "&headerranges=no"),
        AudioUrl = withSound ? Link(140, "audio/mp4") : null,
        Folder = YtMedia.TempDir(), FileName = fileName, Kind = DownloadKind.Captured,
    };

    [Fact]
    public async Task PickedCaptureIsQueuedAndJoinedByFfmpeg()
    {
        YtMedia.Make(stubs, YtMedia.Clip);
        using var mgr = new DownloadManager(new AppSettings { BaseFolder = YtMedia.TempDir(), FfmpegPath = "/usr/bin/ffmpeg" });
        var finished = new TaskCompletionSource<DownloadItem>();
        mgr.DownloadCompleted += i => finished.TrySetResult(i);
        mgr.DownloadFailed += i => finished.TrySetException(new Exception(i.Error));

        // Height 240 and Format "h240" are expected to give QualityLabel "240p", and ".mp4" is
        // appended to the file name.
        var item = await BrowserFormats.AddChosenAsync(mgr, new BrowserRequest
        {
            Url = Link(133, "video/mp4"), AudioUrl = Link(140, "audio/mp4"), IsCaptured = true, Height = 240,
            FileName = "Captured clip", Format = "h240", Referrer = "https://www.youtube.com/watch?v=" + YtMedia.Clip,
        }, CancellationToken.None);
        // Completion or failure settles the task; the 60-second limit makes a stuck download fail
        // the test instead of hanging it.
        await finished.Task.WaitAsync(TimeSpan.FromSeconds(60));

        Assert.Equal((DownloadKind.Captured, "Captured clip.mp4", "240p"), (item.Kind, item.FileName, item.QualityLabel));
        Assert.Equal(["audio", "video,240"], YtMedia.Streams(item.FullPath));
        Assert.Equal(new FileInfo(item.FullPath).Length, item.DownloadedBytes);
    }

    [Fact]
    public async Task WithoutFfmpegPictureAndSoundAreSavedAsTwoFilesWithANote()
    {
        YtMedia.Make(stubs, YtMedia.Clip);
        var item = Captured("captured.mp4");
        // Saved so the finally can put PATH back even if RunAsync throws.
        var path = Environment.GetEnvironmentVariable("PATH");
        try
        {
            // Nowhere to find ffmpeg: not in the settings' folder, nor on PATH.
            Environment.SetEnvironmentVariable("PATH", string.Join(':', path!.Split(':').Where(d => !File.Exists(Path.Combine(d, "ffmpeg")))));
            // FfmpegPath names a fresh temporary folder with no ffmpeg in it.
            await new CapturedTask(item, stubs.Http, new SpeedLimiter(), new AppSettings { FfmpegPath = YtMedia.TempDir() })
                .RunAsync(CancellationToken.None);
        }
        finally { Environment.SetEnvironmentVariable("PATH", path); }

        Assert.Equal(File.ReadAllBytes(Source(133)), File.ReadAllBytes(Path.Combine(item.Folder, "captured.mp4")));
        // The sound lands beside the picture as NAME.audio.m4a, byte for byte the source stream.
        Assert.Equal(File.ReadAllBytes(Source(140)), File.ReadAllBytes(Path.Combine(item.Folder, "captured.audio.m4a")));
        Assert.Contains("without ffmpeg they're saved as two files", item.Note);
    }

    [Fact]
    public async Task ResumedSliceAnsweredWithTheWholeFileIsAskedForWithTheRangeParameter()
    {
        YtMedia.Make(stubs, YtMedia.Clip);
        // The sound alone, half of it on disk from before a pause, from a server that ignores Range headers.
        var item = Captured("sound.m4a", withSound: false);
        var sound = File.ReadAllBytes(Source(140));
        Directory.CreateDirectory(item.WorkDir);
        // Half of the source in WorkDir/audio.m4a stands for what a paused download left behind.
        File.WriteAllBytes(Path.Combine(item.WorkDir, "audio.m4a"), sound[..(sound.Length / 2)]);

        // A Range header here gets the whole file, so the remaining slice has to be fetched with
        // the range=FROM-TO query parameter. The finished file must match the source exactly.
        await new CapturedTask(item, stubs.Http, new SpeedLimiter(), new AppSettings { FfmpegPath = "/usr/bin/ffmpeg" })
            .RunAsync(CancellationToken.None);

        // A sound-only capture keeps its name; nothing is joined.
        Assert.Equal("sound.m4a", item.FileName);
        Assert.Equal(sound, File.ReadAllBytes(item.FullPath));
    }
}
