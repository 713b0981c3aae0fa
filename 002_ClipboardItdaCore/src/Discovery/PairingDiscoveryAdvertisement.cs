/*
 * Defines the pairing service and checks its TXT map, which must hold exactly device_id, protocol
 * "3" and fingerprint. AdvertisedRecord.TryRead uses this record for instances under the pairing
 * service type.
 */
namespace ClipboardItda.Core.Discovery;

public static class PairingDiscoveryAdvertisement
{
    public const string ServiceType = "_mgpair._tcp.";
    public const string ProtocolVersion = "3";
    public static readonly IReadOnlySet<string> RequiredTxtKeys =
        new HashSet<string>(["device_id", "protocol", "fingerprint"], StringComparer.Ordinal);
}

public sealed record PairingDiscoveryRecord(string DeviceId, string Fingerprint)
{
    public static PairingDiscoveryRecord? TryCreate(IReadOnlyDictionary<string, string>? txt)
    {
        // Unlike DiscoveryRecord, this check is given no expected id, so any canonical UUID
        // passes. The fingerprint format is whatever CertificateFingerprint.IsWellFormed accepts.
        if (txt is null || txt.Count != PairingDiscoveryAdvertisement.RequiredTxtKeys.Count
                        || !txt.Keys.All(PairingDiscoveryAdvertisement.RequiredTxtKeys.Contains)
                        || !txt.TryGetValue("protocol", out string? version) || version != "3"
                        || !txt.TryGetValue("device_id", out string? deviceId)
                        || !DiscoveryAdvertisement.IsCanonicalUuid(deviceId)
                        || !txt.TryGetValue("fingerprint", out string? fingerprint)
                        || !Security.CertificateFingerprint.IsWellFormed(fingerprint))
        {
            return null;
        }

        return new PairingDiscoveryRecord(deviceId, fingerprint);
    }
}
