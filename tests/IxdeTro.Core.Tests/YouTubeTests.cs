using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using IxdeTro.Core.Engine;
using IxdeTro.Core.Models;
using IxdeTro.Core.Streams;

namespace IxdeTro.Core.Tests;

[Collection(StubsCollection.Name)]
public sealed class YouTubeTests(Stubs stubs)
{
    private static readonly AppSettings WithFfmpeg = new() { FfmpegPath = "/usr/bin/ffmpeg" };

    [Fact]
    public async Task ReadsTheVideosTitleAndStreams()
    {
        // Make does nothing when the video's folder already exists, so tests sharing the clip
        // generate it only once.
        YtMedia.Make(stubs, YtMedia.Clip);
        using var http = RealHosts.Client(stubs);

        var video = await YouTubeDirect.GetAsync(http, $"https://www.youtube.com/watch?v={YtMedia.Clip}&t=1", CancellationToken.None);
        var info = YouTubeDirect.ToSiteInfo(video);

        Assert.Equal("A clip: made for IxdeTro", video.Title);
        // Without named files, the clip gets every recipe except 22, which gives these five itags.
        Assert.Equal([18, 133, 134, 140, 160], video.Streams.Select(s => s.Itag).Order());
        Assert.Equal(YouTubeDirect.DefaultClients[0].Name, video.ClientName);
        Assert.Equal("YouTube", info.Site);
        Assert.InRange(info.DurationSeconds, 1, 2);
        // Picture-only heights need the sound joined; the combined 144p stream doesn't.
        Assert.Equal([(360, true), (240, true), (144, false), (144, true)], info.Qualities.Select(q => (q.Height, q.NeedsMerge)));
        // A merged quality's size estimate is picture plus sound, so the 240p entry adds the size
        // of itag 133 to that of itag 140.
        Assert.Equal(video.ByItag(133)!.Size + video.ByItag(140)!.Size, info.Qualities[1].EstimatedBytes);
    }

    [Theory]
    [InlineData("BuiltIn", "https://www.youtube.com/watch?v=dQw4w9WgXcQ", true)]
    [InlineData("YtDlp", "https://www.youtube.com/watch?v=dQw4w9WgXcQ", false)]
    [InlineData("BuiltIn", "https://vimeo.com/76979871", false)]
    public void BuiltInReaderIsUsedForYouTubeVideosWhenChosen(string method, string url, bool builtIn)
    {
        // The built-in reader is chosen only when the BuiltIn method and a YouTube video link come
        // together.
        using var mgr = new DownloadManager(new AppSettings { YouTubeMethod = method });
        Assert.Equal(builtIn, mgr.UseBuiltInYouTube(url));
    }

    [Fact]
    public async Task RefusedClientsGiveWayToTheNextUntilNoneIsLeft()
    {
        YtMedia.Make(stubs, "OnlyOnIOS_1", ["IOS"], "140.m4a");
        YtMedia.Make(stubs, "NobodyPlays", [], "140.m4a");
        using var http = RealHosts.Client(stubs);
        // YouTubeDirect.Clients is shared static state, so the finally block restores the earlier
        // list to keep other tests on it.
        var before = YouTubeDirect.Clients;
        try
        {
            // As the App loads the server's list: its clients first, then the defaults.
            YouTubeDirect.Clients = YouTubeDirect.ParseClients("""[{"name":"TVHTML5","version":"7.20250101","userAgent":"TV/1.0"}]""")!
                .Concat(YouTubeDirect.DefaultClients).ToList();

            // Every client except IOS is refused for this video. GetAsync must therefore move down
            // the list to IOS and report IOS's own user agent.
            var video = await YouTubeDirect.GetAsync(http, "https://youtu.be/OnlyOnIOS_1", CancellationToken.None);
            Assert.Equal("IOS", video.ClientName);
            Assert.Equal(YouTubeDirect.DefaultClients.Single(c => c.Name == "IOS").UserAgent, video.UserAgent);

            // With an empty client list in info.json, every client is refused and the error passed
            // on mentions signing in.
            var ex = await Assert.ThrowsAsync<InvalidOperationException>(() =>
                YouTubeDirect.GetAsync(http, "https://www.youtube.com/shorts/NobodyPlays", CancellationToken.None));
            Assert.Contains("Sign in to confirm", ex.Message);
        }
        finally { YouTubeDirect.Clients = before; }
        // Text that isn't a JSON client list parses to null instead of throwing.
        Assert.Null(YouTubeDirect.ParseClients("<html>not a list</html>"));
    }

