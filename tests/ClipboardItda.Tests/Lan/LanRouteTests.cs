/*
 * Runs the LAN route against PhoneStandIn over real TLS on the test network. PairingEngine joins
 * with the connection number and polls status until both sides approve, then completes. The tests
 * cover pulling clips, where the clip is written before the phone is acknowledged, and device
 * checks while the phone is up or down. When the phone comes back on a new port it is rediscovered
 * over mDNS. Pin and connection failures are refused before a request is sent, and so are bad
 * clips and a wrong token.
 */
using System.Text.Json.Nodes;
using ClipboardItda.Core.Bridge;
using ClipboardItda.Core.Pairing;
using ClipboardItda.Core.Transport;
using ClipboardItda.Platform.Discovery;
using ClipboardItda.Stubs;
using ClipboardItda.Tests.Core;
using ClipboardItda.Tests.Support;

namespace ClipboardItda.Tests.Lan;

public class LanRouteTests
{
    [Fact]
    public async Task Pairing_joins_with_the_number_polls_until_the_phone_approves_and_keeps_the_token()
    {
        await using var phone = new PhoneStandIn();
        phone.Start(TestNetwork.Host);
        var store = new MemoryPairingStore();
        var engine = new PairingEngine(new TlsTransport(AddressPolicy.PrivateLanOnly), store, ClientIdentity.Create("Test PC"));
        var time = new ManualTime(DateTimeOffset.UtcNow);
        var progress = new PairingProgress(time);

        // Joining with the phone's number returns a binding whose Comparison matches what the
        // phone shows.
        var binding = await engine.JoinAsync(phone.ConnectionNumber, phone.Endpoint);
        Assert.Equal(phone.Comparison, binding.Comparison);
        await engine.ApproveAsync();
        progress.Begin();
        // The deadlines come from the join window when the phone sends one, or null otherwise.
        progress.SetDeadlines(binding.Window?.RequestRemainingMs, binding.Window?.SessionRemainingMs);
        var polls = 0;
        while (true)
        {
            // Every poll must be allowed. After the first, the clock is moved on by PollInterval
            // so the next poll is due.
            Assert.True(progress.TryBeginPoll());
            var status = await engine.StatusAsync();
            progress.EndPoll();
            Assert.True(progress.RecordStatus(PairingOutcome.Applied));
            polls++;
            // The first poll finds only the client approved. The phone then approves, so the
            // second poll ends the loop, giving exactly 2 polls.
            if (status.PhoneApproved && status.ClientApproved)
                break;
            phone.Approve();
            time.Advance(progress.PollInterval);
        }

        // Completing stores the phone's token, clears the stored attempt and registers this
        // computer with the phone.
        var device = await engine.CompleteAsync();

        Assert.Equal(2, polls);
        Assert.Equal(phone.Token, store.LoadPairing()!.Token);
        Assert.Equal(phone.DeviceId, device.PhoneDeviceId);
        Assert.Null(store.LoadAttempt());
        Assert.Equal(1, phone.PairedComputers);
    }

    [Fact]
    public async Task Pulling_writes_the_clip_before_the_phone_is_acknowledged_then_releases_it()
    {
        await using var paired = await PairedPhone.StartAsync();
        var written = new List<object>();
        // Each write asserts that the phone still holds the clip, which proves the acknowledgement
        // comes only after the local write.
        Task Write(object clip)
        {
            Assert.True(paired.Phone.HasClip);
            written.Add(clip);
            return Task.CompletedTask;
        }

        paired.Phone.OfferText("from the phone");
        var text = await paired.Bridge.ReceiveClipboardAsync((value, _) => Write(value), (value, _) => Write(value));
        var png = ClipboardRulesTests.Png(2, 2, 100);
        paired.Phone.OfferImage(png);
        var image = await paired.Bridge.ReceiveClipboardAsync((value, _) => Write(value), (value, _) => Write(value));

        Assert.Equal("clipboard_written", text.Status);
        Assert.Equal("clipboard_written", image.Status);
        Assert.Equal(["from the phone", png], written);
        Assert.False(paired.Phone.HasClip);
        // Once the clip is released, a further pull returns the shared NothingWaiting instance.
        Assert.Same(ReceiveResult.NothingWaiting, await paired.Bridge.ReceiveClipboardAsync((value, _) => Write(value), (value, _) => Write(value)));
    }

    [Fact]
    public async Task The_device_check_answers_while_the_phone_listens_and_not_after()
    {
        await using var paired = await PairedPhone.StartAsync();

        Assert.True(await paired.Bridge.CheckDeviceAsync());
        paired.Phone.Stop();
        // After Stop the check returns false instead of throwing.
        Assert.False(await paired.Bridge.CheckDeviceAsync());
    }

