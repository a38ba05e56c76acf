namespace IxdeTro.Core.Util;

/// <summary>Writes a song's title, artists, album and cover into an MP3, through TagLibSharp.</summary>
public static class Id3
{
    /// <param name="artists">Separated by commas, as TrackMeta keeps them.</param>
    public static void Write(string path, string title, string artists, string album, byte[]? cover)
    {
        using var file = TagLib.File.Create(path);
        file.Tag.Title = title;
        file.Tag.Performers = artists.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        file.Tag.Album = album;
        if (cover is { Length: > 0 })
            file.Tag.Pictures = [new TagLib.Picture(new TagLib.ByteVector(cover)) { Type = TagLib.PictureType.FrontCover }];
        file.Save();
    }
}
