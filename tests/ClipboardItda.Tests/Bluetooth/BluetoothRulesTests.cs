using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using ClipboardItda.Core.Bluetooth;
using ClipboardItda.Core.Wire;

namespace ClipboardItda.Tests.Bluetooth;

public class BluetoothRulesTests
{
    private static readonly string Token = BluetoothHandshake.RandomNonce();
    private static readonly string Mac = Guid.NewGuid().ToString("D");
    private static readonly BluetoothProbeChallenge Challenge = new(Guid.NewGuid().ToString("D"), Guid.NewGuid().ToString("D"), BluetoothHandshake.RandomNonce());

    [Fact]
    public void Frames_split_into_pieces_come_back_whole_across_piece_boundaries()
    {
        var first = BluetoothFraming.Encode("{\"a\":\"" + new string('x', 400) + "\"}");
        var second = BluetoothFraming.Encode("{\"b\":1}");
        var stream = first.Concat(second).ToArray();
        var accumulator = new BluetoothFrameAccumulator();
        var frames = new List<string>();

        foreach (var piece in BluetoothFraming.Split(stream, 7))
        {
            accumulator.Append(piece.Span);
            while (accumulator.TryTake() is { } frame)
                frames.Add(frame);
        }

        Assert.Equal(["{\"a\":\"" + new string('x', 400) + "\"}", "{\"b\":1}"], frames);
        Assert.True(accumulator.IsEmpty);
        Assert.Equal(3, BluetoothFraming.Split(new byte[401], 180).Count);
        var bad = new BluetoothFrameAccumulator();
        bad.Append([0, 0, 0, 0]);
        Assert.Throws<BluetoothFrameException>(() => bad.TryTake());
    }

    [Fact]
    public void The_codec_opens_a_frame_only_at_its_own_sequence_and_direction()
    {
        var nonce = BluetoothHandshake.RandomNonce();
        var codec = new BluetoothSecureCodec(Token, Challenge.ConnectionId, Challenge.PhoneDeviceId, Mac, Challenge.ServerNonce, nonce);
        var sealed_ = codec.Seal("{\"kind\":\"x\"}", BluetoothSecureCodec.ToPhone, 3, RandomNumberGenerator.GetBytes(12));

        Assert.Equal("{\"kind\":\"x\"}", codec.Open(sealed_, BluetoothSecureCodec.ToPhone, 3));
        Assert.Throws<BluetoothFrameException>(() => codec.Open(sealed_, BluetoothSecureCodec.ToPhone, 4));
        Assert.Throws<BluetoothFrameException>(() => codec.Open(sealed_, BluetoothSecureCodec.FromPhone, 3));
        var other = new BluetoothSecureCodec(BluetoothHandshake.RandomNonce(), Challenge.ConnectionId, Challenge.PhoneDeviceId, Mac, Challenge.ServerNonce, nonce);
        Assert.Throws<BluetoothFrameException>(() => other.Open(sealed_, BluetoothSecureCodec.ToPhone, 3));
    }

    [Fact]
    public void The_handshake_refuses_an_extra_field_and_a_wrong_proof()
    {
        var challenge = new JsonObject
        {
            ["version"] = 1, ["kind"] = "bt_probe_challenge", ["service_uuid"] = BluetoothProbeProtocol.ServiceUuid.ToString("D"),
            ["connection_id"] = Challenge.ConnectionId, ["phone_device_id"] = Challenge.PhoneDeviceId, ["server_nonce"] = Challenge.ServerNonce,
        };
        Assert.Equal(Challenge, BluetoothHandshake.ParseChallenge(challenge.ToJsonString()));
        challenge["extra"] = 1;
        Assert.Throws<BluetoothFrameException>(() => BluetoothHandshake.ParseChallenge(challenge.ToJsonString()));

        var nonce = BluetoothHandshake.RandomNonce();
        var ready = CanonicalJson.ParseObject(BluetoothHandshake.ClientHello(Challenge, Challenge.PhoneDeviceId, Mac, nonce, Token));
        ready["kind"] = "bt_probe_ready";
        ready["proof"] = BluetoothProbeProtocol.Proof(Token, "server", Challenge.ConnectionId, Challenge.PhoneDeviceId, Mac, Challenge.ServerNonce, nonce);
        BluetoothHandshake.ValidateReady(ready.ToJsonString(), Challenge, Mac, nonce, Token);
        ready["proof"] = BluetoothProbeProtocol.Proof(Token, "client", Challenge.ConnectionId, Challenge.PhoneDeviceId, Mac, Challenge.ServerNonce, nonce);
        Assert.Throws<BluetoothAuthenticationException>(() => BluetoothHandshake.ValidateReady(ready.ToJsonString(), Challenge, Mac, nonce, Token));
    }

    [Fact]
    public void Blob_assembly_refuses_an_out_of_order_slice_and_a_wrong_digest()
    {
        var bytes = RandomNumberGenerator.GetBytes(600);
        var id = Guid.NewGuid().ToString("D");
        var assembly = new BluetoothBlobAssembly(BluetoothBlob.MaximumBytes);
        assembly.Begin(id, "image/png", 600, 256, 3, BluetoothBlob.Sha256Hex(bytes));

        Assert.Throws<BluetoothFrameException>(() => assembly.Chunk(id, 1, bytes.AsSpan(256, 256)));
        assembly.Chunk(id, 0, bytes.AsSpan(0, 256));
        assembly.Chunk(id, 1, bytes.AsSpan(256, 256));
        assembly.Chunk(id, 2, bytes.AsSpan(512));
        Assert.Equal(bytes, assembly.Commit(id, "image/png", 600, 3, BluetoothBlob.Sha256Hex(bytes)).Bytes);

        var wrong = new string('0', 64);
        assembly.Begin(id, "image/png", 600, 256, 3, wrong);
        assembly.Chunk(id, 0, bytes.AsSpan(0, 256));
        assembly.Chunk(id, 1, bytes.AsSpan(256, 256));
        assembly.Chunk(id, 2, bytes.AsSpan(512));
        Assert.Throws<BluetoothFrameException>(() => assembly.Commit(id, "image/png", 600, 3, wrong));
    }

    [Fact]
    public void A_text_ack_for_another_message_or_length_is_refused()
    {
        var nonce = BluetoothHandshake.RandomNonce();
        var phone = new BluetoothSecureCodec(Token, Challenge.ConnectionId, Challenge.PhoneDeviceId, Mac, Challenge.ServerNonce, nonce);
        var messageId = Guid.NewGuid().ToString("D");
        string Ack(long sequence, string id, int bytes) => phone.Seal(Encoding.UTF8.GetString(CanonicalJson.Serialize(new JsonObject
        {
            ["version"] = 1, ["kind"] = "bt_clipboard_ack", ["message_id"] = id, ["utf8_bytes"] = bytes,
            ["sha256"] = BluetoothBlob.Sha256Hex("hello"u8), ["delivery"] = "write_acknowledged",
        })), BluetoothSecureCodec.FromPhone, sequence, RandomNumberGenerator.GetBytes(12));

        var session = new BluetoothLinkSession(Token, Challenge, Mac, nonce);
        Assert.Throws<BluetoothFrameException>(() => session.AcceptClipboardAck(Ack(1, Guid.NewGuid().ToString("D"), 5), messageId, "hello"));
        Assert.Throws<BluetoothFrameException>(() => session.AcceptClipboardAck(Ack(2, messageId, 6), messageId, "hello"));
        Assert.Equal("write_acknowledged", session.AcceptClipboardAck(Ack(3, messageId, 5), messageId, "hello").Delivery);
    }
}
