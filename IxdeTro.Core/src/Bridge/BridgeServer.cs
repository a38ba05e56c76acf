using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using IxdeTro.Core.Engine;

namespace IxdeTro.Core.Bridge;

/// <summary>A download the browser keeps for itself, announced by the extension.</summary>
public sealed record BrowserDownloadStart(string Ref, string Url, string FileName, long FileSize, string? Referrer, string? Reason);

/// <summary>The extension's report on a download the browser keeps.</summary>
public sealed record BrowserDownloadUpdate(string Ref, long Received, long Total, string State, bool Paused, string? Path, string? Error);

/// <summary>
/// The browser extension's way in: a small HTTP server on 127.0.0.1, JSON in and out, one route per
/// question the extension asks (the README lists them). Each request is answered on its own connection.
/// </summary>
public sealed class BridgeServer : IDisposable
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private TcpListener? _listener;
    private readonly CancellationTokenSource _stop = new();

    public Func<bool> HasSiteHelper { get; set; } = () => false;
    /// <summary>"app" when IxdeTro downloads YouTube itself, "capture" when the extension captures it.</summary>
    public Func<string> YouTubeMode { get; set; } = () => "app";
    public Func<BrowserRequest, CancellationToken, Task<string?>>? CheckLink { get; set; }
    public Func<BrowserRequest, CancellationToken, Task<FormatList>>? ListFormats { get; set; }
    public Func<BrowserDownloadStart, bool>? StartBrowserDownload { get; set; }
    /// <summary>Answers a progress report with the command for the browser (pause, resume, cancel, done, erase) or null.</summary>
    public Func<BrowserDownloadUpdate, string?>? UpdateBrowserDownload { get; set; }
    /// <summary>While this gives a text, nothing new starts: requests that would start a download get the text instead.</summary>
    public Func<string?> BlockReason { get; set; } = () => null;

    public event Action<BrowserRequest>? DownloadRequested;
    /// <summary>The extension introduced itself: browser name and extension version.</summary>
    public event Action<string, string>? ExtensionHello;

    /// <summary>The port it listens on (the one asked for, or the one given for 0).</summary>
    public int Port { get; private set; }

    public void Start(int port)
    {
        _listener = new TcpListener(IPAddress.Loopback, port);
        _listener.Start();
        Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
        _ = AcceptLoopAsync(_listener, _stop.Token);
    }

    private async Task AcceptLoopAsync(TcpListener listener, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            TcpClient client;
            try { client = await listener.AcceptTcpClientAsync(ct).ConfigureAwait(false); }
            catch (Exception) when (ct.IsCancellationRequested) { return; }
            catch (SocketException) { continue; }
            _ = ServeAsync(client, ct);
        }
    }

    private async Task ServeAsync(TcpClient client, CancellationToken ct)
    {
        using var _ = client;
        try
        {
            var stream = client.GetStream();
            var (method, path, body) = await ReadRequestAsync(stream, ct).ConfigureAwait(false);
            int status = 200;
            object? answer;
            try
            {
                answer = method == "OPTIONS" ? null : await RouteAsync(method, path, body, ct).ConfigureAwait(false);
                if (answer is null && method != "OPTIONS") { status = 404; answer = new { ok = false, error = "no such route" }; }
            }
            catch (JsonException ex)
            {
                status = 400;
                answer = new { ok = false, error = ex.Message };
            }
            await WriteResponseAsync(stream, status, answer, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is IOException or SocketException or OperationCanceledException or InvalidDataException) { }
    }

    /// <summary>The answer for one request, or null when no route fits.</summary>
    private async Task<object?> RouteAsync(string method, string path, string body, CancellationToken ct)
    {
        switch (method, path)
        {
            case ("POST", "/hello"):
                var hello = JsonSerializer.Deserialize<JsonElement>(body);
                ExtensionHello?.Invoke(Text(hello, "browser"), Text(hello, "version"));
                return new { ok = true };
            case ("GET", "/status"):
                return new { ok = true, hasSiteHelper = HasSiteHelper(), youTubeMode = YouTubeMode(), blocked = BlockReason() };
            case ("POST", "/check"):
                var reason = CheckLink is null ? null : await CheckLink(Read<BrowserRequest>(body), ct).ConfigureAwait(false);
                return new { ok = true, reason };
            case ("POST", "/formats"):
                return ListFormats is null ? new FormatList { Ok = false, Error = "Formats aren't available." }
                    : await ListFormats(Read<BrowserRequest>(body), ct).ConfigureAwait(false);
            case ("POST", "/download"):
                var request = Read<BrowserRequest>(body);
                if (BlockReason() is { } blocked) return new { ok = false, error = blocked };
                DownloadRequested?.Invoke(request);
                return new { ok = true };
            case ("POST", "/browser-download/start"):
                var start = Read<BrowserDownloadStart>(body);
                if (BlockReason() is { } refused) return new { ok = false, error = refused };
                return new { ok = StartBrowserDownload?.Invoke(start) ?? false };
            case ("POST", "/browser-download/update"):
                return new { ok = true, command = UpdateBrowserDownload?.Invoke(Read<BrowserDownloadUpdate>(body)) };
            default:
                return null;
        }
    }

    private static T Read<T>(string body) =>
        JsonSerializer.Deserialize<T>(body, Json) ?? throw new JsonException("The request has no body.");

    private static string Text(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) ? v.GetString() ?? "" : "";

    private static async Task<(string method, string path, string body)> ReadRequestAsync(Stream stream, CancellationToken ct)
    {
        var head = new List<byte>();
        var one = new byte[1];
        // Headers end with an empty line; the body follows, Content-Length bytes long.
        while (head.Count < 4 || !(head[^4] == '\r' && head[^3] == '\n' && head[^2] == '\r' && head[^1] == '\n'))
        {
            if (await stream.ReadAsync(one, ct).ConfigureAwait(false) == 0)
                throw new InvalidDataException("The request ended early.");
            head.Add(one[0]);
        }
        var lines = Encoding.ASCII.GetString(head.ToArray()).Split("\r\n");
        var first = lines[0].Split(' ');
        if (first.Length < 2) throw new InvalidDataException("Not an HTTP request.");
        long length = lines.Select(l => l.Split(':', 2))
            .Where(p => p.Length == 2 && p[0].Trim().Equals("Content-Length", StringComparison.OrdinalIgnoreCase))
            .Select(p => long.Parse(p[1].Trim())).FirstOrDefault();
        var body = new byte[length];
        await stream.ReadExactlyAsync(body, ct).ConfigureAwait(false);
        return (first[0].ToUpperInvariant(), first[1].Split('?')[0].TrimEnd('/'), Encoding.UTF8.GetString(body));
    }

    private static async Task WriteResponseAsync(Stream stream, int status, object? answer, CancellationToken ct)
    {
        var body = answer is null ? [] : JsonSerializer.SerializeToUtf8Bytes(answer, answer.GetType(), Json);
        // The extension calls from its own origin, so the answer allows any.
        var head = $"HTTP/1.1 {status} {(status == 200 ? "OK" : status == 404 ? "Not Found" : "Bad Request")}\r\n" +
                   "Content-Type: application/json; charset=utf-8\r\n" +
                   "Access-Control-Allow-Origin: *\r\nAccess-Control-Allow-Headers: Content-Type\r\n" +
                   $"Content-Length: {body.Length}\r\nConnection: close\r\n\r\n";
        await stream.WriteAsync(Encoding.ASCII.GetBytes(head), ct).ConfigureAwait(false);
        await stream.WriteAsync(body, ct).ConfigureAwait(false);
    }

    public void Dispose()
    {
        _stop.Cancel();
        _listener?.Stop();
    }
}
