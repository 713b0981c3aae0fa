using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using ClipboardItda.Core.Wire;

namespace ClipboardItda.Core.Bluetooth;

/// <summary>
/// Seals and opens Bluetooth frames. One key per direction is derived with
/// HKDF-SHA256 from the pairing token, salted with the server nonce followed by
/// the client nonce. Each message is sealed with AES-256-GCM into a canonical
/// JSON envelope bound to the connection, both devices, the direction and the
/// sequence number.
/// </summary>
public sealed class BluetoothSecureCodec
{
    /// <summary>Frames from the Mac to the phone.</summary>
    public const string ToPhone = "mac_to_phone";

    /// <summary>Frames from the phone to the Mac.</summary>
    public const string FromPhone = "phone_to_mac";

    /// <summary>
    /// Twelve bytes is the GCM nonce size; Open accepts it only as 24 lowercase hex characters.
    /// </summary>
    public const int NonceBytes = 12;
    /// <summary>
    /// Counted in UTF-8 bytes. A full message seals to 6016 bytes, which is 8024 base64 characters,
    /// so the envelope fields may push it past MaxFrameBytes and Seal then rejects it.
    /// </summary>
    public const int MaxPlaintextBytes = 6000;
    public const int MaxTextBytes = 4096;

    private const int TagBytes = 16;
    private const int KeyBytes = 32;
    private const long MaxSequence = (1L << 53) - 1; // the largest whole number JSON keeps exactly
    /// <summary>
    /// Both Seal and Open count the frame in UTF-8 bytes.
    /// </summary>
    private const int MaxFrameBytes = 8192;
    private const string EnvelopeKind = "bt_secure_envelope";

    private readonly string _connectionId;
    private readonly string _phoneDeviceId;
    private readonly string _macDeviceId;
    private readonly byte[] _toPhoneKey;
    private readonly byte[] _fromPhoneKey;

    public BluetoothSecureCodec(
        string token,
        string connectionId,
        string phoneDeviceId,
        string macDeviceId,
        string serverNonce,
        string clientNonce)
    {
        // Identities are canonicalized once so that frame fields and the additional data compare
        // exactly.
        _connectionId = BluetoothProbeProtocol.CanonicalUuid(connectionId);
        _phoneDeviceId = BluetoothProbeProtocol.CanonicalUuid(phoneDeviceId);
        _macDeviceId = BluetoothProbeProtocol.CanonicalUuid(macDeviceId);
        BluetoothProbeProtocol.RequireHex64(serverNonce);
        BluetoothProbeProtocol.RequireHex64(clientNonce);

        // The salt is the server nonce followed by the client nonce.
        byte[] key = Convert.FromHexString(BluetoothProbeProtocol.RequireHex64(token));
        // 64 bytes holds two 32-byte nonces. A nonce of any other length would misplace or
        // overflow the salt.
        var salt = new byte[64];
        Convert.FromHexString(serverNonce).CopyTo(salt, 0);
        // The client nonce starts at offset 32 because the server nonce fills the first 32 bytes.
        Convert.FromHexString(clientNonce).CopyTo(salt, KeyBytes);

        // The two info strings differ only in direction. A frame sealed for one direction
        // therefore cannot open under the other direction's key.
        _toPhoneKey = Derive(key, salt, KeyInfo(ToPhone, serverNonce, clientNonce));
        _fromPhoneKey = Derive(key, salt, KeyInfo(FromPhone, serverNonce, clientNonce));
    }

    /// <summary>A copy of the key for one direction.</summary>
    internal byte[] KeyFor(string direction) => (byte[])Key(direction).Clone();

