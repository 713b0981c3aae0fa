using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Text;

namespace ClipboardItda.Core.Bluetooth;

/// <summary>
/// Wraps a JSON message in a four-byte big-endian length and cuts the result into pieces
/// that fit one attribute operation each.
/// </summary>
public static class BluetoothFraming
{
    public const int PrefixBytes = 4;

    /// <summary>The longest attribute value both stacks write without segmentation.</summary>
    public const int MaxAttributeBytes = 500;

    /// <summary>The most one attribute operation is given to carry, whatever size was negotiated.</summary>
    public const int SafeWriteBytes = 180;

    public const int MinimumAttributeBytes = 20;

    /// <summary>The whole frame — length prefix included — as one contiguous buffer ready to split.</summary>
    public static byte[] Encode(string json)
    {
        ArgumentNullException.ThrowIfNull(json);
        var payload = Encoding.UTF8.GetBytes(json);
        // The 8192 limit counts UTF-8 bytes, not characters. Split and the accumulator enforce the
        // same limit.
        if (payload.Length == 0 || payload.Length > 8192)
            throw new BluetoothFrameException("There is nothing to send, or more than one frame may carry.");
        var frame = new byte[PrefixBytes + payload.Length];
        // The prefix counts only the payload, not itself. For example, "{}" becomes 00 00 00 02
        // followed by two bytes, six in all.
        BinaryPrimitives.WriteInt32BigEndian(frame, payload.Length);
        payload.CopyTo(frame, PrefixBytes);
        return frame;
    }

    /// <summary>Cuts a frame into operations of at most <paramref name="maximum"/> bytes, without copying.</summary>
    public static IReadOnlyList<ReadOnlyMemory<byte>> Split(ReadOnlyMemory<byte> frame, int maximum)
    {
        if (frame.Length == 0 || frame.Length > PrefixBytes + 8192)
            throw new BluetoothFrameException("The frame is empty or larger than either side accepts.");
        if (maximum is < 1 or > MaxAttributeBytes)
            throw new ArgumentOutOfRangeException(nameof(maximum), maximum, "One attribute operation carries between one and five hundred bytes.");

        // The capacity is a ceiling division. A 4100-byte frame at 180 per operation gives 23
        // pieces, the last one 140 bytes.
        var pieces = new List<ReadOnlyMemory<byte>>((frame.Length + maximum - 1) / maximum);
        for (var offset = 0; offset < frame.Length; offset += maximum)
            pieces.Add(frame.Slice(offset, Math.Min(maximum, frame.Length - offset)));
        return pieces;
    }

    /// <summary>
    /// Bytes one attribute operation may carry on a given stack: the negotiated size less the
    /// three of a notification header, clamped between <see cref="MinimumAttributeBytes"/> and
    /// <see cref="SafeWriteBytes"/>.
    /// </summary>
    public static int WriteBudget(int maxPduSize)
        => Math.Clamp(maxPduSize - 3, MinimumAttributeBytes, SafeWriteBytes);
}

/// <summary>
/// Reads frames back out of whatever size pieces the characteristic delivers, whose boundaries
/// need not line up with the frames they carry.
/// </summary>
public sealed class BluetoothFrameAccumulator
{
    /// <summary>
    /// One whole frame with its prefix, plus what one attribute operation can carry of the next:
    /// past this the held bytes belong to no frame, which is a defect to reject rather than buffer.
    /// </summary>
    public const int MaxBufferedBytes = BluetoothFraming.PrefixBytes + 8192 + BluetoothFraming.MaxAttributeBytes;

    /// <summary>
    /// This decoder throws on malformed bytes instead of substituting replacement characters, and
    /// it emits no byte order mark.
    /// </summary>
    private static readonly UTF8Encoding StrictUtf8 = new(false, true);

    private byte[] _buffer = [];

    public bool IsEmpty => _buffer.Length == 0;

    /// <exception cref="BluetoothFrameException">Buffering would exceed what a frame can be.</exception>
    public void Append(ReadOnlySpan<byte> bytes)
    {
        if (bytes.Length == 0)
            return;
        if (_buffer.Length + bytes.Length > MaxBufferedBytes)
            throw new BluetoothFrameException("The phone sent more than a frame can be without ending one.");
        // Each append copies everything held so far. That cost is bounded by MaxBufferedBytes.
        var grown = new byte[_buffer.Length + bytes.Length];
        _buffer.CopyTo(grown, 0);
        bytes.CopyTo(grown.AsSpan(_buffer.Length));
        _buffer = grown;
    }

    /// <summary>The next complete frame's JSON, or <c>null</c> while one is still incomplete in the buffer.</summary>
    /// <exception cref="BluetoothFrameException">A declared length can never end a frame, or the bytes are not UTF-8.</exception>
    public string? TryTake()
    {
        if (_buffer.Length < BluetoothFraming.PrefixBytes)
            return null;

        // The prefix is read as a signed value, so zero and negative lengths are caught by the
        // range check. That check runs before waiting for the body, so a bad prefix fails at once
        // instead of stalling.
        var length = BinaryPrimitives.ReadInt32BigEndian(_buffer);
        if (length is < 1 or > 8192)
            throw new BluetoothFrameException("The frame declares a length no frame can have.");

        var total = BluetoothFraming.PrefixBytes + length;
        if (_buffer.Length < total)
            return null;

        string json;
        try { json = StrictUtf8.GetString(_buffer, BluetoothFraming.PrefixBytes, length); }
        catch (DecoderFallbackException invalid)
        {
            throw new BluetoothFrameException("The frame is not valid UTF-8.", invalid);
        }
        // Bytes beyond this frame stay for the next one. Because one Append can complete several
        // frames, callers should keep taking until null. After a UTF-8 failure nothing is removed,
        // so the same frame fails again.
        _buffer = _buffer[total..];
        return json;
    }
}
