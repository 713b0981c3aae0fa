using ClipboardItda.Core.Bluetooth;
using ClipboardItda.Core.Bridge;

namespace ClipboardItda.App.Services;

/// <summary>
/// The Bluetooth bridge behind the composition root's seam.
/// </summary>
/// <remarks>
/// <para>
/// The core's <see cref="BluetoothLink"/> already implements this surface. The seam only forwards the
/// calls the app's transport router may make, so this class holds no protocol of its own.
/// </para>
/// <para>
/// Disposing it disposes the link it wraps.
/// </para>
/// </remarks>
public sealed class BluetoothClipboardLink : IBluetoothClipboardLink
{
    /// <summary>
    /// Every call forwards to this link unchanged, so the route's results and exceptions, including
    /// BridgeException codes the router classifies, reach the router exactly as the core produced
    /// them. The wrapper never checks the link for null.
    /// </summary>
    private readonly BluetoothLink _inner;

    /// <param name="link">The live Bluetooth bridge.</param>
    public BluetoothClipboardLink(BluetoothLink link) { _inner = link; }

    /// <summary>Checks the Bluetooth link and reports its status.</summary>
    public Task<BluetoothLinkStatus> CheckAsync(CancellationToken cancellationToken = default) => _inner.CheckAsync(cancellationToken);

    /// <summary>Disconnects the Bluetooth link.</summary>
    public Task<bool> DisconnectAsync(CancellationToken cancellationToken = default) => _inner.DisconnectAsync(cancellationToken);

    /// <summary>Reports whether the paired device can be reached.</summary>
    public Task<bool> CheckDeviceAsync(CancellationToken cancellationToken = default) => _inner.CheckDeviceAsync(cancellationToken);
    /// <summary>Sends a text item over the Bluetooth link.</summary>
    public Task<SendDisposition> SendTextAsync(string text, CancellationToken cancellationToken = default) => _inner.SendTextAsync(text, cancellationToken);
    /// <summary>Sends a PNG image over the Bluetooth link.</summary>
    public Task<SendDisposition> SendImageAsync(ReadOnlyMemory<byte> png, CancellationToken cancellationToken = default) => _inner.SendImageAsync(png, cancellationToken);
    /// <summary>Receives the phone's clipboard item over the Bluetooth link.</summary>
    public Task<ReceiveResult> ReceiveClipboardAsync(Func<string, CancellationToken, Task> writeText, Func<byte[], CancellationToken, Task> writeImage, CancellationToken cancellationToken = default) =>
        _inner.ReceiveClipboardAsync(writeText, writeImage, cancellationToken);

    /// <summary>Disposes the wrapped link.</summary>
    public ValueTask DisposeAsync() => _inner.DisposeAsync();
}
