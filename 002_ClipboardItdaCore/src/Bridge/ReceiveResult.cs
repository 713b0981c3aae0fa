namespace ClipboardItda.Core.Bridge;

/// <summary>
/// What one pull from the phone came to: its status, the clip's id, and the text or the image
/// that was written.
/// </summary>
public sealed record ReceiveResult(string Status, string? ClipId, string? Text, int Bytes)
{
    /// <summary>The PNG bytes of an image clip; null for text and for nothing.</summary>
    public byte[]? Image { get; init; }

    public bool HasText => Text is not null;

    public bool HasImage => Image is not null;

    /// <summary>The text pull found nothing waiting.</summary>
    public static ReceiveResult Empty { get; } = new("phone_text_empty", null, null, 0);

    /// <summary>The clipboard pull found nothing waiting, text or image.</summary>
    public static ReceiveResult NothingWaiting { get; } = new("phone_clipboard_empty", null, null, 0);
}
