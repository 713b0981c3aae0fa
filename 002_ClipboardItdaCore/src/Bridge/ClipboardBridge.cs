using System.Text.Json.Nodes;
using ClipboardItda.Core.Discovery;
using ClipboardItda.Core.Pairing;
using ClipboardItda.Core.Transport;
using ClipboardItda.Core.Wire;

namespace ClipboardItda.Core.Bridge;

public sealed class ClipboardBridge : ILanClipboardLink
{
    private readonly ITransport _transport;
    private readonly IPairingStore _store;
    private readonly IPhoneDiscovery? _discovery;
    private readonly Action<PairedDevice>? _onAddressChanged;
    private readonly Func<IReadOnlyList<string>>? _gateways;
    private readonly Func<string, bool?>? _onLocalNetwork;

    public ClipboardBridge(
        ITransport transport,
        IPairingStore store,
        IPhoneDiscovery? discovery = null,
        Action<PairedDevice>? onAddressChanged = null,
        Func<IReadOnlyList<string>>? gateways = null,
        Func<string, bool?>? onLocalNetwork = null)
    {
        _transport = transport;
        _store = store;
        _discovery = discovery;
        _onAddressChanged = onAddressChanged;
        _gateways = gateways;
        _onLocalNetwork = onLocalNetwork;
    }

    public async Task<SendDisposition> SendTextAsync(
        string text,
        CancellationToken cancellationToken = default)
    {
        var problem = ClipboardText.Check(text);
        if (problem != ClipboardTextProblem.None)
        {
            throw new BridgeException(ClipboardText.ErrorCode(problem), "The clipboard text cannot be sent.");
        }

        var device = await ReachablePairingAsync(cancellationToken);

        // A fresh id for every call; the reply must echo it, so the answer to an earlier send
        // cannot be taken for this one.
        var clipId = Guid.NewGuid().ToString("D");
        var request = new JsonObject
        {
            ["version"] = 1,
            ["kind"] = "manual_text",
            ["token"] = device.Token,
            ["id"] = clipId,
            ["text"] = text
        };

        // Only a connect failure marked safe to retry is sent again after rediscovery; a failure
        // after the text may have been delivered reaches the caller, so the clip is never sent
        // twice.
        var response = await ExchangeWithRecoveryAsync(
            device,
            request,
            ProtocolContract.ExchangeTimeout,
            cancellationToken);
        return ReadSendDisposition(response, clipId);
    }

    /// <summary>
    /// Pull one clip the desktop copied on the phone, hand it to the caller's clipboard hook
    /// BEFORE acknowledging, and only then acknowledge. That ordering is the loss safety: the phone
    /// keeps the clip until the acknowledgement arrives, and this host only acknowledges after the
    /// clipboard write returned, so the specific failure of taking a clip and then dropping it
    /// cannot happen. A failed acknowledgement is reported, never retried past, so a clip that was
    /// written is never written twice.
    /// </summary>
    public async Task<ReceiveResult> ReceiveTextAsync(
        Func<string, CancellationToken, Task> writeToClipboard,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(writeToClipboard);
        var device = await ReachablePairingAsync(cancellationToken);

        var requestId = Guid.NewGuid().ToString("D");
        var pull = new JsonObject
        {
            ["version"] = 1,
            ["kind"] = "phone_text_pull",
            ["token"] = device.Token,
            ["request_id"] = requestId
        };

        var reply = await ExchangeWithRecoveryAsync(device, pull, ProtocolContract.ExchangeTimeout, cancellationToken, moved => device = moved);
        var pulled = ReadPullReply(reply, requestId);
        if (!pulled.HasText)
        {
            return ReceiveResult.Empty;
        }

        // The hook runs before any acknowledgement is built. If it throws, nothing is acknowledged
        // and the phone keeps the clip for the next pull.
        await writeToClipboard(pulled.Text!, cancellationToken);

        var ackId = Guid.NewGuid().ToString("D");
        var ack = new JsonObject
        {
            ["version"] = 1,
            ["kind"] = "phone_text_ack",
            ["token"] = device.Token,
            ["request_id"] = ackId,
            ["id"] = pulled.ClipId
        };
        string status;
        try
        {
            // The acknowledgement deliberately goes to the endpoint that answered the pull and is
            // not retried after rediscovery, so one clip never leads to two hook calls.
            var ackReply = await _transport.ExchangeAsync(device.Endpoint, ack, ProtocolContract.ExchangeTimeout, cancellationToken);
            status = ReadAckReply(ackReply, ackId, pulled.ClipId!);
        }
        catch (Exception exception) when (exception is TransportFailure or BridgeException)
        {
            // Both a transport failure and a malformed reply end here: the clip is already
            // written, so the status records only that the phone's side is not known.
            return pulled with { Status = "phone_text_ack_unknown" };
        }

        return pulled with
        {
            Status = status == "phone_text_superseded" ? "clipboard_written_newer_pending" : "clipboard_written"
        };
    }

    /// <summary>
    /// Upload one PNG the desktop copied to the phone. The digest travels in the request, the bytes
    /// travel raw behind it, and a phone that already holds the digest answers without taking them
    /// again, so a redelivered upload cannot arrive twice.
    /// </summary>
    public async Task<SendDisposition> SendImageAsync(
        ReadOnlyMemory<byte> png,
        CancellationToken cancellationToken = default)
    {
        // The image is checked before the pairing is loaded, so a bad image fails without touching
        // the network.
        ClipboardImage.Validate(png.Span);
        var device = await ReachablePairingAsync(cancellationToken);

        var clipId = Guid.NewGuid().ToString("D");
        var request = new JsonObject
        {
            ["version"] = 1,
            ["kind"] = "manual_image",
            ["token"] = device.Token,
            ["id"] = clipId,
            ["mime_type"] = "image/png",
            ["binary_bytes"] = png.Length,
            ["sha256"] = ClipboardImage.Sha256Hex(png.Span)
        };

        // The binary timeout applies to the whole upload, and only a retryable connect failure
        // leads to a second upload at a rediscovered address.
        var reply = await UploadWithRecoveryAsync(device, request, png, ProtocolContract.BinaryTransferTimeout, cancellationToken);
        var disposition = ReadSendDisposition(reply, clipId);

        // The reply echoes the body length, so a digest that was checked against one length cannot
        // be credited to a clip of another.
        if (Text(reply, "kind") != "manual_image" || Number(reply, "bytes") != png.Length)
        {
            throw new BridgeException("INVALID_RESPONSE", "The reply did not match the image that was sent.");
        }

        return disposition;
    }

