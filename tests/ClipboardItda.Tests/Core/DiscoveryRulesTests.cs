/*
 * Tests the discovery rules that decide which phones and addresses the client will try. Host and
 * port checks limit endpoints to private IPv4 literals and a valid port range, with loopback
 * allowed only under the looser policy. ManualEndpointEntry turns typed input into an endpoint or
 * a named error. AdvertisedRecord reads mDNS TXT data for the two service types.
 * PhoneBootstrap.Merge then folds many advertisements into one entry per device.
 */
using ClipboardItda.Core.Discovery;
using ClipboardItda.Core.Transport;

namespace ClipboardItda.Tests.Core;

public class DiscoveryRulesTests
{
    /// <summary>
    /// A device id in lowercase canonical UUID form, as the TXT records carry it.
    /// </summary>
    private const string Phone = "0f0e0d0c-0b0a-4908-8706-050403020100";
    private static readonly string PrintA = new('a', 64);
    private static readonly string PrintB = new('b', 64);

    [Theory]
    [InlineData("10.0.0.1", AddressPolicy.PrivateLanOnly, true)]
    [InlineData("172.16.5.4", AddressPolicy.PrivateLanOnly, true)]
    [InlineData("172.32.0.1", AddressPolicy.PrivateLanOnly, false)]
    [InlineData("192.168.1.20", AddressPolicy.PrivateLanOnly, true)]
    [InlineData("8.8.8.8", AddressPolicy.PrivateLanOnly, false)]
    [InlineData("127.0.0.1", AddressPolicy.PrivateLanOnly, false)]
    [InlineData("127.0.0.1", AddressPolicy.PrivateLanOrLoopback, true)]
    [InlineData("phone.local", AddressPolicy.PrivateLanOrLoopback, false)]
    [InlineData("10.0.0", AddressPolicy.PrivateLanOnly, false)]
    [InlineData("10.0.0.256", AddressPolicy.PrivateLanOnly, false)]
    [InlineData("10.0.0.+1", AddressPolicy.PrivateLanOnly, false)]
    public void AddressValidation_allows_private_IPv4_literals_and_loopback_only_where_allowed(string host, AddressPolicy policy, bool allowed)
    {
        Assert.Equal(allowed, AddressValidation.IsAllowed(host, policy));
    }

    [Fact]
    public void DiscoveryEndpoint_refuses_public_hosts_and_bad_ports_and_orders_by_host_then_port()
    {
        // TryCreate returns null instead of throwing, both for public hosts and for ports outside
        // 1 to 65535.
        Assert.Null(DiscoveryEndpoint.TryCreate("8.8.8.8", 443));
        Assert.Null(DiscoveryEndpoint.TryCreate("10.0.0.1", 0));
        Assert.Null(DiscoveryEndpoint.TryCreate("10.0.0.1", 65536));
        // Order() needs DiscoveryEndpoint to be comparable. The result sorts by host first, then
        // by port.
        var ordered = new[] { DiscoveryEndpoint.TryCreate("10.0.0.2", 1)!, DiscoveryEndpoint.TryCreate("10.0.0.1", 9)!, DiscoveryEndpoint.TryCreate("10.0.0.1", 2)! }.Order();
        Assert.Equal(["10.0.0.1:2", "10.0.0.1:9", "10.0.0.2:1"], ordered.Select(endpoint => endpoint.ToString()));
    }

