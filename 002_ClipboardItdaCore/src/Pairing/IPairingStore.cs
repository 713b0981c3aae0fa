namespace ClipboardItda.Core.Pairing;

/// <summary>
/// Keeps the pairing attempt in progress and the completed pairing.
/// </summary>
public interface IPairingStore
{
    /// <summary>
    /// Null when no attempt is kept.
    /// </summary>
    PairingAttempt? LoadAttempt();
    void SaveAttempt(PairingAttempt attempt);
    void DeleteAttempt();

    /// <summary>
    /// The paired device, if there is one.
    /// </summary>
    PairedDevice? LoadPairing();
    void SavePairing(PairedDevice device);
}

/// <summary>
/// Error codes used during pairing.
/// </summary>
public static class PairingError
{
    /// <summary>
    /// Compare these codes by exact string. Some start with WIFI_ and some with PAIRING_, so a
    /// prefix test does not catch them all.
    /// </summary>
    public const string InvalidNumber = "PAIRING_INVALID_NUMBER";
    public const string NumberMismatch = "WIFI_NUMBER_MISMATCH";
    public const string InvalidResponse = "WIFI_PAIRING_INVALID_RESPONSE";
    public const string Busy = "WIFI_PAIRING_BUSY";
    public const string IdentityChanged = "WIFI_PAIRING_IDENTITY_CHANGED";
    public const string CommitUnconfirmed = "PAIRING_COMMIT_UNCONFIRMED";
    public const string BindingMismatch = "WIFI_PAIRING_BINDING_MISMATCH";
    public const string NoPendingAttempt = "WIFI_PAIRING_NOT_STARTED";
    public const string StatusRateLimited = "PAIRING_STATUS_RATE_LIMITED";
}

/// <summary>
/// What one attempt at a pairing step came to: applied, transient,
/// rate-limited or fatal.
/// </summary>
public enum PairingOutcome
{
    /// <summary>
    /// Applied is the zero value, so an unset outcome reads as applied.
    /// </summary>
    Applied,
    Transient,
    RateLimited,
    Fatal,
}

/// <summary>
/// The pairing progress stages in their string form.
/// </summary>
public static class PairingStage
{
    /// <summary>
    /// Stages are compared as exact lowercase strings.
    /// </summary>
    public const string Joining = "joining";
    public const string Approved = "approved";
    public const string CredentialsStored = "credentials_stored";
}
