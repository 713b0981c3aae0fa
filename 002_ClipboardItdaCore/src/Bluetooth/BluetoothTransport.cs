using ClipboardItda.Core.Bridge;

namespace ClipboardItda.Core.Bluetooth;

/// <summary>What one pull from the phone carried.</summary>
public enum BluetoothPullKind
{
    Empty,
    Text,
    ImagePart,
    Image,
}

/// <summary>The host's Bluetooth LE central role.</summary>
public interface IBluetoothCentral
{
    Task<BleCentralAvailability> AvailabilityAsync(CancellationToken cancellationToken);
    /// <summary>
    /// The budget limits the connection attempt separately from the cancellation token.
    /// </summary>
    Task<IBluetoothGattChannel> ConnectAsync(TimeSpan budget, CancellationToken cancellationToken);
}

/// <summary>One open GATT channel to the phone.</summary>
public interface IBluetoothGattChannel : IAsyncDisposable
{
    /// <summary>
    /// The largest value one WriteAsync call carries.
    /// </summary>
    int MaxWriteBytes { get; }

    Task WriteAsync(ReadOnlyMemory<byte> value, CancellationToken cancellationToken);
    Task<byte[]> ReadAsync(CancellationToken cancellationToken);
}
