namespace ClipboardItda.App.Services;

/// <summary>
/// This computer's clipboard as the engine uses it: text and PNG images, read and written.
/// Synchronous, and called on the application's thread.
/// </summary>
public interface ILocalClipboard
{
    string? ReadText();

    byte[]? ReadImagePng();

    void WriteText(string text);

    void WriteImage(byte[] png);
}