    /// <summary>
    /// Ask the phone for whatever the phone user copied since it was last asked, text or image.
    /// The writer hooks run BEFORE the acknowledgement that rolls the clip forward, exactly as in
    /// <see cref="ReceiveTextAsync"/>: a clip that was taken and then dropped cannot happen, and a
    /// failed acknowledgement is reported rather than followed by a write of the clip twice.
    /// Exactly one hook is called, after the reply says which kind of clip it carried.
    /// </summary>
    public async Task<ReceiveResult> ReceiveClipboardAsync(
        Func<string, CancellationToken, Task> writeText,
        Func<byte[], CancellationToken, Task> writeImage,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(writeText);
        ArgumentNullException.ThrowIfNull(writeImage);

        var device = await ReachablePairingAsync(cancellationToken);

        var requestId = Guid.NewGuid().ToString("D");
        var pull = new JsonObject
        {
            ["version"] = 1,
            ["kind"] = "phone_clipboard_pull",
            ["token"] = device.Token,
            ["request_id"] = requestId
        };

        // The download is capped at 8388608 bytes (8 MiB) for the body that follows the reply.
        var exchange = await DownloadWithRecoveryAsync(device, pull, ProtocolContract.BinaryTransferTimeout, cancellationToken, moved => device = moved);
        var pulled = ReadClipboardPullReply(exchange, requestId);
        // A pulled text reply with no text can only come from ReadPullReply's empty path; in that
        // case NothingWaiting is returned here rather than Empty.
        if (!pulled.HasText && !pulled.HasImage)
        {
            return ReceiveResult.NothingWaiting;
        }

        // Exactly one of these runs. The clipboard is written whole before the acknowledgement
        // below goes out, which is the whole of the no-loss claim for an image.
        string family;
        // The image is checked first; a reply parsed as image never carries text, and a text reply
        // never carries an image.
        if (pulled.HasImage)
        {
            await writeImage(pulled.Image!, cancellationToken);
            family = "phone_image";
        }
        else
        {
            await writeText(pulled.Text!, cancellationToken);
            family = "phone_text";
        }

        var ackId = Guid.NewGuid().ToString("D");
        var ack = new JsonObject
        {
            ["version"] = 1,
            ["kind"] = family + "_ack",
            ["token"] = device.Token,
            ["request_id"] = ackId,
            ["id"] = pulled.ClipId
        };
        string status;
        try
        {
            var ackReply = await _transport.ExchangeAsync(device.Endpoint, ack, ProtocolContract.ExchangeTimeout, cancellationToken);
            // Family picks which acknowledged or superseded status counts and which error code a
            // malformed acknowledgement raises.
            status = ReadAckReply(ackReply, ackId, pulled.ClipId!, family);
        }
        catch (Exception exception) when (exception is TransportFailure or BridgeException)
        {
            // The clip is already on the clipboard.
            return pulled with { Status = family + "_ack_unknown" };
        }

        return pulled with
        {
            Status = status.EndsWith("_superseded", StringComparison.Ordinal)
                ? "clipboard_written_newer_pending"
                : "clipboard_written"
        };
    }

    /// <summary>
    /// One read-only question: is this pairing still held by a phone that answers, and does that
    /// phone still hold its pairing. False on any failure the caller could act on, so the caller
    /// reports one answer rather than a list of transport failures. The one failure that stays a
    /// throw is the one no answer can follow.
    /// </summary>
    public async Task<bool> CheckDeviceAsync(CancellationToken cancellationToken = default)
    {
        var device = await ReachablePairingAsync(cancellationToken);

        var requestId = Guid.NewGuid().ToString("D");
        var request = DeviceStatusRequest(device.Token, requestId);

        try
        {
            var reply = await ExchangeWithRecoveryAsync(device, request, ProtocolContract.DeviceStatusTimeout, cancellationToken);
            // A reply that arrives but fails the identity or pairing check gives false just as an
            // unreachable phone does. A BridgeException, such as NOT_PAIRED, is still thrown.
            return IsDeviceReady(reply, requestId, device);
        }
        catch (TransportFailure)
        {
            // The phone is off, asleep, or took a new address this host can no longer find. False
            // lets a watcher keep asking; a throw would have stopped it checking again at all.
            return false;
        }
    }

    // Some networks will not carry a connection between two machines on the same Wi-Fi (client
    // isolation, AP isolation). Other paths are offered only after the one reported unreachable
    // has failed, and whichever one actually answers replaces it for good.

    /// <summary>
    /// The local networks' possible routers, read at the moment of the attempt rather than when
    /// the app started.
    /// </summary>
    private IReadOnlyList<string> GatewayCandidates()
    {
        // A getter that throws is caught here, so reading router addresses never fails the request
        // that needed them.
        try
        {
            return _gateways?.Invoke() ?? Array.Empty<string>();
        }
        catch (Exception)
        {
            // A failed address read is one fewer candidate, never the failure of a request.
            return Array.Empty<string>();
        }
    }

