/*
 * Tests HLS probing and downloading with StreamProbe and StreamTask. The playlists come from Hls,
 * which generates them with ffmpeg in a per-test folder of the Stubs site, three seconds cut into
 * one-second parts. Master playlists are written by hand to tie video and audio renditions
 * together. Run executes ffmpeg or ffprobe in a given folder and returns standard output. Joined
 * concatenates generated part files so a .ts download can be compared byte for byte. Output goes
 * to a temporary folder that Dispose deletes.
 */
using System.Diagnostics;
using System.Globalization;
using IxdeTro.Core.Engine;
using IxdeTro.Core.Models;
using IxdeTro.Core.Streams;

namespace IxdeTro.Core.Tests;

/// <summary>HLS streams made with ffmpeg at test time (3 s, 1 s parts), served by the stand-in web site.</summary>
[Collection(StubsCollection.Name)]
public sealed class StreamTests(Stubs stubs) : IDisposable
{
    private const string Picture = "-f lavfi -i testsrc=size=160x120:rate=10:duration=3";
    private const string Sound = "-f lavfi -i sine=duration=3";
    /// <summary>
    /// A short random folder name keeps each test's generated playlists apart from those of other
    /// tests on the same site.
    /// </summary>
    private readonly string _name = "hls-" + Guid.NewGuid().ToString("N")[..8];
    private readonly string _out = Directory.CreateTempSubdirectory("ixdetro-out-").FullName;

    public void Dispose() => Directory.Delete(_out, true);

    private string Site => Path.Combine(stubs.Root, "site", _name);
    private string Url(string file) => $"{stubs.BaseUrl}/site/{_name}/{file}";

    /// <summary>Writes NAME.m3u8 and its parts (NAME0.ts…) with ffmpeg into this test's site folder.</summary>
    private void Hls(string name, string inputs, string extra = "")
    {
        Directory.CreateDirectory(Site);
        // Runs in the site folder so the playlist names its parts relative to it. -g 10 at 10
        // frames per second puts a keyframe every second, which lets -hls_time 1 cut three
        // one-second parts.
        Run("/usr/bin/ffmpeg", $"-loglevel error {inputs} -c:v libx264 -g 10 -c:a aac -f hls -hls_time 1 {extra} {name}.m3u8", Site);
    }

    private static string Run(string exe, string args, string dir)
    {
        using var p = Process.Start(new ProcessStartInfo(exe, args)
            { WorkingDirectory = dir, RedirectStandardOutput = true, RedirectStandardError = true })!;
        // Standard output is read asynchronously while standard error is read to its end, so
        // neither pipe can fill up and stall the child process.
        var output = p.StandardOutput.ReadToEndAsync();
        var error = p.StandardError.ReadToEnd();
        p.WaitForExit();
        Assert.True(p.ExitCode == 0, error);
        return output.Result;
    }

    private DownloadItem Item(string? video, string? audio = null) => new()
    {
        Url = Url("master.m3u8"), Folder = _out, FileName = "clip.mp4", Kind = DownloadKind.Stream,
        VideoPlaylist = video, AudioPlaylist = audio,
    };

    private static AppSettings Settings(bool toMp4 = true) => new() { FfmpegPath = "/usr/bin/ffmpeg", ConvertStreamsToMp4 = toMp4 };

    /// <summary>
    /// Ordinal name order gives v0.ts, v1.ts, v2.ts, the playlist order of these three-part
    /// streams.
    /// </summary>
    private byte[] Joined(string pattern) =>
        Directory.GetFiles(Site, pattern).OrderBy(f => f, StringComparer.Ordinal).SelectMany(File.ReadAllBytes).ToArray();

    [Fact]
    public async Task ProbeListsAMastersVariantsBestFirstWithLengthAndSize()
    {
        Hls("v", Picture, "-hls_playlist_type vod");
        Hls("a", Sound, "-hls_playlist_type vod");
        // low.m3u8 is a copy of v.m3u8, so the master offers two variants that differ only in
        // their declared bandwidth and resolution.
        File.Copy(Path.Combine(Site, "v.m3u8"), Path.Combine(Site, "low.m3u8"));
        File.WriteAllText(Path.Combine(Site, "master.m3u8"), """
            #EXTM3U
            #EXT-X-MEDIA:TYPE=AUDIO,GROUP-ID="aud",NAME="main",DEFAULT=YES,URI="a.m3u8"
            #EXT-X-STREAM-INF:BANDWIDTH=300000,RESOLUTION=80x60,AUDIO="aud"
            low.m3u8
            #EXT-X-STREAM-INF:BANDWIDTH=900000,RESOLUTION=160x120,AUDIO="aud"
            v.m3u8
            """);

        var info = await StreamProbe.ProbeAsync(stubs.Http, Url("master.m3u8"), null, null, null, default);

        Assert.Null(info.Problem);
        // Variants come back highest bandwidth first, so v.m3u8 at 900000 precedes low.m3u8 even
        // though the master lists it second.
        Assert.Equal([Url("v.m3u8"), Url("low.m3u8")], info.Variants.Select(v => v.Url));
        Assert.Equal(Url("a.m3u8"), info.Variants[0].AudioUrl);
        Assert.Equal(3, info.PartCount);
        Assert.Equal(3.0, info.DurationSeconds, 1);
        // The estimate is bandwidth in bits per second times duration, divided by eight: 900000 *
        // 3 / 8 = 337500 bytes.
        Assert.Equal(900000 * 3 / 8, info.EstimateBytes(info.Variants[0]));
    }

