namespace ClipboardItda.Core.Transport;

/// <summary>
/// Which hosts this computer may connect to: IPv4 literals in the private LAN ranges
/// (10/8, 172.16/12, 192.168/16), and loopback (127/8) only where the policy allows it.
/// Names are never resolved here, so a host name is never allowed.
/// </summary>
public static class AddressValidation
{
    public static bool IsAllowed(string? host, AddressPolicy policy)
    {
        if (!TryParseIPv4(host, out var octets))
        {
            return false;
        }

        return octets[0] == 10
            || octets[0] == 172 && octets[1] is >= 16 and <= 31
            || octets[0] == 192 && octets[1] == 168
            || policy == AddressPolicy.PrivateLanOrLoopback && octets[0] == 127;
    }

    /// <summary>Exactly four dot-separated parts of one to three ASCII digits, each at most 255.</summary>
    private static bool TryParseIPv4(string? host, out byte[] octets)
    {
        octets = new byte[4];
        var parts = host?.Split('.');
        if (parts is not { Length: 4 })
        {
            return false;
        }

        for (var index = 0; index < 4; index++)
        {
            var part = parts[index];
            if (part.Length is 0 or > 3 || !part.All(char.IsAsciiDigit) || !byte.TryParse(part, out octets[index]))
            {
                return false;
            }
        }

        return true;
    }
}
