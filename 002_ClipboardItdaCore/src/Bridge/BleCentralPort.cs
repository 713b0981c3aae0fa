namespace ClipboardItda.Core.Bridge;

/// <summary>
/// Whether the phone reported its plan, declined, or could not be reached.
/// </summary>
public enum PhonePlanStatus
{
    Reported,
    Declined,
    Unreachable,
}

/// <summary>
/// What one pull from the phone amounted to.
/// </summary>
public enum ReceiveOutcome
{
    /// <summary>
    /// Empty is the zero value, so an unset ReceiveOutcome reads as Empty.
    /// </summary>
    Empty,
    Received,
    Superseded,
    Failed,
    Stopped,
}

/// <summary>
/// Where the native Bluetooth LE central stands with the operating system.
/// </summary>
public enum BleCentralAvailability
{
    /// <summary>
    /// Unknown is the zero value and the default.
    /// </summary>
    Unknown,
    Supported,
    Unsupported,
    PoweredOff,
    PermissionRequired,
    Resetting,
    Timeout,
}
