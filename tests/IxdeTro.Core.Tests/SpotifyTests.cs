/*
 * Checks Spotify.FetchAsync against a JSON catalog written under the Stubs root. The catalog is
 * reached through RealHosts.Client, so requests for open.spotify.com addresses land on the local
 * host. It holds three tracks, two albums and one playlist, and each track points at its album by
 * id. The tests expect each track's album name and cover to come from that album entry. The last
 * theory also covers Spotify.IsSpotify and YouTubeDirect.IsYouTubeVideo, which work on the URL
 * alone.
 */
using IxdeTro.Core.Streams;

namespace IxdeTro.Core.Tests;

[Collection(StubsCollection.Name)]
public sealed class SpotifyTests(Stubs stubs)
{
    private HttpClient Catalog()
    {
        // Each test writes the same catalog, so no test depends on which one ran first.
        Directory.CreateDirectory(Path.Combine(stubs.Root, "spotify"));
        File.WriteAllText(Path.Combine(stubs.Root, "spotify", "catalog.json"), """
            {
              "tracks": {
                "4uLU6hMCjMI75M1A2tKUQC": { "title": "First Light", "artists": ["Ana Vo", "Bo Lin"], "album": "1DFixLWuPkv3KT3TnV35m3", "durationMs": 201000 },
                "7ouMYWpwJ422jRcDASZB7P": { "title": "Second Wind", "artists": ["Cy"], "album": "2noRn2Aes5aoNVsU6iWThc", "durationMs": 180500 },
                "0VjIjW4GlUZAMYd2vXMi3b": { "title": "Third Time", "artists": ["Ana Vo"], "album": "1DFixLWuPkv3KT3TnV35m3", "durationMs": 99000 }
              },
              "albums": {
                "1DFixLWuPkv3KT3TnV35m3": { "name": "Dawn", "artists": ["Ana Vo"], "cover": "dawn.jpg" },
                "2noRn2Aes5aoNVsU6iWThc": { "name": "Gusts", "artists": ["Cy"], "cover": "gusts.jpg" }
              },
              "playlists": {
                "37i9dQZF1DXcBWIGoYBM5M": { "name": "Road Trip", "cover": "road.jpg", "tracks": ["7ouMYWpwJ422jRcDASZB7P", "4uLU6hMCjMI75M1A2tKUQC"] }
              }
            }
            """);
        return RealHosts.Client(stubs);
    }

    [Fact]
    public async Task ReadsAPlaylistsSongs()
    {
        using var http = Catalog();

        // The ?si= query on the link is expected to be ignored. The tracks come back in the
        // playlist's order, not catalog order, and several artists are joined by a comma and
        // space.
        var list = await Spotify.FetchAsync(http, "https://open.spotify.com/playlist/37i9dQZF1DXcBWIGoYBM5M?si=8f2c", CancellationToken.None);

        Assert.Equal(("playlist", "Road Trip"), (list.Kind, list.Name));
        Assert.Equal([("Second Wind", "Cy", "Gusts", 180500L), ("First Light", "Ana Vo, Bo Lin", "Dawn", 201000L)],
            list.Tracks.Select(t => (t.Title, t.Artists, t.Album, t.DurationMs)));
        // The first track is Second Wind, whose album id leads to the gusts.jpg cover.
        Assert.EndsWith("/image/gusts.jpg", list.Tracks[0].CoverUrl);
        // What the Add window queues for yt-dlp.
        Assert.Equal("ytsearch1:Ana Vo - First Light audio", list.Tracks[1].SearchUrl);
    }

    [Fact]
    public async Task AnAlbumsSongsAreOnItAndASongLinkIsOneSong()
    {
        using var http = Catalog();

        var album = await Spotify.FetchAsync(http, "https://open.spotify.com/album/1DFixLWuPkv3KT3TnV35m3", CancellationToken.None);
        // An /intl-de/ locale segment before /track/ is expected to be skipped when the id is
        // read.
        var song = await Spotify.FetchAsync(http, "https://open.spotify.com/intl-de/track/7ouMYWpwJ422jRcDASZB7P", CancellationToken.None);

        // The album's songs are the two catalog tracks that carry Dawn's album id, in catalog
        // order.
        Assert.Equal(["First Light", "Third Time"], album.Tracks.Select(t => t.Title));
        Assert.All(album.Tracks, t => Assert.Equal("Dawn", t.Album));
        Assert.Equal(("track", "Second Wind"), (song.Kind, song.Name));
        Assert.Equal("Cy - Second Wind", Assert.Single(song.Tracks).DisplayName);
    }

    [Fact]
    public async Task AnUnknownPlaylistSaysSo()
    {
        using var http = Catalog();

        // An id missing from the catalog must fail with an InvalidOperationException whose message
        // says the playlist is unknown, rather than give an empty list.
        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            Spotify.FetchAsync(http, "https://open.spotify.com/playlist/0000000000000000000000", CancellationToken.None));

        Assert.Contains("doesn't know this playlist", ex.Message);
    }

    /// <summary>
    /// Playlist and track links count as Spotify, but an artist link does not. Watch, youtu.be and
    /// shorts links with a video id count as YouTube videos. A playlist-only link does not count,
    /// and neither does a host that merely ends in youtube.com.
    /// </summary>
    [Theory]
    [InlineData("https://open.spotify.com/playlist/37i9dQZF1DXcBWIGoYBM5M?si=1", true, false)]
    [InlineData("https://open.spotify.com/intl-de/track/4uLU6hMCjMI75M1A2tKUQC", true, false)]
    [InlineData("https://open.spotify.com/artist/0OdUWJ0sBjDrqHygGUXeCF", false, false)]
    [InlineData("https://www.youtube.com/watch?list=PL1&v=dQw4w9WgXcQ", false, true)]
    [InlineData("https://youtu.be/dQw4w9WgXcQ?t=10", false, true)]
    [InlineData("https://m.youtube.com/shorts/dQw4w9WgXcQ", false, true)]
    [InlineData("https://www.youtube.com/playlist?list=PL1", false, false)]
    [InlineData("https://notyoutube.com/watch?v=dQw4w9WgXcQ", false, false)]
    public void SpotifyAndYouTubeVideoLinksAreToldFromOthers(string url, bool spotify, bool youTubeVideo)
    {
        Assert.Equal(spotify, Spotify.IsSpotify(url));
        Assert.Equal(youTubeVideo, YouTubeDirect.IsYouTubeVideo(url));
    }
}
