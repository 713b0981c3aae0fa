using ClipboardItda.App.Localization;
using ClipboardItda.App.Services;
using ClipboardItda.Core.Bridge;
using ClipboardItda.Core.Discovery;
using ClipboardItda.Core.Pairing;
using ClipboardItda.Core.Transport;
using ClipboardItda.Platform.System;
using ClipboardItda.Tests.Bluetooth;
using ClipboardItda.Tests.Core;
using ClipboardItda.Tests.Support;

namespace ClipboardItda.Tests.App;

/// <summary>Engines set the shared language, so these run one at a time.</summary>
[Collection("engine")]
public class EngineTests
{
    [Fact]
    public async Task Finding_the_phone_and_pairing_with_it_keeps_the_pairing()
    {
        await using var rig = await EngineRig.StartAsync(paired: false);

        var phone = (await rig.Engine.FindPhonesAsync()).Single(found => found.DeviceId == rig.Phone.DeviceId);
        var binding = await rig.Engine.JoinAsync(phone, rig.Phone.ConnectionNumber);
        rig.Phone.Approve();
        var device = await rig.Engine.WaitForApprovalAsync(await rig.Engine.ApproveAsync());

        Assert.Equal(rig.Phone.Fingerprint, phone.Fingerprint);
        Assert.Equal(rig.Phone.Comparison, binding.Comparison);
        Assert.Equal(rig.Phone.Token, device!.Token);
        Assert.Equal(device, rig.Store.LoadPairing());
        Assert.Equal(1, rig.Phone.PairedComputers);
    }

    [Fact]
    public async Task An_unanswered_join_is_resent_and_keep_checking_goes_on_after_three_failed_checks()
    {
        await using var rig = await EngineRig.StartAsync(paired: false);
        void StopAtInfo(string kind)
        {
            if (kind == PairingKind.Info)
                rig.Phone.Stop();
        }

        rig.Phone.RequestRead += StopAtInfo;
        var unanswered = await Assert.ThrowsAsync<TransportFailure>(() => rig.Engine.JoinAsync(rig.Advertised, rig.Phone.ConnectionNumber));
        var attempt = rig.Store.LoadAttempt()!;
        rig.Phone.RequestRead -= StopAtInfo;
        rig.Phone.Start(rig.Phone.Host, rig.Phone.Port);
        var binding = await rig.Engine.JoinAsync(rig.Advertised, rig.Phone.ConnectionNumber);
        var resent = rig.Store.LoadAttempt()!;
        await rig.Engine.ApproveAsync();
        rig.Phone.Stop();
        var halted = await rig.Engine.WaitForApprovalAsync(binding);
        var halt = rig.Engine.Progress.Halt;
        rig.Phone.Start(rig.Phone.Host, rig.Phone.Port);
        rig.Phone.Approve();
        void DropCredentials(string kind)
        {
            if (kind == PairingKind.Credentials)
                throw new IOException("The phone hung up before answering.");
        }

        rig.Phone.RequestRead += DropCredentials;
        var unstored = await rig.Engine.KeepCheckingAsync();
        var storeHalt = rig.Engine.Progress.Halt;
        rig.Phone.RequestRead -= DropCredentials;
        var device = await rig.Engine.KeepCheckingAsync();

        Assert.Equal((TransportStage.TcpConnect, null), (unanswered.Stage, attempt.BindingId));
        Assert.Equal((attempt.AttemptId, attempt.Operations, attempt.ClientNonce), (resent.AttemptId, resent.Operations, resent.ClientNonce));
        Assert.Equal(rig.Phone.Comparison, binding.Comparison);
        Assert.Null(halted);
        Assert.Equal("연결 확인이 3회 실패했습니다. 계속 확인을 눌러 주세요.", halt!.Reason);
        Assert.Null(unstored);
        Assert.Equal("설정 확인이 3회 실패했습니다. 저장된 내용은 그대로 있습니다. 계속 확인을 눌러 주세요.", storeHalt!.Reason);
        Assert.Equal(rig.Phone.Token, device!.Token);
        Assert.Equal(device, rig.Store.LoadPairing());
        Assert.Equal(1, rig.Phone.PairedComputers);
    }

