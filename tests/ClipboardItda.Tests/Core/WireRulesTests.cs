/*
 * Tests the wire formats. CanonicalJson sorts object keys ordinally, drops white space and keeps
 * non-ASCII text unescaped, and ParseObject accepts only one well-formed object. TransportFraming
 * prefixes each message with a big-endian byte length.
 */
using System.Text;
using System.Text.Json.Nodes;
using ClipboardItda.Core.Wire;

namespace ClipboardItda.Tests.Core;

public class WireRulesTests
{
    [Fact]
    public void Serialize_orders_keys_ordinally_without_white_space_and_keeps_text_as_utf8()
    {
        // Keys are added in the order b, a, c, and the nested object in the order z, Y.
        var value = new JsonObject { ["b"] = 1, ["a"] = new JsonObject { ["z"] = true, ["Y"] = null }, ["c"] = new JsonArray(2, "클립") };

        var text = Encoding.UTF8.GetString(CanonicalJson.Serialize(value));

        Assert.Equal("{\"a\":{\"Y\":null,\"z\":true},\"b\":1,\"c\":[2,\"클립\"]}", text);
        // Parsing the canonical text and serializing it again gives the same text back.
        Assert.Equal(text, Encoding.UTF8.GetString(CanonicalJson.Serialize(CanonicalJson.ParseObject(text))));
    }

    /// <summary>
    /// Refused inputs include a top-level array or string, trailing content, a trailing comma,
    /// duplicate keys (even inside a nested object) and truncated input.
    /// </summary>
    [Theory]
    [InlineData("[1,2]")]
    [InlineData("\"text\"")]
    [InlineData("{\"a\":1} {}")]
    [InlineData("{\"a\":1,}")]
    [InlineData("{\"a\":1,\"a\":2}")]
    [InlineData("{\"outer\":{\"a\":1,\"a\":1}}")]
    [InlineData("{\"a\":")]
    public void ParseObject_refuses_anything_but_one_well_formed_object(string text)
    {
        Assert.Throws<WireFormatException>(() => CanonicalJson.ParseObject(text));
    }
}

public class TransportFramingTests
{
    [Theory]
    [InlineData(0)]
    [InlineData(ClipboardItda.Core.Transport.TransportFraming.MaxMessageBytes + 1)]
    public async Task A_length_of_zero_or_past_the_limit_fails_the_read(int length)
    {
        // A 4-byte length followed by only 2 body bytes. The read must fail on the length itself,
        // whatever body follows.
        var frame = new byte[4 + 2];
        System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(frame, length);

        await Assert.ThrowsAsync<InvalidDataException>(() => ClipboardItda.Core.Transport.TransportFraming.ReadAsync(new MemoryStream(frame), default));
    }

    [Fact]
    public async Task A_message_reads_back_as_it_was_written()
    {
        var stream = new MemoryStream();
        await ClipboardItda.Core.Transport.TransportFraming.WriteAsync(stream, new JsonObject { ["kind"] = "device_status", ["version"] = 1 }, default);
        stream.Position = 0;

        // The written frame reads back as the same object.
        Assert.Equal("{\"kind\":\"device_status\",\"version\":1}", (await ClipboardItda.Core.Transport.TransportFraming.ReadAsync(stream, default)).ToJsonString());
        // The 4-byte big-endian prefix equals the number of body bytes after it.
        Assert.Equal(stream.Length - 4, System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(stream.ToArray()));
    }
}
