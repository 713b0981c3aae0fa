/*
 * Records for a pairing attempt, a finished pairing and this client's identity; both pairing
 * records derive a transport endpoint from their stored host, port and fingerprint.
 */
using System.Security.Cryptography;
using System.Text.Json;
using ClipboardItda.Core.Transport;

namespace ClipboardItda.Core.Pairing;

/// <summary>
/// The nullable trailing fields default to null, so an attempt can be built from the client-side
/// values alone.
/// </summary>
public sealed record PairingAttempt(
    string AttemptId,
    string Host,
    int Port,
    string Fingerprint,
    PairingIdentity Identity,
    string ConnectionNumber,
    string ClientNonce,
    string ClientDeviceId,
    string ClientName,
    PairingOperations Operations,
    string Stage,
    string? BindingId = null,
    string? Comparison = null,
    string? PhoneDeviceId = null,
    string? PhoneName = null,
    string? GrantId = null,
    long? CredentialGeneration = null)
{
    public TransportEndpoint Endpoint => new(Host, Port, Fingerprint);
}

public sealed record PairedDevice(
    string PhoneDeviceId,
    string PhoneName,
    string ClientDeviceId,
    string ClientName,
    string Host,
    int Port,
    string Fingerprint,
    string Token,
    string SessionId,
    string RequestId,
    long PairingGeneration,
    string BindingId,
    string GrantId,
    long CredentialGeneration,
    long PairedAtMs)
{
    /// <summary>
    /// Built anew on every read from Host, Port and Fingerprint.
    /// </summary>
    public TransportEndpoint Endpoint => new(Host, Port, Fingerprint);
}

public sealed record ClientIdentity(string DeviceId, string DeviceName)
{
    /// <summary>
    /// Each call makes a fresh hyphenated GUID as the device id. The call is written as
    /// Pairing.DeviceName because DeviceName alone would name this record's own property.
    /// </summary>
    public static ClientIdentity Create(string? machineName = null) =>
        new(Guid.NewGuid().ToString("D"), Pairing.DeviceName.Sanitize(machineName ?? Environment.MachineName, "Windows PC"));
}
