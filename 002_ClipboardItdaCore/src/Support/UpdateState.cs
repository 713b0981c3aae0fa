namespace ClipboardItda.Core.Support;

/// <summary>
/// Whether a release newer than this build is available.
/// </summary>
public enum UpdateState
{
    /// <summary>
    /// NotConfigured is the zero value, the default for an unset state.
    /// </summary>
    NotConfigured,
    Current,
    Available,
    Unavailable,
}
