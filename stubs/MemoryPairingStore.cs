// Stand-in for the Windows Credential Manager pairing store: keeps the attempt and the pairing in
// memory, for tests and runs on machines without the Windows credential vault.
using ClipboardItda.Core.Pairing;

namespace ClipboardItda.Stubs;

public sealed class MemoryPairingStore : IPairingStore
{
    private readonly object _lock = new();
    private PairingAttempt? _attempt;
    private PairedDevice? _pairing;

    public PairingAttempt? LoadAttempt() { lock (_lock) return _attempt; }

    public void SaveAttempt(PairingAttempt attempt) { lock (_lock) _attempt = attempt; }

    public void DeleteAttempt() { lock (_lock) _attempt = null; }

    public PairedDevice? LoadPairing() { lock (_lock) return _pairing; }

    public void SavePairing(PairedDevice device) { lock (_lock) _pairing = device; }
}
