using System;

namespace ClipboardItda.Core.Bluetooth;

/// <summary>Budgets and limits for one Bluetooth link.</summary>
public sealed record BluetoothLinkOptions
{
    /// <summary>Whether the transport is on; off by default.</summary>
    public Func<bool> Enabled { get; init; } = static () => false;

    /// <summary>Time allowed to find and connect the phone.</summary>
    public TimeSpan ConnectBudget { get; init; } = TimeSpan.FromSeconds(20);

    /// <summary>Time allowed for the cheap version, identity and policy questions.</summary>
    public TimeSpan CheckBudget { get; init; } = TimeSpan.FromSeconds(40);

    /// <summary>Time allowed for one exchange.</summary>
    public TimeSpan ExchangeBudget { get; init; } = TimeSpan.FromSeconds(45);

    /// <summary>Time allowed for one image, however many chunks it takes.</summary>
    public TimeSpan ImageBudget { get; init; } = TimeSpan.FromMinutes(10);

    /// <summary>Time allowed to cancel a request and close the link.</summary>
    public TimeSpan ShutdownBudget { get; init; } = TimeSpan.FromSeconds(5);

    /// <summary>Connection attempts for one request, sharing that request's budget.</summary>
    public int ConnectAttempts { get; init; } = 2;

    /// <summary>
    /// This is the pause between the connection attempts counted by ConnectAttempts.
    /// </summary>
    public TimeSpan ReconnectDelay { get; init; } = TimeSpan.FromSeconds(2);

    /// <summary>Empty probe reads tolerated before the peer is declared missing.</summary>
    public int MaxEmptyReads { get; init; } = 4;

    /// <summary>
    /// This is the pause between consecutive empty probe reads, repeated until MaxEmptyReads is
    /// reached.
    /// </summary>
    public TimeSpan EmptyReadDelay { get; init; } = TimeSpan.FromMilliseconds(25);

    /// <summary>Payload bytes per image slice.</summary>
    public int ImageChunkBytes { get; init; } = BluetoothBlob.DefaultChunkBytes;
}
