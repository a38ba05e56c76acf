using IxdeTro.Stubs;

namespace IxdeTro.Core.Tests;

/// <summary>The stand-ins, started once for the tests on a free port over a temporary folder.</summary>
public sealed class Stubs : IAsyncLifetime
{
    public StubHost Host { get; private set; } = null!;
    public string Root { get; } = Directory.CreateTempSubdirectory("ixdetro-stubs-").FullName;
    public string BaseUrl => Host.BaseUrl;
    public HttpClient Http { get; } = new();

    /// <summary>Puts a file on the stand-in web site and returns its /site/ address.</summary>
    public string AddSiteFile(string path, byte[] data)
    {
        var file = Path.Combine(Root, "site", path);
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        File.WriteAllBytes(file, data);
        return $"{BaseUrl}/site/{path}";
    }

    public async Task InitializeAsync() => Host = await StubHost.StartAsync(0, Root);

    public async Task DisposeAsync()
    {
        Http.Dispose();
        await Host.DisposeAsync();
        try { Directory.Delete(Root, true); } catch (IOException) { }
    }
}

[CollectionDefinition(Name)]
public sealed class StubsCollection : ICollectionFixture<Stubs>
{
    public const string Name = "stubs";
}
