namespace ClipboardItda.Core.Wire;

/// <summary>
/// The time limits this computer and the phone agree on for each kind of exchange.
/// </summary>
public static class ProtocolContract
{
    /// <summary>One request and its reply: a clip, a pairing step, an acknowledgement.</summary>
    public static readonly TimeSpan ExchangeTimeout = TimeSpan.FromSeconds(10);

    /// <summary>A request whose raw body follows it, such as an image either way.</summary>
    public static readonly TimeSpan BinaryTransferTimeout = TimeSpan.FromSeconds(60);

    /// <summary>The cheap device-status question.</summary>
    public static readonly TimeSpan DeviceStatusTimeout = TimeSpan.FromSeconds(5);

    /// <summary>The longest wait for the next bytes of a file, however long the whole file takes.</summary>
    public static readonly TimeSpan FileIdleTimeout = TimeSpan.FromSeconds(30);

    /// <summary>
    /// The phone answers pairing status at most this often; pollers add 200 ms, giving 1.5 s.
    /// </summary>
    public static readonly TimeSpan PairingStatusInterval = TimeSpan.FromMilliseconds(1300);

    /// <summary>How long one pairing request on the phone stays open.</summary>
    public static readonly TimeSpan PairingRequestWindow = TimeSpan.FromMinutes(5);
}
