// Stand-in for the Windows clipboard: holds one text or one PNG in memory, as the engine's
// ILocalClipboard, for tests and runs without the Win32 clipboard.
using ClipboardItda.App.Services;

namespace ClipboardItda.Stubs;

public sealed class MemoryClipboard : ILocalClipboard
{
    private readonly object _lock = new();
    private string? _text;
    private byte[]? _png;

    public string? ReadText() { lock (_lock) return _text; }

    public byte[]? ReadImagePng() { lock (_lock) return _png; }

    /// <summary>Like the system clipboard, writing one kind replaces the other.</summary>
    public void WriteText(string text) { lock (_lock) (_text, _png) = (text, null); }

    public void WriteImage(byte[] png) { lock (_lock) (_text, _png) = (null, png); }
}