    [Fact]
    public async Task A_phone_back_on_another_port_is_found_over_mdns_and_its_new_address_kept()
    {
        await using var paired = await PairedPhone.StartAsync();
        var oldPort = paired.Phone.Port;
        var announced = new List<PairedDevice>();
        // This bridge discovers over mDNS and reports each new address through `announced`.
        var bridge = new ClipboardBridge(paired.Transport, paired.Store, new MdnsPhoneDiscovery(), announced.Add);
        void Move()
        {
            // Restarting the phone moves it to another port, as the NotEqual check at the end
            // confirms.
            paired.Phone.Stop();
            paired.Phone.Start(TestNetwork.Host);
        }

        // A pull answered at the new address is acknowledged there too, so the phone lets the clip go.
        Move();
        paired.Phone.OfferText("pulled after the move");
        var pulled = await bridge.ReceiveClipboardAsync((_, _) => Task.CompletedTask, (_, _) => Task.CompletedTask);
        Move();
        paired.Phone.OfferText("pulled as text after the move");
        var pulledText = await bridge.ReceiveTextAsync((_, _) => Task.CompletedTask);
        Move();

        // Each of the three operations follows a move, so each one must find the phone again. That
        // is why there are three announcements, and the last one, like the stored pairing, holds
        // the current port.
        Assert.Equal(SendDisposition.Written, await bridge.SendTextAsync("after the move"));

        Assert.Equal(("clipboard_written", "clipboard_written"), (pulled.Status, pulledText.Status));
        Assert.False(paired.Phone.HasClip);
        Assert.NotEqual(oldPort, paired.Phone.Port);
        Assert.Equal(paired.Phone.Port, paired.Store.LoadPairing()!.Port);
        Assert.Equal(paired.Phone.Port, announced[^1].Port);
        Assert.Equal(3, announced.Count);
        Assert.Equal(["after the move"], paired.Phone.ReceivedTexts);
    }

    [Fact]
    public async Task The_pin_refused_connections_and_pairing_steps_fail_before_anything_is_taken()
    {
        await using var phone = new PhoneStandIn();
        phone.Start(TestNetwork.Host);
        var transport = new TlsTransport(AddressPolicy.PrivateLanOnly);
        var request = new JsonObject { ["version"] = 3, ["kind"] = "pair_info", ["operation_id"] = Guid.NewGuid().ToString("D") };

        // A pinned fingerprint that isn't the phone's fails at CertificatePin with NotSent, and
        // the phone counts no request.
        var pin = await Assert.ThrowsAsync<TransportFailure>(() => transport.ExchangeAsync(phone.Endpoint with { Fingerprint = new string('0', 64) }, request, TimeSpan.FromSeconds(5)));
        Assert.Equal((TransportStage.CertificatePin, TransportDelivery.NotSent), (pin.Stage, pin.Delivery));
        Assert.Equal(0, phone.Requests);

        var engine = new PairingEngine(transport, new MemoryPairingStore(), ClientIdentity.Create("Test PC"));
        // The wrong number is the right one plus one, wrapped to eight digits, so 99999999 becomes
        // 00000000.
        var wrong = ((int.Parse(phone.ConnectionNumber) + 1) % 100_000_000).ToString("D8");
        Assert.Equal(PairingError.NumberMismatch, (await Assert.ThrowsAsync<PairingProtocolException>(() => engine.JoinAsync(wrong, phone.Endpoint))).Code);
        await engine.JoinAsync(phone.ConnectionNumber, phone.Endpoint, replaceExisting: true);
        // Completing before the phone approves fails with PAIRING_PENDING, and the phone issues no
        // token.
        Assert.Equal("PAIRING_PENDING", (await Assert.ThrowsAsync<PairingProtocolException>(() => engine.CompleteAsync())).Code);
        Assert.Null(phone.Token);

        phone.Stop();
        var refused = await Assert.ThrowsAsync<TransportFailure>(() => transport.ExchangeAsync(phone.Endpoint, request, TimeSpan.FromSeconds(5)));
        // With the phone stopped, the failure is at TcpConnect and nothing was sent.
        Assert.Equal((TransportStage.TcpConnect, TransportDelivery.NotSent), (refused.Stage, refused.Delivery));
    }

    [Fact]
    public async Task Bad_clips_and_a_wrong_token_are_refused_and_nothing_is_written()
    {
        await using var paired = await PairedPhone.StartAsync();
        var before = paired.Phone.Requests;

        // Oversized and empty text are refused locally. Requests is unchanged, so neither reached
        // the phone.
        Assert.Equal("CLIPBOARD_TOO_LARGE", (await Assert.ThrowsAsync<BridgeException>(() => paired.Bridge.SendTextAsync(new string('가', 1366)))).Code);
        Assert.Equal("CLIPBOARD_EMPTY", (await Assert.ThrowsAsync<BridgeException>(() => paired.Bridge.SendTextAsync(""))).Code);
        Assert.Equal(before, paired.Phone.Requests);

        // The tampered image is refused before either write callback runs, and the phone keeps the
        // clip because it was never acknowledged.
        paired.Phone.TamperImages = true;
        paired.Phone.OfferImage(ClipboardRulesTests.Png(2, 2, 50));
        var writes = 0;
        var tampered = await Assert.ThrowsAsync<BridgeException>(() => paired.Bridge.ReceiveClipboardAsync((_, _) => Task.FromResult(writes++), (_, _) => Task.FromResult(writes++)));
        Assert.Equal("PHONE_CLIPBOARD_INVALID_RESPONSE", tampered.Code);
        Assert.Equal(0, writes);
        Assert.True(paired.Phone.HasClip);

        // Replacing the stored token makes the phone refuse the send, and it records no text.
        paired.Store.SavePairing(paired.Store.LoadPairing()! with { Token = new string('1', 64) });
        Assert.Equal("RECEIVER_UNAUTHORIZED", (await Assert.ThrowsAsync<BridgeException>(() => paired.Bridge.SendTextAsync("hello"))).Code);
        Assert.Empty(paired.Phone.ReceivedTexts);
    }
}
