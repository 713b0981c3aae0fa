using ClipboardItda.Core.Bluetooth;

namespace ClipboardItda.Core.Bridge;

/// <summary>
/// The LAN route as the router uses it: the clipboard link plus the questions only the LAN link
/// answers.
/// </summary>
public interface ILanClipboardLink : IClipboardLink
{
    Task<CapabilityOutcome> ShareCapabilitiesAsync(BleCentralAvailability bleCentral, CancellationToken cancellationToken = default);

    Task<PhonePlanAnswer> AskPlanAsync(CancellationToken cancellationToken = default);

    Task<bool> IsPairedPhoneAtAsync(string host, CancellationToken cancellationToken = default);
}
