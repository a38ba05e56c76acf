/*
 * Tests HlsPlaylist parsing on fixed playlist text, with relative URIs resolved against Base,
 * covering master variants, media segments and the flags for live, encryption and byte ranges.
 */
using IxdeTro.Core.Streams;

namespace IxdeTro.Core.Tests;

public sealed class HlsPlaylistTests
{
    private static readonly Uri Base = new("http://127.0.0.1/video/master.m3u8");

    [Fact]
    public void MasterListsVariantsBestFirstWithTheirDefaultAudio()
    {
        // The 360p entry appears twice with the same bandwidth; the test expects one copy, 1080p
        // ranked first, a label of "5.2 Mbps" from BANDWIDTH=5200000, and audio taken from the
        // group's DEFAULT=YES entry.
        const string text = """
            #EXTM3U
            #EXT-X-MEDIA:TYPE=AUDIO,GROUP-ID="aud",NAME="en",DEFAULT=NO,URI="audio/en.m3u8"
            #EXT-X-MEDIA:TYPE=AUDIO,GROUP-ID="aud",NAME="main",DEFAULT=YES,URI="audio/main.m3u8"
            #EXT-X-STREAM-INF:BANDWIDTH=800000,RESOLUTION=640x360,CODECS="avc1.4d401e,mp4a.40.2",AUDIO="aud"
            360p.m3u8
            #EXT-X-STREAM-INF:BANDWIDTH=5200000,RESOLUTION=1920x1080,AUDIO="aud"
            http://127.0.0.1/other/1080p.m3u8
            #EXT-X-STREAM-INF:BANDWIDTH=800000,RESOLUTION=640x360,AUDIO="aud"
            360p.m3u8
            """;

        Assert.True(HlsPlaylist.IsPlaylist(text));
        Assert.True(HlsPlaylist.IsMaster(text));
        var variants = HlsPlaylist.ParseMaster(text, Base);

        Assert.Equal(2, variants.Count);
        Assert.Equal("http://127.0.0.1/other/1080p.m3u8", variants[0].Url);
        Assert.Equal(1080, variants[0].Height);
        Assert.Equal("1080p · 5.2 Mbps", variants[0].Label);
        Assert.Equal("http://127.0.0.1/video/360p.m3u8", variants[1].Url);
        Assert.Equal("http://127.0.0.1/video/audio/main.m3u8", variants[1].AudioUrl);
    }

    [Fact]
    public void MediaPlaylistGivesSegmentsInitDurationAndEnd()
    {
        // "stray.m4s" has no #EXTINF before it and is not counted; the duration is 4.0 + 2.5 = 6.5
        // s, and an #EXT-X-MAP gives the init segment and the "mp4" container.
        const string text = """
            #EXTM3U
            #EXT-X-TARGETDURATION:4
            #EXT-X-MAP:URI="init.mp4"
            #EXTINF:4.0,
            seg0.m4s
            #EXTINF:2.5,first title
            seg1.m4s
            stray.m4s
            #EXT-X-ENDLIST
            """;

        var media = HlsPlaylist.ParseMedia(text, Base);

        Assert.Equal(["http://127.0.0.1/video/seg0.m4s", "http://127.0.0.1/video/seg1.m4s"], media.Segments);
        Assert.Equal("http://127.0.0.1/video/init.mp4", media.InitUrl);
        Assert.Equal("mp4", media.Container);
        Assert.Equal(6.5, media.DurationSeconds, 3);
        Assert.False(media.IsLive);
        Assert.Null(media.Encryption);
    }

    [Fact]
    public void MediaPlaylistReportsLiveEncryptedAndByteRanged()
    {
        // Without #EXT-X-ENDLIST the playlist counts as live; the key method and the byte range
        // are reported, and the ".ts" segment gives a "ts" container.
        const string text = """
            #EXTM3U
            #EXT-X-KEY:METHOD=AES-128,URI="key.bin"
            #EXTINF:4.0,
            #EXT-X-BYTERANGE:1000@0
            all.ts
            """;

        var media = HlsPlaylist.ParseMedia(text, Base);

        Assert.True(media.IsLive);
        Assert.Equal("AES-128", media.Encryption);
        Assert.True(media.UsesByteRanges);
        Assert.Equal("ts", media.Container);
    }

    [Fact]
    public void SegmentHostsLoseTheirTrailingDot()
    {
        var media = HlsPlaylist.ParseMedia("#EXTM3U\n#EXTINF:1,\nhttp://cdn.example.test./a.ts\n", Base);

        Assert.Equal("http://cdn.example.test/a.ts", media.Segments[0]);
    }
}
