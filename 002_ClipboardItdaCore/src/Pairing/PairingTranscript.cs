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
    /// This is 2^53 - 1, the largest integer a double holds exactly.
    /// </summary>
    public const long MaxSafeInteger = 9_007_199_254_740_991;

    public static string Comparison(string bindingId)
    {
        if (!CertificateFingerprint.IsWellFormed(bindingId))
        {
            throw new PairingProtocolException(
                "WIFI_PAIRING_INVALID_RESPONSE", "Binding id must be 64 lowercase hex characters.", null);
        }

        // The code shown uses only the first 32 of the 64 hex characters. They are uppercased and
        // split into eight groups of four, so "0123abcd..." becomes "0123 ABCD ...".
        string prefix = bindingId[..32].ToUpperInvariant();
        return string.Join(' ', Enumerable.Range(0, 8).Select(group => prefix.Substring(group * 4, 4)));
    }

    public static bool ConstantEquals(string? left, string? right)
    {
        // A length mismatch returns early because FixedTimeEquals needs equal-length inputs, so
        // only content comparison runs in fixed time.
        if (left is null || right is null || left.Length != right.Length)
        {
            return false;
        }

        return CryptographicOperations.FixedTimeEquals(
            Encoding.ASCII.GetBytes(left), Encoding.ASCII.GetBytes(right));
    }

    private static byte[] UuidBytes(string value)
    {
        if (!DiscoveryAdvertisement.IsCanonicalUuid(value))
        {
            throw new PairingProtocolException(
                "WIFI_PAIRING_INVALID_RESPONSE", "Expected a canonical lowercase UUID.", null);
        }

        // Big-endian gives the byte order the UUID text reads in, not the default Guid byte
        // layout.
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

        // The name is framed as a 2-byte big-endian length followed by the UTF-8 bytes, so "PC"
        // becomes 00 02 50 43. MaxBytes keeps the length within ushort.
        byte[] encoded = Encoding.UTF8.GetBytes(value);
        byte[] framed = new byte[2 + encoded.Length];
        BinaryPrimitives.WriteUInt16BigEndian(framed, (ushort)encoded.Length);
        encoded.CopyTo(framed, 2);
        return framed;
    }

    private static void Append(ArrayBufferWriter<byte> writer, ReadOnlySpan<byte> value)
    {
        // GetSpan may return more than requested, so Advance commits only value.Length bytes.
        value.CopyTo(writer.GetSpan(value.Length));
        writer.Advance(value.Length);
    }
}
