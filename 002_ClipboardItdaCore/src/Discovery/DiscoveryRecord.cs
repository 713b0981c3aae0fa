/*
 * Validates a normal-service TXT map, which must hold exactly the two required keys, protocol "1",
 * and a canonical UUID device_id equal to the id the caller expected; anything else gives null.
 */
namespace ClipboardItda.Core.Discovery;

public sealed record DiscoveryRecord(string DeviceId)
{
    public static DiscoveryRecord? TryCreate(IReadOnlyDictionary<string, string>? txt,
        string expectedDeviceId)
    {
        // The equal count plus every key being in the set means missing and extra keys both fail,
        // e.g. an added "name" entry.
        if (txt is null || !DiscoveryAdvertisement.IsCanonicalUuid(expectedDeviceId)
                        || txt.Count != DiscoveryAdvertisement.RequiredTxtKeys.Count
                        || !txt.Keys.All(DiscoveryAdvertisement.RequiredTxtKeys.Contains)
                        || !txt.TryGetValue("protocol", out string? version) || version != "1"
                        || !txt.TryGetValue("device_id", out string? deviceId)
                        || !DiscoveryAdvertisement.IsCanonicalUuid(deviceId)
                        || !string.Equals(deviceId, expectedDeviceId, StringComparison.Ordinal))
        {
            return null;
        }
        return new DiscoveryRecord(deviceId);
    }
}
