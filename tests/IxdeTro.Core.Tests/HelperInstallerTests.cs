/*
 * Tests HelperInstaller.InstallAsync against release files written under the stub root's
 * "releases" folder. Publish writes bytes at a per-test tag path and returns a Helper pointing at
 * them; Zip builds an archive in memory; Tool names an executable with the tag so tests sharing
 * ToolsDir do not collide. The tests check the installed bytes, that only the executables a helper
 * names are taken from a zip, and that a broken download throws InvalidDataException, leaves the
 * existing copy intact and leaves no ".download" file behind.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using IxdeTro.Core.Streams;

namespace IxdeTro.Core.Tests;

/// <summary>Helpers fetched from the stand-in GitHub releases into the tools folder (a temp folder, see TestEnvironment).</summary>
[Collection(StubsCollection.Name)]
public sealed class HelperInstallerTests(Stubs stubs)
{
    /// <summary>
    /// Eight hex characters from a new GUID, unique for each test instance.
    /// </summary>
    private readonly string _tag = Guid.NewGuid().ToString("N")[..8];

    private Helper Publish(string file, byte[] data, bool zip, params string[] executables)
    {
        var path = Path.Combine(stubs.Root, "releases", _tag, file);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, data);
        return new Helper("tool-" + _tag, $"{stubs.BaseUrl}/releases/{_tag}/{file}", zip, executables, "testing");
    }

    private static byte[] Zip(params (string name, byte[] data)[] entries)
    {
        using var ms = new MemoryStream();
        // The archive must be disposed before ToArray, since ZipArchive writes its central
        // directory on dispose.
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Create))
            foreach (var (name, data) in entries)
                using (var s = zip.CreateEntry(name).Open()) s.Write(data);
        return ms.ToArray();
    }

    private string Tool(string name) => Path.Combine(HelperInstaller.ToolsDir, $"{name}-{_tag}.exe");

    [Fact]
    public async Task InstallsAPlainExeFromItsOwnRecord()
    {
        // yt-dlp's own record, its github.com address sent to the stand-in.
        var helper = HelperInstaller.YtDlpHelper;
        var exe = RandomNumberGenerator.GetBytes(5000);
        // Puts the file at the same path the helper's own URL names, under the releases folder.
        var published = Path.Combine(stubs.Root, "releases", new Uri(helper.Url).AbsolutePath.TrimStart('/'));
        Directory.CreateDirectory(Path.GetDirectoryName(published)!);
        File.WriteAllBytes(published, exe);
        using var http = RealHosts.Client(stubs);

        await HelperInstaller.InstallAsync(http, helper, null, CancellationToken.None);

        Assert.Equal(exe, File.ReadAllBytes(Path.Combine(HelperInstaller.ToolsDir, helper.Executables[0])));
        Assert.False(File.Exists(Path.Combine(HelperInstaller.ToolsDir, helper.Name + ".download")));
    }

    [Fact]
    public async Task InstallsTheZipsNamedExecutablesAndSkipsAMissingCompanion()
    {
        var main = RandomNumberGenerator.GetBytes(3000);
        var extra = RandomNumberGenerator.GetBytes(2000);
        // The README is not named as an executable and must not be installed; "absent" is named
        // but missing from the zip, and the install must skip it rather than fail.
        var helper = Publish("tool.zip", Zip(($"pkg/bin/{Path.GetFileName(Tool("main"))}", main),
                ($"pkg/bin/{Path.GetFileName(Tool("extra"))}", extra), ("pkg/README.txt", new byte[2000])),
            zip: true, Path.GetFileName(Tool("main")), Path.GetFileName(Tool("extra")), Path.GetFileName(Tool("absent")));

        await HelperInstaller.InstallAsync(stubs.Http, helper, null, CancellationToken.None);

        Assert.Equal(main, File.ReadAllBytes(Tool("main")));
        Assert.Equal(extra, File.ReadAllBytes(Tool("extra")));
        Assert.False(File.Exists(Tool("absent")));
        Assert.False(File.Exists(Path.Combine(HelperInstaller.ToolsDir, "README.txt")));
    }

    [Theory]
    [InlineData("tiny exe")]
    [InlineData("zip without the main exe")]
    public async Task RefusesABrokenDownloadAndKeepsTheOldCopy(string broken)
    {
        var name = Path.GetFileName(Tool("kept"));
        // Two bad downloads: a 500-byte exe, and a zip that lacks the named executable.
        var helper = broken == "tiny exe"
            ? Publish("tool.exe", new byte[500], zip: false, name)
            : Publish("tool.zip", Zip(("bin/other.exe", new byte[3000])), zip: true, name);
        Directory.CreateDirectory(HelperInstaller.ToolsDir);
        // An existing installed copy that the failed install must leave untouched.
        File.WriteAllText(Tool("kept"), "the working copy");

        await Assert.ThrowsAsync<InvalidDataException>(() => HelperInstaller.InstallAsync(stubs.Http, helper, null, CancellationToken.None));

        Assert.Equal("the working copy", File.ReadAllText(Tool("kept")));
        Assert.False(File.Exists(Path.Combine(HelperInstaller.ToolsDir, helper.Name + ".download")));
    }
}