    /// <summary>
    /// Ask the phone which plan it serves this computer under, via the phone's one device-status
    /// fact.
    ///
    /// <para>The answer is three-valued. A reported answer is the only one that may name a
    /// number. A decline is a phone that was reached but would not describe its plan in the
    /// expected shape, and it must print nothing and predict nothing. An unreachable answer is a
    /// phone that said nothing, so nothing from it is used.</para>
    ///
    /// <para>Tolerance is deliberately narrow: any key beyond the expected ones makes the whole
    /// reply a decline.</para>
    /// </summary>
    public async Task<PhonePlanAnswer> AskPlanAsync(CancellationToken cancellationToken = default)
    {
        var device = await ReachablePairingAsync(cancellationToken);

        var requestId = Guid.NewGuid().ToString("D");
        var request = DeviceStatusRequest(device.Token, requestId);
        // Version 3 asks for the plan extras; the reply must then carry exactly those four keys
        // beside the ready fact.
        request["version"] = 3;

        JsonObject reply;
        try
        {
            // No rediscovery here: an unanswered ask is reported as Unreachable and the saved
            // address stays as it was.
            reply = await _transport.ExchangeAsync(device.Endpoint, request, ProtocolContract.DeviceStatusTimeout, cancellationToken);
        }
        catch (TransportFailure)
        {
            // Nothing was answered. This read-only ask does not touch the saved pairing.
            return PhonePlanAnswer.Unreachable;
        }

        // IsDeviceReady's shape with four extra keys: this ask and an ordinary status answer must
        // agree on who the phone is.
        if (!HasExactKeys(reply, "status", "request_id", "device_id", "device_name", "persistent_pairing", "capability_report_version", "plan_tier", "plan_computer_limit", "plan_approved_computers")
            || !IsDeviceReady(Without(reply, PlanReplyExtras), requestId, device))
        {
            return PhonePlanAnswer.Declined;
        }

        var plan = PhonePlan.From(Text(reply, "plan_tier"), Number(reply, "plan_computer_limit"), Number(reply, "plan_approved_computers"));
        // PhonePlan.From decides whether the values form a plan; when it gives null the answer is
        // a decline, never a partial plan.
        return plan is null ? PhonePlanAnswer.Declined : new PhonePlanAnswer(PhonePlanStatus.Reported, plan);
    }

    // The four keys one reply may carry that the ready fact does not have.
    private static readonly string[] PlanReplyExtras =
    [
        "capability_report_version",
        "plan_tier",
        "plan_computer_limit",
        "plan_approved_computers"
    ];

    /// <summary>
    /// A copy of the reply without the named keys, for reusing the same shape check the paths
    /// that predate the plan already apply.
    /// </summary>
    private static JsonObject Without(JsonObject reply, IReadOnlyCollection<string> names)
    {
        var trimmed = new JsonObject();
        foreach (var pair in reply)
        {
            if (!names.Contains(pair.Key))
            {
                // DeepClone is needed because a node already owned by the reply cannot be attached
                // to a second object; the copy leaves the reply itself untouched for the later
                // reads of its plan keys.
                trimmed[pair.Key] = pair.Value?.DeepClone();
            }
        }

        return trimmed;
    }

    /// <summary>
    /// Ask one address, named here on the spot rather than granted ahead of time, whether it is
    /// still this phone and still holds this pairing. The saved pairing is not rewritten.
    /// </summary>
    public async Task<bool> IsPairedPhoneAtAsync(string host, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(host);
        var device = RequirePairing();

        var requestId = Guid.NewGuid().ToString("D");
        try
        {
            // The probe keeps the paired port and fingerprint and changes only the host, with a
            // fixed 3-second limit; the pairing store is never written here.
            var reply = await _transport.ExchangeAsync(
                new TransportEndpoint(host, device.Port, device.Fingerprint),
                DeviceStatusRequest(device.Token, requestId),
                TimeSpan.FromSeconds(3),
                cancellationToken);
            return IsDeviceReady(reply, requestId, device);
        }
        catch (TransportFailure)
        {
            // Nothing answered at that address: no rewrite.
            return false;
        }
    }

    /// <summary>
    /// Tell the paired phone whether this computer's BLE Central is ready. This method does not
    /// try to repair that radio.
    /// </summary>
    public async Task<CapabilityOutcome> ShareCapabilitiesAsync(
        BleCentralAvailability bleCentral,
        CancellationToken cancellationToken = default)
    {
        var device = await ReachablePairingAsync(cancellationToken);

        // The phone must advertise the report version this host speaks before the report is sent.
        // A phone that advertises none is left alone; one on another version is refused without
        // sending anything.
        var agreedVersion = await AskCapabilityVersionAsync(device, cancellationToken);
        if (agreedVersion is null)
        {
            return CapabilityOutcome.NotAdvertised;
        }

        // Version 1 is the only report version this host builds, so any other advertised version
        // is refused before the report is sent.
        if (agreedVersion != 1)
        {
            return CapabilityOutcome.Refused;
        }

        var requestId = Guid.NewGuid().ToString("D");
        var request = new JsonObject
        {
            ["version"] = 1,
            ["kind"] = "computer_capabilities",
            ["token"] = device.Token,
            ["request_id"] = requestId,
            ["report_version"] = 1,
            ["ble_central"] = BleCentral.ToWire(bleCentral)
        };

        try
        {
            var reply = await _transport.ExchangeAsync(
                device.Endpoint,
                request,
                ProtocolContract.DeviceStatusTimeout,
                cancellationToken);
            // Recorded needs exactly these two keys, the recorded status and this request's id;
            // anything else is Failed.
            return HasExactKeys(reply, "status", "request_id")
                && Text(reply, "status") == "capabilities_recorded"
                && Text(reply, "request_id") == requestId
                    ? CapabilityOutcome.Recorded
                    : CapabilityOutcome.Failed;
        }
        catch (TransportFailure)
        {
            return CapabilityOutcome.Failed;
        }
    }

    private async Task<int?> AskCapabilityVersionAsync(PairedDevice device, CancellationToken cancellationToken)
    {
        var requestId = Guid.NewGuid().ToString("D");
        var request = DeviceStatusRequest(device.Token, requestId);
        // Version 2 asks for the capability report version on top of the ready fact.
        request["version"] = 2;

        JsonObject reply;
        try
        {
            reply = await _transport.ExchangeAsync(device.Endpoint, request, ProtocolContract.DeviceStatusTimeout, cancellationToken);
        }
        catch (TransportFailure)
        {
            return null;
        }

        if (!HasExactKeys(reply, "status", "request_id", "device_id", "device_name", "persistent_pairing", "capability_report_version")
            || !IsDeviceReady(StripCapabilityVersion(reply), requestId, device))
        {
            return null;
        }

        var version = Number(reply, "capability_report_version");
        // Zero, negative and values beyond int range count as no advertised version; for example 0
        // or 4294967296 give null, while 1 gives 1.
        return version is > 0 and <= int.MaxValue ? (int)version.Value : null;
    }

    private static JsonObject StripCapabilityVersion(JsonObject reply)
    {
        var trimmed = new JsonObject();
        foreach (var pair in reply)
        {
            if (pair.Key != "capability_report_version")
            {
                // The value is cloned rather than moved so the reply still holds the version that
                // is read after the shape check passes.
                trimmed[pair.Key] = pair.Value?.DeepClone();
            }
        }

        return trimmed;
    }