    [Fact]
    public async Task The_clipboard_goes_to_the_phone_as_text_or_image()
    {
        await using var rig = await EngineRig.StartAsync();
        var png = ClipboardRulesTests.Png(5, 5, 700);

        rig.Clipboard.WriteText("복사한 글");
        Assert.Equal(SendDisposition.Written, await rig.Engine.SendClipboardAsync());
        rig.Clipboard.WriteImage(png);
        Assert.Equal(SendDisposition.Written, await rig.Engine.SendClipboardAsync());

        Assert.Equal(["복사한 글"], rig.Phone.ReceivedTexts);
        Assert.Equal(png, Assert.Single(rig.Phone.ReceivedImages));
    }

    [Fact]
    public async Task The_phone_clip_lands_on_the_clipboard_as_text_or_image()
    {
        await using var rig = await EngineRig.StartAsync();
        var png = ClipboardRulesTests.Png(5, 5, 700);

        rig.Phone.OfferText("폰의 글");
        Assert.Equal("clipboard_written", (await rig.Engine.ReceiveClipboardAsync()).Status);
        Assert.Equal("폰의 글", rig.Clipboard.ReadText());
        rig.Phone.OfferImage(png);
        Assert.Equal("clipboard_written", (await rig.Engine.ReceiveClipboardAsync()).Status);
        Assert.Equal(png, rig.Clipboard.ReadImagePng());
    }

    [Fact]
    public async Task A_typed_address_is_the_paired_phone_only_where_it_answers()
    {
        await using var rig = await EngineRig.StartAsync();
        var parts = TestNetwork.Host.Split('.');
        var neighbour = string.Join('.', parts[..3].Append(((int.Parse(parts[3]) + 1) % 250).ToString()));

        Assert.Equal(new AddressCheck(ManualEntryError.None, true), await rig.Engine.CheckAddressAsync($"{rig.Phone.Host}:{rig.Phone.Port}"));
        Assert.Equal(new AddressCheck(ManualEntryError.None, false), await rig.Engine.CheckAddressAsync(neighbour));
    }

    [Fact]
    public async Task Phone_files_are_listed_received_under_a_new_name_declined_and_sent()
    {
        await using var rig = await EngineRig.StartAsync();
        var bytes = System.Security.Cryptography.RandomNumberGenerator.GetBytes(300_000);
        var wanted = rig.Phone.OfferFile("report.pdf", bytes);
        var unwanted = rig.Phone.OfferFile("big.iso", [5]);
        File.WriteAllText(Path.Combine(rig.Folder, "report.pdf"), "already here");
        var source = Path.Combine(rig.Folder, "to-phone.txt");
        File.WriteAllText(source, "hello phone");

        Assert.Equal(["report.pdf", "big.iso"], (await rig.Engine.FileOffersAsync())!.Select(offer => offer.Name));
        var received = await rig.Engine.ReceiveFileAsync(wanted, rig.Folder);
        await rig.Engine.DeclineFileAsync(unwanted);
        Assert.Equal(new FileSent("to-phone.txt", 11), await rig.Engine.SendFileAsync(source));

        Assert.Equal(Path.Combine(rig.Folder, "report (2).pdf"), received!.Path);
        Assert.True(received.Acknowledged);
        Assert.Equal(bytes, File.ReadAllBytes(received.Path));
        Assert.Empty(rig.Phone.OfferedFiles);
        Assert.Equal("hello phone"u8.ToArray(), rig.Phone.SavedFiles["to-phone.txt"]);
    }

    [Fact]
    public async Task Choosing_Bluetooth_moves_the_next_send_there_its_refusal_is_not_retried_over_LAN_and_leaving_it_closes_the_link()
    {
        await using var rig = await EngineRig.StartAsync();

        rig.Engine.SetTransport(ClipboardTransport.Bluetooth);
        rig.Bluetooth.Availability = BleCentralAvailability.PoweredOff;
        rig.Clipboard.WriteText("refused");
        var refused = await Assert.ThrowsAsync<TransportFailure>(() => rig.Engine.SendClipboardAsync());
        rig.Bluetooth.Availability = BleCentralAvailability.Supported;
        rig.Clipboard.WriteText("over the air");
        Assert.Equal(SendDisposition.Written, await rig.Engine.SendClipboardAsync());
        rig.Engine.SetTransport(ClipboardTransport.Lan);
        rig.Engine.SetTransport(ClipboardTransport.Bluetooth);
        rig.Clipboard.WriteText("on a new link");
        Assert.Equal(SendDisposition.Written, await rig.Engine.SendClipboardAsync());

        Assert.Equal(["over the air", "on a new link"], rig.Bluetooth.ReceivedTexts);
        Assert.Equal(2, rig.Bluetooth.Connections);
        Assert.Equal(("BLUETOOTH_POWERED_OFF", TransportDelivery.NotSent), (refused.Code, refused.Delivery));
        Assert.Empty(rig.Phone.ReceivedTexts);
        Assert.Equal(ClipboardTransport.Bluetooth, EngineSettings.Load(Path.Combine(rig.Folder, "settings.json")).Transport);
    }

