using System;
using System.Buffers.Binary;
using System.IO;
using System.Windows.Media.Imaging;

namespace ClipboardItda.Platform.Clipboard;

/// <summary>
/// Converts between the clipboard's device-independent bitmap (BITMAPINFOHEADER, optionally with
/// color masks/palette) and PNG.
/// WIC can decode a bitmap payload only when it carries the BITMAPFILEHEADER, so a DIB has to be
/// wrapped in one. The pixel offset in that header is computed from the info header, the color
/// masks and the palette that follow it.
/// </summary>
internal static class ClipboardImageCodec
{
    /// <summary>
    /// BITMAPFILEHEADER size: the "BM" signature, the total file size, two reserved words and the
    /// pixel-data offset.
    /// </summary>
    private const int FileHeaderBytes = 14;

    /// <summary>
    /// PNG for the CF_DIBV5/CF_DIB bytes a clipboard reply carries. Throws
    /// InvalidDataException when the bytes are too short or have no usable header.
    /// </summary>
    public static byte[] DibToPng(ReadOnlySpan<byte> dib)
    {
        // The header-size field alone takes four bytes; PixelOffset reads it before any other
        // check.
        if (dib.Length < 4)
            throw new InvalidDataException("The clipboard bitmap is too short to be a bitmap.");

        byte[] file = new byte[FileHeaderBytes + dib.Length];
        Span<byte> header = file.AsSpan(0, FileHeaderBytes);
        header[0] = (byte)'B';
        header[1] = (byte)'M';
        // Bytes 6 to 9 are the reserved words and stay zero from the array allocation.
        BinaryPrimitives.WriteUInt32LittleEndian(header[2..], (uint)file.Length);
        // The offset counts from the start of the file, so the 14 header bytes are added to the
        // DIB-relative offset.
        BinaryPrimitives.WriteUInt32LittleEndian(header[10..], (uint)(FileHeaderBytes + PixelOffset(dib)));
        dib.CopyTo(file.AsSpan(FileHeaderBytes));

        // OnLoad: the frame is decoded at once, so nothing keeps reading the buffer afterwards.
        BitmapDecoder decoder = new BmpBitmapDecoder(new MemoryStream(file),
            BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
        // Only the first frame is used; a clipboard DIB holds one image.
        return Encode(decoder.Frames[0]);
    }

    /// <summary>
    /// CF_DIB bytes for a PNG.
    /// </summary>
    public static byte[] PngToDib(ReadOnlySpan<byte> png)
    {
        // Copied because the decoder needs a stream; a span cannot back a MemoryStream.
        byte[] input = png.ToArray();
        PngBitmapDecoder decoder = new(new MemoryStream(input),
            BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);

        BmpBitmapEncoder encoder = new();
        encoder.Frames.Add(BitmapFrame.Create(decoder.Frames[0]));
        using MemoryStream stream = new();
        encoder.Save(stream);
        byte[] bmp = stream.ToArray();
        if (bmp.Length <= FileHeaderBytes)
            throw new InvalidDataException("The image could not be converted to a bitmap.");
        // The encoder writes a full BMP file; dropping its 14-byte file header leaves the bare DIB
        // that CF_DIB expects.
        return bmp[FileHeaderBytes..];
    }

    /// <summary>
    /// Offset of the pixel array from the start of the DIB: the info-header size, then either the
    /// bit masks (after a plain info header, when biCompression is BI_BITFIELDS or BI_ALPHABITFIELDS)
    /// and the palette (biClrUsed, else 2 ^ bit count for the indexed depths).
    /// </summary>
    private static int PixelOffset(ReadOnlySpan<byte> dib)
    {
        int headerSize = (int)BinaryPrimitives.ReadUInt32LittleEndian(dib);
        // Below 12 no known header fits, and a size past the buffer would make the later field
        // reads run off the end.
        if (headerSize < 12 || headerSize > dib.Length)
            throw new InvalidDataException("The clipboard bitmap has no usable header.");
        if (headerSize == 12) // BITMAPCOREHEADER: short fields, 3-byte palette entries
        {
            ushort depthCore = BinaryPrimitives.ReadUInt16LittleEndian(dib[10..]);
            // Example: at 4 bits the palette adds 3 * 16 = 48 bytes, giving an offset of 60.
            return headerSize + (depthCore <= 8 ? 3 * (1 << depthCore) : 0);
        }

        ushort depth = BinaryPrimitives.ReadUInt16LittleEndian(dib[14..]);
        uint compression = BinaryPrimitives.ReadUInt32LittleEndian(dib[16..]);
        int colorsUsed = (int)BinaryPrimitives.ReadUInt32LittleEndian(dib[32..]);
        // Only a 40-byte BITMAPINFOHEADER is followed by separate masks; the larger V4/V5 headers
        // hold the masks inside themselves.
        int masks = compression == 3 && headerSize == 40 ? 12 : 0; // BI_BITFIELDS: three masks follow the header
        if (compression == 6 && headerSize == 40)
            masks = 16; // BI_ALPHABITFIELDS: the alpha mask follows as well
        // Example: an 8-bit DIB with a 40-byte header and biClrUsed 0 gives 40 + 256 * 4 = 1064.
        int entries = colorsUsed > 0 ? colorsUsed : depth <= 8 ? 1 << depth : 0;
        return headerSize + masks + entries * 4;
    }

    private static byte[] Encode(BitmapSource frame)
    {
        PngBitmapEncoder encoder = new();
        encoder.Frames.Add(BitmapFrame.Create(frame));
        using MemoryStream stream = new();
        encoder.Save(stream);
        return stream.ToArray();
    }
}
