/*
 * Parses a handshake frame into a JSON object, turning the wire layer's format error into a
 * BluetoothFrameException so that handshake callers only ever catch one exception type.
 */
using System.Text.Json.Nodes;
using ClipboardItda.Core.Wire;

namespace ClipboardItda.Core.Bluetooth;

public static partial class BluetoothHandshake
{
    /// <exception cref="BluetoothFrameException">The frame is not one well-formed object.</exception>
    private static JsonObject Parse(string frame)
    {
        System.ArgumentNullException.ThrowIfNull(frame);
        try
        {
            return CanonicalJson.ParseObject(frame);
        }
        catch (WireFormatException invalid)
        {
            throw new BluetoothFrameException("The frame is not one well-formed object.", invalid);
        }
    }
}
