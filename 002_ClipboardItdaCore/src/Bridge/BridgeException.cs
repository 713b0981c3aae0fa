namespace ClipboardItda.Core.Bridge;

/// <summary>
/// A refusal with a contract error code, raised by the bridge and the links. The code is what
/// callers classify on; the message is for the log.
/// </summary>
public sealed class BridgeException : Exception
{
    public BridgeException(string code, string message, Exception? innerException = null)
        : base(message, innerException)
    {
        Code = code;
    }

    public string Code { get; }

    public override string ToString() => $"{Code}: {Message}";
}
