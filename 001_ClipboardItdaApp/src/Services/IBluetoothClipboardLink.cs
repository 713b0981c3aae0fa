using ClipboardItda.Core.Bluetooth;

namespace ClipboardItda.App.Services;

/// <summary>The Bluetooth route as the router uses it: the clipboard link, its check and its disconnect.</summary>
public interface IBluetoothClipboardLink : IClipboardLink, IAsyncDisposable
{
    Task<BluetoothLinkStatus> CheckAsync(CancellationToken cancellationToken = default);

    Task<bool> DisconnectAsync(CancellationToken cancellationToken = default);
}
