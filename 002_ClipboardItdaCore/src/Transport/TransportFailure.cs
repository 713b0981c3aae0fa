namespace ClipboardItda.Core.Transport;

/// <summary>실패도 값이다 — 화면에 올리는 꼴(<c>code (stage=...)</c>)로 굴러다닌다.</summary>
public sealed class TransportFailure(
    string code,
    string stage,
    string delivery,
    string message,
    Exception? innerException = null) : Exception(message, innerException)
{
    public string Code { get; } = code;

    public string Stage { get; } = stage;

    /// <summary><c>not_sent</c>면 전송되지 않았음이 확인된 것 — 재전송 판단의 근거.</summary>
    public string Delivery { get; } = delivery;

    /// <summary>그대로 다시 보내도 안전한 경우(<c>not_sent</c>).</summary>
    public bool IsSafeToRetry => Delivery == "not_sent";

    /// <summary>
    /// Example output: INVALID_CONFIG (stage=preflight, delivery=not_sent): Port 0 is outside
    /// 1..65535.
    /// </summary>
    public override string ToString() => $"{Code} (stage={Stage}, delivery={Delivery}): {Message}";
}
