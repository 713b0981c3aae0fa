/*
 * Immutable records hold pairing state: a binding with phone and client approval flags and an
 * optional time window, a credential grant, and one operation id per pairing step.
 */
namespace ClipboardItda.Core.Pairing;

public sealed record PairingBinding(
	string BindingId,
	string Comparison,
	string PhoneDeviceId,
	string PhoneName,
	bool PhoneApproved,
	bool ClientApproved,
	PairingWindow? Window = null);

public sealed record PairingWindow(long? RequestRemainingMs, long? SessionRemainingMs);

public sealed record PairingGrant(string GrantId, long CredentialGeneration, string Token);

public sealed record PairingOperations(string Join, string Approve, string Credentials, string PersistAck, string Cancel)
{
	/// <summary>
	/// Calls PairingMessages.NewOperationId once for each of the five steps, so each step gets its
	/// own fresh id.
	/// </summary>
	public static PairingOperations Create() =>
		new(PairingMessages.NewOperationId(), PairingMessages.NewOperationId(), PairingMessages.NewOperationId(), PairingMessages.NewOperationId(), PairingMessages.NewOperationId());
}
