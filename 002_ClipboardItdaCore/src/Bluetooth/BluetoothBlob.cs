using System.Security.Cryptography;
using System.Text;

namespace ClipboardItda.Core.Bluetooth;

/// <summary>
/// The limits and checks both sides apply to an image carried over Bluetooth in slices.
/// </summary>
public static class BluetoothBlob
{
    public const string MimeType = "image/png";

    /// <summary>The largest image one transfer carries, 512 KiB.</summary>
    public const int MaximumBytes = 524_288;

    /// <summary>Payload bytes per slice unless the options say otherwise; slices run from 256 to 1,400.</summary>
    public const int DefaultChunkBytes = 1_400;

    /// <summary>Slices needed for <paramref name="totalBytes"/>, the last one possibly short.</summary>
    public static int ChunkCount(int totalBytes, int chunkBytes)
    {
        if (totalBytes < 0)
            throw new ArgumentOutOfRangeException(nameof(totalBytes), totalBytes, "A size is not negative.");
        if (chunkBytes < 1)
            throw new ArgumentOutOfRangeException(nameof(chunkBytes), chunkBytes, "A slice holds at least one byte.");
        return (int)(((long)totalBytes + chunkBytes - 1) / chunkBytes);
    }

    /// <summary>SHA-256 as 64 lowercase hex characters.</summary>
    public static string Sha256Hex(ReadOnlySpan<byte> bytes) => Convert.ToHexStringLower(SHA256.HashData(bytes));

    /// <summary>Compares two digests in fixed time; a missing or differently sized one never matches.</summary>
    public static bool DigestMatches(string expected, string? actual)
    {
        if (actual is null || expected.Length != actual.Length)
            return false;
        return CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(expected), Encoding.ASCII.GetBytes(actual));
    }
}

/// <summary>An image that arrived whole, with the digest computed on this side.</summary>
public sealed record BluetoothReceivedBlob(
    string TransferId,
    string MimeType,
    int TotalBytes,
    int TotalChunks,
    string Sha256,
    byte[] Bytes);

/// <summary>How an outgoing image was sliced, to check the phone's acknowledgement against.</summary>
public sealed record BluetoothOutgoingBlob(
    string TransferId,
    string MimeType,
    int TotalBytes,
    int ChunkBytes,
    int TotalChunks,
    string Sha256);
