using ClipboardItda.Core.Pairing;

namespace ClipboardItda.App.Services;

/// <summary>
/// Which pairing a sync exchange was issued under, reduced to its four ids and two generations.
/// Equatable so that only an exact match of all six values counts as the same pairing.
/// Immutable.
/// </summary>
public readonly record struct PairingStamp(
    string Phone,
    string Client,
    string Binding,
    string Grant,
    long PairingGeneration,
    long CredentialGeneration)
{
    /// <summary>
    /// Arguments are positional and match the record's order; swapping two of the strings or the
    /// two longs would still compile but make Matches compare the wrong fields.
    /// </summary>
    public static PairingStamp Of(PairedDevice device) => new(
        device.PhoneDeviceId, device.ClientDeviceId, device.BindingId, device.GrantId,
        device.PairingGeneration, device.CredentialGeneration);

    /// <summary>Whether this still names <paramref name="device"/>'s exact credentials.</summary>
    public bool Matches(PairedDevice? device) => device is not null && this == Of(device);
}
