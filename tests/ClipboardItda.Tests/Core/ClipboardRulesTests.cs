/*
 * Tests ClipboardText and ClipboardImage limits and refusals. Png builds a minimal image buffer
 * whose size fields and length the tests control. The text cases count encoded UTF-8 bytes rather
 * than characters. The image cases check pixel area, size in bytes, header bytes and how stored
 * digests are compared. LanRouteTests reuses Png to send images through the phone.
 */
using System.Buffers.Binary;
using ClipboardItda.Core.Bridge;

namespace ClipboardItda.Tests.Core;

public class ClipboardRulesTests
{
    /// <summary>The smallest byte string ClipboardImage accepts as a PNG of the given size.</summary>
    public static byte[] Png(uint width = 1, uint height = 1, int padding = 0)
    {
        // The buffer is 8 leading bytes, then a 25-byte IHDR chunk (4 length, 4 type, 13 data, 4
        // check bytes), then the padding, then a 12-byte trailing chunk. With the defaults that
        // gives 45 bytes.
        var png = new byte[8 + 25 + padding + 12];
        new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A }.CopyTo(png, 0);
        // The IHDR length field is always 13, whatever the width and height.
        BinaryPrimitives.WriteUInt32BigEndian(png.AsSpan(8), 13);
        "IHDR"u8.CopyTo(png.AsSpan(12));
        BinaryPrimitives.WriteUInt32BigEndian(png.AsSpan(16), width);
        BinaryPrimitives.WriteUInt32BigEndian(png.AsSpan(20), height);
        // Padding fills offsets 33 onward, between the header chunk and the trailer. It is random,
        // so every call yields different bytes and a different digest. With padding 0 the span is
        // empty. The check bytes at offsets 29 to 32 stay zero, yet these cases still expect
        // acceptance.
        Random.Shared.NextBytes(png.AsSpan(33, padding));
        new byte[] { 0, 0, 0, 0, (byte)'I', (byte)'E', (byte)'N', (byte)'D', 0xAE, 0x42, 0x60, 0x82 }.CopyTo(png, png.Length - 12);
        return png;
    }

    [Fact]
    public void ClipboardText_counts_utf8_bytes_against_the_limit()
    {
        // The limit is 4096 UTF-8 bytes. 'a' takes one byte, so 4096 passes and 4097 fails.
        Assert.Equal(ClipboardTextProblem.None, ClipboardText.Check(new string('a', 4096)));
        Assert.Equal(ClipboardTextProblem.TooLarge, ClipboardText.Check(new string('a', 4097)));
        // '가' takes three UTF-8 bytes: 1365 × 3 = 4095 fits and 1366 × 3 = 4098 does not.
        Assert.Equal(ClipboardTextProblem.None, ClipboardText.Check(new string('가', 1365)));
        Assert.Equal(ClipboardTextProblem.TooLarge, ClipboardText.Check(new string('가', 1366)));
        // Text that is only white space counts as Empty, not as valid text.
        Assert.Equal(ClipboardTextProblem.Empty, ClipboardText.Check(" \n"));
        Assert.Equal(ClipboardTextProblem.ContainsNul, ClipboardText.Check("a\0b"));
        Assert.Equal("CLIPBOARD_TOO_LARGE", ClipboardText.ErrorCode(ClipboardTextProblem.TooLarge));
        Assert.Null(ClipboardText.ErrorCode(ClipboardTextProblem.None));
        // "가나" is 6 bytes, leaving 4096 − 6 = 4090.
        Assert.Equal(4096 - 6, ClipboardText.RemainingBytes("가나"));
    }

    [Fact]
    public void ClipboardImage_accepts_a_png_within_limits_and_names_each_refusal()
    {
        // 16384 × 1220 = 19,988,480 pixels is accepted, while 16384 × 1221 = 20,004,864 is
        // refused. So the pixel limit lies between the two.
        Assert.Equal(new ClipboardImage.Size(16384, 1220), ClipboardImage.Validate(Png(16384, 1220)));
        Assert.Equal("CLIPBOARD_IMAGE_INVALID", Assert.Throws<BridgeException>(() => ClipboardImage.Validate(Png(16384, 1221))).Code);
        Assert.Equal("CLIPBOARD_IMAGE_INVALID", Assert.Throws<BridgeException>(() => ClipboardImage.Validate(Png(0, 1))).Code);
        // An empty array is refused with the size code, not the invalid code.
        Assert.Equal("CLIPBOARD_IMAGE_TOO_LARGE", Assert.Throws<BridgeException>(() => ClipboardImage.Validate([])).Code);
        // Padding of MaxBytes alone pushes the total 45 bytes past MaxBytes.
        Assert.Equal("CLIPBOARD_IMAGE_TOO_LARGE", Assert.Throws<BridgeException>(() => ClipboardImage.Validate(Png(padding: ClipboardImage.MaxBytes))).Code);
        var notPng = Png();
        // Changing one header byte is enough for IsValid to reject the buffer.
        notPng[1] = 0;
        Assert.False(ClipboardImage.IsValid(notPng));
        var png = Png(padding: 10);
        Assert.True(ClipboardImage.MatchesDigest(png, ClipboardImage.Sha256Hex(png)));
        // The uppercase digest no longer matches, so MatchesDigest compares exactly against
        // Sha256Hex's own letter case.
        Assert.False(ClipboardImage.MatchesDigest(png, ClipboardImage.Sha256Hex(png).ToUpperInvariant()));
    }
}
