/*
 * Turns one discovered service instance and its TXT map into a device id. The parser is chosen by
 * the service type the instance name ends in; pairing advertisements carry a fingerprint, and
 * malformed input yields null.
 */
namespace ClipboardItda.Core.Discovery;

/// <summary>Device identity read from a discovery advertisement, with a fingerprint for pairing advertisements.</summary>
public sealed record AdvertisedRecord(string DeviceId, string? Fingerprint)
{
    /// <summary>Accepts both advertisement service types and rejects malformed TXT records.</summary>
    public static AdvertisedRecord? TryRead(string instanceName,
        IReadOnlyDictionary<string, string>? txt)
    {
        if (instanceName is null || txt is null)
        {
            return null;
        }

        if (IsUnder(instanceName, PairingDiscoveryAdvertisement.ServiceType))
        {
            PairingDiscoveryRecord? pairing = PairingDiscoveryRecord.TryCreate(txt);
            return pairing is null ? null : new AdvertisedRecord(pairing.DeviceId, pairing.Fingerprint);
        }

        // The TXT's own device_id is passed as the expected id, so this check reduces to the exact
        // key set, protocol "1" and UUID form.
        return IsUnder(instanceName, DiscoveryAdvertisement.ServiceType)
               && txt.TryGetValue("device_id", out string? normalId)
               && DiscoveryRecord.TryCreate(txt, normalId) is not null
            ? new AdvertisedRecord(normalId, null)
            : null;
    }

    /// <summary>
    /// Trailing dots are trimmed first, so "X._mgclip._tcp.local." and "X._mgclip._tcp.local" both
    /// match, in any letter case.
    /// </summary>
    private static bool IsUnder(string instanceName, string serviceType) =>
        instanceName.TrimEnd('.').EndsWith("." + serviceType + "local", StringComparison.OrdinalIgnoreCase);
}
