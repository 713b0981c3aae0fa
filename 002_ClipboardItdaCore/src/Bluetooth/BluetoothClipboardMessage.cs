/*
 * Records carry Bluetooth clipboard acknowledgements, pulled text with its UTF-8 size and SHA-256
 * hash, and pull steps.
 */
namespace ClipboardItda.Core.Bluetooth;

public sealed record BluetoothClipboardAck(string MessageId, int Utf8Bytes, string Sha256, string Delivery);

public sealed record BluetoothPulledText(string MessageId, string Text, int Utf8Bytes, string Sha256);

/// <summary>
/// Both payloads default to null, so a step may carry neither.
/// </summary>
public sealed record BluetoothPullStep(
    BluetoothPullKind Kind,
    BluetoothPulledText? Text = null,
    BluetoothReceivedBlob? Image = null);
