using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using ClipboardItda.Core.Wire;

namespace ClipboardItda.Core.Bluetooth;

/// <summary>
/// Authentication failed — the one result of this handshake that is the desktop's own determination
/// rather than a symptom of the link, carried on its own type so it cannot be confused with
/// a malformed frame.
/// </summary>
public sealed class BluetoothAuthenticationException : System.Exception
{
    public BluetoothAuthenticationException(string message, System.Exception? innerException = null)
        : base(message, innerException)
    {
    }
}

/// <summary>The phone's opening challenge: the connection it names, its own identity and its nonce.</summary>
public sealed record BluetoothProbeChallenge(string ConnectionId, string PhoneDeviceId, string ServerNonce);

/// <summary>
/// The probe messages both sides exchange before either trusts the link: the phone's challenge,
/// the desktop's hello with its proof, and the phone's ready reply with its own.
/// </summary>
public static partial class BluetoothHandshake
{
    /// <summary>The frame asking the phone to open its probe.</summary>
    public static string StartRequest() => Json(new JsonObject
    {
        ["version"] = 1,
        ["kind"] = "bt_probe_start",
        ["service_uuid"] = BluetoothProbeProtocol.ServiceUuid.ToString("D"),
    });

    /// <exception cref="BluetoothFrameException">The frame is not a well-formed probe challenge.</exception>
    public static BluetoothProbeChallenge ParseChallenge(string frame)
    {
        var json = Parse(frame);
        // The key set must match exactly: a missing or extra field refuses the frame.
        Require(json, ["version", "kind", "service_uuid", "connection_id", "phone_device_id", "server_nonce"],
            "bt_probe_challenge");
        try
        {
            // Identifiers are canonicalized here because ValidateReady later compares them by
            // plain string equality.
            return new BluetoothProbeChallenge(
                BluetoothProbeProtocol.CanonicalUuid(Text(json, "connection_id")),
                BluetoothProbeProtocol.CanonicalUuid(Text(json, "phone_device_id")),
                BluetoothProbeProtocol.RequireHex64(Text(json, "server_nonce")));
        }
        catch (System.ArgumentException invalid)
        {
            throw new BluetoothFrameException("The challenge does not name a connection this side can answer.", invalid);
        }
    }

    /// <summary>
    /// The desktop's answer to a challenge, refused unless the challenge names the paired phone,
    /// so this machine reveals no nonce or proof to another device.
    /// </summary>
    public static string ClientHello(
        BluetoothProbeChallenge challenge, string expectedPhoneDeviceId, string desktopDeviceId,
        string clientNonce, string token)
    {
        System.ArgumentNullException.ThrowIfNull(challenge);
        // This check comes before any nonce or proof is built, so an unexpected phone learns
        // nothing.
        if (challenge.PhoneDeviceId != BluetoothProbeProtocol.CanonicalUuid(expectedPhoneDeviceId))
        {
            throw new BluetoothFrameException(
                "The challenge came from a device this machine is not paired with.");
        }

        var mac = BluetoothProbeProtocol.CanonicalUuid(desktopDeviceId);
        var nonce = BluetoothProbeProtocol.RequireHex64(clientNonce);
        // The proof is labelled "client" here and "server" in ValidateReady. That way one side's
        // proof cannot pass as the other's.
        return Json(new JsonObject
        {
            ["version"] = 1,
            ["kind"] = "bt_probe_hello",
            ["service_uuid"] = BluetoothProbeProtocol.ServiceUuid.ToString("D"),
            ["connection_id"] = challenge.ConnectionId,
            ["phone_device_id"] = challenge.PhoneDeviceId,
            ["mac_device_id"] = mac,
            ["server_nonce"] = challenge.ServerNonce,
            ["client_nonce"] = nonce,
            ["proof"] = BluetoothProbeProtocol.Proof(
                token, "client", challenge.ConnectionId, challenge.PhoneDeviceId, mac,
                challenge.ServerNonce, nonce),
        });
    }

    /// <summary>
    /// Checks the phone's reply: exactly the expected fields and no more, the same connection,
    /// identities and nonces, and the phone's proof.
    /// </summary>
    public static void ValidateReady(
        string frame, BluetoothProbeChallenge challenge, string desktopDeviceId,
        string clientNonce, string token)
    {
        System.ArgumentNullException.ThrowIfNull(challenge);
        var json = Parse(frame);
        Require(json,
            ["version", "kind", "service_uuid", "connection_id", "phone_device_id", "mac_device_id",
             "server_nonce", "client_nonce", "proof"],
            "bt_probe_ready");
        // This must be canonicalized exactly as in ClientHello, or the echoed fields would never
        // compare equal.
        var mac = BluetoothProbeProtocol.CanonicalUuid(desktopDeviceId);
        var nonce = BluetoothProbeProtocol.RequireHex64(clientNonce);
        // Text returns null for a missing or non-string field, and null never equals these values,
        // so such a reply is refused.
        if (Text(json, "connection_id") != challenge.ConnectionId
            || Text(json, "phone_device_id") != challenge.PhoneDeviceId
            || Text(json, "mac_device_id") != mac
            || Text(json, "server_nonce") != challenge.ServerNonce
            || Text(json, "client_nonce") != nonce)
        {
            throw new BluetoothFrameException("The reply belongs to another connection or another moment.");
        }
        // The expected proof is built only from the challenge and this side's own values, never
        // from what the reply claims.
        var expected = BluetoothProbeProtocol.Proof(
            token, "server", challenge.ConnectionId, challenge.PhoneDeviceId, mac,
            challenge.ServerNonce, nonce);
        // Only a proof mismatch raises the authentication exception. Every other refusal is a
        // frame error.
        if (!BluetoothProbeProtocol.ProofMatches(expected, Text(json, "proof")))
            throw new BluetoothAuthenticationException("The phone did not prove it holds this approval.");
    }

    /// <summary>A fresh random 32-byte nonce as lowercase hex.</summary>
    public static string RandomNonce() => System.Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32));

    private static string Json(JsonObject value) => Encoding.UTF8.GetString(CanonicalJson.Serialize(value));

    private static void Require(JsonObject value, string[] keys, string kind)
    {
        var present = new HashSet<string>(System.Linq.Enumerable.Select(value, static pair => pair.Key), System.StringComparer.Ordinal);
        // A quoted or fractional version gives null and is refused, as is any other service
        // identifier.
        if (!present.SetEquals(keys) || Integer(value, "version") is not 1 || Text(value, "kind") != kind
            || Text(value, "service_uuid") != BluetoothProbeProtocol.ServiceUuid.ToString("D"))
        {
            throw new BluetoothFrameException("The frame is not the message this step expects.");
        }
    }

    private static string? Text(JsonObject value, string name)
        => value[name] is JsonValue node && node.TryGetValue<string>(out var text) ? text : null;

    private static long? Integer(JsonObject value, string name)
        => value[name] is JsonValue node && node.TryGetValue<long>(out var number) ? number : null;
}
