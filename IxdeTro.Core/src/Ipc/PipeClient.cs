using System.IO.Pipes;
using System.Text.Json.Nodes;

namespace IxdeTro.Core.Ipc;

/// <summary>
/// Client side of the named-pipe protocol.
/// </summary>
public static class PipeClient
{
    /// <summary>
    /// Connects to the named pipe, or returns null if it does not exist within
    /// <paramref name="timeout"/> (i.e. that process is not running).
    /// </summary>
    public static async Task<NamedPipeClientStream?> TryConnectAsync(string name, TimeSpan timeout, CancellationToken ct = default)
    {
        var client = new NamedPipeClientStream(".", name, PipeDirection.InOut,
            PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous);
        try
        {
            // Every failure, including a timeout and cancellation through ct, is swallowed and
            // reported as null.
            await client.ConnectAsync((int)timeout.TotalMilliseconds, ct).ConfigureAwait(false);
            return client;
        }
        catch
        {
            await client.DisposeAsync().ConfigureAwait(false);
            return null;
        }
    }

    /// <summary>
    /// Sends one request and waits for its reply. Null means the target process is not running at all;
    /// a reply that never arrives within <paramref name="replyTimeout"/> ends in cancellation instead.
    /// </summary>
    public static async Task<JsonObject?> SendAsync(string name, JsonObject msg,
        TimeSpan connectTimeout, TimeSpan replyTimeout, CancellationToken ct = default)
    {
        var client = await TryConnectAsync(name, connectTimeout, ct).ConfigureAwait(false);
        if (client is null) return null;
        // The connection is disposed when this method returns, whatever the outcome.
        await using var _ = client;

        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // One deadline covers both sending the request and reading the reply.
        cts.CancelAfter(replyTimeout);
        await Frame.WriteAsync(client, msg, cts.Token).ConfigureAwait(false);
        // A server that closes without sending any reply also yields null here.
        return await Frame.ReadAsync(client, cts.Token).ConfigureAwait(false);
    }
}