    /// <summary>
    /// Encrypt one already-built message to its own envelope object. The caller
    /// supplies the nonce and must keep nonces distinct for each key.
    /// </summary>
    public string Seal(string plaintext, string direction, long sequence, ReadOnlySpan<byte> nonce)
    {
        ArgumentNullException.ThrowIfNull(plaintext);
        RequireDirection(direction);
        // The upper bound keeps the sequence exact once it is written as a JSON number.
        if (sequence is < 1 or > MaxSequence)
        {
            throw new ArgumentOutOfRangeException(nameof(sequence), sequence, "Sequence numbers start at one.");
        }
        if (nonce.Length != NonceBytes)
        {
            throw new ArgumentException($"A nonce is {NonceBytes} bytes.", nameof(nonce));
        }

        byte[] message = Encoding.UTF8.GetBytes(plaintext);
        // An empty message is refused here, and Open refuses one too, since it needs at least
        // TagBytes + 1 bytes.
        if (message.Length is > MaxPlaintextBytes or 0)
        {
            throw new ArgumentException("There is nothing to send, or too much of it.", nameof(plaintext));
        }

        var cipher = new byte[message.Length];
        var tag = new byte[TagBytes];
        using (var aead = new AesGcm(Key(direction), TagBytes))
        {
            // The additional data binds identities, direction and sequence. A frame replayed at
            // another sequence fails authentication.
            aead.Encrypt(nonce, message, cipher, tag, AdditionalData(direction, sequence));
        }

        // The layout is the ciphertext followed by the 16-byte tag. Open splits it at length minus
        // 16.
        var sealed_ = new byte[cipher.Length + TagBytes];
        cipher.CopyTo(sealed_, 0);
        tag.CopyTo(sealed_, cipher.Length);

        string frame = Encoding.UTF8.GetString(CanonicalJson.Serialize(new JsonObject
        {
            ["version"] = 1,
            ["kind"] = EnvelopeKind,
            ["service_uuid"] = BluetoothProbeProtocol.ServiceUuid.ToString("D"),
            ["connection_id"] = _connectionId,
            ["direction"] = direction,
            ["sequence"] = sequence,
            ["nonce"] = Convert.ToHexStringLower(nonce),
            ["ciphertext"] = Convert.ToBase64String(sealed_),
        }));
        // The size is checked after serializing because base64 and the envelope fields add to the
        // message size.
        if (Encoding.UTF8.GetByteCount(frame) > MaxFrameBytes)
        {
            throw new ArgumentException("The sealed frame is larger than either side accepts.", nameof(plaintext));
        }
        return frame;
    }

