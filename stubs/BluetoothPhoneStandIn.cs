// Stand-in for the Bluetooth LE central and the phone's Bluetooth side (a device, not rebuilt):
// an IBluetoothCentral whose channel plays the phone in-process. It answers the probe with its own
// challenge and proof, checks the computer's proof, opens and seals envelopes with
// BluetoothSecureCodec, and answers each session message as BluetoothLinkSession expects. Tests
// set its availability, its device id and token, and whether it answers.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using ClipboardItda.Core.Bluetooth;
using ClipboardItda.Core.Bridge;
using ClipboardItda.Core.Wire;

namespace ClipboardItda.Stubs;

public sealed class BluetoothPhoneStandIn : IBluetoothCentral
{
    private readonly object _lock = new();
    private (string Id, string? Text, byte[]? Png)? _clip;

    public BluetoothPhoneStandIn(string phoneDeviceId, string token)
    {
        PhoneDeviceId = phoneDeviceId;
        Token = token;
    }

    public BleCentralAvailability Availability { get; set; } = BleCentralAvailability.Supported;
    public string PhoneDeviceId { get; set; }
    public string Token { get; set; }
    /// <summary>When false the phone takes what is written but queues nothing to read.</summary>
    public bool Answers { get; set; } = true;
    public string Delivery { get; set; } = "write_acknowledged";
    public int Connections { get; private set; }
    public int HellosReceived { get; private set; }
    public int MessagesReceived { get; private set; }
    public List<string> ReceivedTexts { get; } = [];
    public List<byte[]> ReceivedImages { get; } = [];
    public bool HasClip { get { lock (_lock) return _clip is not null; } }

    public void OfferText(string text) { lock (_lock) _clip = (Guid.NewGuid().ToString("D"), text, null); }

    public void OfferImage(byte[] png) { lock (_lock) _clip = (Guid.NewGuid().ToString("D"), null, png); }

    public Task<BleCentralAvailability> AvailabilityAsync(CancellationToken cancellationToken) => Task.FromResult(Availability);

    public Task<IBluetoothGattChannel> ConnectAsync(TimeSpan budget, CancellationToken cancellationToken)
    {
        lock (_lock) Connections++;
        return Task.FromResult<IBluetoothGattChannel>(new Channel(this));
    }

    /// <summary>One connection: the phone's half of the probe and the session.</summary>
    private sealed class Channel(BluetoothPhoneStandIn phone) : IBluetoothGattChannel
    {
        private readonly BluetoothFrameAccumulator _incoming = new();
        private readonly Queue<byte[]> _outgoing = new();
        private readonly BluetoothBlobAssembly _image = new(BluetoothBlob.MaximumBytes);
        private readonly string _connectionId = Guid.NewGuid().ToString("D");
        private readonly string _serverNonce = BluetoothHandshake.RandomNonce();
        private BluetoothSecureCodec? _codec;
        private JsonObject? _begun;
        private long _incomingSequence = 1;
        private long _outgoingSequence = 1;
        private bool _closed;

        public int MaxWriteBytes => BluetoothFraming.SafeWriteBytes;

        public Task WriteAsync(ReadOnlyMemory<byte> value, CancellationToken cancellationToken)
        {
            lock (phone._lock)
            {
                EnsureOpen();
                _incoming.Append(value.Span);
                while (_incoming.TryTake() is { } frame)
                    Handle(frame);
            }

            return Task.CompletedTask;
        }

        public Task<byte[]> ReadAsync(CancellationToken cancellationToken)
        {
            lock (phone._lock)
            {
                EnsureOpen();
                return Task.FromResult(phone.Answers && _outgoing.Count > 0 ? _outgoing.Dequeue() : []);
            }
        }

        public ValueTask DisposeAsync()
        {
            lock (phone._lock) _closed = true;
            return ValueTask.CompletedTask;
        }