    [Fact]
    public async Task ProbeAndTaskTurnAwayWhatCantBeSaved()
    {
        // Leaving out the end-list tag makes the playlist look live. -hls_enc makes ffmpeg encrypt
        // the parts with AES-128. page.html is a plain HTML page, not a playlist.
        Hls("live", Picture, "-hls_flags omit_endlist");
        Hls("locked", Picture, "-hls_playlist_type vod -hls_enc 1 -hls_enc_key 0123456789abcdef0123456789abcdef");
        File.WriteAllText(Path.Combine(Site, "page.html"), "<html><body>video</body></html>");

        async Task<string?> Problem(string file) => (await StreamProbe.ProbeAsync(stubs.Http, Url(file), null, null, null, default)).Problem;
        Assert.Contains("live stream", await Problem("live.m3u8"));
        Assert.Contains("encrypted (AES-128)", await Problem("locked.m3u8"));
        // gone.m3u8 is never written, so the server answers 404.
        Assert.Contains("HTTP 404", await Problem("gone.m3u8"));
        Assert.Contains("isn't a video stream playlist", await Problem("page.html"));

        // StreamTask itself also refuses the encrypted playlist, with an IOException rather than a
        // problem text.
        var ex = await Assert.ThrowsAsync<IOException>(() =>
            new StreamTask(Item(Url("locked.m3u8")), stubs.Http, new SpeedLimiter(), Settings()).RunAsync(default));
        Assert.Contains("encrypted", ex.Message);
    }

    [Fact]
    public async Task TsStreamIsSavedAsItsPartsJoined()
    {
        Hls("v", Picture + " " + Sound, "-hls_playlist_type vod");
        var item = Item(Url("v.m3u8"));

        // With conversion to MP4 off, the .ts parts are joined as they are and the file name's
        // extension becomes .ts.
        await new StreamTask(item, stubs.Http, new SpeedLimiter(), Settings(toMp4: false)).RunAsync(default);

        Assert.Equal("clip.ts", item.FileName);
        Assert.Equal(Joined("v*.ts"), File.ReadAllBytes(item.FullPath));
        Assert.Equal(3, item.Parts.Count(p => p.Done));
        // No clip.mp4.fluxparts folder may remain in the output folder after a finished run.
        Assert.False(Directory.Exists(Path.Combine(_out, "clip.mp4.fluxparts")));
    }

    [Fact]
    public async Task Fmp4StreamWithSeparateAudioBecomesOneMp4()
    {
        // fMP4 output has an initialization segment, which the task must take as the first part of
        // track 0, ahead of the three media parts.
        Hls("v", Picture, "-hls_playlist_type vod -hls_segment_type fmp4");
        Hls("a", Sound, "-hls_playlist_type vod");
        File.WriteAllText(Path.Combine(Site, "master.m3u8"), """
            #EXTM3U
            #EXT-X-MEDIA:TYPE=AUDIO,GROUP-ID="aud",NAME="main",DEFAULT=YES,URI="a.m3u8"
            #EXT-X-STREAM-INF:BANDWIDTH=300000,RESOLUTION=160x120,AUDIO="aud"
            v.m3u8
            """);
        var variant = (await StreamProbe.ProbeAsync(stubs.Http, Url("master.m3u8"), null, null, null, default)).Variants[0];
        var item = Item(variant.Url, variant.AudioUrl);

        await new StreamTask(item, stubs.Http, new SpeedLimiter(), Settings()).RunAsync(default);

        Assert.Equal("clip.mp4", item.FileName);
        Assert.Equal([true, false, false, false], item.Parts.Where(p => p.Track == 0).Select(p => p.IsInit));
        // ffprobe prints one csv line per stream type, then the format duration, giving video,
        // audio and about 3 seconds once picture and sound are merged.
        var probe = Run("/usr/bin/ffprobe", $"-v error -show_entries stream=codec_type:format=duration -of csv=p=0 \"{item.FullPath}\"", _out)
            .Split('\n', StringSplitOptions.RemoveEmptyEntries);
        Assert.Equal(["video", "audio"], probe[..2]);
        Assert.Equal(3.0, double.Parse(probe[2], CultureInfo.InvariantCulture), 0);
    }

    [Fact]
    public async Task PausedStreamResumesWithoutFetchingFinishedPartsAgain()
    {
        Hls("v", Picture + " " + Sound, "-hls_playlist_type vod");
        var whole = Joined("v*.ts");
        var item = Item(Url("v.m3u8"));
        // One connection and SpeedLimiter(10_000) keep the first run slow enough to cancel between
        // parts.
        var settings = new AppSettings { FfmpegPath = "/usr/bin/ffmpeg", ConvertStreamsToMp4 = false, Connections = 1 };
        using var pause = new CancellationTokenSource();
        var run = new StreamTask(item, stubs.Http, new SpeedLimiter(10_000), settings).RunAsync(pause.Token);
        while (!item.SnapshotParts().Any(p => p.Done)) await Task.Delay(10);
        // Cancelling the token acts as a pause, and the run must end with an
        // OperationCanceledException.
        pause.Cancel();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => run);

        // The finished parts leave the site: fetching one again would fail the resumed run.
        var done = item.SnapshotParts().Where(p => p.Done).ToList();
        Assert.InRange(done.Count, 1, 2);
        // A part's Index is one more than the number in ffmpeg's file name, so part p is v{p.Index
        // - 1}.ts. Deleting these files means the resumed run can only succeed by reusing what it
        // already has.
        foreach (var p in done) File.Delete(Path.Combine(Site, $"v{p.Index - 1}.ts"));
        // The resumed run works on CloneForSave's copy of the paused item, and the finished parts
        // must carry over in that copy.
        var resumed = item.CloneForSave();
        await new StreamTask(resumed, stubs.Http, new SpeedLimiter(), settings).RunAsync(default);

        Assert.Equal(whole, File.ReadAllBytes(resumed.FullPath));
    }
}