    /// <summary>
    /// A bare address gets port 45831, and surrounding spaces are trimmed. Each refusal has its own
    /// ManualEntryError, and success reports None.
    /// </summary>
    [Theory]
    [InlineData("192.168.0.7", "192.168.0.7:45831", ManualEntryError.None)]
    [InlineData(" 10.1.2.3:5000 ", "10.1.2.3:5000", ManualEntryError.None)]
    [InlineData("", null, ManualEntryError.Empty)]
    [InlineData("phone:5000", null, ManualEntryError.NotAnIPv4Address)]
    [InlineData("8.8.4.4", null, ManualEntryError.NotAPrivateAddress)]
    [InlineData("10.1.2.3:0", null, ManualEntryError.PortOutOfRange)]
    [InlineData("10.1.2.3:70000", null, ManualEntryError.PortOutOfRange)]
    public void ManualEndpointEntry_reports_what_it_refused(string input, string? expected, ManualEntryError error)
    {
        var accepted = ManualEndpointEntry.TryParse(input, out var endpoint, out var reported);

        Assert.Equal(expected is not null, accepted);
        Assert.Equal(expected, endpoint?.ToString());
        Assert.Equal(error, reported);
    }

    [Fact]
    public void AdvertisedRecord_reads_both_service_types_and_refuses_malformed_txt()
    {
        // The _mgpair service needs protocol "3" and a fingerprint. _mgclip needs protocol "1" and
        // yields a null fingerprint. The instance name may end with a trailing dot.
        var pairing = AdvertisedRecord.TryRead("MacGalaxy-0f0e0d0c._mgpair._tcp.local",
            new Dictionary<string, string> { ["device_id"] = Phone, ["protocol"] = "3", ["fingerprint"] = PrintA });
        var normal = AdvertisedRecord.TryRead("MacGalaxy-0f0e0d0c._mgclip._tcp.local.",
            new Dictionary<string, string> { ["device_id"] = Phone, ["protocol"] = "1" });

        Assert.Equal(new AdvertisedRecord(Phone, PrintA), pairing);
        Assert.Equal(new AdvertisedRecord(Phone, null), normal);
        // Each of these is refused: a wrong protocol for the service, any unexpected TXT key (even
        // with an empty value), an uppercase fingerprint, and an unknown service type.
        Assert.Null(AdvertisedRecord.TryRead("x._mgclip._tcp.local", new Dictionary<string, string> { ["device_id"] = Phone, ["protocol"] = "2" }));
        Assert.Null(AdvertisedRecord.TryRead("x._mgclip._tcp.local", new Dictionary<string, string> { ["device_id"] = Phone, ["protocol"] = "1", ["extra"] = "" }));
        Assert.Null(AdvertisedRecord.TryRead("x._mgpair._tcp.local", new Dictionary<string, string> { ["device_id"] = Phone, ["protocol"] = "3", ["fingerprint"] = PrintA.ToUpperInvariant() }));
        Assert.Null(AdvertisedRecord.TryRead("x._other._tcp.local", new Dictionary<string, string> { ["device_id"] = Phone, ["protocol"] = "1" }));
    }

    [Fact]
    public void PhoneBootstrap_merges_one_entry_per_device_and_distrusts_conflicting_fingerprints()
    {
        var one = DiscoveryEndpoint.TryCreate("10.0.0.9", 1)!;
        var two = DiscoveryEndpoint.TryCreate("10.0.0.3", 1)!;
        const string other = "11111111-2222-4333-8444-555555555555";

        // The two records for Phone merge into one. A record without a fingerprint does not clash
        // with PrintA, while PrintA and PrintB for the same device do clash.
        var merged = PhoneBootstrap.Merge([
            new AdvertisedPhone(Phone, [one], PrintA),
            new AdvertisedPhone(Phone, [two, one]),
            new AdvertisedPhone(other, [one], PrintA),
            new AdvertisedPhone(other, [two], PrintB),
        ]);

        Assert.Equal(2, merged.Count);
        var phone = merged.Single(entry => entry.DeviceId == Phone);
        Assert.Equal([two, one], phone.Endpoints);
        Assert.Equal(PrintA, phone.Fingerprint);
        Assert.False(phone.ConflictingFingerprints);
        var conflicted = merged.Single(entry => entry.DeviceId == other);
        Assert.True(conflicted.ConflictingFingerprints);
        // A conflicted device keeps its endpoints but loses any fingerprint, so no pin is chosen
        // for it.
        Assert.Null(conflicted.Fingerprint);
    }
}
