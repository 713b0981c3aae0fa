using System;
using System.Linq;
using ClipboardItda.Core.Wire;

namespace ClipboardItda.Core.Bluetooth;

/// <summary>
/// Builds one incoming transfer from its slices, refusing anything that does not agree with
/// the begin message before it.
/// </summary>
public sealed class BluetoothBlobAssembly
{
    private readonly int _maximumBytes;
    private string? _transferId;
    private string _mimeType = BluetoothBlob.MimeType;
    private string _sha256 = "";
    private byte[] _buffer = [];
    private int _chunkBytes;
    private int _totalChunks;
    private int _nextChunk;
    private int _receivedBytes;

    public BluetoothBlobAssembly(int maximumBytes)
    {
        // The cap is bounded by BluetoothBlob.MaximumBytes because Begin allocates the whole
        // declared size at once.
        if (maximumBytes <= 0 || maximumBytes > BluetoothBlob.MaximumBytes)
            throw new ArgumentOutOfRangeException(nameof(maximumBytes), maximumBytes, "That is not a transfer size.");
        _maximumBytes = maximumBytes;
    }

    /// <summary>Whether a transfer has begun and is waiting for its slices.</summary>
    public bool InProgress => _transferId != null;

    /// <summary>The transfer in progress, so an abandoned copy can be told apart from the next one's.</summary>
    public string? TransferId => _transferId;

    /// <exception cref="BluetoothFrameException">The begin message does not describe something this side can hold.</exception>
    public void Begin(string transferId, string mimeType, int totalBytes, int chunkBytes, int totalChunks, string sha256)
    {
        if (InProgress)
            throw new BluetoothFrameException("Another transfer is already under way.");
        // Every check runs before any field is set, so a refused Begin leaves the assembly idle
        // and ready for a valid one.
        if (mimeType != "image/png"
            || totalBytes < 1 || totalBytes > _maximumBytes
            || chunkBytes < 256 || chunkBytes > 1400
            || totalChunks != BluetoothBlob.ChunkCount(totalBytes, chunkBytes)
            || !IsHex64(sha256))
        {
            throw new BluetoothFrameException("The transfer does not describe something this side agreed to hold.");
        }

        // Stored in canonical form so that Chunk and Commit match the same identifier however it
        // is spelled. A malformed identifier throws here, before any state changes.
        _transferId = Canonical(transferId);
        _mimeType = mimeType;
        _sha256 = sha256;
        // One buffer of the declared size, never grown. Its size is limited by the cap given to
        // the constructor.
        _buffer = new byte[totalBytes];
        _chunkBytes = chunkBytes;
        _totalChunks = totalChunks;
        _nextChunk = 0;
        _receivedBytes = 0;
    }

    // Slice content is not checked one by one: the whole image is checked once it has
    // arrived. What is refused is a slice that is not the next one, so a copy either holds
    // together or is abandoned.

    /// <exception cref="BluetoothFrameException">The slice is not part of the transfer, or not the next one.</exception>
    public void Chunk(string transferId, int index, ReadOnlySpan<byte> data)
    {
        if (_transferId is null || Canonical(transferId) != _transferId)
            throw new BluetoothFrameException("That slice belongs to no transfer this side began.");
        // The upper bound also refuses any slice after the last one, so nothing is written past
        // the buffer.
        if (index != _nextChunk || index >= _totalChunks)
            throw new BluetoothFrameException("That slice is not the next one.");

        // Every slice is full except the last. For example, 1000 bytes in 256-byte slices arrive
        // as 256, 256, 256 and 232.
        var expected = Math.Min(_chunkBytes, _buffer.Length - _receivedBytes);
        if (data.Length != expected)
            throw new BluetoothFrameException("That slice is not the size its position calls for.");

        data.CopyTo(_buffer.AsSpan(_receivedBytes));
        _receivedBytes += data.Length;
        _nextChunk++;
    }

    /// <summary>Ends the transfer and returns the whole image if it arrived undamaged.</summary>
    /// <exception cref="BluetoothFrameException">The transfer is incomplete or does not match its checksum.</exception>
    public BluetoothReceivedBlob Commit(string transferId, string mimeType, int totalBytes, int totalChunks, string sha256)
    {
        // A refused Commit does not reset. The transfer stays in progress until Reset is called.
        if (_transferId is null || Canonical(transferId) != _transferId || mimeType != _mimeType
            || totalBytes != _buffer.Length || totalChunks != _totalChunks || sha256 != _sha256)
        {
            throw new BluetoothFrameException("The commit does not describe the transfer that was begun.");
        }

        if (_nextChunk != _totalChunks || _receivedBytes != _buffer.Length)
            throw new BluetoothFrameException("The transfer is not complete.");

        var computed = BluetoothBlob.Sha256Hex(_buffer);
        if (!BluetoothBlob.DigestMatches(computed, _sha256))
            throw new BluetoothFrameException("The transfer did not arrive as it was sent.");

        // The result carries the digest computed here rather than the sender's string, and it
        // takes the buffer itself. Reset then gives this object a new empty array, so the returned
        // bytes are not reused.
        var result = new BluetoothReceivedBlob(_transferId, _mimeType, _buffer.Length, _totalChunks, computed, _buffer);
        Reset();
        return result;
    }

    /// <summary>Forgets an abandoned transfer without telling anyone.</summary>
    public void Reset()
    {
        _transferId = null;
        _buffer = [];
        _chunkBytes = 0;
        _totalChunks = 0;
        _nextChunk = 0;
        _receivedBytes = 0;
        _sha256 = "";
    }

    private static string Canonical(string value)
    {
        try { return BluetoothProbeProtocol.CanonicalUuid(value); }
        catch (ArgumentException invalid) { throw new BluetoothFrameException("That is not a transfer identifier.", invalid); }
    }

    /// <summary>
    /// Only lowercase hex is accepted. An uppercase digest is refused in Begin.
    /// </summary>
    private static bool IsHex64(string? value)
        => value is { Length: 64 } && value.All(character => char.IsAsciiDigit(character) || character is >= 'a' and <= 'f');
}
