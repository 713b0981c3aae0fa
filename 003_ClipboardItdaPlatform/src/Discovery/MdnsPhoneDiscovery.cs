/*
 * Finds phones on the local network over multicast DNS: it sends PTR queries for two service
 * types, gathers every answer that arrives during a caller-chosen window, then joins the records
 * into phones with endpoints. SRV and TXT records are grouped by service instance name and A
 * records by host name. An instance becomes a phone only when it has a readable TXT description,
 * an SRV target and port, and addresses for that target. FindAsync narrows the joined result to
 * one device id, while BrowseAsync returns all of it.
 */
using System.Collections.Concurrent;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using ClipboardItda.Core.Discovery;
using ClipboardItda.Core.Transport;
using Makaretu.Dns;

namespace ClipboardItda.Platform.Discovery;

public sealed class MdnsPhoneDiscovery : IPhoneDiscovery
{
    private static readonly string[] ServiceQueries = ["_mgclip._tcp.local", "_mgpair._tcp.local"];
    private readonly Action<string>? _log;

    public MdnsPhoneDiscovery(Action<string>? log = null)
    {
        _log = log;
    }

    public async Task<DiscoveryResult> FindAsync(
        string deviceId,
        TimeSpan window,
        CancellationToken cancellationToken = default)
    {
        // The id is checked before any network traffic, so a malformed id fails at once.
        if (!DiscoveryAdvertisement.IsCanonicalUuid(deviceId))
            throw new ArgumentException("Device id must be a canonical lowercase UUID.", nameof(deviceId));
        var collected = await CollectAsync(window, cancellationToken);
        var candidates = collected.EndpointsFor(deviceId);
        _log?.Invoke($"[discovery] {candidates.Count} candidate address(es) for the paired device");
        return DiscoveryResult.From(deviceId, candidates);
    }

    /// Every advertiser on the network.
    public async Task<IReadOnlyList<AdvertisedPhone>> BrowseAsync(
        TimeSpan window,
        CancellationToken cancellationToken = default)
    {
        var collected = await CollectAsync(window, cancellationToken);
        var phones = collected.All();
        _log?.Invoke($"[discovery] {phones.Count} phone(s) advertising");
        return phones;
    }

    private async Task<AnswerCollector> CollectAsync(
        TimeSpan window,
        CancellationToken cancellationToken)
    {
        // Windows outside 100 ms to 30 s throw before a socket is opened.
        if (window < TimeSpan.FromMilliseconds(100) || window > TimeSpan.FromSeconds(30))
            throw new ArgumentOutOfRangeException(nameof(window), window, "Discovery window must be 0.1 to 30 seconds.");
        var collector = new AnswerCollector();
        using var service = new MulticastService();
        // Answers are absorbed on the service's own threads while this method waits, which is why
        // the collector uses concurrent maps and locks.
        service.AnswerReceived += (_, args) => collector.Absorb(args.Message);
        // Re-ask on interface changes: VPN/virtual adapters can deaf the socket
        // briefly after start, and the responder only answers a query it received.
        service.NetworkInterfaceDiscovered += (_, _) => SendQuery(service);
        try
        {
            service.Start();
            SendQuery(service);
            // The delay is the only stopping condition: collection lasts the full window even if
            // answers come early.
            await Task.Delay(window, cancellationToken);
        }
        catch (OperationCanceledException)
        {
            // Cancelled by the caller; return what was collected so far.
        }
        catch (SocketException exception)
        {
            // When multicast cannot be used, the failure is logged and the empty or partial
            // collector is still returned, so callers get no phones rather than an exception.
            _log?.Invoke($"[discovery] multicast unavailable: {exception.SocketErrorCode}");
        }
        finally
        {
            // Stopping in finally ends listening on every path before the collector is read.
            service.Stop();
        }
        return collector;
    }

    private void SendQuery(MulticastService service)
    {
        // A failed send for one service type is logged and does not prevent the query for the
        // other.
        foreach (var query in ServiceQueries)
        {
            try
            {
                service.SendQuery(query, DnsClass.IN, DnsType.PTR);
            }
            catch (Exception exception) when (exception is SocketException or InvalidOperationException)
            {
                _log?.Invoke($"[discovery] query could not be sent: {exception.Message}");
            }
        }
    }