    [Theory]
    [InlineData(YtMedia.Clip)]
    [InlineData("TallMuxed_1", "133.mp4", "140.m4a", "22.mp4")] // the combined stream is taller than asked
    public async Task SavesOneFileWithPictureAndSoundAtTheHeightAsked(string id, params string[] files)
    {
        // For TallMuxed_1, combined stream 22 is 360p, over the 240 cap, so the task must join 133
        // and 140 instead of taking it.
        YtMedia.Make(stubs, id, null, files);
        using var http = RealHosts.Client(stubs);
        var item = new DownloadItem
        {
            Url = $"https://www.youtube.com/watch?v={id}", Folder = YtMedia.TempDir(), FileName = "clip.mp4",
            Kind = DownloadKind.Site, MaxHeight = 240,
        };

        await new YouTubeBuiltInTask(item, http, new SpeedLimiter(), WithFfmpeg).RunAsync(CancellationToken.None);

        Assert.Equal("clip.mp4", item.FileName);
        // ChosenStreams records the itags used, picture then sound, joined by a plus.
        Assert.Equal("133+140", item.ChosenStreams);
        Assert.Equal("240p (avc) + AAC", item.QualityLabel);
        Assert.Equal(["audio", "video,240"], YtMedia.Streams(item.FullPath));
        // The working folder is removed once the merged file is saved.
        Assert.False(Directory.Exists(item.WorkDir));
    }

    [Theory]
    [InlineData("133+140", "133+140", 240)] // still offered: the part on disk is continued
    [InlineData("137+140", "134+140", 360)] // gone: the old part is dropped and the best is fetched
    public async Task ResumeKeepsTheStreamsItStartedWithWhileOffered(string started, string chosen, int height)
    {
        YtMedia.Make(stubs, YtMedia.Clip);
        using var http = RealHosts.Client(stubs);
        var item = new DownloadItem
        {
            Url = $"https://www.youtube.com/watch?v={YtMedia.Clip}", Folder = YtMedia.TempDir(), FileName = "resumed.mp4",
            Kind = DownloadKind.Site, ChosenStreams = started,
        };
        // The first half of the 240p picture arrived before the pause.
        var picture = File.ReadAllBytes(Path.Combine(stubs.Root, "youtube", YtMedia.Clip, "133.mp4"));
        Directory.CreateDirectory(item.WorkDir);
        // Half of 133.mp4 is written here, as a paused download would have left it.
        File.WriteAllBytes(Path.Combine(item.WorkDir, "video.mp4"), picture[..(picture.Length / 2)]);

        await new YouTubeBuiltInTask(item, http, new SpeedLimiter(), WithFfmpeg).RunAsync(CancellationToken.None);

        // 133+140 is still offered, so it is kept. 137 is not among the clip's streams, so the
        // task drops the partial file and takes the best available, 134 with 140, at 360p.
        Assert.Equal(chosen, item.ChosenStreams);
        Assert.Equal(["audio", $"video,{height}"], YtMedia.Streams(item.FullPath));
    }
}

/// <summary>The stand-in YouTube's videos, made with ffmpeg at test time.</summary>
internal static class YtMedia
{
    /// <summary>
    /// Default video id. Its folder holds every recipe except 22.
    /// </summary>
    public const string Clip = "IxdeTroClip";

