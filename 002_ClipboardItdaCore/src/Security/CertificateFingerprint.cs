/*
 * Turns a DER certificate into a 64-character lowercase SHA-256 hex fingerprint, checks that exact
 * form, and compares two fingerprints with a fixed-time byte comparison once both pass the check.
 */
using System.Security.Cryptography;
using System.Text;

namespace ClipboardItda.Core.Security;

public static class CertificateFingerprint
{
    public static string Compute(ReadOnlySpan<byte> derEncodedCertificate)
    {
        Span<byte> digest = stackalloc byte[SHA256.HashSizeInBytes];
        SHA256.HashData(derEncodedCertificate, digest);
        return Convert.ToHexStringLower(digest);
    }

    public static bool IsWellFormed(string? value)
    {
        // Uppercase hex is rejected, so only text in the form Compute produces passes.
        if (value is null || value.Length != 64)
        {
            return false;
        }
        foreach (var c in value)
        {
            var digit = c is >= '0' and <= '9';
            var lower = c is >= 'a' and <= 'f';
            if (!digit && !lower)
            {
                return false;
            }
        }
        return true;
    }

    public static bool Matches(string? expected, string? actual)
    {
        // Two null or malformed values never match, even each other; once well-formed, each string
        // is exactly 64 ASCII bytes, filling its buffer.
        if (!IsWellFormed(expected) || !IsWellFormed(actual))
        {
            return false;
        }
        Span<byte> left = stackalloc byte[64];
        Span<byte> right = stackalloc byte[64];
        Encoding.ASCII.GetBytes(expected.AsSpan(), left);
        Encoding.ASCII.GetBytes(actual.AsSpan(), right);
        return CryptographicOperations.FixedTimeEquals(left, right);
    }
}
