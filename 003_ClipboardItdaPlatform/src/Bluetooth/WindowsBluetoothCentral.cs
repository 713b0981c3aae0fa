using ClipboardItda.Core.Bluetooth;
using ClipboardItda.Core.Bridge;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.Advertisement;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Devices.Radios;

namespace ClipboardItda.Platform.Bluetooth;

/// <summary>
/// This computer's Bluetooth LE central role through WinRT: availability from the default adapter
/// and its radio, and a connection to the phone that advertises the probe service.
/// </summary>
public sealed class WindowsBluetoothCentral : IBluetoothCentral
{
    public async Task<BleCentralAvailability> AvailabilityAsync(CancellationToken cancellationToken)
    {
        var adapter = await BluetoothAdapter.GetDefaultAsync().AsTask(cancellationToken).ConfigureAwait(false);
        if (adapter is null || !adapter.IsLowEnergySupported || !adapter.IsCentralRoleSupported)
            return BleCentralAvailability.Unsupported;
        var radio = await adapter.GetRadioAsync().AsTask(cancellationToken).ConfigureAwait(false);
        return radio?.State switch
        {
            RadioState.On => BleCentralAvailability.Supported,
            RadioState.Off => BleCentralAvailability.PoweredOff,
            RadioState.Disabled => BleCentralAvailability.PermissionRequired,
            null => BleCentralAvailability.Unsupported,
            _ => BleCentralAvailability.Unknown,
        };
    }

    /// <summary>
    /// Finds the phone advertising <see cref="BluetoothProbeProtocol.ServiceUuid"/>, keeps its GATT
    /// session up, and hands its service and two characteristics to a new channel.
    /// </summary>
    public async Task<IBluetoothGattChannel> ConnectAsync(TimeSpan budget, CancellationToken cancellationToken)
    {
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        limit.CancelAfter(budget);
        var token = limit.Token;
        var address = await AdvertiserAsync(token).ConfigureAwait(false);
        var device = await BluetoothLEDevice.FromBluetoothAddressAsync(address).AsTask(token).ConfigureAwait(false)
            ?? throw NotFound("The phone is no longer there.");
        GattSession? session = null;
        try
        {
            session = await GattSession.FromDeviceIdAsync(device.BluetoothDeviceId).AsTask(token).ConfigureAwait(false);
            session.MaintainConnection = true;
            var services = await device.GetGattServicesForUuidAsync(BluetoothProbeProtocol.ServiceUuid, BluetoothCacheMode.Uncached).AsTask(token).ConfigureAwait(false);
            if (services.Status != GattCommunicationStatus.Success || services.Services.Count == 0)
                throw NotFound("The phone does not offer the clipboard service.");
            var service = services.Services[0];
            var write = await CharacteristicAsync(service, BluetoothProbeProtocol.WriteCharacteristicUuid, token).ConfigureAwait(false);
            var read = await CharacteristicAsync(service, BluetoothProbeProtocol.ResponseCharacteristicUuid, token).ConfigureAwait(false);
            return new WindowsGattChannel(device, service, session, write, read, new NativeOperationGuard());
        }
        catch (Exception)
        {
            session?.Dispose();
            device.Dispose();
            throw;
        }
    }

    private static async Task<GattCharacteristic> CharacteristicAsync(GattDeviceService service, Guid uuid, CancellationToken cancellationToken)
    {
        var found = await service.GetCharacteristicsForUuidAsync(uuid, BluetoothCacheMode.Uncached).AsTask(cancellationToken).ConfigureAwait(false);
        return found.Status == GattCommunicationStatus.Success && found.Characteristics.Count > 0
            ? found.Characteristics[0]
            : throw NotFound("The phone does not offer the clipboard characteristics.");
    }

    /// <summary>The Bluetooth address of the first advertiser of the probe service.</summary>
    private static async Task<ulong> AdvertiserAsync(CancellationToken cancellationToken)
    {
        var found = new TaskCompletionSource<ulong>(TaskCreationOptions.RunContinuationsAsynchronously);
        var watcher = new BluetoothLEAdvertisementWatcher { ScanningMode = BluetoothLEScanningMode.Active };
        watcher.AdvertisementFilter.Advertisement.ServiceUuids.Add(BluetoothProbeProtocol.ServiceUuid);
        watcher.Received += (_, advertisement) => found.TrySetResult(advertisement.BluetoothAddress);
        watcher.Start();
        try
        {
            return await found.Task.WaitAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            watcher.Stop();
        }
    }

    private static BridgeException NotFound(string message) => new("BLUETOOTH_NOT_FOUND", message);
}
