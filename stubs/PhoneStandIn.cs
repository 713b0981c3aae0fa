// Stand-in for the phone app on the LAN route (a device, not rebuilt): a TLS server with a
// self-signed certificate that answers the requests PairingEngine and ClipboardBridge send, from
// its own state, and advertises itself over mDNS. Its operator (a test, or Program.cs's console)
// approves pairing and offers clips and files.
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json.Nodes;
using ClipboardItda.Core.Discovery;
using ClipboardItda.Core.Pairing;
using ClipboardItda.Core.Security;
using ClipboardItda.Core.Transport;
using Makaretu.Dns;

namespace ClipboardItda.Stubs;

public sealed class PhoneStandIn : IAsyncDisposable
{
    private static readonly TimeSpan RequestWindow = TimeSpan.FromMinutes(5);
    private readonly object _lock = new();
    private readonly X509Certificate2 _certificate;
    private readonly string _sessionId = Guid.NewGuid().ToString("D");
    private readonly string _requestId = Guid.NewGuid().ToString("D");
    private readonly string _phoneNonce = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32));
    private readonly DateTimeOffset _opened = DateTimeOffset.UtcNow;
    private readonly HashSet<string> _offeredClips = new(StringComparer.Ordinal);
    private TcpListener? _listener;
    private MulticastService? _mdns;
    private CancellationTokenSource? _stop;
    private Join? _join;
    private (string Id, string? Text, byte[]? Png)? _clip;

    public PhoneStandIn(string deviceName = "Galaxy Stand-in")
    {
        DeviceName = deviceName;
        _certificate = SelfSigned(deviceName);
        Fingerprint = CertificateFingerprint.Compute(_certificate.RawData);
        ConnectionNumber = RandomNumberGenerator.GetInt32(0, 100_000_000).ToString("D8");
    }

    /// <summary>A self-signed certificate with its private key, usable by a TLS server on any platform.</summary>
    public static X509Certificate2 SelfSigned(string name)
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var request = new CertificateRequest("CN=" + name, key, HashAlgorithmName.SHA256);
        using var made = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
        return X509CertificateLoader.LoadPkcs12(made.Export(X509ContentType.Pfx), null);
    }

    public string DeviceId { get; } = Guid.NewGuid().ToString("D");
    public string DeviceName { get; }
    public string Fingerprint { get; }
    public string ConnectionNumber { get; }
    public string Host { get; private set; } = "";
    public int Port { get; private set; }
    public TransportEndpoint Endpoint => new(Host, Port, Fingerprint);

    /// <summary>The token granted to the computer, once credentials were handed over.</summary>
    public string? Token { get; private set; }
    /// <summary>Computers whose persist acknowledgement arrived.</summary>
    public int PairedComputers { get; private set; }
    public bool PhoneApproved { get; private set; }
    /// <summary>The code the phone shows beside the computer's, once a computer joined.</summary>
    public string? Comparison { get { lock (_lock) return _join is null ? null : PairingTranscript.Comparison(_join.BindingId); } }
    public int Requests { get; private set; }
    public string PlanTier { get; set; } = "free";
    public int PlanComputerLimit { get; set; } = 1;
    /// <summary>Damages the bytes of every image the phone hands over after its digest was taken.</summary>
    public bool TamperImages { get; set; }
    public string? RecordedBleCentral { get; private set; }
    public List<string> ReceivedTexts { get; } = [];
    public List<byte[]> ReceivedImages { get; } = [];
    public Dictionary<string, byte[]> SavedFiles { get; } = new(StringComparer.Ordinal);
    public List<(string Id, string Name, byte[] Bytes)> OfferedFiles { get; } = [];
    public bool HasClip { get { lock (_lock) return _clip is not null; } }
    /// <summary>Raised with each request's kind once it is read, before it is answered: its operator may stop the phone there.</summary>
    public event Action<string>? RequestRead;

    /// <summary>The phone's operator approves the pairing on the phone.</summary>
    public void Approve() { lock (_lock) PhoneApproved = true; }

    public void OfferText(string text) => Offer(text, null);

    public void OfferImage(byte[] png) => Offer(null, png);

    public string OfferFile(string name, byte[] bytes)
    {
        var id = Guid.NewGuid().ToString("D");
        lock (_lock) OfferedFiles.Add((id, name, bytes));
        return id;
    }

    private void Offer(string? text, byte[]? png)
    {
        var id = Guid.NewGuid().ToString("D");
        lock (_lock)
        {
            _clip = (id, text, png);
            _offeredClips.Add(id);
        }
    }

    /// <summary>Listens on <paramref name="host"/> (port 0 takes any) and advertises there.</summary>
    public void Start(string host, int port = 0)
    {
        Host = host;
        _stop = new CancellationTokenSource();
        _listener = new TcpListener(IPAddress.Parse(host), port);
        _listener.Start();
        Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
        _ = AcceptAsync(_listener, _stop.Token);
        _mdns = new MulticastService();
        _mdns.QueryReceived += (_, args) => Advertise(args.Message);
        _mdns.Start();
    }

    /// <summary>Stops listening and advertising; the phone's state stays for a later Start.</summary>
    public void Stop()
    {
        _stop?.Cancel();
        _listener?.Stop();
        _mdns?.Stop();
        _mdns?.Dispose();
        _mdns = null;
    }

    public ValueTask DisposeAsync()
    {
        Stop();
        return ValueTask.CompletedTask;
    }

    private void Advertise(Message query)
    {
        var target = new DomainName($"phone-{DeviceId[..8]}.local");
        var response = query.CreateResponse();
        foreach (var question in query.Questions)
        {
            var (service, txt) = question.Name.ToString().TrimEnd('.') switch
            {
                "_mgpair._tcp.local" => (PairingDiscoveryAdvertisement.ServiceType, new List<string> { "device_id=" + DeviceId, "protocol=3", "fingerprint=" + Fingerprint }),
                "_mgclip._tcp.local" => (DiscoveryAdvertisement.ServiceType, new List<string> { "device_id=" + DeviceId, "protocol=1" }),
                _ => (null, null),
            };
            if (service is null || txt is null)
                continue;
            var instance = new DomainName(DiscoveryAdvertisement.InstanceName(DeviceId) + "." + service + "local");
            response.Answers.Add(new PTRRecord { Name = new DomainName(service + "local"), DomainName = instance });
            response.AdditionalRecords.Add(new SRVRecord { Name = instance, Target = target, Port = (ushort)Port });
            response.AdditionalRecords.Add(new TXTRecord { Name = instance, Strings = txt });
            response.AdditionalRecords.Add(new ARecord { Name = target, Address = IPAddress.Parse(Host) });
        }

        if (response.Answers.Count > 0)
            _mdns?.SendAnswer(response);
    }

    private async Task AcceptAsync(TcpListener listener, CancellationToken stop)
    {
        while (!stop.IsCancellationRequested)
        {
            TcpClient client;
            try { client = await listener.AcceptTcpClientAsync(stop); }
            catch (Exception) { return; }
            _ = ServeAsync(client);
        }
    }

    private async Task ServeAsync(TcpClient client)
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        try
        {
            using (client)
            await using (var tls = new SslStream(client.GetStream()))
            {
                await tls.AuthenticateAsServerAsync(new SslServerAuthenticationOptions { ServerCertificate = _certificate }, timeout.Token);
                var request = await TransportFraming.ReadAsync(tls, timeout.Token);
                lock (_lock) Requests++;
                RequestRead?.Invoke(Text(request, "kind") ?? "");
                await AnswerAsync(tls, request, timeout.Token);
            }
        }
        catch (Exception)
        {
            // A computer that hung up or failed the pin ends only its own connection.
        }
    }

    private async Task AnswerAsync(Stream stream, JsonObject request, CancellationToken token)
    {
        var kind = Text(request, "kind") ?? "";
        if (PairingKind.All.Contains(kind))
        {
            JsonObject reply;
            lock (_lock) reply = Pairing(kind, request);
            await TransportFraming.WriteAsync(stream, reply, token);
            return;
        }

        var requestId = Text(request, "request_id");
        if (Token is null || !CertificateFingerprint.Matches(Token, Text(request, "token")))
        {
            await TransportFraming.WriteAsync(stream, new JsonObject { ["status"] = "unauthorized" }, token);
            return;
        }

        switch (kind)
        {
            case "manual_image":
                var length = Number(request, "binary_bytes") ?? -1;
                if (length is < 1 or > 8 * 1024 * 1024)
                    goto default;
                var body = new byte[length];
                await TransportFraming.ReadExactlyAsync(stream, body, token);
                if (Convert.ToHexStringLower(SHA256.HashData(body)) != Text(request, "sha256"))
                    goto default;
                lock (_lock) ReceivedImages.Add(body);
                await TransportFraming.WriteAsync(stream, new JsonObject { ["status"] = "clipboard_write_returned", ["id"] = Text(request, "id"), ["kind"] = "manual_image", ["bytes"] = length }, token);
                return;
            case "phone_clipboard_pull":
                (string Id, string? Text, byte[]? Png)? clip;
                lock (_lock) clip = _clip;
                if (clip is { Png: { } png })
                {
                    var sent = TamperImages ? [.. png.Select(value => (byte)~value)] : png;
                    await TransportFraming.WriteAsync(stream, new JsonObject
                    {
                        ["status"] = "phone_image_available", ["request_id"] = requestId, ["id"] = clip.Value.Id, ["mime_type"] = "image/png",
                        ["binary_bytes"] = png.Length, ["sha256"] = Convert.ToHexStringLower(SHA256.HashData(png)), ["remaining_ms"] = 60_000,
                    }, token);
                    await stream.WriteAsync(sent, token);
                    return;
                }

                await TransportFraming.WriteAsync(stream, clip is null ? Status("phone_clipboard_empty", requestId) : TextClip(clip.Value.Id, clip.Value.Text!, requestId), token);
                return;
            case "file_get":
                var offer = FindOffer(Text(request, "id"));
                if (offer is null)
                {
                    await TransportFraming.WriteAsync(stream, FileStatus("file_not_found", request), token);
                    return;
                }

                var stream_ = FileStatus("file_stream", request);
                stream_["file_bytes"] = offer.Value.Bytes.Length;
                stream_["sha256"] = Convert.ToHexStringLower(SHA256.HashData(offer.Value.Bytes));
                await TransportFraming.WriteAsync(stream, stream_, token);
                await stream.WriteAsync(offer.Value.Bytes, token);
                return;
            case "file_put":
                var size = Number(request, "bytes") ?? -1;
                if (size is < 1 or > 64 * 1024 * 1024 || Text(request, "name") is not { } name)
                    goto default;
                await TransportFraming.WriteAsync(stream, FileStatus("file_ready", request), token);
                var file = new byte[size];
                await TransportFraming.ReadExactlyAsync(stream, file, token);
                var saved = FileStatus("file_corrupt", request);
                if (Convert.ToHexStringLower(SHA256.HashData(file)) == Text(request, "sha256"))
                {
                    lock (_lock)
                    {
                        var savedName = name;
                        for (var copy = 2; SavedFiles.ContainsKey(savedName); copy++)
                            savedName = $"{Path.GetFileNameWithoutExtension(name)} ({copy}){Path.GetExtension(name)}";
                        SavedFiles[savedName] = file;
                        saved = FileStatus("file_saved", request);
                        saved["name"] = savedName;
                    }
                }

                await TransportFraming.WriteAsync(stream, saved, token);
                return;
            default:
                JsonObject reply;
                lock (_lock) reply = Answer(kind, request, requestId);
                await TransportFraming.WriteAsync(stream, reply, token);
                return;
        }
    }

    /// <summary>The requests answered by one reply alone. Called under the lock.</summary>
    private JsonObject Answer(string kind, JsonObject request, string? requestId)
    {
        switch (kind)
        {
            case "device_status":
                var version = Number(request, "version");
                var status = Status("device_ready", requestId);
                status["device_id"] = DeviceId;
                status["device_name"] = DeviceName;
                status["persistent_pairing"] = true;
                if (version >= 2)
                    status["capability_report_version"] = 1;
                if (version >= 3)
                {
                    status["plan_tier"] = PlanTier;
                    status["plan_computer_limit"] = PlanComputerLimit;
                    status["plan_approved_computers"] = PairedComputers;
                }

                if (version >= 4)
                    status["file_transfer_version"] = 1;
                return version is >= 1 and <= 4 ? status : new JsonObject { ["status"] = "invalid_request" };
            case "manual_text" when Text(request, "text") is { Length: > 0 } text && DiscoveryAdvertisement.IsCanonicalUuid(Text(request, "id")):
                ReceivedTexts.Add(text);
                return new JsonObject { ["status"] = "clipboard_write_returned", ["id"] = Text(request, "id") };
            case "phone_text_pull":
                return _clip is { Text: { } waiting } ? TextClip(_clip.Value.Id, waiting, requestId) : Status("phone_text_empty", requestId);
            case "phone_text_ack" or "phone_image_ack":
                var family = kind[..^4];
                var id = Text(request, "id");
                var answer = Status(_clip?.Id == id ? family + "_acknowledged" : id is not null && _offeredClips.Contains(id) ? family + "_superseded" : family + "_not_found", requestId);
                answer["id"] = id;
                if (_clip?.Id == id)
                    _clip = null;
                return answer;
            case "computer_capabilities" when Text(request, "ble_central") is { } central:
                RecordedBleCentral = central;
                return Status("capabilities_recorded", requestId);
            case "file_offers":
                var files = new JsonArray();
                foreach (var (fileId, name, bytes) in OfferedFiles)
                    files.Add(new JsonObject { ["id"] = fileId, ["name"] = name, ["bytes"] = bytes.Length, ["mime"] = "application/octet-stream" });
                var offers = Status("file_offers", requestId);
                offers["files"] = files;
                return offers;
            case "file_ack" or "file_decline":
                var offered = FindOffer(Text(request, "id"));
                if (offered is not null)
                    OfferedFiles.Remove(offered.Value);
                return FileStatus(offered is null ? "file_not_found" : kind == "file_ack" ? "file_acknowledged" : "file_declined", request);
            default:
                return new JsonObject { ["status"] = "invalid_request" };
        }
    }

    /// <summary>The pairing steps, version 3, each reply echoing the operation id. Called under the lock.</summary>
    private JsonObject Pairing(string kind, JsonObject request)
    {
        var reply = new JsonObject { ["version"] = 3, ["operation_id"] = Text(request, "operation_id") };
        if (kind == PairingKind.Info)
        {
            reply["status"] = "ok";
            reply["connection_number"] = ConnectionNumber;
            reply["session_id"] = _sessionId;
            reply["request_id"] = _requestId;
            reply["generation"] = 1;
            reply["phone_nonce"] = _phoneNonce;
            return reply;
        }

        var sameIdentity = Text(request, "session_id") == _sessionId && Text(request, "request_id") == _requestId
            && Number(request, "generation") == 1 && Text(request, "phone_nonce") == _phoneNonce;
        if (kind == PairingKind.Join)
        {
            if (!sameIdentity)
                return Pairing(reply, "pairing_closed");
            if (Text(request, "connection_number") != ConnectionNumber)
                return Pairing(reply, "number_mismatch");
            var clientNonce = Text(request, "client_nonce") ?? "";
            var clientId = Text(request, "client_device_id") ?? "";
            var clientName = Text(request, "client_name") ?? "";
            try
            {
                var binding = PairingTranscript.Binding(_sessionId, _requestId, 1, _phoneNonce, clientNonce, Fingerprint, DeviceId, DeviceName, clientId, clientName);
                _join = new Join(binding, clientNonce, false, null, Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32)));
            }
            catch (PairingProtocolException)
            {
                return Pairing(reply, "invalid_request");
            }

            return Bound(reply);
        }

        if (_join is null || !sameIdentity || Text(request, "binding_id") != _join.BindingId || Text(request, "client_nonce") != _join.ClientNonce)
            return Pairing(reply, "pairing_closed");
        switch (kind)
        {
            case PairingKind.Approve:
                _join = _join with { MacApproved = true };
                return Bound(reply);
            case PairingKind.Credentials when !(PhoneApproved && _join.MacApproved):
                return Pairing(reply, "pairing_pending");
            case PairingKind.Credentials:
                _join = _join with { GrantId = _join.GrantId ?? Guid.NewGuid().ToString("D") };
                Token = _join.Token;
                Bound(reply);
                reply["grant_id"] = _join.GrantId;
                reply["credential_generation"] = 1;
                reply["token"] = _join.Token;
                return reply;
            case PairingKind.PersistAck:
                if (Text(request, "grant_id") != _join.GrantId || Text(request, "token") != _join.Token || Number(request, "credential_generation") != 1)
                    return Pairing(reply, "invalid_grant");
                PairedComputers = 1;
                return Pairing(reply, "ok");
            default:
                return Bound(reply);
        }
    }

    private JsonObject Bound(JsonObject reply)
    {
        var remaining = (long)Math.Max(1, (_opened + RequestWindow - DateTimeOffset.UtcNow).TotalMilliseconds);
        reply["status"] = "ok";
        reply["binding_id"] = _join!.BindingId;
        reply["comparison"] = PairingTranscript.Comparison(_join.BindingId);
        reply["phone_device_id"] = DeviceId;
        reply["phone_name"] = DeviceName;
        reply["phone_approved"] = PhoneApproved;
        reply["mac_approved"] = _join.MacApproved;
        reply["request_remaining_ms"] = remaining;
        reply["session_remaining_ms"] = remaining;
        return reply;
    }

    private static JsonObject Pairing(JsonObject reply, string status)
    {
        reply["status"] = status;
        return reply;
    }

    private (string Id, string Name, byte[] Bytes)? FindOffer(string? id)
    {
        lock (_lock)
            return OfferedFiles.Where(offer => offer.Id == id).Select(offer => ((string, string, byte[])?)offer).FirstOrDefault();
    }

    private static JsonObject TextClip(string id, string text, string? requestId)
    {
        var reply = Status("phone_text_available", requestId);
        reply["id"] = id;
        reply["text"] = text;
        reply["bytes"] = System.Text.Encoding.UTF8.GetByteCount(text);
        reply["remaining_ms"] = 60_000;
        return reply;
    }

    private static JsonObject Status(string status, string? requestId) => new() { ["status"] = status, ["request_id"] = requestId };

    private static JsonObject FileStatus(string status, JsonObject request)
    {
        var reply = Status(status, Text(request, "request_id"));
        reply["id"] = Text(request, "id");
        return reply;
    }

    private static string? Text(JsonObject value, string name) => value[name] is JsonValue scalar && scalar.TryGetValue<string>(out var text) ? text : null;

    private static long? Number(JsonObject value, string name) => value[name] is JsonValue scalar && scalar.TryGetValue<long>(out var number) ? number : null;

    private sealed record Join(string BindingId, string ClientNonce, bool MacApproved, string? GrantId, string Token);
}
