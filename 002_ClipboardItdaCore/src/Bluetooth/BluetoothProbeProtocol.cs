/*
 * Holds the constants and checks the Bluetooth link shares: the service and characteristic UUIDs,
 * the protocol version and frame limit, and the HMAC proof each side computes from the pairing
 * token. Proof and the session code rely on CanonicalUuid and RequireHex64 to refuse every
 * non-canonical spelling, so one logical value always gives the same bytes.
 */
using System.Security.Cryptography;
using System.Text;

namespace ClipboardItda.Core.Bluetooth;

public static class BluetoothProbeProtocol
{
    public const int Version = 1;
    public const int MaxFrameBytes = 8_192;

    public const string ClientRole = "client";
    public const string ServerRole = "server";

    /// <summary>
    /// One 128-bit 3119 service with separate directional characteristics.
    /// </summary>
    public static Guid ServiceUuid { get; } = Guid.Parse(
        "3119aff1-b42a-4341-a756-d6b7861a3e9a");

    /// <summary>Write without response: phone to Mac.</summary>
    public static Guid WriteCharacteristicUuid { get; } = Guid.Parse(
        "3119aff2-b42a-4341-a756-d6b7861a3e9a");

    /// <summary>Indication: Mac to phone.</summary>
    public static Guid ResponseCharacteristicUuid { get; } = Guid.Parse(
        "3119aff3-b42a-4341-a756-d6b7861a3e9a");

    /// <summary>
    /// The fields are joined with newlines, and the trailing empty field adds a final newline after
    /// the client nonce. The key is the token's 32 bytes, and the result is 64 lowercase hex
    /// characters.
    /// </summary>
    public static string Proof(
        string token,
        string role,
        string connectionId,
        string phoneDeviceId,
        string macDeviceId,
        string serverNonce,
        string clientNonce)
    {
        // Only the two role constants are accepted, so the client proof and the server proof
        // always differ.
        if (role is not (ClientRole or ServerRole))
        {
            throw new ArgumentException(
                "A proof is made either as the client or as the server.",
                nameof(role));
        }

        string[] fields =
        [
            "mac-galaxy-bt-v1",
            role,
            CanonicalUuid(connectionId),
            CanonicalUuid(phoneDeviceId),
            CanonicalUuid(macDeviceId),
            RequireHex64(serverNonce),
            RequireHex64(clientNonce),
            string.Empty,
        ];
        var material = string.Join('\n', fields);
        var key = Convert.FromHexString(RequireHex64(token));
        var hash = HMACSHA256.HashData(key, Encoding.UTF8.GetBytes(material));
        return Convert.ToHexStringLower(hash);
    }

    public static bool ProofMatches(string expected, string? actual)
    {
        // Returns false when actual is null. FixedTimeEquals returns false at once for inputs of
        // different lengths.
        return actual is not null && CryptographicOperations.FixedTimeEquals(
            Encoding.ASCII.GetBytes(expected),
            Encoding.ASCII.GetBytes(actual));
    }

    public static string RequireHex64(string value)
    {
        // Uppercase hex is refused, so each 32-byte value has exactly one accepted spelling.
        if (value is null
            || value.Length != 64
            || !value.All(character => char.IsAsciiDigit(character)
                || (character is >= 'a' and <= 'f')))
        {
            throw new ArgumentException(
                "This has to be 64 lowercase hex characters.",
                nameof(value));
        }
        return value;
    }

    public static string CanonicalUuid(string value)
    {
        // TryParseExact accepts uppercase, but ToString("D") writes lowercase, so the round-trip
        // comparison rejects uppercase input. The input is returned unchanged.
        if (!Guid.TryParseExact(value, "D", out var guid)
            || guid.ToString("D") != value)
        {
            throw new ArgumentException(
                "This has to be a lowercase standard UUID.",
                nameof(value));
        }
        return value;
    }
}
