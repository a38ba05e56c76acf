// Stand-in host: one small web server on 127.0.0.1 that maps every stand-in's routes.
namespace IxdeTro.Stubs;

public sealed class StubHost : IAsyncDisposable
{
    public required WebApplication App { get; init; }
    /// <summary>"http://127.0.0.1:PORT", without a trailing slash.</summary>
    public required string BaseUrl { get; init; }
    /// <summary>The folder the stand-ins serve from.</summary>
    public required string Root { get; init; }

    /// <summary>Starts the stand-ins on <paramref name="port"/> (0: any free port) over <paramref name="root"/>.</summary>
    public static async Task<StubHost> StartAsync(int port, string root)
    {
        root = Path.GetFullPath(root);
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
        var app = builder.Build();

        WebSite.Map(app, Path.Combine(root, "site"));
        LicenseServer.Map(app);
        UpdateServer.Map(app, Path.Combine(root, "updates"));
        YouTube.Map(app, Path.Combine(root, "youtube"));
        Spotify.Map(app, Path.Combine(root, "spotify"));
        Releases.Map(app, Path.Combine(root, "releases"));

        await app.StartAsync();
        return new StubHost { App = app, BaseUrl = app.Urls.First().TrimEnd('/'), Root = root };
    }

    public async ValueTask DisposeAsync()
    {
        await App.StopAsync();
        await App.DisposeAsync();
    }
}
