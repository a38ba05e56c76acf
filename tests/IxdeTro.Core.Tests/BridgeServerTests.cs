/*
 * Drives BridgeServer over real HTTP, posting JSON the way the browser extension does. Each test
 * wires the server's delegates and events, then checks both what reached them and the JSON that
 * came back. BlockReason reads the _blocked field, so a test can set that field to make the server
 * refuse requests that would start a download. Unknown routes and malformed JSON are expected to
 * get 404 and 400. Each test gets a new server and client, and both are disposed afterwards.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using IxdeTro.Core.Bridge;
using IxdeTro.Core.Engine;

namespace IxdeTro.Core.Tests;

public sealed class BridgeServerTests : IDisposable
{
    private readonly BridgeServer _bridge = new();
    private readonly HttpClient _http = new();
    /// <summary>
    /// Null means not blocked. Any other value is sent as the reason for refusing.
    /// </summary>
    private string? _blocked;

    public BridgeServerTests()
    {
        // A lambda rather than a value, so a reason set later inside a test reaches the running
        // server.
        _bridge.BlockReason = () => _blocked;
        _bridge.Start(0);
        // The base address is built from the port the server reports, so Start has to come before
        // this line.
        _http.BaseAddress = new Uri($"http://127.0.0.1:{_bridge.Port}");
    }

    /// <summary>
    /// Every post, refused ones included, must answer 200. A blocked request still gets OK, with ok
    /// false and an error in the body.
    /// </summary>
    private async Task<JsonElement> PostAsync(string path, object body)
    {
        // A string body, with its Content-Length, as the extension's fetch sends it.
        using var resp = await _http.PostAsync(path, new StringContent(JsonSerializer.Serialize(body), System.Text.Encoding.UTF8, "application/json"));
        Assert.Equal(HttpStatusCode.OK, resp.StatusCode);
        return await resp.Content.ReadFromJsonAsync<JsonElement>();
    }

    [Fact]
    public async Task EachRouteReachesItsDelegateOrEvent()
    {
        (string, string)? hello = null;
        BrowserRequest? requested = null, checkedReq = null, listed = null;
        BrowserDownloadStart? started = null;
        BrowserDownloadUpdate? updated = null;
        _bridge.ExtensionHello += (b, v) => hello = (b, v);
        _bridge.DownloadRequested += r => requested = r;
        _bridge.HasSiteHelper = () => true;
        _bridge.YouTubeMode = () => "capture";
        // The string CheckLink returns comes back to the extension as "reason".
        _bridge.CheckLink = (r, _) => { checkedReq = r; return Task.FromResult<string?>("a different file"); };
        // The FormatList is sent back as "title" and an "options" array of objects with "id".
        _bridge.ListFormats = (r, _) => { listed = r; return Task.FromResult(new FormatList { Title = "Clip", Options = { new FormatOption { Id = "h720", Label = "720p" } } }); };
        _bridge.StartBrowserDownload = s => { started = s; return true; };
        // Whatever UpdateBrowserDownload returns is sent back to the extension as "command".
        _bridge.UpdateBrowserDownload = u => { updated = u; return "pause"; };

        await PostAsync("/hello", new { browser = "brave", version = "1.4.0" });
        var status = await _http.GetFromJsonAsync<JsonElement>("/status");
        var check = await PostAsync("/check", new { url = "http://127.0.0.1/a.zip", fileSize = 10 });
        var formats = await PostAsync("/formats", new { url = "http://127.0.0.1/watch", isPage = true });
        var download = await PostAsync("/download", new { url = "http://127.0.0.1/b.zip", referrer = "http://127.0.0.1/", format = "mp3" });
        // @ref escapes the C# keyword, so the JSON property is named "ref".
        var start = await PostAsync("/browser-download/start", new { @ref = "7", url = "http://127.0.0.1/c.zip", fileName = "c.zip", fileSize = 99 });
        var update = await PostAsync("/browser-download/update", new { @ref = "7", received = 50, total = 99, state = "in_progress" });

        Assert.Equal(("brave", "1.4.0"), hello);
        Assert.True(status.GetProperty("hasSiteHelper").GetBoolean());
        Assert.Equal("capture", status.GetProperty("youTubeMode").GetString());
        Assert.Equal(10, checkedReq!.FileSize);
        Assert.Equal("a different file", check.GetProperty("reason").GetString());
        Assert.True(listed!.IsPage);
        Assert.Equal("h720", formats.GetProperty("options")[0].GetProperty("id").GetString());
        Assert.Equal("Clip", formats.GetProperty("title").GetString());
        Assert.True(download.GetProperty("ok").GetBoolean());
        Assert.Equal(("http://127.0.0.1/b.zip", "mp3"), (requested!.Url, requested.Format));
        Assert.True(start.GetProperty("ok").GetBoolean());
        // Record equality: fileSize 99 arrives as the fourth field, and the two fields the request
        // leaves out come through as null.
        Assert.Equal(new BrowserDownloadStart("7", "http://127.0.0.1/c.zip", "c.zip", 99, null, null), started);
        Assert.Equal(50, updated!.Received);
        Assert.Equal("pause", update.GetProperty("command").GetString());
    }

    [Fact]
    public async Task BlockReasonAnswersRequestsThatWouldStartADownload()
    {
        // A reason set here blocks /download and /browser-download/start and also shows up in
        // /status.
        _blocked = "IxdeTro needs to be activated.";
        var requested = false;
        var started = false;
        _bridge.DownloadRequested += _ => requested = true;
        _bridge.StartBrowserDownload = _ => started = true;

        var download = await PostAsync("/download", new { url = "http://127.0.0.1/b.zip" });
        var start = await PostAsync("/browser-download/start", new { @ref = "1", url = "http://127.0.0.1/b.zip", fileName = "b.zip" });
        var status = await _http.GetFromJsonAsync<JsonElement>("/status");

        Assert.False(download.GetProperty("ok").GetBoolean());
        Assert.Equal(_blocked, download.GetProperty("error").GetString());
        Assert.Equal(_blocked, start.GetProperty("error").GetString());
        Assert.Equal(_blocked, status.GetProperty("blocked").GetString());
        // Neither the DownloadRequested event nor the StartBrowserDownload delegate may have run.
        Assert.False(requested || started);
    }

    [Fact]
    public async Task UnknownRouteAndBadJsonAreRefused()
    {
        using var missing = await _http.GetAsync("/nothing");
        // A known route with a body that is not JSON gets 400, not 404.
        using var bad = await _http.PostAsync("/download", new StringContent("{not json", System.Text.Encoding.UTF8, "application/json"));

        Assert.Equal(HttpStatusCode.NotFound, missing.StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, bad.StatusCode);
    }

    public void Dispose()
    {
        _bridge.Dispose();
        _http.Dispose();
    }
}
