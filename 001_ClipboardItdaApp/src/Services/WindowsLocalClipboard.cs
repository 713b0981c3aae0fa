using ClipboardItda.Platform.Clipboard;

namespace ClipboardItda.App.Services;

/// <summary>
/// The Windows adapter behind the seam. It forwards to the Windows clipboard and adds no behavior of
/// its own; wrapping it is what lets the engine be driven by a fake that does not need the operating
/// system.
/// </summary>
/// <remarks>
/// <para>
/// The seam is synchronous, and that is deliberate. The Windows clipboard is used on the
/// application's thread, and the threading contract stays with the engine, the only object that
/// knows which thread it is on.
/// </para>
/// </remarks>
public sealed class WindowsLocalClipboard : ILocalClipboard
{
    /// <summary>
    /// Not checked for null. Every method assumes the caller is on the application's thread, as the
    /// seam requires.
    /// </summary>
    private readonly WindowsClipboard _clipboard;

    /// <param name="clipboard">The live Windows clipboard.</param>
    public WindowsLocalClipboard(WindowsClipboard clipboard) { _clipboard = clipboard; }

    /// <summary>Reads the Windows clipboard's text. Must be called on the application's thread.</summary>
    public string? ReadText() => _clipboard.ReadText();

    /// <summary>Reads a copied image as PNG, or null. Must be called on the application's thread.</summary>
    public byte[]? ReadImagePng() => _clipboard.ReadImagePng();

    /// <summary>Writes text to the Windows clipboard. Must be called on the application's thread.</summary>
    public void WriteText(string text) => _clipboard.WriteText(text);

    /// <summary>Writes a PNG to the Windows clipboard. Must be called on the application's thread.</summary>
    public void WriteImage(byte[] png) => _clipboard.WriteImage(png);
}