    private PairedDevice RequirePairing()
        => _store.LoadPairing() ?? throw new BridgeException("NOT_PAIRED", "This machine is not paired with a phone.");

    /// <summary>
    /// The paired device, unless its saved address is known not to be on a local network right
    /// now; then the phone is looked for again first, and the saved pairing stands when nothing
    /// else answers. Trust in which phone this is never comes from an advertisement's claims, only
    /// from the proof that answers.
    /// </summary>
    private async Task<PairedDevice> ReachablePairingAsync(CancellationToken cancellationToken)
    {
        var device = RequirePairing();

        // Only a definite "not on a local network" moves the search ahead; an unknown answer keeps
        // the saved address.
        if (IsOnLocalNetwork(device.Host) is false)
        {
            // When rediscovery finds nothing the saved pairing is still returned, so the request
            // goes ahead to the old address and fails there normally.
            return await RediscoverAsync(device, cancellationToken) ?? device;
        }

        return device;
    }

    private bool? IsOnLocalNetwork(string host)
    {
        try
        {
            // With no check configured this yields null, the same as an unknown answer.
            return _onLocalNetwork?.Invoke(host);
        }
        catch (Exception)
        {
            // One unreadable question leaves the older path order, which was this app's only one.
            return null;
        }
    }

    private async Task<JsonObject> ExchangeWithRecoveryAsync(
        PairedDevice device,
        JsonObject request,
        TimeSpan timeout,
        CancellationToken cancellationToken,
        Action<PairedDevice>? answeredAt = null)
    {
        try
        {
            return await _transport.ExchangeAsync(device.Endpoint, request, timeout, cancellationToken);
        }
        catch (TransportFailure failure) when (failure.Stage == "tcp_connect" && failure.IsSafeToRetry)
        {
            var moved = await RediscoverAsync(device, cancellationToken);
            if (moved is null)
            {
                // The original failure is rethrown, not a rediscovery error, so the caller sees
                // why the first attempt failed.
                throw;
            }

            // The second attempt is not wrapped, so at most one rediscovery happens per request.
            // The caller learns the rediscovered address, so a step that follows this request
            // (an acknowledgement) goes there too.
            answeredAt?.Invoke(moved);
            return await _transport.ExchangeAsync(moved.Endpoint, request, timeout, cancellationToken);
        }
    }

    private async Task<JsonObject> UploadWithRecoveryAsync(
        PairedDevice device,
        JsonObject request,
        ReadOnlyMemory<byte> body,
        TimeSpan timeout,
        CancellationToken cancellationToken)
    {
        try
        {
            return await _transport.UploadAsync(device.Endpoint, request, body, timeout, cancellationToken);
        }
        catch (TransportFailure failure) when (failure.Stage == "tcp_connect" && failure.IsSafeToRetry)
        {
            var moved = await RediscoverAsync(device, cancellationToken);
            if (moved is null)
            {
                throw;
            }

            return await _transport.UploadAsync(moved.Endpoint, request, body, timeout, cancellationToken);
        }
    }

    private async Task<BinaryExchangeResult> DownloadWithRecoveryAsync(
        PairedDevice device,
        JsonObject request,
        TimeSpan timeout,
        CancellationToken cancellationToken,
        Action<PairedDevice>? answeredAt = null)
    {
        try
        {
            return await _transport.DownloadAsync(device.Endpoint, request, 8388608, timeout, cancellationToken);
        }
        catch (TransportFailure failure) when (failure.Stage == "tcp_connect" && failure.IsSafeToRetry)
        {
            var moved = await RediscoverAsync(device, cancellationToken);
            if (moved is null)
            {
                throw;
            }

            answeredAt?.Invoke(moved);
            return await _transport.DownloadAsync(moved.Endpoint, request, 8388608, timeout, cancellationToken);
        }
    }

    /// <summary>
    /// Find the phone again. The paired port is reused on this network's possible routers first,
    /// then the addresses the phone advertises are tried; every address is checked with the
    /// phone's own device-status proof under the paired fingerprint, and the pairing is rewritten
    /// and announced only then. The endpoint that answered stays with the call, so the request
    /// uses the address that was just proven rather than one learned again afterwards.
    /// </summary>
    private async Task<PairedDevice?> RediscoverAsync(PairedDevice device, CancellationToken cancellationToken)
    {
        // Gateways are tried with the paired port before any advertised address; duplicates from
        // the gateway source are dropped so no address is asked twice.
        var gateways = new List<(string Host, int Port)>();
        foreach (var gateway in GatewayCandidates())
        {
            // The phone's paired port, with itself or another of its addresses already named, is
            // not a second question to ask.
            if (!gateways.Contains((gateway, device.Port)))
            {
                gateways.Add((gateway, device.Port));
            }
        }

        var answered = await MoveToFirstAnsweringAsync(device, gateways, cancellationToken);
        if (answered is not null)
        {
            return answered;
        }

        var advertised = new List<(string Host, int Port)>();
        if (_discovery is not null)
        {
            // The phone's advertisement only supplies candidate addresses; every one is still
            // proven by a device-status reply before it is used.
            var result = await _discovery.FindAsync(device.PhoneDeviceId, TimeSpan.FromSeconds(3), cancellationToken);
            advertised.AddRange(result.Candidates
                .Select(candidate => (candidate.Host, candidate.Port))
                .Where(candidate => !gateways.Contains(candidate)));
        }

        return await MoveToFirstAnsweringAsync(device, advertised, cancellationToken);
    }

    private async Task<PairedDevice?> MoveToFirstAnsweringAsync(
        PairedDevice device,
        IReadOnlyList<(string Host, int Port)> candidates,
        CancellationToken cancellationToken)
    {
        foreach (var candidate in candidates)
        {
            // The saved address is skipped; it is the one that just failed or is known to be off
            // the local network.
            if (candidate.Host == device.Host && candidate.Port == device.Port)
            {
                continue;
            }

            var endpoint = new TransportEndpoint(candidate.Host, candidate.Port, device.Fingerprint);
            var requestId = Guid.NewGuid().ToString("D");
            try
            {
                var reply = await _transport.ExchangeAsync(
                    endpoint,
                    DeviceStatusRequest(device.Token, requestId),
                    TimeSpan.FromSeconds(3),
                    cancellationToken);
                if (!IsDeviceReady(reply, requestId, device))
                {
                    continue;
                }
            }
            catch (TransportFailure)
            {
                continue;
            }

            // A different address still has to hold this phone's pairing, not merely accept the
            // connection; the original key proves identity first.
            var moved = device with { Host = candidate.Host, Port = candidate.Port };
            // The pairing is saved before the observer is told, so an observer that reloads the
            // pairing sees the new address. Token, fingerprint and phone identity are carried over
            // unchanged.
            _store.SavePairing(moved);
            _onAddressChanged?.Invoke(moved);
            return moved;
        }

        return null;
    }

