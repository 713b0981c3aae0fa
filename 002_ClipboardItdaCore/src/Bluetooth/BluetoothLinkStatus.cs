using ClipboardItda.Core.Bridge;

namespace ClipboardItda.Core.Bluetooth;

/// <summary>
/// Where the Bluetooth link stands.
/// </summary>
public enum BluetoothLinkState
{
    Disabled,
    NotPaired,
    Unavailable,
    PoweredOff,
    NotFound,
    AuthenticationFailed,
    Failed,
    Busy,
    ApprovalChanged,
    /// <summary>
    /// Only this state counts as Authenticated. Busy and ApprovalChanged do not.
    /// </summary>
    Authenticated,
}

/// <param name="State">Where the link stands.</param>
/// <param name="Availability">The host adapter's own report - supported, powered off, not permitted.</param>
public sealed record BluetoothLinkStatus(BluetoothLinkState State, BleCentralAvailability Availability)
{
    /// <summary>
    /// Availability is ignored here, so a link can report authenticated whatever the adapter
    /// reports.
    /// </summary>
    public bool Authenticated => State == BluetoothLinkState.Authenticated;
}

/// <summary>
/// A link to the paired phone that sends and receives clipboard items.
/// </summary>
public interface IClipboardLink
{
    /// <summary>Whether this phone is the one already paired.</summary>
    Task<bool> CheckDeviceAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// The returned disposition is either Written or DeferredLocked.
    /// </summary>
    Task<SendDisposition> SendTextAsync(string text, CancellationToken cancellationToken = default);
    Task<SendDisposition> SendImageAsync(ReadOnlyMemory<byte> png, CancellationToken cancellationToken = default);

    /// <summary>
    /// Ask for the phone's one clipboard item - empty, text or an image - and
    /// hand it to the matching writer.
    /// </summary>
    Task<ReceiveResult> ReceiveClipboardAsync(
        Func<string, CancellationToken, Task> writeText,
        Func<byte[], CancellationToken, Task> writeImage,
        CancellationToken cancellationToken = default);
}
