using ClipboardItda.Core.Bluetooth;
using ClipboardItda.Core.Bridge;
using ClipboardItda.Core.Pairing;
using ClipboardItda.Stubs;
using ClipboardItda.Tests.Core;

namespace ClipboardItda.Tests.Bluetooth;

public class BluetoothLinkTests
{
    public static PairedDevice Pairing() => new(
        Guid.NewGuid().ToString("D"), "Galaxy", Guid.NewGuid().ToString("D"), "Test PC", "10.0.0.2", 45831, new string('a', 64),
        BluetoothHandshake.RandomNonce(), Guid.NewGuid().ToString("D"), Guid.NewGuid().ToString("D"), 1, new string('b', 64),
        Guid.NewGuid().ToString("D"), 1, 0);

    public static BluetoothLinkOptions Options(Func<bool>? enabled = null) => new()
    {
        Enabled = enabled ?? (() => true),
        ExchangeBudget = TimeSpan.FromSeconds(10),
        ReconnectDelay = TimeSpan.FromMilliseconds(10),
        EmptyReadDelay = TimeSpan.FromMilliseconds(1),
        ImageChunkBytes = 256,
    };

    private static (BluetoothLink Link, BluetoothPhoneStandIn Phone, MemoryPairingStore Store) Link()
    {
        var store = new MemoryPairingStore();
        var pairing = Pairing();
        store.SavePairing(pairing);
        var phone = new BluetoothPhoneStandIn(pairing.PhoneDeviceId, pairing.Token);
        return (new BluetoothLink(phone, store, Options()), phone, store);
    }

    [Fact]
    public async Task The_probe_authenticates_the_paired_phone()
    {
        var (link, phone, _) = Link();

        Assert.Equal(new BluetoothLinkStatus(BluetoothLinkState.Authenticated, BleCentralAvailability.Supported), await link.CheckAsync());
        Assert.Equal(1, phone.HellosReceived);
    }

    [Fact]
    public async Task Text_and_an_image_of_several_slices_arrive_whole()
    {
        var (link, phone, _) = Link();
        var png = ClipboardRulesTests.Png(3, 3, 1500);

        Assert.Equal(SendDisposition.Written, await link.SendTextAsync("블루투스 text"));
        phone.Delivery = "queued_latest_locked";
        Assert.Equal(SendDisposition.DeferredLocked, await link.SendImageAsync(png));

        Assert.Equal(["블루투스 text"], phone.ReceivedTexts);
        Assert.Equal(png, Assert.Single(phone.ReceivedImages));
        Assert.Equal(1, phone.Connections);
    }

    [Fact]
    public async Task Pulled_clips_are_written_before_the_phone_is_acknowledged()
    {
        var (link, phone, _) = Link();
        var written = new List<object>();
        Task Write(object clip)
        {
            Assert.True(phone.HasClip);
            written.Add(clip);
            return Task.CompletedTask;
        }

        phone.OfferText("폰에서");
        var text = await link.ReceiveClipboardAsync((value, _) => Write(value), (value, _) => Write(value));
        var png = ClipboardRulesTests.Png(2, 2, 1300);
        phone.OfferImage(png);
        var image = await link.ReceiveClipboardAsync((value, _) => Write(value), (value, _) => Write(value));

        Assert.Equal(("clipboard_written", "폰에서"), (text.Status, text.Text));
        Assert.Equal("clipboard_written", image.Status);
        Assert.Equal(["폰에서", png], written);
        Assert.False(phone.HasClip);
        Assert.Same(ReceiveResult.NothingWaiting, await link.ReceiveClipboardAsync((value, _) => Write(value), (value, _) => Write(value)));
    }

    [Fact]
    public async Task Disconnecting_ends_the_exchange_under_way_and_the_next_call_connects_again()
    {
        var (link, phone, _) = Link();
        await link.CheckAsync();
        phone.Answers = false;

        var send = link.SendTextAsync("cut off");
        while (phone.ReceivedTexts.Count == 0)
            await Task.Delay(5);
        Assert.True(await link.DisconnectAsync());

        Assert.Equal("BLUETOOTH_INTERRUPTED", (await Assert.ThrowsAsync<BridgeException>(() => send)).Code);
        phone.Answers = true;
        Assert.Equal(SendDisposition.Written, await link.SendTextAsync("again"));
        Assert.Equal(2, phone.Connections);
    }

    [Fact]
    public async Task Refusals_before_anything_is_sent_carry_their_own_codes()
    {
        var (link, phone, store) = Link();
        var pairing = store.LoadPairing()!;

        phone.PhoneDeviceId = Guid.NewGuid().ToString("D");
        Assert.Equal("BLUETOOTH_OTHER_PHONE", (await Assert.ThrowsAsync<BridgeException>(() => link.SendTextAsync("x"))).Code);
        Assert.Equal(0, phone.HellosReceived);

        phone.PhoneDeviceId = pairing.PhoneDeviceId;
        phone.Token = BluetoothHandshake.RandomNonce();
        Assert.Equal("BLUETOOTH_AUTHENTICATION_FAILED", (await Assert.ThrowsAsync<BridgeException>(() => link.SendTextAsync("x"))).Code);
        Assert.Equal(0, phone.MessagesReceived);

        phone.Token = pairing.Token;
        phone.Availability = BleCentralAvailability.PoweredOff;
        Assert.Equal("BLUETOOTH_POWERED_OFF", (await Assert.ThrowsAsync<BridgeException>(() => link.SendTextAsync("x"))).Code);

        phone.Availability = BleCentralAvailability.Supported;
        phone.Answers = false;
        Assert.Equal("BLUETOOTH_NOT_FOUND", (await Assert.ThrowsAsync<BridgeException>(() => link.SendTextAsync("x"))).Code);
        Assert.Equal(BluetoothLinkState.NotFound, (await link.CheckAsync()).State);

        var unpaired = new BluetoothLink(phone, new MemoryPairingStore(), Options());
        Assert.Equal("BLUETOOTH_NOT_PAIRED", (await Assert.ThrowsAsync<BridgeException>(() => unpaired.SendTextAsync("x"))).Code);
        var disabled = new BluetoothLink(phone, store, Options(() => false));
        Assert.Equal(BluetoothLinkState.Disabled, (await disabled.CheckAsync()).State);
        Assert.Empty(phone.ReceivedTexts);
    }
}