    private static JsonObject DeviceStatusRequest(string token, string requestId)
        => new()
        {
            ["version"] = 1,
            ["kind"] = "device_status",
            ["token"] = token,
            ["request_id"] = requestId
        };

    /// <summary>
    /// A reply counts as the paired phone only with exactly these five keys, this request's id, the
    /// saved device id and name, and a persistent pairing flag of true.
    /// </summary>
    private static bool IsDeviceReady(JsonObject reply, string requestId, PairedDevice device)
        => HasExactKeys(reply, "status", "request_id", "device_id", "device_name", "persistent_pairing")
            && Text(reply, "status") == "device_ready"
            && Text(reply, "request_id") == requestId
            && Text(reply, "device_id") == device.PhoneDeviceId
            && Text(reply, "device_name") == device.PhoneName
            && Flag(reply, "persistent_pairing") == true;

    private static SendDisposition ReadSendDisposition(JsonObject reply, string clipId)
    {
        ThrowOnRemoteError(reply);

        var expectedKeys = new HashSet<string>(StringComparer.Ordinal)
        {
            "status", "id", "kind", "bytes", "diagnostic_version", "session_id",
            "time", "elapsed_realtime_ms", "session_age_ms", "session_remaining_ms",
            "receiver_focused", "interactive", "locked", "power_save", "device_idle",
            "light_device_idle", "battery_optimization_exempt", "powered",
            "network_available", "network_validated", "network_metered",
            "network_transports", "duplicate"
        };
        // Keys may be absent, but any key outside this set, or an id other than this clip's,
        // rejects the reply.
        if (!reply.Select(pair => pair.Key).All(expectedKeys.Contains) || Text(reply, "id") != clipId)
        {
            throw new BridgeException("INVALID_RESPONSE", "The reply did not match the request.");
        }

        return Text(reply, "status") switch
        {
            "clipboard_write_returned" => SendDisposition.Written,
            "clipboard_write_deferred_locked" when Flag(reply, "locked") == true || Flag(reply, "interactive") == false => SendDisposition.DeferredLocked,
            _ => throw new BridgeException("INVALID_RESPONSE", "The reply did not report a clipboard write.")
        };
    }

    private static ReceiveResult ReadPullReply(JsonObject reply, string requestId)
    {
        ThrowOnRemoteError(reply);

        // The empty case is checked first because it carries only two keys; it must still echo
        // this request's id.
        if (Text(reply, "status") == "phone_text_empty")
        {
            if (!HasExactKeys(reply, "status", "request_id") || Text(reply, "request_id") != requestId)
            {
                throw new BridgeException("PHONE_TEXT_INVALID_RESPONSE", "The empty reply was malformed.");
            }

            return ReceiveResult.Empty;
        }

        if (!HasExactKeys(reply, "status", "request_id", "id", "text", "bytes", "remaining_ms")
            || Text(reply, "status") != "phone_text_available"
            || Text(reply, "request_id") != requestId
            || !DiscoveryAdvertisement.IsCanonicalUuid(Text(reply, "id")))
        {
            throw new BridgeException("PHONE_TEXT_INVALID_RESPONSE", "The reply was not an available clipboard.");
        }

        var text = Text(reply, "text");
        var bytes = Number(reply, "bytes");
        var remaining = Number(reply, "remaining_ms");
        // The byte count must equal ClipboardText.ByteCount of the text, and remaining_ms must lie
        // between 1 and 300000 (five minutes).
        if (text is null || bytes != ClipboardText.ByteCount(text) || remaining is null
            || ClipboardText.Check(text) != ClipboardTextProblem.None || remaining.Value is < 1 or > 300000)
        {
            throw new BridgeException("PHONE_TEXT_INVALID_RESPONSE", "The reply carried no usable clipboard text.");
        }

        // The returned byte count is recomputed from the text rather than taken from the reply.
        return new ReceiveResult("phone_text_available", Text(reply, "id"), text, ClipboardText.ByteCount(text));
    }

    private static ReceiveResult ReadClipboardPullReply(BinaryExchangeResult exchange, string requestId)
    {
        var reply = exchange.Response;
        var body = exchange.Body;

        ThrowOnRemoteError(reply);

        var status = Text(reply, "status");
        // An empty reply must carry no binary body; a body with it is treated as malformed.
        if (status == "phone_clipboard_empty")
        {
            if (!HasExactKeys(reply, "status", "request_id")
                || Text(reply, "request_id") != requestId
                || body.Length != 0)
            {
                throw new BridgeException("PHONE_CLIPBOARD_INVALID_RESPONSE", "The empty reply was malformed.");
            }

            return ReceiveResult.NothingWaiting;
        }

        if (status == "phone_text_available")
        {
            // Text replies are checked by the same rules as the text-only pull, and they must
            // arrive with no body.
            var textResult = ReadPullReply(reply, requestId);
            if (body.Length != 0)
            {
                throw new BridgeException("PHONE_CLIPBOARD_INVALID_RESPONSE", "Text arrived with a binary body.");
            }

            return textResult;
        }

        if (!HasExactKeys(reply, "status", "request_id", "id", "mime_type", "binary_bytes", "sha256", "remaining_ms")
            || status != "phone_image_available"
            || Text(reply, "request_id") != requestId
            || !DiscoveryAdvertisement.IsCanonicalUuid(Text(reply, "id"))
            || Text(reply, "mime_type") != "image/png")
        {
            throw new BridgeException("PHONE_CLIPBOARD_INVALID_RESPONSE", "The reply carried an unexpected response.");
        }

        var bytes = Number(reply, "binary_bytes");
        var remaining = Number(reply, "remaining_ms");
        // The body length must equal binary_bytes and its digest must match before the PNG itself
        // is checked.
        if (bytes != body.Length
            || remaining is null
            || remaining.Value is < 1 or > 300000
            || !ClipboardImage.MatchesDigest(body, Text(reply, "sha256"))
            || !ClipboardImage.IsValid(body))
        {
            throw new BridgeException("PHONE_CLIPBOARD_INVALID_RESPONSE", "The reply carried no usable image.");
        }

        return new ReceiveResult("phone_image_available", Text(reply, "id"), null, body.Length)
        {
            Image = body
        };
    }

