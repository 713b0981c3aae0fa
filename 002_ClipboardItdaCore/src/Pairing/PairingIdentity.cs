namespace ClipboardItda.Core.Pairing;

using ClipboardItda.Core.Discovery;
using ClipboardItda.Core.Security;

/// The identity every pairing request repeats for its entire life: which session it belongs to,
/// which confirm request it is, that session's generation, and the phone's per-session nonce.
/// Windows owns none of these numbers - it copies them from the phone's `pair_identity` and from
/// each confirm response - so they travel as one value instead of four parallel fields.
public sealed record PairingIdentity(
    string SessionId,
    string RequestId,
    long Generation,
    string PhoneNonce)
{
    /// <summary>
    /// RequireIdentity fills missing fields with empty strings and generation 0. So the lower
    /// bounds here are also what reject an absent identity. The nonce uses the fingerprint format
    /// rule.
    /// </summary>
    public bool IsWellFormed =>
        DiscoveryAdvertisement.IsCanonicalUuid(SessionId) &&
        DiscoveryAdvertisement.IsCanonicalUuid(RequestId) &&
        Generation >= 1 &&
        // draft-13: `generation` is a non-regressing 1..9007199254740991 integer. A phone that
        // rolled past the cap would be unable to serialise its own counter, so anything above it
        // is a confused peer rather than an identity to persist.
        Generation <= 9007199254740991 &&
        CertificateFingerprint.IsWellFormed(PhoneNonce);
}
