/*
 * Validates a phone's pairing reply and reads typed fields from it on demand. Parse checks the
 * protocol version, the operation id and the presence of a status, then keeps the raw JSON object;
 * the accessors and the Require methods read from that object later, and the Require methods throw
 * a PairingProtocolException coded WIFI_PAIRING_INVALID_RESPONSE when a field fails its check.
 * AsFailure turns a non-ok status into a coded exception.
 */
namespace ClipboardItda.Core.Pairing;

using System.Text.Json.Nodes;
using ClipboardItda.Core.Discovery;
using ClipboardItda.Core.Security;

/// A parsed pairing reply. Windows reads these responses field by field rather than through
/// System.Text.Json record deserialization: a record constructor resets every property the JSON
/// omits. The readers below touch only the wire names the contract defines.
public sealed class PairingReply
{
    /// <summary>
    /// Kept whole so each accessor reads its own wire name only when asked, instead of everything
    /// being copied out up front.
    /// </summary>
    private readonly JsonObject _object;

    private PairingReply(JsonObject value, string status)
    {
        _object = value;
        Status = status;
    }

    public string Status { get; }

    public bool IsOk => Status == "ok";

    public static PairingReply Parse(JsonObject value, string expectedOperationId)
    {
        ArgumentNullException.ThrowIfNull(value);

        // A missing or non-integer version reads as null, which also fails this pattern, so only a
        // literal 3 gets through.
        if (ReadInteger(value, "version") is not 3)
        {
            throw new PairingProtocolException(
                "WIFI_PAIRING_INVALID_RESPONSE",
                "Reply used a different pairing protocol version.");
        }

        // Runs after the version check, so a reply from another protocol version is reported as a
        // version problem even when its operation id is also wrong.
        if (!PairingTranscript.ConstantEquals(ReadString(value, "operation_id"), expectedOperationId))
        {
            throw new PairingProtocolException(
                "WIFI_PAIRING_INVALID_RESPONSE",
                "Reply answered a different operation.");
        }

        var status = ReadString(value, "status")
            ?? throw new PairingProtocolException(
                "WIFI_PAIRING_INVALID_RESPONSE",
                "Reply carried no status.");

        return new PairingReply(value, status);
    }

    public string? String(string name) => ReadString(_object, name);

    public long? Integer(string name) => ReadInteger(_object, name);

    /// <summary>
    /// Only a JSON boolean counts; a missing field or any other type returns null rather than being
    /// coerced.
    /// </summary>
    public bool? Boolean(string name) =>
        _object.TryGetPropertyValue(name, out var node) && node is JsonValue value && value.TryGetValue<bool>(out var flag)
            ? flag
            : null;

    public PairingIdentity RequireIdentity()
    {
        // Missing fields are filled with placeholders so the single IsWellFormed check decides; a
        // missing generation becomes 0, which fails its lower bound of 1.
        var identity = new PairingIdentity(
            String("session_id") ?? string.Empty,
            String("request_id") ?? string.Empty,
            Integer("generation") ?? 0,
            String("phone_nonce") ?? string.Empty);

        if (!identity.IsWellFormed)
        {
            throw new PairingProtocolException(
                "WIFI_PAIRING_INVALID_RESPONSE",
                "Reply carried no usable pairing identity.");
        }

        return identity;
    }

    public PairingBinding RequireBinding()
    {
        var id = String("binding_id");
        if (!CertificateFingerprint.IsWellFormed(id))
        {
            throw new PairingProtocolException(
                "WIFI_PAIRING_INVALID_RESPONSE",
                "Reply carried no usable binding id.");
        }

        // Never show text that does not match the binding id the remaining handshake commits to.
        var comparison = String("comparison");
        // A null comparison cannot equal a computed comparison string, so leaving the field out is
        // rejected here as well.
        if (comparison != PairingTranscript.Comparison(id))
        {
            throw new PairingProtocolException(
                "WIFI_PAIRING_INVALID_RESPONSE",
                "The comparison string does not match the binding id it came with.");
        }

        var phoneId = String("phone_device_id");
        var phoneName = String("phone_name");
        if (!DiscoveryAdvertisement.IsCanonicalUuid(phoneId) || !DeviceName.IsValid(phoneName))
        {
            throw new PairingProtocolException(
                "WIFI_PAIRING_INVALID_RESPONSE",
                "Reply carried no usable phone identity.");
        }

        // The approval flags use == true, so an absent or non-boolean flag counts as not approved.
        return new PairingBinding(id, comparison!, phoneId!, phoneName!, Boolean("phone_approved") == true, Boolean("mac_approved") == true, ReadWindow());
    }