    /// <summary>
    /// Read the phone's reply to the acknowledgement. "superseded" means the phone already had a
    /// newer clip, which is still a successful hand-off: the older one was written first, so nothing
    /// was lost, and the newer one is already waiting for the next pull.
    /// </summary>
    private static string ReadAckReply(JsonObject reply, string requestId, string clipId, string family = "phone_text")
    {
        ThrowOnRemoteError(reply);

        var status = Text(reply, "status");
        if (!HasExactKeys(reply, "status", "request_id", "id")
            || status == null || status != family + "_acknowledged" && status != family + "_superseded"
            || Text(reply, "request_id") != requestId || Text(reply, "id") != clipId)
        {
            throw new BridgeException(
                family == "phone_image" ? "PHONE_IMAGE_INVALID_RESPONSE" : "PHONE_TEXT_INVALID_RESPONSE",
                "The acknowledgement was malformed.");
        }

        return status;
    }

    private static void ThrowOnRemoteError(JsonObject reply)
    {
        // Only these statuses become errors; any other status passes through for the caller's own
        // shape checks.
        var code = Text(reply, "status") switch
        {
            "unauthorized" => "RECEIVER_UNAUTHORIZED",
            "session_expired" => "RECEIVER_SESSION_EXPIRED",
            "invalid_request" => "RECEIVER_INVALID_REQUEST",
            "clipboard_write_failed" => "RECEIVER_CLIPBOARD_WRITE_FAILED",
            "id_reuse_conflict" => "RECEIVER_ID_REUSE_CONFLICT",
            "manual_text_not_allowed" => "RECEIVER_MANUAL_TEXT_NOT_ALLOWED",
            "phone_text_not_found" => "PHONE_TEXT_NOT_FOUND",
            "phone_image_not_found" => "PHONE_IMAGE_NOT_FOUND",
            _ => null
        };

        if (code is not null)
        {
            throw new BridgeException(code, "The phone refused the request.");
        }
    }

    private static bool HasExactKeys(JsonObject reply, params string[] expected)
    {
        // Keys are compared ordinally, and the count check together with the containment check
        // means the reply has these keys and no others; a reply with one extra or one missing key
        // fails.
        var keys = reply.Select(pair => pair.Key).ToHashSet(StringComparer.Ordinal);
        return keys.Count == expected.Length && expected.All(keys.Contains);
    }

    /// <summary>
    /// Text, Number and Flag give null when the key is absent or the value has another JSON type,
    /// so a number where text is expected fails the comparison instead of throwing.
    /// </summary>
    private static string? Text(JsonObject reply, string name)
        => reply.TryGetPropertyValue(name, out var value) && value is JsonValue valueNode && valueNode.TryGetValue<string>(out var text)
            ? text
            : null;

    private static long? Number(JsonObject reply, string name)
        => reply.TryGetPropertyValue(name, out var value) && value is JsonValue valueNode && valueNode.TryGetValue<long>(out var number)
            ? number
            : null;

    private static bool? Flag(JsonObject reply, string name)
        => reply.TryGetPropertyValue(name, out var value) && value is JsonValue valueNode && valueNode.TryGetValue<bool>(out var flag)
            ? flag
            : null;

    // Phone files.
    //
    // Whether the phone moves files is read from the device status it answers before each file
    // request. No unused field is carried, and a failure says what happened rather than repeating
    // what was asked.

    /// <summary>
    /// Everything this phone is offering to move back, oldest first. Null when the phone does not
    /// move files at all: an unable-to-find and a moved-nothing are not the same answer, and the
    /// caller says so.
    /// </summary>
    public async Task<IReadOnlyList<PhoneFileOffer>?> FileOffersAsync(CancellationToken cancellationToken = default)
    {
        var device = await FileDeviceAsync(cancellationToken);
        // Null means the phone does not move files; an empty list means it moves files but has
        // nothing on offer.
        return device is null ? null : await ListOffersAsync(device, cancellationToken);
    }

