namespace ClipboardItda.Core.Pairing;

using System.Security.Cryptography;
using System.Text.Json.Nodes;

/// The pairing messages Windows writes.
///
/// `version` is the contract version - pairing's own counter, separate from the transport frame
/// version, so it stays at 3.
///
/// Kept apart from `PairingClient`'s transport and from `PairingFlow`'s state machine: these are
/// only the shapes of outbound messages, and are easier to review with their field lists in
/// front of them.
public static class PairingMessages
{
    public static JsonObject Info(string operationId) => Common("pair_info", operationId);

    /// `connection_number` is "six decimal digits including leading zeroes", so it stays a
    /// string: `int` parsing would drop the leading zeroes.
    public static JsonObject Join(
        string operationId,
        PairingIdentity identity,
        string connectionNumber,
        string clientNonce,
        string clientDeviceId,
        string clientName)
    {
        var message = Common("pair_join", operationId);
        AddIdentity(message, identity);
        message["connection_number"] = connectionNumber;
        message["client_nonce"] = clientNonce;
        message["client_device_id"] = clientDeviceId;
        message["client_name"] = clientName;
        return message;
    }

    /// The messages that carry only the pairing identity, the binding id and the client nonce.
    /// `pair_info` carries nothing but an operation id, `pair_join` adds the number and names,
    /// and `pair_persist_ack` adds the credentials - see their own constructors.
    public static JsonObject Bound(
        string kind,
        string operationId,
        PairingIdentity identity,
        string bindingId,
        string clientNonce)
    {
        // These three kinds need fields this method does not write. Building them here would send
        // a message without the extra fields their own constructors add.
        if (kind is "pair_info" or "pair_join" or "pair_persist_ack")
        {
            throw new ArgumentException(kind + " does not use the bound field set.", nameof(kind));
        }

        var message = Common(kind, operationId);
        AddIdentity(message, identity);
        message["binding_id"] = bindingId;
        message["client_nonce"] = clientNonce;
        return message;
    }

    public static JsonObject PersistAck(
        string operationId,
        PairingIdentity identity,
        string bindingId,
        string clientNonce,
        string grantId,
        long credentialGeneration,
        string token)
    {
        var message = Common("pair_persist_ack", operationId);
        AddIdentity(message, identity);
        message["binding_id"] = bindingId;
        message["client_nonce"] = clientNonce;
        message["grant_id"] = grantId;
        message["credential_generation"] = credentialGeneration;
        message["token"] = token;
        return message;
    }

    /// <summary>
    /// Each request gets a fresh operation id. PairingReply.Parse rejects any reply that does not
    /// echo it, which keeps an answer to an earlier request out of this one.
    /// </summary>
    public static string NewOperationId() => Guid.NewGuid().ToString("D");

    /// 32 bytes of OS entropy as 64 lowercase hex characters - draft-13's `client_nonce` form and
    /// the transcript's input.
    public static string NewNonce()
    {
        var bytes = new byte[32];
        RandomNumberGenerator.Fill(bytes);
        return Convert.ToHexStringLower(bytes);
    }

    /// <summary>
    /// Parse rejects any reply whose version is not 3, so this value and that check have to change
    /// together.
    /// </summary>
    private static JsonObject Common(string kind, string operationId) => new()
    {
        ["version"] = 3,
        ["kind"] = kind,
        ["operation_id"] = operationId,
    };

    /// <summary>
    /// Written on every identity-bearing message exactly as read from the phone. The generation
    /// goes out as a JSON number, not a string.
    /// </summary>
    private static void AddIdentity(JsonObject message, PairingIdentity identity)
    {
        message["session_id"] = identity.SessionId;
        message["request_id"] = identity.RequestId;
        message["generation"] = identity.Generation;
        message["phone_nonce"] = identity.PhoneNonce;
    }
}

/// Why polling stopped in terms the owner can act on.
///
/// `AlreadyLocalized` exists because one reason arrives as user-readable text from the phone's
/// own status response: only the caller knows which reason warrants porting that text.
public sealed record PairingHalt(string Reason, bool AlreadyLocalized = false);
