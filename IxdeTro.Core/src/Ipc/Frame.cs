/*
 * Moves messages over a stream as a 4-byte little-endian length followed by that many body bytes,
 * with the JSON methods built on the raw byte ones. A read returns null only when the stream
 * closes cleanly before a frame begins; ending partway through a frame throws.
 */
using System.Buffers.Binary;
using System.Text;
using System.Text.Json.Nodes;

namespace IxdeTro.Core.Ipc;

/// <summary>The shared wire format: a 4-byte little-endian length, then UTF-8 JSON.</summary>
public static class Frame
{
    public const int MaxSize = 8 * 1024 * 1024;

    public static async Task<byte[]?> ReadRawAsync(Stream s, CancellationToken ct)
    {
        var header = new byte[4];
        if (!await ReadExactAsync(s, header, ct).ConfigureAwait(false)) return null;
        uint len = BinaryPrimitives.ReadUInt32LittleEndian(header);
        // Checked before the cast below, so (int)len stays positive and no allocation exceeds 8
        // MiB.
        if (len > MaxSize) throw new InvalidDataException($"Message too large ({len} bytes).");
        var body = new byte[(int)len];
        if (!await ReadExactAsync(s, body, ct).ConfigureAwait(false)) throw new EndOfStreamException();
        return body;
    }

    public static async Task<JsonObject?> ReadAsync(Stream s, CancellationToken ct)
    {
        var body = await ReadRawAsync(s, ct).ConfigureAwait(false);
        // A body holding a JSON array or a bare value makes the cast give null, which throws here.
        return body is null ? null : JsonNode.Parse(body) as JsonObject
            ?? throw new InvalidDataException("Expected a JSON object.");
    }

    public static async Task WriteRawAsync(Stream s, byte[] body, CancellationToken ct)
    {
        var header = new byte[4];
        BinaryPrimitives.WriteUInt32LittleEndian(header, (uint)body.Length);
        await s.WriteAsync(header, ct).ConfigureAwait(false);
        await s.WriteAsync(body, ct).ConfigureAwait(false);
        await s.FlushAsync(ct).ConfigureAwait(false);
    }

    public static Task WriteAsync(Stream s, JsonObject msg, CancellationToken ct)
        => WriteRawAsync(s, Encoding.UTF8.GetBytes(msg.ToJsonString()), ct);

    /// <summary>Reads exactly <paramref name="buf"/>.Length bytes; false if the stream ended first.</summary>
    private static async Task<bool> ReadExactAsync(Stream s, byte[] buf, CancellationToken ct)
    {
        int read = 0;
        while (read < buf.Length)
        {
            int n = await s.ReadAsync(buf.AsMemory(read), ct).ConfigureAwait(false);
            if (n == 0)
            {
                // No bytes yet means a clean close between frames; a partial frame is an error.
                if (read == 0) return false;
                throw new EndOfStreamException();
            }
            read += n;
        }
        return true;
    }
}
