namespace ClipboardItda.Core.Bridge;

// How a capability check ended.
public enum CapabilityOutcome
{
    /// <summary>
    /// NotAdvertised is the zero value, the default for an unset outcome.
    /// </summary>
    NotAdvertised,
    Recorded,
    Refused,
    Failed,
}

// Whether the phone is connected.
public enum ConnectionState
{
    Unknown,
    Connected,
    Disconnected,
}
