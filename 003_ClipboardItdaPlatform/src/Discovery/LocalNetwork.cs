using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace ClipboardItda.Platform.Discovery;

/// <summary>
/// What this machine's network interfaces say right now, read on every call: its IPv4 gateways,
/// and whether a host lies in one of its IPv4 subnets.
/// </summary>
public static class LocalNetwork
{
    public static IReadOnlyList<string> Gateways()
        => Interfaces()
            .SelectMany(network => network.GetIPProperties().GatewayAddresses)
            .Select(gateway => gateway.Address)
            .Where(address => address.AddressFamily == AddressFamily.InterNetwork && !address.Equals(IPAddress.Any))
            .Select(address => address.ToString())
            .Distinct()
            .ToList();

    /// <summary>True or false by the interfaces' IPv4 subnets; null when that cannot be told.</summary>
    public static bool? IsOnLocalNetwork(string host)
    {
        if (!IPAddress.TryParse(host, out var address) || address.AddressFamily != AddressFamily.InterNetwork)
            return null;
        try
        {
            var subnets = Interfaces()
                .SelectMany(network => network.GetIPProperties().UnicastAddresses)
                .Where(unicast => unicast.Address.AddressFamily == AddressFamily.InterNetwork && unicast.PrefixLength is > 0 and <= 32)
                .ToList();
            if (subnets.Count == 0)
                return null;
            var target = ToNumber(address);
            return subnets.Any(unicast =>
            {
                var mask = uint.MaxValue << (32 - unicast.PrefixLength);
                return (ToNumber(unicast.Address) & mask) == (target & mask);
            });
        }
        catch (NetworkInformationException)
        {
            return null;
        }
    }

    private static IEnumerable<NetworkInterface> Interfaces()
        => NetworkInterface.GetAllNetworkInterfaces().Where(network => network.OperationalStatus is OperationalStatus.Up or OperationalStatus.Unknown);

    private static uint ToNumber(IPAddress address)
    {
        var bytes = address.GetAddressBytes();
        return (uint)(bytes[0] << 24 | bytes[1] << 16 | bytes[2] << 8 | bytes[3]);
    }
}
