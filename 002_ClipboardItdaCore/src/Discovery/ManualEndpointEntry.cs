/*
 * Parses a user-typed address into a DiscoveryEndpoint and reports the first check that fails:
 * empty input, bad port, not dotted IPv4, then refusal under the address policy. On failure,
 * endpoint stays null.
 */
using ClipboardItda.Core.Transport;

namespace ClipboardItda.Core.Discovery;

public static class ManualEndpointEntry
{
    /// <summary>Parses "a.b.c.d" or "a.b.c.d:port", defaulting to 45831.</summary>
    public static bool TryParse(string? input, out DiscoveryEndpoint? endpoint, out ManualEntryError error,
        AddressPolicy policy = AddressPolicy.PrivateLanOnly)
    {
        endpoint = null;
        error = ManualEntryError.None;
        string? candidate = input?.Trim();
        if (string.IsNullOrEmpty(candidate))
        {
            error = ManualEntryError.Empty;
            return false;
        }

        string host = candidate;
        int port = 45831;
        int separator = candidate.LastIndexOf(':');
        if (separator >= 0)
        {
            host = candidate[..separator];
            string portText = candidate[(separator + 1)..];
            if (portText.Length is > 5 or 0
                || !portText.All(char.IsAsciiDigit)
                || !int.TryParse(portText, out port)
                || port is < 1 or > 65535)
            {
                error = ManualEntryError.PortOutOfRange;
                return false;
            }
        }
        if (!LooksLikeIPv4(host))
        {
            error = ManualEntryError.NotAnIPv4Address;
            return false;
        }
        DiscoveryEndpoint? parsed = DiscoveryEndpoint.TryCreate(host, port, policy);
        if (parsed is null)
        {
            error = ManualEntryError.NotAPrivateAddress;
            return false;
        }
        endpoint = parsed;
        return true;
    }

    private static bool LooksLikeIPv4(string value)
    {
        string[] parts = value.Split('.');
        // Each of the four parts needs one to three ASCII digits within 0–255, so "256" fails and
        // "010" passes.
        return parts.Length == 4
            && parts.All(part => part.Length is > 0 and <= 3 && part.All(char.IsAsciiDigit)
                && byte.TryParse(part, out _));
    }
}
