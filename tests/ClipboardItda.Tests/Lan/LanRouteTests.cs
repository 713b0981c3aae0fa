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

        var binding = await engine.JoinAsync(phone.ConnectionNumber, phone.Endpoint);
        Assert.Equal(phone.Comparison, binding.Comparison);
        await engine.ApproveAsync();
        progress.Begin();
        progress.SetDeadlines(binding.Window?.RequestRemainingMs, binding.Window?.SessionRemainingMs);
        var polls = 0;
        while (true)
        {
            Assert.True(progress.TryBeginPoll());
            var status = await engine.StatusAsync();
            progress.EndPoll();
            Assert.True(progress.RecordStatus(PairingOutcome.Applied));
            polls++;
            if (status.PhoneApproved && status.ClientApproved)
                break;
            phone.Approve();
            time.Advance(progress.PollInterval);
        }

        var device = await engine.CompleteAsync();

        Assert.Equal(2, polls);
        Assert.Equal(phone.Token, store.LoadPairing()!.Token);
        Assert.Equal(phone.DeviceId, device.PhoneDeviceId);
        Assert.Null(store.LoadAttempt());
        Assert.Equal(1, phone.PairedComputers);
    }

    [Fact]
    public async Task Sending_text_and_an_image_leaves_the_same_on_the_phone()
    {
        await using var paired = await PairedPhone.StartAsync();
        var png = ClipboardRulesTests.Png(4, 4, 3000);

        Assert.Equal(SendDisposition.Written, await paired.Bridge.SendTextAsync("안녕 phone"));
        Assert.Equal(SendDisposition.Written, await paired.Bridge.SendImageAsync(png));

        Assert.Equal(["안녕 phone"], paired.Phone.ReceivedTexts);
        Assert.Equal(png, Assert.Single(paired.Phone.ReceivedImages));
    }

    [Fact]
    public async Task Pulling_writes_the_clip_before_the_phone_is_acknowledged_then_releases_it()
    {
        await using var paired = await PairedPhone.StartAsync();
        var written = new List<object>();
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
        Assert.Same(ReceiveResult.NothingWaiting, await paired.Bridge.ReceiveClipboardAsync((value, _) => Write(value), (value, _) => Write(value)));
    }

    [Fact]
    public async Task The_device_check_answers_while_the_phone_listens_and_not_after()
    {
        await using var paired = await PairedPhone.StartAsync();

        Assert.True(await paired.Bridge.CheckDeviceAsync());
        paired.Phone.Stop();
        Assert.False(await paired.Bridge.CheckDeviceAsync());
    }

    [Fact]
    public async Task Capabilities_are_recorded_and_the_plan_is_reported()
    {
        await using var paired = await PairedPhone.StartAsync();

        Assert.Equal(CapabilityOutcome.Recorded, await paired.Bridge.ShareCapabilitiesAsync(BleCentralAvailability.PoweredOff));
        var plan = await paired.Bridge.AskPlanAsync();

        Assert.Equal("powered_off", paired.Phone.RecordedBleCentral);
        Assert.Equal(new PhonePlanAnswer(PhonePlanStatus.Reported, new PhonePlan("free", 1, 1)), plan);
    }

    [Fact]
    public async Task A_typed_address_is_the_paired_phone_only_where_it_answers()
    {
        await using var paired = await PairedPhone.StartAsync();
        var parts = TestNetwork.Host.Split('.');
        var neighbour = string.Join('.', parts[..3].Append(((int.Parse(parts[3]) + 1) % 250).ToString()));

        Assert.True(await paired.Bridge.IsPairedPhoneAtAsync(TestNetwork.Host));
        Assert.False(await paired.Bridge.IsPairedPhoneAtAsync(neighbour));
    }

    [Fact]
    public async Task Files_are_listed_received_under_a_new_name_declined_and_sent()
    {
        await using var paired = await PairedPhone.StartAsync();
        var folder = Directory.CreateTempSubdirectory().FullName;
        try
        {
            var bytes = System.Security.Cryptography.RandomNumberGenerator.GetBytes(300_000);
            var wanted = paired.Phone.OfferFile("photo.jpg", bytes);
            var unwanted = paired.Phone.OfferFile("other.bin", [1, 2, 3]);
            File.WriteAllText(Path.Combine(folder, "photo.jpg"), "already here");

            var offers = await paired.Bridge.FileOffersAsync();
            var received = await paired.Bridge.ReceiveFileAsync(wanted, folder);
            await paired.Bridge.DeclineFileAsync(unwanted);
            var source = Path.Combine(folder, "notes.txt");
            File.WriteAllText(source, "for the phone");
            var sent = await paired.Bridge.SendFileAsync(source);

            Assert.Equal(["photo.jpg", "other.bin"], offers!.Select(offer => offer.Name));
            Assert.Equal(Path.Combine(folder, "photo (2).jpg"), received!.Path);
            Assert.True(received.Acknowledged);
            Assert.Equal(bytes, File.ReadAllBytes(received.Path));
            Assert.Empty(paired.Phone.OfferedFiles);
            Assert.Equal(new FileSent("notes.txt", 13), sent);
            Assert.Equal("for the phone"u8.ToArray(), paired.Phone.SavedFiles["notes.txt"]);
        }
        finally
        {
            Directory.Delete(folder, true);
        }
    }

    [Fact]
    public async Task A_phone_back_on_another_port_is_found_over_mdns_and_its_new_address_kept()
    {
        await using var paired = await PairedPhone.StartAsync();
        var oldPort = paired.Phone.Port;
        paired.Phone.Stop();
        paired.Phone.Start(TestNetwork.Host);
        var announced = new List<PairedDevice>();
        var bridge = new ClipboardBridge(paired.Transport, paired.Store, new MdnsPhoneDiscovery(), announced.Add);

        Assert.Equal(SendDisposition.Written, await bridge.SendTextAsync("after the move"));

        Assert.NotEqual(oldPort, paired.Phone.Port);
        Assert.Equal(paired.Phone.Port, paired.Store.LoadPairing()!.Port);
        Assert.Equal(paired.Phone.Port, Assert.Single(announced).Port);
        Assert.Equal(["after the move"], paired.Phone.ReceivedTexts);
    }

    [Fact]
    public async Task The_pin_refused_connections_and_pairing_steps_fail_before_anything_is_taken()
    {
        await using var phone = new PhoneStandIn();
        phone.Start(TestNetwork.Host);
        var transport = new TlsTransport(AddressPolicy.PrivateLanOnly);
        var request = new JsonObject { ["version"] = 3, ["kind"] = "pair_info", ["operation_id"] = Guid.NewGuid().ToString("D") };

        var pin = await Assert.ThrowsAsync<TransportFailure>(() => transport.ExchangeAsync(phone.Endpoint with { Fingerprint = new string('0', 64) }, request, TimeSpan.FromSeconds(5)));
        Assert.Equal((TransportStage.CertificatePin, TransportDelivery.NotSent), (pin.Stage, pin.Delivery));
        Assert.Equal(0, phone.Requests);

        var engine = new PairingEngine(transport, new MemoryPairingStore(), ClientIdentity.Create("Test PC"));
        var wrong = ((int.Parse(phone.ConnectionNumber) + 1) % 100_000_000).ToString("D8");
        Assert.Equal(PairingError.NumberMismatch, (await Assert.ThrowsAsync<PairingProtocolException>(() => engine.JoinAsync(wrong, phone.Endpoint))).Code);
        await engine.JoinAsync(phone.ConnectionNumber, phone.Endpoint, replaceExisting: true);
        Assert.Equal("PAIRING_PENDING", (await Assert.ThrowsAsync<PairingProtocolException>(() => engine.CompleteAsync())).Code);
        Assert.Null(phone.Token);

        phone.Stop();
        var refused = await Assert.ThrowsAsync<TransportFailure>(() => transport.ExchangeAsync(phone.Endpoint, request, TimeSpan.FromSeconds(5)));
        Assert.Equal((TransportStage.TcpConnect, TransportDelivery.NotSent), (refused.Stage, refused.Delivery));
    }

    [Fact]
    public async Task Bad_clips_and_a_wrong_token_are_refused_and_nothing_is_written()
    {
        await using var paired = await PairedPhone.StartAsync();
        var before = paired.Phone.Requests;

        Assert.Equal("CLIPBOARD_TOO_LARGE", (await Assert.ThrowsAsync<BridgeException>(() => paired.Bridge.SendTextAsync(new string('가', 1366)))).Code);
        Assert.Equal("CLIPBOARD_EMPTY", (await Assert.ThrowsAsync<BridgeException>(() => paired.Bridge.SendTextAsync(""))).Code);
        Assert.Equal(before, paired.Phone.Requests);

        paired.Phone.TamperImages = true;
        paired.Phone.OfferImage(ClipboardRulesTests.Png(2, 2, 50));
        var writes = 0;
        var tampered = await Assert.ThrowsAsync<BridgeException>(() => paired.Bridge.ReceiveClipboardAsync((_, _) => Task.FromResult(writes++), (_, _) => Task.FromResult(writes++)));
        Assert.Equal("PHONE_CLIPBOARD_INVALID_RESPONSE", tampered.Code);
        Assert.Equal(0, writes);
        Assert.True(paired.Phone.HasClip);

        paired.Store.SavePairing(paired.Store.LoadPairing()! with { Token = new string('1', 64) });
        Assert.Equal("RECEIVER_UNAUTHORIZED", (await Assert.ThrowsAsync<BridgeException>(() => paired.Bridge.SendTextAsync("hello"))).Code);
        Assert.Empty(paired.Phone.ReceivedTexts);
    }
}