    [Fact]
    public async Task A_check_marks_the_link_connected_and_reports_capabilities_once_with_the_plan()
    {
        await using var rig = await EngineRig.StartAsync();

        var tick = await rig.Engine.CheckLinkAsync();
        rig.Bluetooth.Availability = BleCentralAvailability.PoweredOff;
        rig.Engine.Watchdog.RequestImmediateCheck();
        await rig.Engine.CheckLinkAsync();

        Assert.Equal(ConnectionState.Connected, tick.State);
        Assert.Equal(new LinkCheck(ClipboardTransport.Lan, true), rig.Engine.LastCheck);
        Assert.Equal("supported", rig.Phone.RecordedBleCentral);
        Assert.Equal(CapabilityOutcome.Recorded, rig.Engine.Capabilities);
        Assert.Equal(new PhonePlanAnswer(PhonePlanStatus.Reported, new PhonePlan("free", 1, 1)), rig.Engine.Plan);
    }

    [Fact]
    public async Task A_pulled_clip_is_not_sent_back_but_a_different_one_is_and_the_seventh_send_brings_the_reminder()
    {
        await using var rig = await EngineRig.StartAsync();
        rig.Phone.OfferText("echo");
        await rig.Engine.ReceiveClipboardAsync();

        Assert.Null(await rig.Engine.SendClipboardAsync());
        for (var send = 1; send <= 7; send++)
        {
            Assert.False(rig.Engine.ReminderDue);
            rig.Clipboard.WriteText($"clip {send}");
            Assert.Equal(SendDisposition.Written, await rig.Engine.SendClipboardAsync());
        }

        Assert.True(rig.Engine.ReminderDue);
        rig.Engine.DismissReminder();
        Assert.False(rig.Engine.ReminderDue);
        Assert.Equal(7, rig.Phone.ReceivedTexts.Count);
    }

    [Fact]
    public async Task A_typed_address_that_is_not_private_IPv4_is_refused_with_its_error()
    {
        await using var rig = await EngineRig.StartAsync(paired: false);

        Assert.Equal(new AddressCheck(ManualEntryError.NotAnIPv4Address, false), await rig.Engine.CheckAddressAsync("phone.local"));
        Assert.Equal(new AddressCheck(ManualEntryError.NotAPrivateAddress, false), await rig.Engine.CheckAddressAsync("8.8.8.8"));
        Assert.Equal(0, rig.Phone.Requests);
    }

    [Fact]
    public void Strings_read_both_catalogues_and_fall_back_to_the_Korean_text()
    {
        try
        {
            Strings.Instance.Use(AppLanguage.English);
            Assert.Equal("Send", Strings.Instance["보내기"]);
            Assert.Equal("The image is too large.", Strings.Instance["이미지가 너무 큽니다."]);
            Assert.Equal("Bytes left: 12", Strings.Instance.Format("남은 바이트: {0}", 12));
            Strings.Instance.Use(AppLanguage.Japanese);
            Assert.Equal("送信", Strings.Instance["보내기"]);
            Assert.Equal("없는 글", Strings.Instance["없는 글"]);
        }
        finally
        {
            Strings.Instance.Use(AppLanguage.System);
        }
    }

    [Fact]
    public void PairingStamp_matches_only_the_exact_credentials()
    {
        var device = BluetoothLinkTests.Pairing();
        var stamp = PairingStamp.Of(device);

        Assert.True(stamp.Matches(device with { Host = "elsewhere" }));
        Assert.False(stamp.Matches(device with { CredentialGeneration = 2 }));
        Assert.False(stamp.Matches(device with { GrantId = Guid.NewGuid().ToString("D") }));
        Assert.False(stamp.Matches(null));
    }
}
