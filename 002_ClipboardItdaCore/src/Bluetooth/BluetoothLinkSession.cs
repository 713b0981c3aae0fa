/*
 * Runs the clipboard traffic of one connection. Every outgoing message is a JSON object sealed by
 * the codec with a fresh random nonce and the next outgoing sequence number. Every incoming frame
 * is opened with the next expected incoming sequence number, parsed as canonical JSON and checked
 * for its exact field set, version and kind. Pushes build sealed frames, and the matching Accept
 * methods check the phone's acknowledgement against what was sent. Pulls run ClipboardPull, then
 * AcceptClipboardValue in a loop that feeds image steps into the shared assembly, then an
 * acknowledgement and its result. Frames must be sealed and opened in the order they travel,
 * because each counter advances once per successful seal or open.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using ClipboardItda.Core.Wire;

namespace ClipboardItda.Core.Bluetooth;

/// <summary>
/// The clipboard life of one established Bluetooth connection.
/// </summary>
public sealed class BluetoothLinkSession
{
    /// <summary>
    /// The limit is counted in UTF-8 bytes, applies to text in both directions, and also rules out
    /// empty text.
    /// </summary>
    private const int MaxTextBytes = 4_096;

    /// <summary>
    /// Built once from the token, the challenge identifiers and both nonces; every seal and open
    /// goes through it.
    /// </summary>
    private readonly BluetoothSecureCodec _codec;
    /// <summary>
    /// Hex spellings of every nonce sealed on this connection, kept for the life of the session.
    /// </summary>
    private readonly HashSet<string> _usedNonces = new(StringComparer.Ordinal);
    /// <summary>
    /// A single reassembly buffer shared by all pull steps, capped at the same 524,288 bytes as
    /// outgoing images.
    /// </summary>
    private readonly BluetoothBlobAssembly _incomingImage = new(524_288);
    /// <summary>
    /// Each counter starts at 1 and is handed to the codec before being incremented, so the first
    /// frame in each direction carries 1.
    /// </summary>
    private long _nextOutgoingSequence = 1;
    private long _expectedIncomingSequence = 1;

    public BluetoothLinkSession(
        string token,
        BluetoothProbeChallenge challenge,
        string desktopDeviceId,
        string clientNonce)
    {
        // Only challenge is checked here; the other arguments go straight to the codec.
        ArgumentNullException.ThrowIfNull(challenge);
        _codec = new BluetoothSecureCodec(
            token, challenge.ConnectionId, challenge.PhoneDeviceId,
            desktopDeviceId, challenge.ServerNonce, clientNonce);
    }

    /// <summary>
    /// Lets a caller tell whether a pull is part way through an image.
    /// </summary>
    public bool ImageInProgress => _incomingImage.InProgress;

    public string ClipboardPush(string text, string messageId)
    {
        ArgumentNullException.ThrowIfNull(text);
        var bytes = Encoding.UTF8.GetBytes(text);
        // The length is measured after encoding: 2,000 characters that take 3 bytes each make
        // 6,000 bytes, which is over the 4,096 limit.
        if (bytes.Length is > MaxTextBytes or 0)
        {
            throw new BluetoothFrameException(
                "There is nothing to send, or more than the phone accepts.");
        }
        // The text travels as base64, so the phone receives the exact bytes that are measured
        // here. CanonicalUuid throws ArgumentException if messageId is not a lowercase standard
        // UUID.
        return Seal(new JsonObject
        {
            ["version"] = BluetoothProbeProtocol.Version,
            ["kind"] = "bt_clipboard_push",
            ["message_id"] = BluetoothProbeProtocol.CanonicalUuid(messageId),
            ["text_b64"] = Convert.ToBase64String(bytes),
        });
    }

    public BluetoothClipboardAck AcceptClipboardAck(
        string frame, string messageId, string text)
    {
        // Consumes the next incoming sequence number even if the checks below then fail.
        var value = Open(frame,
            ["version", "kind", "message_id", "utf8_bytes", "sha256", "delivery"],
            "bt_clipboard_ack");
        // The length and digest are recomputed from the caller's copy of the text rather than
        // taken from the phone; null counts as empty.
        var bytes = Encoding.UTF8.GetBytes(text ?? string.Empty);
        var digest = BluetoothBlob.Sha256Hex(bytes);
        // The comparison is exact, so messageId must be given in the same canonical spelling that
        // ClipboardPush sent.
        if (Text(value, "message_id") != messageId
            || Integer(value, "utf8_bytes") != bytes.Length
            || !BluetoothBlob.DigestMatches(digest, Text(value, "sha256")))
        {
            throw new BluetoothFrameException(
                "The phone acknowledged something other than what was sent.");
        }
        return new BluetoothClipboardAck(messageId, bytes.Length, digest, Delivery(value));
    }

    /// <summary>
    /// Seal one clipboard image together with how it was sliced, so the
    /// receiver can account for the transfer.
    /// </summary>
    public (BluetoothOutgoingBlob Transfer, IReadOnlyList<string> Frames)
        ClipboardImagePush(
            ReadOnlyMemory<byte> png,
            string transferId,
            int chunkBytes = 1_400)
    {
        if (png.Length == 0 || png.Length > 524_288)
        {
            throw new BluetoothFrameException(
                "The image is empty or larger than Bluetooth carries.");
        }
        // The slice size must lie between 256 and 1,400 bytes inclusive.
        if (chunkBytes is < 256 or > 1_400)
        {
            throw new ArgumentOutOfRangeException(
                nameof(chunkBytes), chunkBytes, "That is not a slice size.");
        }
        var canonicalId = BluetoothProbeProtocol.CanonicalUuid(transferId);
        var digest = BluetoothBlob.Sha256Hex(png.Span);
        var chunks = BluetoothBlob.ChunkCount(png.Length, chunkBytes);
        // Room for one begin frame, every chunk frame and one commit frame.
        var frames = new List<string>(chunks + 2)
        {
            Seal(new JsonObject
            {
                ["version"] = BluetoothProbeProtocol.Version,
                ["kind"] = "bt_clipboard_image_begin",
                ["transfer_id"] = canonicalId,
                ["mime_type"] = "image/png",
                ["total_bytes"] = png.Length,
                ["chunk_bytes"] = chunkBytes,
                ["total_chunks"] = chunks,
                ["sha256"] = digest,
            }),
        };
        // Each chunk takes its own sequence number, so the returned frames must be sent in list
        // order.
        for (var index = 0; index < chunks; index++)
        {
            // The last slice takes whatever remains: at 3,000 bytes and 1,400 per slice, index 2
            // starts at 2,800 and takes Math.Min(1,400, 200) = 200 bytes.
            var slice = png.Slice(
                index * chunkBytes, Math.Min(chunkBytes, png.Length - index * chunkBytes));
            frames.Add(Seal(new JsonObject
            {
                ["version"] = BluetoothProbeProtocol.Version,
                ["kind"] = "bt_clipboard_image_chunk",
                ["transfer_id"] = canonicalId,
                ["chunk_index"] = index,
                ["data"] = Convert.ToBase64String(slice.Span),
            }));
        }
        // The commit names only the transfer; the sizes and digest went out in the begin frame.
        frames.Add(Seal(new JsonObject
        {
            ["version"] = BluetoothProbeProtocol.Version,
            ["kind"] = "bt_clipboard_image_commit",
            ["transfer_id"] = canonicalId,
        }));
        // The transfer record is what AcceptClipboardImageAck later compares the phone's answer
        // against.
        return (new BluetoothOutgoingBlob(
            canonicalId, "image/png",
            png.Length, chunkBytes, chunks, digest), frames);
    }

    public BluetoothClipboardAck AcceptClipboardImageAck(
        string frame, BluetoothOutgoingBlob transfer)
    {
        ArgumentNullException.ThrowIfNull(transfer);
        var value = Open(frame,
            ["version", "kind", "transfer_id", "mime_type", "total_bytes",
             "total_chunks", "sha256", "transfer_elapsed_ms",
             "receiver_peak_buffer_bytes", "receiver_peak_pss_bytes",
             "receiver_pss_delta_bytes", "delivery"],
            "bt_clipboard_image_ack");
        // The receiver's peak buffer must equal the image size exactly. The timing and memory
        // figures only have to be non-negative integers: a missing or non-integer field reads as
        // null and fails the `is not >= 0` test.
        if (Text(value, "transfer_id") != transfer.TransferId
            || Text(value, "mime_type") != transfer.MimeType
            || Integer(value, "total_bytes") != transfer.TotalBytes
            || Integer(value, "total_chunks") != transfer.TotalChunks
            || !BluetoothBlob.DigestMatches(
                transfer.Sha256, Text(value, "sha256"))
            || Integer(value, "receiver_peak_buffer_bytes") != transfer.TotalBytes
            || Integer(value, "transfer_elapsed_ms") is not >= 0
            || Integer(value, "receiver_peak_pss_bytes") is not >= 0
            || Integer(value, "receiver_pss_delta_bytes") is not >= 0)
        {
            throw new BluetoothFrameException(
                "The phone acknowledged something other than the image that was sent.");
        }
        return new BluetoothClipboardAck(
            transfer.TransferId, transfer.TotalBytes, transfer.Sha256,
            Delivery(value));
    }

    /// <summary>
    /// Ask the peer for whatever its clipboard holds.
    /// </summary>
    public string ClipboardPull(string requestId) => Seal(new JsonObject
    {
        ["version"] = BluetoothProbeProtocol.Version,
        ["kind"] = "bt_phone_clipboard_pull",
        ["request_id"] = BluetoothProbeProtocol.CanonicalUuid(requestId),
    });

    /// <summary>
    /// Accept one step of the phone's answer to a <see cref="ClipboardPull(string)"/>.
    /// Call this in a loop: one step is a whole text, one is nothing, and an
    /// image arrives over several steps.
    /// </summary>
    public BluetoothPullStep AcceptClipboardValue(string frame, string requestId)
    {
        // This cannot use Open, because the expected kind varies. The version and request id are
        // checked first, then each case checks its own exact set of fields. requestId is compared
        // exactly as given.
        var value = ParsePlaintext(Decrypt(frame));
        if (Integer(value, "version") != BluetoothProbeProtocol.Version
            || Text(value, "request_id") != requestId)
        {
            throw new BluetoothFrameException("The frame answers another request.");
        }
        switch (Text(value, "kind"))
        {
            case "bt_phone_clipboard_empty":
                RequireKeys(value, ["version", "kind", "request_id"]);
                return new BluetoothPullStep(BluetoothPullKind.Empty, null, null);
            case "bt_phone_text_value":
                RequireKeys(value, ["version", "kind", "request_id",
                    "message_id", "text_b64"]);
                return new BluetoothPullStep(
                    BluetoothPullKind.Text, ReadPulledText(value), null);
            case "bt_phone_image_value_begin":
                RequireKeys(value, ["version", "kind", "request_id", "transfer_id",
                    "mime_type", "total_bytes", "chunk_bytes", "total_chunks", "sha256"]);
                // A missing text field is passed as an empty string, so the assembly's own checks
                // reject it. Count throws on sizes that are missing, negative or too large.
                _incomingImage.Begin(
                    Text(value, "transfer_id") ?? string.Empty,
                    Text(value, "mime_type") ?? string.Empty,
                    Count(value, "total_bytes"), Count(value, "chunk_bytes"),
                    Count(value, "total_chunks"), Text(value, "sha256") ?? string.Empty);
                return new BluetoothPullStep(BluetoothPullKind.ImagePart, null, null);
            case "bt_phone_image_value_chunk":
                RequireKeys(value, ["version", "kind", "request_id", "transfer_id",
                    "chunk_index", "data"]);
                // The chunk data must be base64 in its canonical spelling, or Base64 throws before
                // the assembly sees it.
                _incomingImage.Chunk(
                    Text(value, "transfer_id") ?? string.Empty, Count(value, "chunk_index"),
                    Base64(Text(value, "data")));
                return new BluetoothPullStep(BluetoothPullKind.ImagePart, null, null);
            case "bt_phone_image_value_commit":
                RequireKeys(value, ["version", "kind", "request_id", "transfer_id",
                    "mime_type", "total_bytes", "total_chunks", "sha256",
                    "sender_peak_buffer_bytes", "sender_peak_pss_bytes",
                    "sender_pss_delta_bytes"]);
                // The sender's figures are only checked to be non-negative; nothing else uses
                // them.
                if (Integer(value, "sender_peak_buffer_bytes") is not >= 0
                    || Integer(value, "sender_peak_pss_bytes") is not >= 0
                    || Integer(value, "sender_pss_delta_bytes") is not >= 0)
                {
                    throw new BluetoothFrameException(
                        "The commit does not describe a transfer that happened.");
                }
                // The commit repeats the transfer's description so the assembly can compare it
                // with the begin step before handing back the finished image.
                var received = _incomingImage.Commit(
                    Text(value, "transfer_id") ?? string.Empty,
                    Text(value, "mime_type") ?? string.Empty,
                    Count(value, "total_bytes"), Count(value, "total_chunks"),
                    Text(value, "sha256") ?? string.Empty);
                return new BluetoothPullStep(BluetoothPullKind.Image, null, received);
            default:
                throw new BluetoothFrameException(
                    "The phone answered with a message this step does not expect.");
        }
    }

    /// <summary>
    /// Acknowledge that the bytes arrived intact.
    /// </summary>
    public string PhoneTextAck(string requestId, BluetoothPulledText received)
    {
        ArgumentNullException.ThrowIfNull(received);
        // CanonicalUuid throws if requestId or the received message id is not canonical.
        return Seal(new JsonObject
        {
            ["version"] = BluetoothProbeProtocol.Version,
            ["kind"] = "bt_phone_text_ack",
            ["request_id"] = BluetoothProbeProtocol.CanonicalUuid(requestId),
            ["message_id"] = BluetoothProbeProtocol.CanonicalUuid(received.MessageId),
            ["utf8_bytes"] = received.Utf8Bytes,
            ["sha256"] = received.Sha256,
        });
    }

    /// <summary>
    /// The phone's one structured answer to a text acknowledgement.  Returns
    /// the status it reports, or throws if the answer belongs elsewhere.
    /// </summary>
    public string AcceptPhoneTextAckResult(
        string frame, string requestId, BluetoothPulledText expected)
    {
        ArgumentNullException.ThrowIfNull(expected);
        var value = Open(frame,
            ["version", "kind", "request_id", "message_id", "status"],
            "bt_phone_text_ack_result");
        // Only the identifiers are matched; the status itself comes from Status, which accepts
        // three values.
        if (Text(value, "request_id") != requestId
            || Text(value, "message_id") != expected.MessageId)
        {
            throw new BluetoothFrameException("The result answers another acknowledgement.");
        }
        return Status(value);
    }

    /// <summary>Acknowledge the image itself.</summary>
    public string PhoneImageAck(string requestId, BluetoothReceivedBlob received)
    {
        ArgumentNullException.ThrowIfNull(received);
        return Seal(new JsonObject
        {
            ["version"] = BluetoothProbeProtocol.Version,
            ["kind"] = "bt_phone_image_received_ack",
            ["request_id"] = BluetoothProbeProtocol.CanonicalUuid(requestId),
            ["transfer_id"] = BluetoothProbeProtocol.CanonicalUuid(received.TransferId),
            ["mime_type"] = received.MimeType,
            ["total_bytes"] = received.TotalBytes,
            ["total_chunks"] = received.TotalChunks,
            ["sha256"] = received.Sha256,
        });
    }

    public string AcceptPhoneImageAckResult(
        string frame, string requestId, BluetoothReceivedBlob expected)
    {
        ArgumentNullException.ThrowIfNull(expected);
        var value = Open(frame,
            ["version", "kind", "request_id", "transfer_id", "sha256", "status"],
            "bt_phone_image_ack_result");
        // The result echoes only the transfer id and digest; the type and sizes are not repeated.
        if (Text(value, "request_id") != requestId
            || Text(value, "transfer_id") != expected.TransferId
            || !BluetoothBlob.DigestMatches(expected.Sha256, Text(value, "sha256")))
        {
            throw new BluetoothFrameException("The result answers another acknowledgement.");
        }
        return Status(value);
    }

    private BluetoothPulledText ReadPulledText(JsonObject value)
    {
        // Pulled text is held to the same 4,096-byte, non-empty limit as pushed text.
        var bytes = Base64(Text(value, "text_b64"));
        if (bytes.Length is > MaxTextBytes or 0)
        {
            throw new BluetoothFrameException(
                "The phone offered nothing, or more than this side accepts.");
        }
        string text;
        try
        {
            // The strict decoder throws on invalid sequences instead of substituting U+FFFD, so
            // the returned text always corresponds to the hashed bytes.
            text = StrictUtf8.GetString(bytes);
        }
        catch (DecoderFallbackException cause)
        {
            throw new BluetoothFrameException("The text is not valid UTF-8.", cause);
        }
        string canonicalId;
        try
        {
            // A missing message id reaches CanonicalUuid as null, fails to parse and is reported
            // as a frame error like any other bad identifier.
            canonicalId = BluetoothProbeProtocol.CanonicalUuid(Text(value, "message_id"));
        }
        catch (ArgumentException cause)
        {
            throw new BluetoothFrameException(
                "The offered item has no identifier this side can acknowledge.", cause);
        }
        return new BluetoothPulledText(
            canonicalId, text, bytes.Length, BluetoothBlob.Sha256Hex(bytes));
    }

    private string Seal(JsonObject plaintext)
    {
        // A 12-byte random nonce; a repeat within this connection makes Seal throw instead of
        // reusing it.
        var nonce = RandomNumberGenerator.GetBytes(12);
        if (!_usedNonces.Add(Convert.ToHexStringLower(nonce)))
        {
            throw new BluetoothFrameException("This connection has used that nonce already.");
        }
        // The plaintext is the canonical JSON bytes read back as a string, sealed under the
        // "mac_to_phone" label with the current outgoing sequence number.
        var envelope = _codec.Seal(
            Encoding.UTF8.GetString(CanonicalJson.Serialize(plaintext)),
            "mac_to_phone",
            _nextOutgoingSequence,
            nonce);
        // Incremented only after the codec returns, so a failed seal leaves the sequence number
        // free for the next message.
        _nextOutgoingSequence++;
        return envelope;
    }

    private JsonObject Open(string frame, string[] requiredKeys, string expectedKind)
    {
        // The field set is checked before the version and kind, so an unexpected layout fails here
        // with the field message.
        var value = ParsePlaintext(Decrypt(frame));
        RequireKeys(value, requiredKeys);
        if (Integer(value, "version") != BluetoothProbeProtocol.Version
            || Text(value, "kind") != expectedKind)
        {
            throw new BluetoothFrameException(
                "The phone answered with a message this step does not expect.");
        }
        return value;
    }

    private string Decrypt(string frame)
    {
        // Opened under the "phone_to_mac" label with the sequence number the next frame must
        // carry.
        var plaintext = _codec.Open(
            frame,
            "phone_to_mac",
            _expectedIncomingSequence);
        // Reached only if the codec returns, so a frame that fails to open leaves the expected
        // number unchanged for the next frame.
        _expectedIncomingSequence++;
        return plaintext;
    }

    private static JsonObject ParsePlaintext(string plaintext)
    {
        try
        {
            return CanonicalJson.ParseObject(plaintext);
        }
        catch (WireFormatException cause)
        {
            throw new BluetoothFrameException(
                "The message is not one well-formed object.", cause);
        }
    }

    private static void RequireKeys(JsonObject value, string[] keys)
    {
        // SetEquals rejects both missing fields and extra ones, and compares names ordinally.
        if (!value.Select(pair => pair.Key).ToHashSet(StringComparer.Ordinal)
            .SetEquals(keys))
        {
            throw new BluetoothFrameException(
                "The message does not have exactly the expected fields.");
        }
    }

    private static string Delivery(JsonObject value)
    {
        // Returns a literal from the pattern rather than the parsed value, so only these two
        // spellings can come back; a missing field throws.
        return Text(value, "delivery") switch
        {
            "write_acknowledged" => "write_acknowledged",
            "queued_latest_locked" => "queued_latest_locked",
            _ => throw new BluetoothFrameException(
                "The phone described a delivery neither side defines."),
        };
    }

    private static string Status(JsonObject value)
    {
        // The same rule as Delivery, for the three result statuses.
        return Text(value, "status") switch
        {
            "acknowledged" => "acknowledged",
            "superseded" => "superseded",
            "not_found" => "not_found",
            _ => throw new BluetoothFrameException(
                "The phone described a result neither side defines."),
        };
    }

    private static byte[] Base64(string? encoded)
    {
        byte[] bytes;
        try
        {
            // Null becomes empty here but then fails the comparison below, because the re-encoded
            // empty string is not null; an empty string itself passes and yields zero bytes.
            bytes = Convert.FromBase64String(encoded ?? string.Empty);
        }
        catch (FormatException cause)
        {
            throw new BluetoothFrameException("That field is not base64.", cause);
        }
        // Decoders everywhere accept several alphabets and lengths.  One
        // spelling per byte string is what keeps a digest over it meaningful.
        if (Convert.ToBase64String(bytes) != encoded)
        {
            throw new BluetoothFrameException(
                "That field is not base64 in its one canonical spelling.");
        }
        return bytes;
    }

    private static int Count(JsonObject value, string name)
    {
        var raw = Integer(value, name);
        // The range check keeps the cast lossless: 3,000,000,000 fits a long but is refused here.
        if (!raw.HasValue || raw is < 0 or > int.MaxValue)
        {
            throw new BluetoothFrameException(
                "That field is not a size this side can hold.");
        }
        return (int)raw.Value;
    }

    /// <summary>
    /// Yields null when the field is absent, JSON null or not a string, so callers comparing with
    /// != treat any of these as a mismatch.
    /// </summary>
    private static string? Text(JsonObject value, string name)
        => (value[name] as JsonValue)?.TryGetValue<string>(out var text) == true
            ? text : null;

    /// <summary>
    /// Yields null when the field is absent or cannot be read as a long.
    /// </summary>
    private static long? Integer(JsonObject value, string name)
        => (value[name] as JsonValue)?.TryGetValue<long>(out var number) == true
            ? number : null;

    /// <summary>
    /// throwOnInvalidBytes makes decoding fail instead of silently replacing bad bytes; the
    /// identifier flag only affects the preamble.
    /// </summary>
    private static readonly UTF8Encoding StrictUtf8 = new(
        encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);
}
