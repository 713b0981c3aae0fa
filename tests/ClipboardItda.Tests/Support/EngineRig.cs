/*
 * Builds a ClipboardEngine wired to the running phone, its Bluetooth counterpart, an in-memory
 * clipboard and store, and a temporary folder for settings. StartAsync optionally pairs the engine
 * with the phone the way a user would, then gives the Bluetooth side the issued token.
 * DisposeAsync shuts down the engine, then the phone, then deletes the folder.
 */
using ClipboardItda.App.Services;
using ClipboardItda.Core.Discovery;
using ClipboardItda.Platform.Discovery;
using ClipboardItda.Stubs;

namespace ClipboardItda.Tests.Support;

/// <summary>The engine as a test builds it: the phone on the test network, the Bluetooth stand-in, the memory clipboard and store.</summary>
public sealed class EngineRig : IAsyncDisposable
{
    public PhoneStandIn Phone { get; } = new();
    public MemoryPairingStore Store { get; } = new();
    public MemoryClipboard Clipboard { get; } = new();
    public BluetoothPhoneStandIn Bluetooth { get; }
    public ClipboardEngine Engine { get; }
    public string Folder { get; } = Directory.CreateTempSubdirectory().FullName;

    private EngineRig()
    {
        Phone.Start(TestNetwork.Host);
        Bluetooth = new BluetoothPhoneStandIn(Phone.DeviceId, new string('0', 64));
        // The settings file lives in Folder, which DisposeAsync deletes with everything in it.
        Engine = new ClipboardEngine(Path.Combine(Folder, "settings.json"), Clipboard, Store, new MdnsPhoneDiscovery(), Bluetooth);
    }

    /// <summary>
    /// A single advertised endpoint built from the phone's current host, port and fingerprint. It
    /// is rebuilt on each read, so it follows the port after a restart.
    /// </summary>
    public AdvertisedPhone Advertised => new(Phone.DeviceId, [DiscoveryEndpoint.TryCreate(Phone.Host, Phone.Port)!], Phone.Fingerprint);

    public static async Task<EngineRig> StartAsync(bool paired = true)
    {
        var rig = new EngineRig();
        if (paired)
        {
            // The steps follow pairing order: join with the number, phone approval, engine
            // approval, then waiting until the pairing is stored.
            await rig.Engine.JoinAsync(rig.Advertised, rig.Phone.ConnectionNumber);
            rig.Phone.Approve();
            await rig.Engine.WaitForApprovalAsync(await rig.Engine.ApproveAsync());
            // The Bluetooth side gets the same token the LAN pairing stored, so both routes
            // authenticate alike.
            rig.Bluetooth.Token = rig.Store.LoadPairing()!.Token;
        }

        return rig;
    }

    public async ValueTask DisposeAsync()
    {
        // The engine is disposed before the phone it talks to, and the folder is removed last.
        await Engine.DisposeAsync();
        await Phone.DisposeAsync();
        Directory.Delete(Folder, true);
    }
}
