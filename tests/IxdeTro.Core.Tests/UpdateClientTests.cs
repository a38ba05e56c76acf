/*
 * Tests UpdateClient against an update folder under the Stubs root that holds one installer named
 * by its version. The tests cover finding a release newer than the running version, downloading it
 * whole, refusing a file changed after the check, and reporting nothing when the versions match.
 * Each PublishInstaller call replaces the whole folder first.
 */
using System.Security.Cryptography;
using IxdeTro.Core.Updates;

namespace IxdeTro.Core.Tests;

[Collection(StubsCollection.Name)]
public sealed class UpdateClientTests(Stubs stubs)
{
    private readonly string _target = Directory.CreateTempSubdirectory().FullName;

    private string PublishInstaller(string version, byte[] data)
    {
        // One release at a time: the server offers the newest installer of its folder.
        var folder = Path.Combine(stubs.Root, "updates");
        // Clearing the folder first keeps an installer left by an earlier test from being offered
        // instead.
        if (Directory.Exists(folder)) Directory.Delete(folder, true);
        Directory.CreateDirectory(folder);
        var file = Path.Combine(folder, $"IxdeTro-Setup-{version}.exe");
        File.WriteAllBytes(file, data);
        return file;
    }

    [Fact]
    public async Task NewerReleaseIsFoundDownloadedAndChecked()
    {
        var data = RandomNumberGenerator.GetBytes(200_000);
        PublishInstaller("9.1.0", data);
        var client = new UpdateClient(stubs.Http, stubs.BaseUrl, new Version(1, 0));

        var release = await client.CheckAsync();
        Assert.NotNull(release);
        Assert.Equal(new Version(9, 1, 0), release.Version);
        Assert.Equal(data.Length, release.Size);

        var path = await client.DownloadAsync(release, _target, null);
        Assert.Equal(data, await File.ReadAllBytesAsync(path));
        Assert.Equal("IxdeTro-Setup-9.1.0.exe", Path.GetFileName(path));
    }

    [Fact]
    public async Task TamperedInstallerIsRefusedAndRemoved()
    {
        var file = PublishInstaller("9.2.0", RandomNumberGenerator.GetBytes(50_000));
        var client = new UpdateClient(stubs.Http, stubs.BaseUrl, new Version(1, 0));
        var release = await client.CheckAsync();
        Assert.NotNull(release);

        // The file is replaced after CheckAsync, so the downloaded bytes no longer match the
        // release it found. The download must then fail and leave nothing in the target folder.
        await File.WriteAllBytesAsync(file, RandomNumberGenerator.GetBytes(50_000));

        await Assert.ThrowsAsync<InvalidDataException>(() => client.DownloadAsync(release, _target, null));
        Assert.Empty(Directory.GetFiles(_target));
    }

    [Fact]
    public async Task SameVersionGivesNull()
    {
        PublishInstaller("9.3.0", [1, 2, 3]);
        // The running version 9.3 must not be treated as older than the published 9.3.0, so the
        // check gives null.
        var client = new UpdateClient(stubs.Http, stubs.BaseUrl, new Version(9, 3));

        Assert.Null(await client.CheckAsync());
    }
}