    /// <summary>
    /// Pull one named file and give it a name on this computer, never overwriting. The bytes are
    /// always digest-checked before they are delivered or acknowledged: a mismatch is dropped and
    /// deleted, never delivered, and the phone keeps it. A file the phone no longer holds is a
    /// normal answer, null. Progress, when given, is reported in bytes as they land.
    /// </summary>
    public async Task<FileReceived?> ReceiveFileAsync(
        string id,
        string directory,
        IProgress<long>? progress = null,
        CancellationToken cancellationToken = default)
    {
        if (!FileTransferRules.IsCanonicalId(id))
        {
            throw new BridgeException("INVALID_REQUEST", "Not a file id.");
        }

        if (!Directory.Exists(directory))
        {
            throw new BridgeException("FILE_FOLDER_UNAVAILABLE", "The folder is not there.");
        }

        var device = await FileDeviceAsync(cancellationToken)
            ?? throw new BridgeException("FILE_UNSUPPORTED", "The phone does not move files.");

        // The stream is capped at the size the phone advertised for this file, so a file the
        // phone does not list is one this host cannot be asked for at all.
        var offers = await ListOffersAsync(device, cancellationToken);
        // A file id the listing does not contain gives null before any bytes are requested.
        var offer = offers.FirstOrDefault(each => each.Id == id);
        if (offer is null)
        {
            return null;
        }

        // Bytes land beside their destination, under a name this receiver made rather than one the
        // phone supplied, so a stale partial from anything else is removed before the request goes.
        var partial = Path.Combine(directory, ".clipboard-itda-" + id + ".part");
        try
        {
            File.Delete(partial);
        }
        catch (Exception failure) when (failure is IOException or UnauthorizedAccessException)
        {
            throw new BridgeException("FILE_FOLDER_UNAVAILABLE", "The folder cannot be written.", failure);
        }

        var requestId = Guid.NewGuid().ToString("D");
        FileStreamResult received;
        try
        {
            received = await _transport.ReceiveFileAsync(
                device.Endpoint,
                FileRequest(device, "file_get", requestId, new JsonObject { ["id"] = id }),
                partial,
                offer.Bytes,
                ProtocolContract.FileIdleTimeout,
                progress,
                cancellationToken);
        }
        catch (TransportFailure failure) when (failure.Code == "FILE_WRITE_FAILED")
        {
            throw new BridgeException("FILE_WRITE_FAILED", "The file could not be written here.", failure);
        }

        var response = received.Response;
        // file_not_found is checked before the shape check, so a phone that dropped the file after
        // listing it gives null and the partial is not delivered.
        if (Text(response, "status") == "file_not_found")
        {
            return null;
        }

        // Every mismatch here, including a byte count or digest other than the ones computed on
        // receipt, removes the partial before throwing, so an unverified file never reaches its
        // destination and the phone is never acknowledged.
        if (!HasExactKeys(response, "status", "request_id", "id", "file_bytes", "sha256")
            || Text(response, "status") != "file_stream" || Text(response, "request_id") != requestId
            || Text(response, "id") != id || !FileTransferRules.IsSha256(Text(response, "sha256"))
            || received.Bytes != offer.Bytes || received.Sha256 != Text(response, "sha256"))
        {
            TryDelete(partial);
            throw new BridgeException("FILE_DIGEST_MISMATCH", "The file did not arrive whole.");
        }

        // Move onto a name nothing here already holds; what was verified is what lands.
        var destination = FileTransferRules.UniqueDestination(directory, offer.Name);
        try
        {
            // File.Move without overwrite throws if the destination appeared between choosing the
            // name and the move, so an existing file is never replaced.
            File.Move(partial, destination);
        }
        catch (Exception failure) when (failure is IOException or UnauthorizedAccessException)
        {
            TryDelete(partial);
            throw new BridgeException("FILE_WRITE_FAILED", "The file could not be named.", failure);
        }

        // The acknowledgement is what lets the phone forget the file, and nothing down to and
        // including here depends on it: the file is already there, deleting it would repeat the
        // transfer, so a lost acknowledgement is reported rather than failed.
        var ackId = Guid.NewGuid().ToString("D");
        var acknowledged = false;
        try
        {
            var ack = await _transport.ExchangeAsync(
                device.Endpoint,
                FileRequest(device, "file_ack", ackId, new JsonObject { ["id"] = id, ["sha256"] = received.Sha256 }),
                ProtocolContract.ExchangeTimeout,
                cancellationToken);
            // Acknowledged stays false on a malformed reply or a transport failure; the file is
            // kept either way and the caller learns only that the phone may still hold it.
            acknowledged = HasExactKeys(ack, "status", "request_id", "id")
                && Text(ack, "status") == "file_acknowledged" && Text(ack, "request_id") == ackId && Text(ack, "id") == id;
        }
        catch (TransportFailure)
        {
        }

        return new FileReceived(Path.GetFileName(destination), destination, offer.Bytes, acknowledged);
    }

    /// <summary>
    /// Tell the phone this computer will not take one offered file. A file the phone no longer
    /// holds is answered as well as one it drops.
    /// </summary>
    public async Task DeclineFileAsync(string id, CancellationToken cancellationToken = default)
    {
        if (!FileTransferRules.IsCanonicalId(id))
        {
            throw new BridgeException("INVALID_REQUEST", "Not a file id.");
        }

        // No rediscovery happens for the decline exchange itself; a connect failure there reaches
        // the caller.
        var device = await FileDeviceAsync(cancellationToken)
            ?? throw new BridgeException("FILE_UNSUPPORTED", "The phone does not move files.");

        var requestId = Guid.NewGuid().ToString("D");
        var reply = await _transport.ExchangeAsync(
            device.Endpoint,
            FileRequest(device, "file_decline", requestId, new JsonObject { ["id"] = id }),
            ProtocolContract.ExchangeTimeout,
            cancellationToken);
        // Both file_declined and file_not_found count as success; anything else, or a request id
        // that does not match, throws.
        if (!HasExactKeys(reply, "status", "request_id", "id") || Text(reply, "request_id") != requestId
            || Text(reply, "status") is not ("file_declined" or "file_not_found"))
        {
            throw new BridgeException("INVALID_RESPONSE", "The phone did not answer the decline.");
        }
    }

    /// <summary>
    /// Send one named file to the phone with its digest, computed before any byte is sent.
    /// Success is never claimed without the named completion, whose saved name this returns.
    /// Progress, when given, is reported as the bytes move.
    /// </summary>
    public async Task<FileSent> SendFileAsync(
        string path,
        IProgress<long>? progress = null,
        CancellationToken cancellationToken = default)
    {
        var info = new FileInfo(path);
        // Sizes run from 1 byte to 2147483648 (2 GiB) inclusive, the same bounds the offer list
        // accepts from the phone.
        if (!info.Exists || info.Length < 1 || info.Length > 2147483648L)
        {
            throw new BridgeException("FILE_NOT_SENDABLE", "Not a file that can be sent.");
        }

        string sha256;
        try
        {
            // The digest is computed before the phone is contacted, so a file that cannot be read
            // fails without any request going out.
            await using var reading = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1048576, useAsync: true);
            sha256 = Convert.ToHexStringLower(await System.Security.Cryptography.SHA256.HashDataAsync(reading, cancellationToken));
        }
        catch (Exception failure) when (failure is IOException or UnauthorizedAccessException)
        {
            throw new BridgeException("FILE_READ_FAILED", "The file could not be read.", failure);
        }

        var device = await FileDeviceAsync(cancellationToken)
            ?? throw new BridgeException("FILE_UNSUPPORTED", "The phone does not move files.");
        var id = Guid.NewGuid().ToString("D");
        var requestId = Guid.NewGuid().ToString("D");
        var request = FileRequest(device, "file_put", requestId, new JsonObject
        {
            ["id"] = id,
            ["name"] = FileTransferRules.SafeName(info.Name),
            ["bytes"] = info.Length,
            ["mime"] = FileTransferRules.MimeFor(info.Name),
            ["sha256"] = sha256
        });

        var sent = await _transport.SendFileAsync(device.Endpoint, request, path, info.Length, ProtocolContract.FileIdleTimeout, progress, cancellationToken);