    private sealed class AnswerCollector
    {
        /// <summary>
        /// Keyed by service instance names from SRV and TXT records, matched without regard to case
        /// as DNS names are; host addresses are kept in a separate map.
        /// </summary>
        private readonly ConcurrentDictionary<string, ServiceCandidate> _instances
            = new(StringComparer.OrdinalIgnoreCase);
        private readonly ConcurrentDictionary<string, List<string>> _addressesByHost
            = new(StringComparer.OrdinalIgnoreCase);

        private sealed class ServiceCandidate
        {
            private readonly Dictionary<string, string> _txt = new(StringComparer.Ordinal);

            public string? Target { get; private set; }
            public int? Port { get; private set; }

            public AdvertisedRecord? Describe(string instanceName) =>
                AdvertisedRecord.TryRead(instanceName, _txt);

            public void Apply(SRVRecord srv)
            {
                Target = srv.Target.ToString();
                Port = srv.Port;
            }

            public void Apply(TXTRecord txt)
            {
                // Answers arrive on several socket threads; the map is written under its lock.
                lock (_txt)
                {
                    foreach (var item in txt.Strings)
                    {
                        var equals = item.IndexOf('=', StringComparison.Ordinal);
                        // Each string is split at its first equals sign: "id=abc" stores key id
                        // with value abc, while "flag" or "=x" is stored whole as a key with an
                        // empty value. A later TXT record overwrites earlier values for the same
                        // key.
                        if (equals <= 0)
                            _txt[item] = string.Empty;
                        else
                            _txt[item[..equals]] = item[(equals + 1)..];
                    }
                }
            }
        }

        public void Absorb(Message message)
        {
            // Additional records are read too, since a responder may put the SRV, TXT and A
            // records for a PTR answer there; other record types are ignored.
            foreach (var record in message.Answers.Concat(message.AdditionalRecords))
            {
                switch (record)
                {
                    case SRVRecord srv:
                        Instance(srv.Name.ToString()).Apply(srv);
                        break;
                    case TXTRecord txt:
                        Instance(txt.Name.ToString()).Apply(txt);
                        break;
                    case ARecord a:
                        // Addresses are appended, not replaced, so repeated answers create
                        // duplicates; All removes them with Distinct. Each list is written under
                        // its own lock, as answers arrive on several socket threads.
                        var addresses = _addressesByHost.GetOrAdd(a.Name.ToString(), _ => new List<string>());
                        lock (addresses)
                            addresses.Add(a.Address.ToString());
                        break;
                }
            }
        }

        public IReadOnlyList<AdvertisedPhone> All()
        {
            var phones = new List<AdvertisedPhone>();
            foreach (var (instanceName, candidate) in _instances)
            {
                // Records can arrive in any order and across several messages, so an instance is
                // joined only once all three parts are present; otherwise it is skipped.
                if (candidate.Describe(instanceName) is not { } described) continue;
                if (candidate.Target is not { } target || candidate.Port is not { } port) continue;
                if (!_addressesByHost.TryGetValue(target, out var addresses)) continue;
                // Addresses failing the private-LAN policy are dropped, duplicates removed and the
                // rest ordered, so the same answers give the same endpoint list.
                var endpoints = addresses
                    .Select(address => DiscoveryEndpoint.TryCreate(address, port, AddressPolicy.PrivateLanOnly))
                    .OfType<DiscoveryEndpoint>()
                    .Distinct()
                    .Order()
                    .ToList();
                if (endpoints.Count > 0)
                    phones.Add(new AdvertisedPhone(described.DeviceId, endpoints, described.Fingerprint, false));
            }
            // Two instances announcing the same paired device (a re-pair race) must
            // not show twice in the picker.
            return PhoneBootstrap.Merge(phones);
        }

        /// <summary>
        /// Device ids are compared ordinally, matching the canonical lowercase form FindAsync
        /// requires, and endpoints from every matching phone are flattened into one list.
        /// </summary>
        public IReadOnlyList<DiscoveryEndpoint> EndpointsFor(string deviceId) =>
            All().Where(phone => string.Equals(phone.DeviceId, deviceId, StringComparison.Ordinal))
                .SelectMany(phone => phone.Endpoints)
                .ToList();

        private ServiceCandidate Instance(string name) => _instances.GetOrAdd(name, _ => new ServiceCandidate());
    }
}
