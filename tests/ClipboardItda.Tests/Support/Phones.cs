using ClipboardItda.Core.Bridge;
using ClipboardItda.Core.Pairing;
using ClipboardItda.Core.Transport;
using ClipboardItda.Stubs;

namespace ClipboardItda.Tests.Support;

/// <summary>The phone stand-in on the test network, and a computer paired with it.</summary>
public sealed class PairedPhone : IAsyncDisposable
{
    public PhoneStandIn Phone { get; } = new();
    public MemoryPairingStore Store { get; } = new();
    public TlsTransport Transport { get; } = new(AddressPolicy.PrivateLanOnly);
    public ClipboardBridge Bridge { get; }

    private PairedPhone()
    {
        Phone.Start(TestNetwork.Host);
        Bridge = new ClipboardBridge(Transport, Store);
    }

    /// <summary>Pairs through PairingEngine, both sides approving at once.</summary>
    public static async Task<PairedPhone> StartAsync()
    {
        var paired = new PairedPhone();
        var engine = new PairingEngine(paired.Transport, paired.Store, ClientIdentity.Create("Test PC"));
        await engine.JoinAsync(paired.Phone.ConnectionNumber, paired.Phone.Endpoint);
        await engine.ApproveAsync();
        // The computer approves first, then the phone, and CompleteAsync runs only once both have.
        paired.Phone.Approve();
        await engine.CompleteAsync();
        return paired;
    }

    public ValueTask DisposeAsync() => Phone.DisposeAsync();
}
