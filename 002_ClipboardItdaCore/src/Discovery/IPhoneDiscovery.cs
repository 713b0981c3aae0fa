namespace ClipboardItda.Core.Discovery;

/// <summary>
/// Finds phones advertised on the local network.
/// </summary>
public interface IPhoneDiscovery
{
    /// <summary>
    /// The window limits how long the lookup listens for advertisements.
    /// </summary>
    Task<DiscoveryResult> FindAsync(string deviceId, TimeSpan window, CancellationToken cancellationToken = default);

    /// <summary>Every advertised phone - for choosing one, with its name and address as shown.</summary>
    Task<IReadOnlyList<AdvertisedPhone>> BrowseAsync(TimeSpan window, CancellationToken cancellationToken = default);
}

/// <summary>
/// Why a manually entered address was refused, if it was.
/// </summary>
public enum ManualEntryError
{
    /// <summary>
    /// None is the zero value, so a default error means the entry was accepted.
    /// </summary>
    None,
    Empty,
    NotAnIPv4Address,
    NotAPrivateAddress,
    PortOutOfRange,
}

/// <summary>
/// How looking up the paired phone on the network ended.
/// </summary>
public enum PhoneBootstrapStatus
{
    /// <summary>
    /// Resolved is the zero value, so an unset status reads as resolved.
    /// </summary>
    Resolved,
    NotFound,
    Ambiguous,
    FingerprintMismatch,
    ConflictingAdvertisements,
    Unreachable,
}
