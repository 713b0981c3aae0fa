/*
 * Wraps an opened Windows BLE GATT service as a channel that writes each payload to one
 * characteristic with a response and reads each reply uncached from another. Every operation
 * checks the closed flag before and after awaiting the native call through the shared guard. That
 * way a close that happens mid-operation surfaces as a not-found bridge error instead of a stale
 * result. A non-success GATT status becomes an invalid-response bridge error. Disposal runs once:
 * it stops the session maintaining the connection, then disposes session, service and device,
 * ignoring any errors.
 */
using ClipboardItda.Core.Bluetooth;
using ClipboardItda.Core.Bridge;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Storage.Streams;

namespace ClipboardItda.Platform.Bluetooth;

/// <summary>
/// One opened GATT service with a write and a read characteristic. The wire units are
/// single GATT operations; closing the channel releases session, service and device.
/// </summary>
internal sealed class WindowsGattChannel : IBluetoothGattChannel {
    private readonly BluetoothLEDevice _device;

    private readonly GattDeviceService _service;

    private readonly GattSession _session;

    private readonly GattCharacteristic _write;

    private readonly GattCharacteristic _read;

    private readonly NativeOperationGuard _native;

    private volatile bool _closed;

    public WindowsGattChannel(
        BluetoothLEDevice device,
        GattDeviceService service,
        GattSession session,
        GattCharacteristic write,
        GattCharacteristic read,
        NativeOperationGuard native) {
        _device = device;
        _service = service;
        _session = session;
        _write = write;
        _read = read;
        _native = native;
    }

    /// <summary>
    /// Recomputed on every access, so it follows the session's current MaxPduSize rather than a
    /// value captured at construction.
    /// </summary>
    public int MaxWriteBytes =>
        BluetoothFraming.WriteBudget((int)_session.MaxPduSize);

    public async Task WriteAsync(ReadOnlyMemory<byte> value, CancellationToken cancellationToken) {
        EnsureOpen();
        IBuffer buffer;
        using (var writer = new DataWriter()) {
            // DataWriter.WriteBytes takes a byte array, so the memory is copied into one.
            writer.WriteBytes(value.ToArray());
            buffer = writer.DetachBuffer();
        }
        var result = await _native.AwaitAsync(
            _write.WriteValueWithResultAsync(buffer, GattWriteOption.WriteWithResponse).AsTask(),
            null,
            cancellationToken).ConfigureAwait(false);
        // DisposeAsync may have run while the write was pending; re-checking reports the closed
        // link instead of the write's outcome.
        EnsureOpen();

        if (result.Status != GattCommunicationStatus.Success) {
            throw new BridgeException(
                "BLUETOOTH_INVALID_RESPONSE",
                "The phone did not accept that write.",
                null);
        }
    }

    public async Task<byte[]> ReadAsync(CancellationToken cancellationToken) {
        EnsureOpen();
        var result = await _native.AwaitAsync(_read.ReadValueAsync(BluetoothCacheMode.Uncached).AsTask(),
            null,
            cancellationToken).ConfigureAwait(false);
        EnsureOpen();

        if (result.Status != GattCommunicationStatus.Success) {
            throw new BridgeException(
                "BLUETOOTH_INVALID_RESPONSE",
                "The phone did not answer that read.",
                null);
        }

        var reader = DataReader.FromBuffer(result.Value);
        try {
            // UnconsumedBufferLength is the whole characteristic value, so an empty value yields
            // an empty array.
            var bytes = new byte[reader.UnconsumedBufferLength];
            reader.ReadBytes(bytes);
            return bytes;
        } finally {
            reader.Dispose();
        }
    }

    /// <summary>
    /// Stop the session from holding the connection so the link can idle out, then
    /// release the channel's own handles (tolerating double release).
    /// </summary>
    public ValueTask DisposeAsync() {
        if (_closed) {
            return ValueTask.CompletedTask;
        }
        _closed = true;

        try {
            // Any exception here is ignored so the handles below are still released.
            _session.MaintainConnection = false;
        } catch (Exception) {
        }

        Release(_session);
        Release(_service);
        Release(_device);
        return ValueTask.CompletedTask;
    }

    /// <summary>
    /// Swallows exceptions so one failed release cannot stop the remaining ones.
    /// </summary>
    private static void Release(IDisposable owned) {
        try {
            owned.Dispose();
        } catch (Exception) {
        }
    }

    private void EnsureOpen() {
        if (_closed) {
            throw new BridgeException(
                "BLUETOOTH_NOT_FOUND",
                $"This Bluetooth link has been closed.",
                null);
        }
    }
}
