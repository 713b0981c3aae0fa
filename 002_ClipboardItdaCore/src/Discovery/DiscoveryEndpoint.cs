/*
 * A host and port pair whose private constructor forces creation through TryCreate; record
 * equality and CompareTo let callers deduplicate and sort endpoint lists.
 */
using ClipboardItda.Core.Transport;

namespace ClipboardItda.Core.Discovery;

public sealed record DiscoveryEndpoint : IComparable<DiscoveryEndpoint>
{
    private DiscoveryEndpoint(string host, int port)
    {
        Host = host;
        Port = port;
    }

    public string Host { get; }

    public int Port { get; }

    public static DiscoveryEndpoint? TryCreate(string host, int port,
        AddressPolicy policy = AddressPolicy.PrivateLanOnly)
    {
        if (!AddressValidation.IsAllowed(host, policy) || port is <= 0 or > 65535)
        {
            return null;
        }
        return new DiscoveryEndpoint(host, port);
    }

    public int CompareTo(DiscoveryEndpoint? other)
    {
        if (other is null)
        {
            return 1;
        }
        int address = string.CompareOrdinal(Host, other.Host);
        return address == 0 ? Port.CompareTo(other.Port) : address;
    }

    public override string ToString() => $"{Host}:{Port}";
}
