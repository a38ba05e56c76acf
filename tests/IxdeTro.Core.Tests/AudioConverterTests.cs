/*
 * Tests AudioConverter.ToMp3Async on a DownloadItem. With ffmpeg at /usr/bin/ffmpeg, a generated
 * clip with sound becomes an MP3 that replaces the video, and a clip with no sound track throws
 * IOException and leaves the video where it was. A second class empties PATH and points FfmpegPath
 * at a folder with no ffmpeg in it. There the video is expected to stay and to get a note, with no
 * exception. Each test class works in its own temporary folder, which Dispose deletes with
 * everything in it.
 */
using IxdeTro.Core.Engine;
using IxdeTro.Core.Models;
using IxdeTro.Core.Streams;

namespace IxdeTro.Core.Tests;

public sealed class AudioConverterTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("ixdetro-mp3-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    private DownloadItem Video(bool sound)
    {
        // The arguments ask ffmpeg's lavfi source for a 2-second 160x120 test picture at 10 frames
        // a second, coded with libx264. A sine sound track coded as AAC is added only when sound
        // is true.
        Media.Make(Path.Combine(_dir, "clip.mp4"), "-f lavfi -i testsrc=size=160x120:rate=10:duration=2 "
            + (sound ? "-f lavfi -i sine=duration=2 -c:a aac " : "") + "-c:v libx264");
        return new DownloadItem { Url = "http://127.0.0.1/clip.mp4", Folder = _dir, FileName = "clip.mp4" };
    }

    [Fact]
    public async Task TurnsAVideoWithSoundIntoAnMp3BesideIt()
    {
        var item = Video(sound: true);

        await AudioConverter.ToMp3Async(item, new AppSettings { FfmpegPath = "/usr/bin/ffmpeg" }, CancellationToken.None);

        Assert.Equal("clip.mp3", item.FileName);
        // Only the MP3 is left in the folder, so the source video must have been removed after the
        // conversion.
        Assert.Equal(["clip.mp3"], Directory.GetFiles(_dir).Select(Path.GetFileName));
        // An MP3 that opens with an ID3v2 tag starts with the three bytes "ID3".
        Assert.Equal("ID3"u8.ToArray(), File.ReadAllBytes(item.FullPath)[..3]);
        // TotalBytes must follow the new file's size, not the video's.
        Assert.Equal(new FileInfo(item.FullPath).Length, item.TotalBytes);
        Assert.Null(item.Note);
    }

    [Fact]
    public async Task AVideoWithoutSoundFailsAndIsKept()
    {
        var item = Video(sound: false);

        var ex = await Assert.ThrowsAsync<IOException>(() =>
            AudioConverter.ToMp3Async(item, new AppSettings { FfmpegPath = "/usr/bin/ffmpeg" }, CancellationToken.None));

        Assert.StartsWith("Couldn't convert this to MP3", ex.Message);
        // On failure the MP4 stays and no leftover MP3 is found beside it.
        Assert.Equal(["clip.mp4"], Directory.GetFiles(_dir).Select(Path.GetFileName));
        Assert.Null(item.Note);
    }
}

/// <summary>Runs alone: it empties PATH so that no ffmpeg is found anywhere.</summary>
[CollectionDefinition(Name, DisableParallelization = true)]
public sealed class NoFfmpegCollection
{
    /// <summary>
    /// The collection definition and the [Collection] attribute share this name. With
    /// parallelization disabled, no other test runs while PATH is empty.
    /// </summary>
    public const string Name = "no ffmpeg";
}

[Collection(NoFfmpegCollection.Name)]
public sealed class AudioConverterWithoutFfmpegTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("ixdetro-mp3-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public async Task KeepsTheVideoWithTheNote()
    {
        var video = Path.Combine(_dir, "clip.mp4");
        // 2000 zero bytes are enough here, since the test expects no ffmpeg to be found at all.
        File.WriteAllBytes(video, new byte[2000]);
        var item = new DownloadItem { Url = "http://127.0.0.1/clip.mp4", Folder = _dir, FileName = "clip.mp4" };
        var path = Environment.GetEnvironmentVariable("PATH");
        Environment.SetEnvironmentVariable("PATH", "");
        try
        {
            // The temporary folder holds no ffmpeg, and PATH is empty, so there is nowhere left to
            // look.
            await AudioConverter.ToMp3Async(item, new AppSettings { FfmpegPath = _dir }, CancellationToken.None);
        }
        finally { Environment.SetEnvironmentVariable("PATH", path); }

        Assert.Equal("clip.mp4", item.FileName);
        Assert.True(File.Exists(video));
        // Unlike a video with no sound, a missing ffmpeg does not throw: the item keeps its name
        // and carries the note.
        Assert.Contains("needs ffmpeg", item.Note);
    }
}
