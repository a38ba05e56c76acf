/*
 * Drives SiteTask and YtDlp.ProbeAsync against a generated HTML page served by the Stubs host. The
 * page's video element lists a 360p picture-only file, a 240p file with picture and sound, and a
 * separate sound file. Page builds those media with ffmpeg through Media.Make into a per-test
 * folder under the site root, then publishes the HTML. Each test then turns the page address into
 * a DownloadItem or probes it directly. Downloads go to a temporary output folder that Dispose
 * removes.
 */
using System.Diagnostics;
using IxdeTro.Core.Engine;
using IxdeTro.Core.Models;
using IxdeTro.Core.Streams;

namespace IxdeTro.Core.Tests;

/// <summary>Debian's yt-dlp reading a stand-in page with one video at two heights, made with ffmpeg at test time.</summary>
[Collection(StubsCollection.Name)]
public sealed class SiteTaskTests(Stubs stubs) : IDisposable
{
    /// <summary>
    /// Eight hex characters of a new GUID give each test instance its own site subfolder, so the
    /// pages and media of separate tests don't mix.
    /// </summary>
    private readonly string _dir = "yt-" + Guid.NewGuid().ToString("N")[..8];
    private readonly string _out = Directory.CreateTempSubdirectory("ixdetro-site-").FullName;
    private static readonly AppSettings Settings = new() { YtDlpPath = "/usr/bin/yt-dlp", FfmpegPath = "/usr/bin/ffmpeg" };

    public void Dispose() => Directory.Delete(_out, true);

    /// <summary>360p comes as separate video and sound, 240p as one file with both.</summary>
    private string Page()
    {
        var site = Path.Combine(stubs.Root, "site", _dir);
        Directory.CreateDirectory(site);
        // Only the 240p file carries an audio track. v360 has picture alone, which is why the
        // probe expects it to need a merge.
        Media.Make(Path.Combine(site, "v360.mp4"), "-f lavfi -i testsrc=size=480x360:rate=10:duration=2 -c:v libx264");
        Media.Make(Path.Combine(site, "v240.mp4"), "-f lavfi -i testsrc=size=320x240:rate=10:duration=2 -f lavfi -i sine=duration=2 -c:v libx264 -c:a aac");
        Media.Make(Path.Combine(site, "a.m4a"), "-f lavfi -i sine=duration=2 -c:a aac");
        return stubs.AddSiteFile($"{_dir}/page.html", """
            <html><head><title>Test clip</title></head><body><video controls>
            <source src="v360.mp4" type='video/mp4; codecs="avc1.42E01E"' res="360">
            <source src="v240.mp4" type='video/mp4; codecs="avc1.42E01E, mp4a.40.2"' res="240">
            <source src="a.m4a" type='audio/mp4; codecs="mp4a.40.2"'>
            </video></body></html>
            """u8.ToArray());
    }

    private DownloadItem Item(string url, int maxHeight = 0) => new()
    {
        Url = url, Folder = _out, FileName = "My clip.mp4", Kind = DownloadKind.Site, MaxHeight = maxHeight,
    };

    [Fact]
    public async Task DownloadsTheCappedQualityUnderTheItemsName()
    {
        // Capping at 240 should pick the combined 240p source, which needs no merge, so the saved
        // file can be compared byte for byte with v240.mp4.
        var item = Item(Page(), maxHeight: 240);

        await new SiteTask(item, Settings).RunAsync(CancellationToken.None);

        var saved = Path.Combine(_out, "My clip.mp4");
        Assert.Equal(File.ReadAllBytes(Path.Combine(stubs.Root, "site", _dir, "v240.mp4")), File.ReadAllBytes(saved));
        Assert.Equal("My clip.mp4", item.FileName);
        Assert.Equal(new FileInfo(saved).Length, item.TotalBytes);
        Assert.Equal("240p", item.QualityLabel);
        // After a successful run, the task's working folder must be gone.
        Assert.False(Directory.Exists(item.WorkDir));
    }

    [Theory]
    [InlineData("<html><body>no video here</body></html>", "No video was found on this page.")]
    [InlineData(null, "Unable to download webpage: HTTP Error 404: Not Found")]
    public async Task FailedRunSaysWhy(string? page, string expected)
    {
        // A null page means no file is written, so the address answers 404 and the second expected
        // message applies.
        var url = page is null ? $"{stubs.BaseUrl}/site/{_dir}/gone.html" : stubs.AddSiteFile($"{_dir}/empty.html", System.Text.Encoding.UTF8.GetBytes(page));

        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => new SiteTask(Item(url), Settings).RunAsync(CancellationToken.None));

        Assert.Equal(expected, ex.Message);
    }

    [Fact]
    public async Task ProbeListsTheHeightsBestFirst()
    {
        var info = await YtDlp.ProbeAsync("/usr/bin/yt-dlp", Page(), null, null, null, CancellationToken.None);

        Assert.StartsWith("Test clip", info.Title);
        Assert.Equal([new SiteVideoQuality(360, "360p", 0, NeedsMerge: true), new SiteVideoQuality(240, "240p", 0, NeedsMerge: false)],
            info.Qualities);
    }
}

/// <summary>Media made with Debian's ffmpeg for a test.</summary>
internal static class Media
{
    public static void Make(string file, string inputsAndCodecs)
    {
        // Runs ffmpeg with quiet logging and -y, so an existing output file is overwritten. Stderr
        // is read to its end before waiting, and on a nonzero exit it becomes the assertion
        // message.
        using var p = Process.Start(new ProcessStartInfo("/usr/bin/ffmpeg", $"-loglevel error -y {inputsAndCodecs} \"{file}\"")
            { RedirectStandardError = true })!;
        var error = p.StandardError.ReadToEnd();
        p.WaitForExit();
        Assert.True(p.ExitCode == 0, error);
    }
}
