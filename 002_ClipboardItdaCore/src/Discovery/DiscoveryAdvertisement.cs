/*
 * Holds the constants of the normal discovery service and the canonical UUID form that device ids
 * must take; InstanceName builds a short instance label from the first eight characters of that
 * id.
 */
using System.Diagnostics.CodeAnalysis;

namespace ClipboardItda.Core.Discovery;

public static class DiscoveryAdvertisement
{
    public const string ServiceType = "_mgclip._tcp.";
    public const string ProtocolVersion = "1";
    public static readonly IReadOnlySet<string> RequiredTxtKeys =
        new HashSet<string>(["device_id", "protocol"], StringComparer.Ordinal);

    public static string InstanceName(string deviceId)
    {
        if (!IsCanonicalUuid(deviceId))
        {
            throw new ArgumentException("Device id must be a canonical lowercase UUID.", nameof(deviceId));
        }

        return "MacGalaxy-" + deviceId[..8];
    }

    public static bool IsCanonicalUuid([NotNullWhen(true)] string? value)
    {
        // Parsing alone accepts uppercase hex, so the round trip through ToString("D"), which
        // writes lowercase, rejects text that differs from that output.
        return value is not null
               && Guid.TryParseExact(value, "D", out Guid parsed)
               && string.Equals(parsed.ToString("D"), value, StringComparison.Ordinal);
    }
}
