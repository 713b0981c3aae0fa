using System.Text.Json.Nodes;

namespace ClipboardItda.Core.Transport;

/// <summary>
/// 응답(JSON) + 실제 바이트 길이(Bytes) + 실제 해시(Sha256).
/// </summary>
public sealed record FileStreamResult(JsonObject Response, long Bytes, string Sha256);
