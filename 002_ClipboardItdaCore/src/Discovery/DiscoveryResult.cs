/*
 * Collects a device's endpoints, dropping duplicates by record equality and sorting by
 * DiscoveryEndpoint.CompareTo, so Candidates has a fixed order.
 */
namespace ClipboardItda.Core.Discovery;

public sealed record DiscoveryResult(string DeviceId,
    IReadOnlyList<DiscoveryEndpoint> Candidates)
{
    public static DiscoveryResult From(string deviceId, IEnumerable<DiscoveryEndpoint> candidates)
    {
        return new DiscoveryResult(deviceId, [.. candidates.Distinct().Order()]);
    }

    public bool Found => Candidates.Count > 0;
    public string Status => Found ? "found" : "not_found";
}