    /// <summary>
    /// Either remaining time may be null when the reply leaves it out; no range check happens here.
    /// </summary>
    public PairingWindow ReadWindow() => new(Integer("request_remaining_ms"), Integer("session_remaining_ms"));

    public PairingGrant RequireGrant()
    {
        var id = String("grant_id");
        var generation = Integer("credential_generation");
        var token = String("token");

        // The credential generation uses the same 1..9007199254740991 range that PairingIdentity
        // applies to its own generation.
        if (!DiscoveryAdvertisement.IsCanonicalUuid(id) || generation is null or < 1 or > 9007199254740991 ||
            !CertificateFingerprint.IsWellFormed(token))
        {
            throw new PairingProtocolException(
                "WIFI_PAIRING_INVALID_RESPONSE",
                "Reply carried no usable credentials.");
        }

        return new PairingGrant(id!, generation.Value, token!);
    }

    /// <summary>
    /// Does not check IsOk, so calling it on an "ok" reply falls to the last arm; both
    /// "pairing_closed" and "pairing_cancelled" map to PAIRING_CLOSED, and any unknown status is
    /// reported as an invalid response with the raw status in the message.
    /// </summary>
    public PairingProtocolException AsFailure() => Status switch
    {
        "number_mismatch" => new PairingProtocolException(
            "WIFI_NUMBER_MISMATCH", "The connection number did not match."),
        "rate_limited" => new PairingProtocolException(
            "PAIRING_RATE_LIMITED", "Too many attempts; start again on the phone."),
        "pairing_busy" => new PairingProtocolException(
            "WIFI_PAIRING_BUSY", "The phone is already pairing with another device."),
        "pairing_closed" or "pairing_cancelled" => new PairingProtocolException(
            "PAIRING_CLOSED", "The phone closed this pairing attempt."),
        "pairing_expired" => new PairingProtocolException(
            "PAIRING_EXPIRED", "The pairing attempt timed out."),
        "session_expired" => new PairingProtocolException(
            "PAIRING_SESSION_EXPIRED", "The pairing session on the phone expired."),
        "invalid_grant" => new PairingProtocolException(
            "PAIRING_INVALID_GRANT", "The phone did not recognise these credentials."),
        "persistence_failed" => new PairingProtocolException(
            "PAIRING_PERSISTENCE_FAILED", "The phone could not save the pairing."),
        "pairing_pending" => new PairingProtocolException(
            "PAIRING_PENDING", "The pairing is not ready yet."),
        "already_committed" => new PairingProtocolException(
            "PAIRING_ALREADY_COMMITTED", "This pairing is already complete."),
        _ => new PairingProtocolException(
            "WIFI_PAIRING_INVALID_RESPONSE", $"The phone replied with status '{Status}'."),
    };

    /// <summary>
    /// Returns null for a missing field, a JSON null or a value that is not a string, which lets
    /// callers treat "absent" and "wrong type" alike.
    /// </summary>
    private static string? ReadString(JsonObject value, string name) =>
        value.TryGetPropertyValue(name, out var node) && node is JsonValue v && v.TryGetValue<string>(out var text)
            ? text
            : null;

    /// <summary>
    /// Same rule as ReadString: a missing field, or a value that cannot be read as a long, gives
    /// null.
    /// </summary>
    private static long? ReadInteger(JsonObject value, string name) =>
        value.TryGetPropertyValue(name, out var node) && node is JsonValue v && v.TryGetValue<long>(out var number)
            ? number
            : null;
}
