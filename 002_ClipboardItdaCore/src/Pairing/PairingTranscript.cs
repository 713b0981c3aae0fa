/*
 * Builds the values both devices must agree on during pairing: a SHA-256 binding id over a fixed
 * byte layout of the session fields, a short grouped code for people to compare, and an equality
 * test. Every field is validated before hashing, and a bad field throws PairingProtocolException
 * with code WIFI_PAIRING_INVALID_RESPONSE, so nothing is hashed from partial input.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;
using ClipboardItda.Core.Discovery;
using ClipboardItda.Core.Security;

namespace ClipboardItda.Core.Pairing;

public static class PairingTranscript
{
    private const string DomainSeparator = "clipboard-pair-v3\0";
    /// <summary>
    /// This is 2^53 − 1, the largest integer a double holds exactly, and it bounds the generation
    /// that Binding accepts.
    /// </summary>
    public const long MaxSafeInteger = 9_007_199_254_740_991;

    public static string Comparison(string bindingId)
    {
        if (!CertificateFingerprint.IsWellFormed(bindingId))
        {
            throw new PairingProtocolException(
                "WIFI_PAIRING_INVALID_RESPONSE", "Binding id must be 64 lowercase hex characters.", null);
        }

        // Only the first 32 hex characters are shown, uppercased and split into eight groups of
        // four, e.g. "0123456789abcdef…" becomes "0123 4567 89AB CDEF …".
        string prefix = bindingId[..32].ToUpperInvariant();
        return string.Join(' ', Enumerable.Range(0, 8).Select(group => prefix.Substring(group * 4, 4)));
    }

    public static bool ConstantEquals(string? left, string? right)
    {
        // Unequal lengths return at once, so only the contents are compared in fixed time.
        if (left is null || right is null || left.Length != right.Length)
        {
            return false;
        }

        return CryptographicOperations.FixedTimeEquals(
            Encoding.ASCII.GetBytes(left), Encoding.ASCII.GetBytes(right));
    }

    /// <summary>
    /// The binding id both sides compute for one join: SHA-256 over the domain separator and the
    /// identity, both nonces, the pinned fingerprint and both devices, in lowercase hex. Each
    /// field is framed by its own helper, so no two field lists hash alike.
    /// </summary>
    public static string Binding(
        string sessionId, string requestId, long generation, string phoneNonce, string clientNonce,
        string fingerprint, string phoneDeviceId, string phoneName, string clientDeviceId, string clientName)
    {
        if (generation is < 1 or > MaxSafeInteger)
        {
            throw new PairingProtocolException(
                "WIFI_PAIRING_INVALID_RESPONSE", "The pairing generation is out of range.", null);
        }

        var writer = new ArrayBufferWriter<byte>();
        // The separator is 18 bytes, including its trailing NUL. Changing it, or the field order
        // below, yields a binding id the other device will not reproduce.
        Append(writer, Encoding.UTF8.GetBytes(DomainSeparator));
        Append(writer, UuidBytes(sessionId));
        Append(writer, UuidBytes(requestId));
        // The generation is written as eight big-endian bytes, so 1 becomes 00 00 00 00 00 00 00
        // 01.
        Span<byte> counter = stackalloc byte[8];
        BinaryPrimitives.WriteInt64BigEndian(counter, generation);
        Append(writer, counter);
        Append(writer, HexBytes(phoneNonce));
        Append(writer, HexBytes(clientNonce));
        Append(writer, HexBytes(fingerprint));
        Append(writer, UuidBytes(phoneDeviceId));
        Append(writer, WireName(phoneName));
        Append(writer, UuidBytes(clientDeviceId));
        Append(writer, WireName(clientName));
        return Convert.ToHexStringLower(SHA256.HashData(writer.WrittenSpan));
    }

    private static byte[] UuidBytes(string value)
    {
        if (!DiscoveryAdvertisement.IsCanonicalUuid(value))
        {
            throw new PairingProtocolException(
                "WIFI_PAIRING_INVALID_RESPONSE", "Expected a canonical lowercase UUID.", null);
        }

        // Big-endian output puts the 16 bytes in the same order as the hex digits of the text.
        return Guid.Parse(value).ToByteArray(bigEndian: true);
    }

    private static byte[] HexBytes(string value)
    {
        if (!CertificateFingerprint.IsWellFormed(value))
        {
            throw new PairingProtocolException(
                "WIFI_PAIRING_INVALID_RESPONSE", "Expected 64 lowercase hex characters.", null);
        }

        return Convert.FromHexString(value);
    }

    private static byte[] WireName(string value)
    {
        if (!DeviceName.IsValid(value))
        {
            throw new PairingProtocolException(
                "WIFI_PAIRING_INVALID_RESPONSE", "Device name is not acceptable on the wire.", null);
        }

        byte[] encoded = Encoding.UTF8.GetBytes(value);
        byte[] framed = new byte[2 + encoded.Length];
        // A two-byte big-endian length comes before the UTF-8 bytes; DeviceName.IsValid caps names
        // at 128 bytes, so the ushort cast cannot truncate.
        BinaryPrimitives.WriteUInt16BigEndian(framed, (ushort)encoded.Length);
        encoded.CopyTo(framed, 2);
        return framed;
    }

    private static void Append(ArrayBufferWriter<byte> writer, ReadOnlySpan<byte> value)
    {
        value.CopyTo(writer.GetSpan(value.Length));
        writer.Advance(value.Length);
    }
}