        private void EnsureOpen()
        {
            if (_closed)
                throw new BridgeException("BLUETOOTH_NOT_FOUND", "This Bluetooth link has been closed.");
        }

        private void Send(JsonObject message)
        {
            var json = Encoding.UTF8.GetString(CanonicalJson.Serialize(message));
            if (_codec is not null)
                json = _codec.Seal(json, BluetoothSecureCodec.FromPhone, _outgoingSequence++, RandomNumberGenerator.GetBytes(BluetoothSecureCodec.NonceBytes));
            foreach (var piece in BluetoothFraming.Split(BluetoothFraming.Encode(json), MaxWriteBytes))
                _outgoing.Enqueue(piece.ToArray());
        }

        private void Handle(string frame)
        {
            if (_codec is not null)
            {
                Session(CanonicalJson.ParseObject(_codec.Open(frame, BluetoothSecureCodec.ToPhone, _incomingSequence++)));
                return;
            }

            var message = CanonicalJson.ParseObject(frame);
            var probe = Probe();
            switch (Text(message, "kind"))
            {
                case "bt_probe_start":
                    probe["kind"] = "bt_probe_challenge";
                    Send(probe);
                    break;
                case "bt_probe_hello":
                    phone.HellosReceived++;
                    var mac = Text(message, "mac_device_id")!;
                    var clientNonce = Text(message, "client_nonce")!;
                    var proven = BluetoothProbeProtocol.ProofMatches(
                        BluetoothProbeProtocol.Proof(phone.Token, "client", _connectionId, phone.PhoneDeviceId, mac, _serverNonce, clientNonce),
                        Text(message, "proof"));
                    probe["kind"] = "bt_probe_ready";
                    probe["mac_device_id"] = mac;
                    probe["client_nonce"] = clientNonce;
                    probe["proof"] = BluetoothProbeProtocol.Proof(phone.Token, "server", _connectionId, phone.PhoneDeviceId, mac, _serverNonce, clientNonce);
                    Send(probe);
                    // A computer that did not prove the pairing gets no session.
                    if (proven)
                        _codec = new BluetoothSecureCodec(phone.Token, _connectionId, phone.PhoneDeviceId, mac, _serverNonce, clientNonce);
                    break;
            }
        }

        private JsonObject Probe() => new()
        {
            ["version"] = 1,
            ["service_uuid"] = BluetoothProbeProtocol.ServiceUuid.ToString("D"),
            ["connection_id"] = _connectionId,
            ["phone_device_id"] = phone.PhoneDeviceId,
            ["server_nonce"] = _serverNonce,
        };

