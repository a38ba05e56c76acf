/*
 * Writes ID3 tags with Id3.Write onto a one-second MP3 made in a per-test temp folder, then reads
 * them back with TagLib. The title, album, the comma-separated artists as two performers, and a
 * single JPEG front cover with identical bytes must all round-trip.
 */
using IxdeTro.Core.Util;

namespace IxdeTro.Core.Tests;

public sealed class Id3Tests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("ixdetro-id3-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public void TagsAndCoverReadBack()
    {
        var song = Path.Combine(_dir, "song.mp3");
        var coverFile = Path.Combine(_dir, "cover.jpg");
        Media.Make(song, "-f lavfi -i sine=duration=1 -c:a libmp3lame");
        Media.Make(coverFile, "-f lavfi -i color=red:size=16x16 -frames:v 1");
        var cover = File.ReadAllBytes(coverFile);

        Id3.Write(song, "Night Drive", "First Artist, Second Artist", "Roads", cover);

        using var read = TagLib.File.Create(song);
        Assert.Equal("Night Drive", read.Tag.Title);
        Assert.Equal(["First Artist", "Second Artist"], read.Tag.Performers);
        Assert.Equal("Roads", read.Tag.Album);
        var picture = Assert.Single(read.Tag.Pictures);
        Assert.Equal(TagLib.PictureType.FrontCover, picture.Type);
        Assert.Equal("image/jpeg", picture.MimeType);
        Assert.Equal(cover, picture.Data.Data);
    }
}