        switch (Text(sent.Ready, "status"))
        {
            // A full phone is reported whatever request id the reply carries, so this case is
            // checked before the id match below.
            case "file_no_space":
                throw new BridgeException("PHONE_STORAGE_FULL", "The phone has no room.");
            // The ready reply must echo this request's id; a file_ready for another request falls
            // to the default branch and is refused.
            case "file_ready" when Text(sent.Ready, "request_id") == requestId:
                break;
            default:
                throw new BridgeException("INVALID_RESPONSE", "The phone did not take the file.");
        }

        // The completion is the only place success is said; a completion out of shape is a
        // transfer that ended unknown.
        var final = sent.Final;
        // Unlike the other reply checks this one allows keys to be absent, but any key outside
        // these four makes the outcome unknown rather than a refusal.
        if (final is null
            || final.Any(pair => pair.Key is not ("status" or "request_id" or "id" or "name"))
            || Text(final, "request_id") != requestId || Text(final, "id") != id)
        {
            throw new BridgeException("FILE_DELIVERY_UNKNOWN", "The phone did not say whether it kept the file.");
        }

        // Only a completion whose status is file_saved and that names the saved file counts as
        // delivered; any other well-formed completion is a refusal by the phone.
        if (Text(final, "status") != "file_saved" || Text(final, "name") is not { } name)
        {
            throw new BridgeException("FILE_NOT_SAVED_ON_PHONE", "The phone did not keep the file.");
        }

        return new FileSent(name, info.Length);
    }

    /// <summary>
    /// The one point device status settles whether the paired phone moves files: an advertised
    /// file_transfer_version proven by the phone that answered. Null when it does not.
    /// </summary>
    private async Task<PairedDevice?> FileDeviceAsync(CancellationToken cancellationToken)
    {
        var device = await ReachablePairingAsync(cancellationToken);
        try
        {
            // Only a connect failure marked safe to retry leads to rediscovery; any other
            // transport failure reaches the caller.
            return await AdvertisesFilesAsync(device, cancellationToken) ? device : null;
        }
        catch (TransportFailure failure) when (failure.Stage == "tcp_connect" && failure.IsSafeToRetry)
        {
            // Rediscovery for file requests happens once, here; the later file exchanges use the
            // device this returns directly.
            var moved = await RediscoverAsync(device, cancellationToken);
            if (moved is null)
            {
                throw;
            }

            return await AdvertisesFilesAsync(moved, cancellationToken) ? moved : null;
        }
    }

    private async Task<bool> AdvertisesFilesAsync(PairedDevice device, CancellationToken cancellationToken)
    {
        var requestId = Guid.NewGuid().ToString("D");
        var request = DeviceStatusRequest(device.Token, requestId);
        request["version"] = 4;
        // A transport failure here is not caught, so FileDeviceAsync can retry it after
        // rediscovery.
        var reply = await _transport.ExchangeAsync(device.Endpoint, request, ProtocolContract.DeviceStatusTimeout, cancellationToken);
        // The file capability counts only when the reply carries the full plan shape as well:
        // version 1 exactly, a ready device under the same identity checks, and a plan
        // PhonePlan.From accepts. Any other version, or an extra key, reads as no file support.
        return HasExactKeys(reply, "status", "request_id", "device_id", "device_name", "persistent_pairing",
                "capability_report_version", "plan_tier", "plan_computer_limit", "plan_approved_computers", "file_transfer_version")
            && Number(reply, "file_transfer_version") == 1
            && IsDeviceReady(Without(reply, [.. PlanReplyExtras, "file_transfer_version"]), requestId, device)
            && PhonePlan.From(Text(reply, "plan_tier"), Number(reply, "plan_computer_limit"), Number(reply, "plan_approved_computers")) is not null;
    }

    private async Task<IReadOnlyList<PhoneFileOffer>> ListOffersAsync(PairedDevice device, CancellationToken cancellationToken)
    {
        var requestId = Guid.NewGuid().ToString("D");
        var reply = await _transport.ExchangeAsync(device.Endpoint, FileRequest(device, "file_offers", requestId, new JsonObject()), ProtocolContract.ExchangeTimeout, cancellationToken);
        // More than 20 entries, or any single malformed entry below, rejects the whole list
        // instead of returning part of it.
        if (!HasExactKeys(reply, "status", "request_id", "files") || Text(reply, "status") != "file_offers"
            || Text(reply, "request_id") != requestId || reply["files"] is not JsonArray files || files.Count > 20)
        {
            throw new BridgeException("INVALID_RESPONSE", "The file list was out of shape.");
        }

        var offers = new List<PhoneFileOffer>();
        foreach (var node in files)
        {
            if (node is not JsonObject file || !HasExactKeys(file, "id", "name", "bytes", "mime")
                || Text(file, "id") is not { } offerId || !FileTransferRules.IsCanonicalId(offerId)
                || Text(file, "name") is not { } name || name.Length > 1024
                || Number(file, "bytes") is not { } bytes || bytes is < 1 or > 2147483648L
                || Text(file, "mime") is not { } mime || mime.Length > 129 || !mime.Contains('/'))
            {
                throw new BridgeException("INVALID_RESPONSE", "A file in the list was out of shape.");
            }

            // The name is passed through SafeName before it is stored, so the name later used for
            // the destination is never the raw one from the phone.
            offers.Add(new PhoneFileOffer(offerId, FileTransferRules.SafeName(name), bytes, mime));
        }

        return offers;
    }

    private static JsonObject FileRequest(PairedDevice device, string kind, string requestId, JsonObject extra)
    {
        var request = new JsonObject
        {
            ["version"] = 1,
            ["kind"] = kind,
            ["token"] = device.Token,
            ["request_id"] = requestId
        };
        // A node can belong to only one parent, so each value is removed from the caller's object
        // before it is attached here; attaching it while still parented would throw. The caller's
        // object is left empty.
        foreach (var pair in extra.ToList())
        {
            extra.Remove(pair.Key);
            request[pair.Key] = pair.Value;
        }

        return request;
    }

    private static void TryDelete(string path)
    {
        try
        {
            // Failures here are ignored so the error that caused the cleanup is the one the caller
            // sees.
            File.Delete(path);
        }
        catch (Exception failure) when (failure is IOException or UnauthorizedAccessException)
        {
        }
    }
}
