/*
 * Calls HttpProbe.ProbeAsync on files served by the stubs. A ranged answer must give the length,
 * range support, content type, the file name with its space kept, an ETag and a raw status
 * beginning "206". The "/plain/" route gives only the length, and a missing file throws a
 * DownloadException carrying 404 that is marked not retryable.
 */
using IxdeTro.Core.Engine;

namespace IxdeTro.Core.Tests;

[Collection(StubsCollection.Name)]
public sealed class HttpProbeTests(Stubs stubs)
{
    [Fact]
    public async Task RangedAnswerGivesSizeRangeSupportAndName()
    {
        var url = stubs.AddSiteFile("probe/report final.zip", new byte[123_456]);

        var probe = await HttpProbe.ProbeAsync(stubs.Http, url, "http://127.0.0.1/page", "a=1", "Test/1.0", CancellationToken.None);

        Assert.Equal(123_456, probe.Length);
        Assert.True(probe.SupportsRange);
        Assert.Equal("application/zip", probe.ContentType);
        Assert.Equal("report final.zip", probe.FileName);
        Assert.False(probe.IsWebPage);
        Assert.NotNull(probe.ETag);
        Assert.StartsWith("206", probe.Raw);
    }

    [Fact]
    public async Task ServerWithoutRangesGivesSizeButNoResume()
    {
        stubs.AddSiteFile("probe/plain.bin", new byte[5000]);

        var probe = await HttpProbe.ProbeAsync(stubs.Http, $"{stubs.BaseUrl}/plain/probe/plain.bin", null, null, null, CancellationToken.None);

        Assert.Equal(5000, probe.Length);
        Assert.False(probe.SupportsRange);
    }

    [Fact]
    public async Task MissingFileThrowsWithItsStatus()
    {
        var ex = await Assert.ThrowsAsync<DownloadException>(() =>
            HttpProbe.ProbeAsync(stubs.Http, $"{stubs.BaseUrl}/site/nothing-here.bin", null, null, null, CancellationToken.None));

        Assert.Equal(404, ex.StatusCode);
        Assert.False(ex.Retryable);
    }
}
