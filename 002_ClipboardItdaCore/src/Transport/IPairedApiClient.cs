namespace ClipboardItda.Core.Transport;

/// <summary>
/// Which peer addresses are acceptable.
/// </summary>
public enum AddressPolicy
{
    /// <summary>
    /// PrivateLanOnly is the zero value, so a default policy excludes loopback.
    /// </summary>
    PrivateLanOnly,
    PrivateLanOrLoopback,
}

/// <summary>
/// Whether a request was delivered: not sent, or unknown.
/// </summary>
public static class TransportDelivery
{
    /// <summary>
    /// Only NotSent rules out the request having reached the peer. Unknown leaves that open.
    /// </summary>
    public const string NotSent = "not_sent";
    public const string Unknown = "unknown";
}

/// <summary>
/// Where an exchange met its outcome.
/// </summary>
public static class TransportStage
{
    public const string Preflight = "preflight";
    public const string TcpConnect = "tcp_connect";
    public const string CertificatePin = "certificate_pin";
    public const string RequestWrite = "request_write";
    public const string ResponseRead = "response_read";
    public const string ResponseValidate = "response_validate";
}