    /// <summary>
    /// Open one frame to the message it carries, checking each identity against
    /// the values the handshake bound rather than trusting the copy it contains.
    /// </summary>
    public string Open(string frame, string expectedDirection, long expectedSequence)
    {
        ArgumentNullException.ThrowIfNull(frame);
        RequireDirection(expectedDirection);
        // The size is checked before parsing, so an oversized frame is never parsed.
        if (Encoding.UTF8.GetByteCount(frame) is > MaxFrameBytes or 0)
        {
            throw new BluetoothFrameException("The frame is empty or larger than either side accepts.");
        }

        JsonObject value;
        try { value = CanonicalJson.ParseObject(frame); }
        catch (Exception error) { throw new BluetoothFrameException("The frame is not one well-formed object.", error); }

        // Any extra or missing field rejects the frame.
        if (!value.Select((KeyValuePair<string, JsonNode?> pair) => pair.Key).ToHashSet(StringComparer.Ordinal)
            .SetEquals(["version", "kind", "service_uuid", "connection_id", "direction", "sequence", "nonce", "ciphertext"]))
        {
            throw new BluetoothFrameException("The frame does not have exactly the expected fields.");
        }
        // Integer and Text return null for a missing or wrongly typed field, so such a frame fails
        // these comparisons instead of throwing.
        if (Integer(value, "version") is not 1 || Text(value, "kind") != EnvelopeKind
            || Text(value, "service_uuid") != BluetoothProbeProtocol.ServiceUuid.ToString("D")
            || Text(value, "connection_id") != _connectionId
            || Text(value, "direction") != expectedDirection || Integer(value, "sequence") != expectedSequence)
        {
            throw new BluetoothFrameException("The frame belongs to another connection, direction or moment.");
        }

        // The nonce is lowercase hex of exactly the nonce length.
        string? nonceHex = Text(value, "nonce");
        // Uppercase hex is refused even though FromHexString would accept it, so each nonce has
        // exactly one accepted spelling.
        if (nonceHex is not { Length: NonceBytes * 2 } || !nonceHex.All(static character => char.IsAsciiDigit(character) || character is >= 'a' and <= 'f'))
        {
            throw new BluetoothFrameException("The nonce is malformed.");
        }

        byte[] sealed_;
        // A missing or non-string ciphertext becomes an empty string, which decodes to nothing and
        // then fails the length check.
        try { sealed_ = Convert.FromBase64String(Text(value, "ciphertext") ?? string.Empty); }
        catch (FormatException error) { throw new BluetoothFrameException("The ciphertext is malformed.", error); }
        // These bounds mirror Seal: at least one message byte plus the tag, and at most 6000 plus
        // 16.
        if (sealed_.Length is < TagBytes + 1 or > TagBytes + MaxPlaintextBytes)
        {
            throw new BluetoothFrameException("The ciphertext is empty or larger than a message can be.");
        }

        var clear = new byte[sealed_.Length - TagBytes];
        try
        {
            using var aead = new AesGcm(Key(expectedDirection), TagBytes);
            // The first clear.Length bytes are the ciphertext and the last 16 are the tag.
            aead.Decrypt(Convert.FromHexString(nonceHex), sealed_.AsSpan(0, clear.Length), sealed_.AsSpan(clear.Length), clear,
                AdditionalData(expectedDirection, expectedSequence));
        }
        catch (CryptographicException error) { throw new BluetoothFrameException("The frame could not be opened.", error); }

        // The strict decoder rejects invalid bytes rather than replacing them with U+FFFD.
        try { return new UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true).GetString(clear); }
        catch (DecoderFallbackException error) { throw new BluetoothFrameException("The message is not valid UTF-8.", error); }
    }

    /// <summary>
    /// Any value other than ToPhone selects the phone-to-Mac key, so callers check the direction
    /// first.
    /// </summary>
    private byte[] Key(string direction) => direction == ToPhone ? _toPhoneKey : _fromPhoneKey;

    private static void RequireDirection(string direction)
    {
        if (direction != ToPhone && direction != FromPhone)
        {
            throw new ArgumentException("A frame travels one way or the other.", nameof(direction));
        }
    }

    // The GCM additional data: a fixed label, service UUID, connection ID,
    // phone device ID, Mac device ID, direction and sequence number, each
    // followed by a newline and encoded as UTF-8, in that exact order.
    private byte[] AdditionalData(string direction, long sequence) => Encoding.UTF8.GetBytes(string.Join('\n',
        "mac-galaxy-ble-envelope-v1",
        BluetoothProbeProtocol.ServiceUuid.ToString("D"),
        _connectionId,
        _phoneDeviceId,
        _macDeviceId,
        direction,
        sequence.ToString(System.Globalization.CultureInfo.InvariantCulture),
        string.Empty));

    /// <summary>
    /// Both nonces appear both here and in the salt. The trailing empty string leaves a final
    /// newline.
    /// </summary>
    private byte[] KeyInfo(string direction, string serverNonce, string clientNonce) => Encoding.UTF8.GetBytes(string.Join('\n',
        "mac-galaxy-ble-aead-v1",
        _connectionId,
        _phoneDeviceId,
        _macDeviceId,
        serverNonce,
        clientNonce,
        direction,
        string.Empty));

    // Extract-and-expand with one output block.
    private static byte[] Derive(byte[] input, byte[] salt, byte[] info)
    {
        // Extract step: HMAC keyed by the salt over the token bytes.
        byte[] prk = HMACSHA256.HashData(salt, input);
        var block = new byte[info.Length + 1];
        info.CopyTo(block, 0);
        // Expand counter 1. One 32-byte HMAC block already covers the 32-byte key, so no second
        // block is needed.
        block[^1] = 1;
        return HMACSHA256.HashData(prk, block)[..KeyBytes];
    }

    private static string? Text(JsonObject value, string name) => value[name] is JsonValue scalar && scalar.TryGetValue<string>(out string? text) ? text : null;
    private static long? Integer(JsonObject value, string name) => value[name] is JsonValue scalar && scalar.TryGetValue<long>(out long number) ? number : null;
}

/// <summary>
/// Open reports every rejected frame with this type, while bad arguments still raise argument
/// exceptions.
/// </summary>
public sealed class BluetoothFrameException(string message, Exception? innerException = null) : Exception(message, innerException);
