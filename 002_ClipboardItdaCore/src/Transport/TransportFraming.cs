using System.Buffers.Binary;
using System.Text;
using System.Text.Json.Nodes;
using ClipboardItda.Core.Wire;

namespace ClipboardItda.Core.Transport;

/// <summary>
/// How one message travels on the LAN route, for both ends: a four-byte big-endian length N, then
/// N bytes of canonical UTF-8 JSON.
/// </summary>
public static class TransportFraming
{
    /// <summary>The largest message either side reads, 1 MiB; raw bodies travel outside it.</summary>
    public const int MaxMessageBytes = 1024 * 1024;

    public static async Task WriteAsync(Stream stream, JsonObject message, CancellationToken cancellationToken)
    {
        var payload = CanonicalJson.Serialize(message);
        var frame = new byte[4 + payload.Length];
        BinaryPrimitives.WriteInt32BigEndian(frame, payload.Length);
        payload.CopyTo(frame, 4);
        await stream.WriteAsync(frame, cancellationToken);
        await stream.FlushAsync(cancellationToken);
    }

    /// <exception cref="InvalidDataException">A length of 0 or past the limit, or a stream that ended early.</exception>
    /// <exception cref="WireFormatException">The payload is not one canonical-readable object.</exception>
    public static async Task<JsonObject> ReadAsync(Stream stream, CancellationToken cancellationToken)
    {
        var prefix = new byte[4];
        await ReadExactlyAsync(stream, prefix, cancellationToken);
        var length = BinaryPrimitives.ReadInt32BigEndian(prefix);
        if (length is < 1 or > MaxMessageBytes)
        {
            throw new InvalidDataException($"A message of {length} bytes is not one either side reads.");
        }

        var payload = new byte[length];
        await ReadExactlyAsync(stream, payload, cancellationToken);
        string text;
        try { text = new UTF8Encoding(false, true).GetString(payload); }
        catch (DecoderFallbackException invalid) { throw new WireFormatException("The message is not UTF-8.", invalid); }
        return CanonicalJson.ParseObject(text);
    }

    /// <exception cref="InvalidDataException">The stream ended before the buffer was full.</exception>
    public static async Task ReadExactlyAsync(Stream stream, Memory<byte> buffer, CancellationToken cancellationToken)
    {
        try
        {
            await stream.ReadExactlyAsync(buffer, cancellationToken);
        }
        catch (EndOfStreamException ended)
        {
            throw new InvalidDataException("The other side stopped in the middle of a message.", ended);
        }
    }
}
