namespace ClipboardItda.Core.Discovery;

/// <summary>A normal device advertisement merged across addresses and TXT records.</summary>
public sealed record AdvertisedPhone(string DeviceId,
    IReadOnlyList<DiscoveryEndpoint> Endpoints,
    string? Fingerprint = null,
    bool ConflictingFingerprints = false);
