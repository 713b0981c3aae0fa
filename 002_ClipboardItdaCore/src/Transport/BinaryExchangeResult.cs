using System.Text.Json.Nodes;

namespace ClipboardItda.Core.Transport;

/// <summary>
/// A reply and the raw body that followed it; the body is empty when the reply declared none.
/// </summary>
public sealed record BinaryExchangeResult(JsonObject Response, byte[] Body);