        private void Session(JsonObject message)
        {
            phone.MessagesReceived++;
            var requestId = Text(message, "request_id");
            switch (Text(message, "kind"))
            {
                case "bt_clipboard_push":
                    var bytes = Convert.FromBase64String(Text(message, "text_b64")!);
                    phone.ReceivedTexts.Add(Encoding.UTF8.GetString(bytes));
                    Send(Message("bt_clipboard_ack", new()
                    {
                        ["message_id"] = Text(message, "message_id"), ["utf8_bytes"] = bytes.Length,
                        ["sha256"] = BluetoothBlob.Sha256Hex(bytes), ["delivery"] = phone.Delivery,
                    }));
                    break;
                case "bt_clipboard_image_begin":
                    _image.Begin(Text(message, "transfer_id")!, Text(message, "mime_type")!, Count(message, "total_bytes"),
                        Count(message, "chunk_bytes"), Count(message, "total_chunks"), Text(message, "sha256")!);
                    _begun = message;
                    break;
                case "bt_clipboard_image_chunk":
                    _image.Chunk(Text(message, "transfer_id")!, Count(message, "chunk_index"), Convert.FromBase64String(Text(message, "data")!));
                    break;
                case "bt_clipboard_image_commit":
                    var begun = _begun!;
                    var image = _image.Commit(Text(message, "transfer_id")!, Text(begun, "mime_type")!, Count(begun, "total_bytes"), Count(begun, "total_chunks"), Text(begun, "sha256")!);
                    phone.ReceivedImages.Add(image.Bytes);
                    Send(Message("bt_clipboard_image_ack", new()
                    {
                        ["transfer_id"] = image.TransferId, ["mime_type"] = image.MimeType, ["total_bytes"] = image.TotalBytes,
                        ["total_chunks"] = image.TotalChunks, ["sha256"] = image.Sha256, ["transfer_elapsed_ms"] = 1,
                        ["receiver_peak_buffer_bytes"] = image.TotalBytes, ["receiver_peak_pss_bytes"] = 0,
                        ["receiver_pss_delta_bytes"] = 0, ["delivery"] = phone.Delivery,
                    }));
                    break;
                case "bt_phone_clipboard_pull":
                    Pull(requestId!);
                    break;
                case "bt_phone_text_ack":
                    Send(Message("bt_phone_text_ack_result", new()
                    {
                        ["request_id"] = requestId, ["message_id"] = Text(message, "message_id"), ["status"] = Release(Text(message, "message_id")),
                    }));
                    break;
                case "bt_phone_image_received_ack":
                    Send(Message("bt_phone_image_ack_result", new()
                    {
                        ["request_id"] = requestId, ["transfer_id"] = Text(message, "transfer_id"),
                        ["sha256"] = Text(message, "sha256"), ["status"] = Release(Text(message, "transfer_id")),
                    }));
                    break;
            }
        }

        private void Pull(string requestId)
        {
            var pulled = new JsonObject { ["request_id"] = requestId };
            if (phone._clip is not { } clip)
            {
                Send(Message("bt_phone_clipboard_empty", pulled));
                return;
            }

            if (clip.Text is { } text)
            {
                pulled["message_id"] = clip.Id;
                pulled["text_b64"] = Convert.ToBase64String(Encoding.UTF8.GetBytes(text));
                Send(Message("bt_phone_text_value", pulled));
                return;
            }

            var png = clip.Png!;
            const int chunkBytes = 512;
            var chunks = BluetoothBlob.ChunkCount(png.Length, chunkBytes);
            var digest = BluetoothBlob.Sha256Hex(png);
            Send(Message("bt_phone_image_value_begin", new()
            {
                ["request_id"] = requestId, ["transfer_id"] = clip.Id, ["mime_type"] = "image/png", ["total_bytes"] = png.Length,
                ["chunk_bytes"] = chunkBytes, ["total_chunks"] = chunks, ["sha256"] = digest,
            }));
            for (var index = 0; index < chunks; index++)
            {
                Send(Message("bt_phone_image_value_chunk", new()
                {
                    ["request_id"] = requestId, ["transfer_id"] = clip.Id, ["chunk_index"] = index,
                    ["data"] = Convert.ToBase64String(png.AsSpan(index * chunkBytes, Math.Min(chunkBytes, png.Length - index * chunkBytes))),
                }));
            }

            Send(Message("bt_phone_image_value_commit", new()
            {
                ["request_id"] = requestId, ["transfer_id"] = clip.Id, ["mime_type"] = "image/png", ["total_bytes"] = png.Length,
                ["total_chunks"] = chunks, ["sha256"] = digest, ["sender_peak_buffer_bytes"] = png.Length,
                ["sender_peak_pss_bytes"] = 0, ["sender_pss_delta_bytes"] = 0,
            }));
        }

        private string Release(string? id)
        {
            if (phone._clip?.Id != id)
                return "not_found";
            phone._clip = null;
            return "acknowledged";
        }

        private static JsonObject Message(string kind, JsonObject fields)
        {
            fields["version"] = 1;
            fields["kind"] = kind;
            return fields;
        }

        private static string? Text(JsonObject value, string name) => value[name] is JsonValue scalar && scalar.TryGetValue<string>(out var text) ? text : null;

        private static int Count(JsonObject value, string name) => value[name]!.GetValue<int>();
    }
}
