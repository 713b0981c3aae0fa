namespace ClipboardItda.Core.Pairing;

/// A failure with a contract error code attached.
///
/// Kept separate from the StatusCode-only exceptions `UpdateClient` and `PinningProviderFactory`
/// throw so the long-lived channel's recovery loop can keep treating ALL of those as fatal -
/// pairing classifies `WIFI_PAIRING_TRANSIENT_ERROR` (retry) apart from the mismatch and
/// rate-limit codes (stop), and that distinction must not leak into files that have no use for
/// it.
public sealed class PairingProtocolException : Exception
{
    public PairingProtocolException(string code, string message, Exception? innerException = null)
        : base(message, innerException)
    {
        Code = code;
    }

    public string Code { get; }

    /// <summary>
    /// Only code and message appear here. The stack trace and inner exception that
    /// Exception.ToString normally includes are left out of this text.
    /// </summary>
    public override string ToString() => $"{Code}: {Message}";
}
