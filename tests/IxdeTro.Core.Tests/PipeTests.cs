/*
 * Exercises the named-pipe messaging layer with three tests: a request and reply between a server
 * stream and PipeClient, a client with no server to reach, and Frame's handling of bad input.
 * Frame writes and reads one JSON object per message. Its raw reader expects a length prefix of
 * four bytes before the body, as the truncated case shows.
 */
using System.IO.Pipes;
using System.Text.Json.Nodes;
using IxdeTro.Core.Ipc;

namespace IxdeTro.Core.Tests;

public sealed class PipeTests
{
    [Fact]
    public async Task RequestAndReplyCrossANamedPipe()
    {
        // A fresh random name for each run keeps this pipe from meeting a pipe left by another
        // test or process.
        var name = "ixdetro-test-" + Guid.NewGuid().ToString("N");
        await using var server = new NamedPipeServerStream(name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte,
            PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
        // The server side runs on its own task so that the client call below can connect to it.
        // Awaiting it afterwards brings out any failure inside it.
        var serving = Task.Run(async () =>
        {
            await server.WaitForConnectionAsync();
            var request = await Frame.ReadAsync(server, CancellationToken.None);
            await Frame.WriteAsync(server, new JsonObject { ["echo"] = request!["cmd"]!.GetValue<string>() + "!" }, CancellationToken.None);
        });

        var reply = await PipeClient.SendAsync(name, new JsonObject { ["cmd"] = "ping" },
            TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(5));
        await serving;

        Assert.Equal("ping!", reply!["echo"]!.GetValue<string>());
    }

    [Fact]
    public async Task NoServerGivesNull()
    {
        var reply = await PipeClient.SendAsync("ixdetro-none-" + Guid.NewGuid().ToString("N"), new JsonObject(),
            TimeSpan.FromMilliseconds(200), TimeSpan.FromSeconds(1));

        Assert.Null(reply);
    }

    [Fact]
    public async Task FrameRejectsOversizeAndTruncatedBodies()
    {
        var tooBig = new MemoryStream(BitConverter.GetBytes(Frame.MaxSize + 1));
        await Assert.ThrowsAsync<InvalidDataException>(() => Frame.ReadRawAsync(tooBig, CancellationToken.None));

        // The prefix announces 10 body bytes but only one follows, so the read must fail at end of
        // stream rather than return a partial object.
        var cut = new MemoryStream([10, 0, 0, 0, (byte)'{']);
        await Assert.ThrowsAsync<EndOfStreamException>(() => Frame.ReadRawAsync(cut, CancellationToken.None));

        // An empty stream, with no prefix at all, reads as null rather than as an error.
        Assert.Null(await Frame.ReadRawAsync(new MemoryStream(), CancellationToken.None));
    }
}
