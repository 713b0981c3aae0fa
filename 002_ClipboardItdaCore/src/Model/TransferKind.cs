namespace ClipboardItda.Core.Model;

/// <summary>What one transfer carries.</summary>
public enum TransferKind
{
    Text,
    Image,
    File,
}
