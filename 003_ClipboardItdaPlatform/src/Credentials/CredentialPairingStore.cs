using System.Text.Json;
using ClipboardItda.Core.Pairing;

namespace ClipboardItda.Platform.Credentials;

/// <summary>
/// The pairing attempt and the completed pairing, each kept as JSON in the Windows credential
/// vault under an account of its own.
/// </summary>
public sealed class CredentialPairingStore : IPairingStore
{
    private const string AttemptAccount = "pairing-attempt";
    private const string PairingAccount = "pairing";

    private readonly WindowsCredentialVault _vault;

    public CredentialPairingStore(WindowsCredentialVault vault)
    {
        _vault = vault;
    }

    public PairingAttempt? LoadAttempt() => Load<PairingAttempt>(AttemptAccount);

    public void SaveAttempt(PairingAttempt attempt) => _vault.Save(AttemptAccount, JsonSerializer.Serialize(attempt));

    public void DeleteAttempt() => _vault.Delete(AttemptAccount);

    public PairedDevice? LoadPairing() => Load<PairedDevice>(PairingAccount);

    public void SavePairing(PairedDevice device) => _vault.Save(PairingAccount, JsonSerializer.Serialize(device));

    private T? Load<T>(string account) where T : class
        => _vault.Load(account) is { } json ? JsonSerializer.Deserialize<T>(json) : null;
}
