using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;

namespace ClipboardItda.Core.Bridge;

/// PNG 바이트열 검증 (D-005c).
///
/// 서명·끝 조각·IHDR·크기를 검증한다. 본문은 고치지 않는다.
public static class ClipboardImage
{
    /// 본문 바이트 상한.
    public const int MaxBytes = 8 * 1024 * 1024;

    /// Result 프레임 전체 크기 상한.
    public const int MaxInputBytes = 16 * 1024 * 1024;

    /// 픽셀 수 상한.
    public const int MaxPixels = 20_000_000;

    /// 한 변의 상한.
    public const int MaxDimension = 16_384;

    /// 받아들이는 이미지 형식.
    public const string MimeType = "image/png";

    private static ReadOnlySpan<byte> Signature => [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A];

    /// 길이가 0인 IEND 조각.
    private static ReadOnlySpan<byte> EndChunk =>
        [0, 0, 0, 0, (byte)'I', (byte)'E', (byte)'N', (byte)'D', 0xAE, 0x42, 0x60, 0x82];

    /// PNG 여부와 머리말을 본다. 어느 하나라도 어긋나면 거부한다.
    public static Size Validate(ReadOnlySpan<byte> png)
    {
        // An empty span fails here too and gets the same "too large" code, so no further check
        // ever sees zero bytes.
        if (png.Length == 0 || png.Length > MaxBytes)
            throw new BridgeException("CLIPBOARD_IMAGE_TOO_LARGE", "이미지가 너무 큽니다.");

        // The length test must stay first so both slices are in range; the shortest input that
        // reaches the header check is 8 + 12 = 20 bytes.
        if (png.Length < Signature.Length + EndChunk.Length
            || !png[..Signature.Length].SequenceEqual(Signature)
            || !png[^EndChunk.Length..].SequenceEqual(EndChunk))
            throw new BridgeException("CLIPBOARD_IMAGE_INVALID", "PNG 형식이 아닙니다.");

        return ReadHeader(png);
    }

    /// <summary>
    /// Only BridgeException becomes false; any other exception type still propagates.
    /// </summary>
    public static bool IsValid(ReadOnlySpan<byte> png)
    {
        try
        {
            Validate(png);
            return true;
        }
        catch (BridgeException)
        {
            return false;
        }
    }

    /// IHDR 길이(13)·이름·크기 상한을 검사한다. 디코딩 폭탄을 받지 않는다.
    private static Size ReadHeader(ReadOnlySpan<byte> png)
    {
        // 29 bytes is the minimum: 8 signature, 4 chunk length, 4 chunk name, 13 IHDR data. Width
        // and height then sit at offsets 16 and 20.
        if (png.Length < 8 + 4 + 4 + 13
            || BinaryPrimitives.ReadUInt32BigEndian(png[8..]) != 13
            || !png.Slice(12, 4).SequenceEqual("IHDR"u8))
            throw new BridgeException("CLIPBOARD_IMAGE_INVALID", "PNG 머리말이 없습니다.");

        var width = BinaryPrimitives.ReadUInt32BigEndian(png[16..]);
        var height = BinaryPrimitives.ReadUInt32BigEndian(png[20..]);

        // Dividing avoids overflowing the product; height is already nonzero. E.g. 16384 x 1220 =
        // 19,988,480 passes, but with height 1221 the bound is 16380, so width 16384 fails.
        if (width == 0 || height == 0 || width > MaxDimension || height > MaxDimension
            || width > MaxPixels / height)
            throw new BridgeException("CLIPBOARD_IMAGE_INVALID", "이미지 크기가 한도를 넘습니다.");

        // Both values are at most 16384 here, so the casts keep them exact.
        return new Size((int)width, (int)height);
    }

    /// 바이트열의 SHA-256을 소문자 16진수로 낸다. 같은 바이트면 양쪽이 같은 값을 낸다.
    public static string Sha256Hex(ReadOnlySpan<byte> bytes)
    {
        Span<byte> digest = stackalloc byte[SHA256.HashSizeInBytes];
        SHA256.HashData(bytes, digest);
        return Convert.ToHexStringLower(digest);
    }

    /// 선언된 값과 실제 바이트를 상수 시간으로 대조한다.
    public static bool MatchesDigest(ReadOnlySpan<byte> bytes, string? declared)
    {
        if (declared is null) return false;

        // The declared value must be 64 lowercase hex characters; uppercase or a different length
        // never matches.
        return CryptographicOperations.FixedTimeEquals(
            Encoding.ASCII.GetBytes(Sha256Hex(bytes)),
            Encoding.ASCII.GetBytes(declared));
    }

    public readonly record struct Size(int Width, int Height);
}
