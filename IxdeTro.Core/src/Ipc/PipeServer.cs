using System.Diagnostics;
using System.IO.Pipes;
using System.Text.Json.Nodes;
using IxdeTro.Core.Util;

namespace IxdeTro.Core.Ipc;

/// <summary>
/// Named-pipe server. Each connection is a loop of request→reply frames, served on its own task, so a
/// slow handler never blocks other clients.
/// </summary>
public sealed class PipeServer : IDisposable
{
    private readonly string _name;
    private readonly Func<JsonObject, CancellationToken, Task<JsonObject>> _handler;
    private readonly CancellationTokenSource _cts = new();
    private Task? _loop;

    /// <summary>
    /// When set, a connection is served only if its owning process's executable lives under this
    /// directory; anyone else is dropped. Already scoped to the current user either way.
    /// </summary>
    public string? AllowedClientDirectory { get; set; }

    public PipeServer(string name, Func<JsonObject, CancellationToken, Task<JsonObject>> handler)
    {
        _name = name;
        _handler = handler;
    }

    public void Start() => _loop = Task.Run(() => AcceptLoopAsync(_cts.Token));

    /// <summary>
    /// Multiple instances let a fresh server stream accept the next client while earlier ones are
    /// still being served. CurrentUserOnly keeps other accounts out.
    /// </summary>
    private NamedPipeServerStream Create() => new(
        _name,
        PipeDirection.InOut,
        NamedPipeServerStream.MaxAllowedServerInstances,
        PipeTransmissionMode.Byte,
        PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous);

    private async Task AcceptLoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            NamedPipeServerStream server;
            try
            {
                server = Create();
            }
            catch (Exception ex)
            {
                Log.Error("Pipe create failed", ex);
                // The pause keeps a creation failure that keeps recurring from spinning the loop.
                // Cancelling during the delay throws and ends the loop.
                await Task.Delay(1000, ct).ConfigureAwait(false);
                continue;
            }

            try
            {
                await server.WaitForConnectionAsync(ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                server.Dispose();
                return;
            }
            catch (Exception ex)
            {
                Log.Warn("Pipe accept failed: " + ex.Message);
                server.Dispose();
                continue;
            }

            // Serve this client in the background and go back to accepting.
            _ = Task.Run(() => HandleClientAsync(server, ct), ct);
        }
    }

    private async Task HandleClientAsync(NamedPipeServerStream server, CancellationToken ct)
    {
        // This task owns the stream from here on and disposes it however the loop ends.
        await using var _ = server;
        try
        {
            // Anyone running as the user can open a pipe by name and ask for anything from here, so
            // verify who actually sits on the other end before trusting a single frame of it.
            if (!IsClientAllowed(server))
            {
                Log.Warn("Rejected pipe client from an unexpected executable.");
                return;
            }

            while (!ct.IsCancellationRequested && server.IsConnected)
            {
                JsonObject? msg;
                // The five-minute idle limit covers only waiting for the next request. The handler
                // gets the plain server token, so a slow handler is not cut off by it.
                using var idle = CancellationTokenSource.CreateLinkedTokenSource(ct);
                idle.CancelAfter(TimeSpan.FromMinutes(5)); // drop connections that go quiet
                try { msg = await Frame.ReadAsync(server, idle.Token).ConfigureAwait(false); }
                catch (IOException) { return; }
                catch (OperationCanceledException) { return; }
                // The client closed between frames.
                if (msg is null) return;

                JsonObject reply;
                // A handler failure becomes an error reply, so one bad request does not drop the
                // connection.
                try { reply = await _handler(msg, ct).ConfigureAwait(false); }
                catch (Exception ex)
                {
                    Log.Warn("IPC handler error: " + ex.Message);
                    reply = new JsonObject { ["ok"] = false, ["error"] = ex.Message };
                }
                // Cloned because a JSON node can belong to only one parent, and the original is
                // still attached to the request.
                if (msg["requestId"] is { } rid) reply["requestId"] = rid.DeepClone();

                await Frame.WriteAsync(server, reply, ct).ConfigureAwait(false);
            }
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException or InvalidDataException)
        {
            // Client went away; nothing to do.
        }
        catch (Exception ex)
        {
            Log.Warn("Pipe client error: " + ex.Message);
        }
    }

    /// <summary>
    /// True when no <see cref="AllowedClientDirectory"/> is set, or when the process on the other end
    /// runs an executable under it.
    /// </summary>
    private bool IsClientAllowed(NamedPipeServerStream server)
    {
        if (AllowedClientDirectory is null) return true;
        try
        {
            // If the client's process id cannot be obtained, the client is refused.
            if (!NativeMethods.GetNamedPipeClientProcessId(server.SafePipeHandle, out uint pid)) return false;
            using var process = Process.GetProcessById((int)pid);
            var path = process.MainModule?.FileName;
            // A process with no readable main module yields a null path and is refused.
            return path is not null && FileNameHelper.IsInside(AllowedClientDirectory, path);
        }
        catch
        {
            // The process may already be gone, or its image unreadable. Refusing is the right answer
            // in both cases.
            return false;
        }
    }

    public void Dispose()
    {
        _cts.Cancel();
        // Waits at most one second for the accept loop. Client tasks are not awaited; they stop
        // through the cancelled token.
        try { _loop?.Wait(1000); } catch { }
        _cts.Dispose();
    }
}