    /// <summary>
    /// ffmpeg arguments for each output file, keyed by itag and extension. 18 and 22 carry picture
    /// and sound together, 140 carries only sound, and the others carry only picture.
    /// </summary>
    private static readonly Dictionary<string, string> Recipes = new()
    {
        ["160.mp4"] = "-f lavfi -i testsrc=size=256x144:rate=10:duration=1 -c:v libx264 -pix_fmt yuv420p",
        ["133.mp4"] = "-f lavfi -i testsrc=size=426x240:rate=10:duration=1 -c:v libx264 -pix_fmt yuv420p",
        ["134.mp4"] = "-f lavfi -i testsrc=size=640x360:rate=10:duration=1 -c:v libx264 -pix_fmt yuv420p",
        ["140.m4a"] = "-f lavfi -i sine=frequency=440:duration=1 -c:a aac",
        ["18.mp4"] = "-f lavfi -i testsrc=size=256x144:rate=10:duration=1 -f lavfi -i sine=duration=1 -c:v libx264 -pix_fmt yuv420p -c:a aac -shortest",
        ["22.mp4"] = "-f lavfi -i testsrc=size=640x360:rate=10:duration=1 -f lavfi -i sine=duration=1 -c:v libx264 -pix_fmt yuv420p -c:a aac -shortest",
    };

    /// <summary>FOLDER/youtube/ID with these streams (the clip's, all but 22, when none are named) and its info.json.</summary>
    public static void Make(Stubs stubs, string id, string[]? clients = null, params string[] files)
    {
        var dir = Path.Combine(stubs.Root, "youtube", id);
        // An existing folder means the video was already made, possibly by an earlier test, so
        // nothing is regenerated.
        if (Directory.Exists(dir)) return;
        // Files are built in a .making folder and moved into place at the end, so the final folder
        // appears only after every stream and info.json are written.
        var work = Directory.CreateDirectory(dir + ".making").FullName;
        foreach (var file in files.Length > 0 ? files : [.. Recipes.Keys.Where(f => f != "22.mp4")])
            Run("/usr/bin/ffmpeg", $"-loglevel error {Recipes[file]} {file}", work);
        // The clients list is serialized exactly as passed, null included.
        File.WriteAllText(Path.Combine(work, "info.json"), System.Text.Json.JsonSerializer.Serialize(new { title = "A clip: made for IxdeTro", clients }));
        Directory.Move(work, dir);
    }

    /// <summary>"audio", "video,HEIGHT": what a file holds, sorted.</summary>
    public static List<string> Streams(string file) =>
        Run("/usr/bin/ffprobe", $"-v error -show_entries stream=codec_type,height -of csv=p=0 \"{file}\"", ".")
            .Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(l => l.Trim().TrimEnd(',')).Order().ToList();

    public static string TempDir() => Directory.CreateTempSubdirectory("ixdetro-yt-").FullName;

    private static string Run(string exe, string args, string dir)
    {
        // Only standard output is redirected. A nonzero exit fails the assertion with no error
        // text attached.
        using var p = Process.Start(new ProcessStartInfo(exe, args) { WorkingDirectory = dir, RedirectStandardOutput = true })!;
        var output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        Assert.Equal(0, p.ExitCode);
        return output;
    }
}

/// <summary>
/// An HttpClient that takes every host name to the stand-ins on 127.0.0.1, as if they were the
/// real sites; https goes there as plain http.
/// </summary>
internal static class RealHosts
{
    public static HttpClient Client(Stubs stubs)
    {
        // Only the port of the Stubs address is kept. The connect callback ignores the requested
        // host and dials loopback on that port.
        var port = new Uri(stubs.BaseUrl).Port;
        return new HttpClient(new PlainHttp
        {
            InnerHandler = new SocketsHttpHandler
            {
                ConnectCallback = async (_, ct) =>
                {
                    // NoDelay sends small request writes at once instead of holding them back for
                    // batching.
                    var socket = new Socket(SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
                    await socket.ConnectAsync(IPAddress.Loopback, port, ct);
                    // ownsSocket makes disposing the stream close the socket too.
                    return new NetworkStream(socket, ownsSocket: true);
                },
            },
        });
    }

    private sealed class PlainHttp : DelegatingHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            // The scheme switches from https to http, and port -1 makes UriBuilder use the http
            // default. The connect callback replaces that port with the Stubs port anyway.
            if (request.RequestUri!.Scheme == "https")
                request.RequestUri = new UriBuilder(request.RequestUri) { Scheme = "http", Port = -1 }.Uri;
            return base.SendAsync(request, ct);
        }
    }
}
