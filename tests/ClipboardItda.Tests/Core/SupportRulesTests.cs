/*
 * Tests the support rules: release version parsing, evaluating the update feed, the daily purchase
 * reminder, and three small state holders. EchoGuard suppresses local copies of remote writes, and
 * LatestOnlyQueue keeps one pending value. ConnectionWatchdog decides when to probe the phone,
 * driven by ManualTime so the clock only moves when the test advances it. Manifest builds feed
 * JSON that UpdateJobTests also serves over HTTPS.
 */
using System.Text;
using ClipboardItda.Core.Bridge;
using ClipboardItda.Core.Support;
using ClipboardItda.Tests.Support;

namespace ClipboardItda.Tests.Core;

public class SupportRulesTests
{
    /// <summary>
    /// The $$$ raw string needs triple braces for interpolation, so JSON braces stay literal. The
    /// download entry is keyed by UpdateFeed.ThisRuntime, which lets Evaluate find it. The default
    /// package URL is on the same host as the feed address used in these tests.
    /// </summary>
    public static byte[] Manifest(string version, string? url = null, string sha256 = "", long size = 1) =>
        Encoding.UTF8.GetBytes($$$"""
            {"schemaVersion":1,"app":"clipboard-itda","version":"{{{version}}}","releasePage":"https://updates.example/release",
             "downloads":{"{{{UpdateFeed.ThisRuntime}}}":{"url":"{{{url ?? "https://updates.example/pkg"}}}","sha256":"{{{sha256}}}","size":{{{size}}} } } }
            """);

    [Fact]
    public void ReleaseVersion_takes_three_plain_numbers_and_compares_them_as_numbers()
    {
        // Parts compare as numbers, so 10 > 9 even though "1.10.0" sorts before "1.9.9" as text.
        Assert.True(ReleaseVersion.Parse("1.10.0") > ReleaseVersion.Parse("1.9.9"));
        Assert.Equal(ReleaseVersion.Parse("2.0.1"), ReleaseVersion.Parse("2.0.1"));
        // Refused forms include two parts, a leading zero, a part too large for its number type,
        // and a non-ASCII digit.
        Assert.Null(ReleaseVersion.Parse("1.2"));
        Assert.Null(ReleaseVersion.Parse("1.02.3"));
        Assert.Null(ReleaseVersion.Parse("1.2.3000000000"));
        Assert.Null(ReleaseVersion.Parse("1.٢.3"));
    }

    [Fact]
    public void UpdateFeed_Evaluate_reports_newer_releases_and_drops_packages_off_the_feed_host()
    {
        var feed = new Uri("https://updates.example/feed.json");
        var digest = new string('a', 64);

        var newer = UpdateFeed.Evaluate(Manifest("1.2.0", sha256: digest, size: 10), "1.0.0", feed);
        Assert.Equal(UpdateState.Available, newer.State);
        // The package keeps the digest in uppercase even though the manifest gives it in
        // lowercase.
        Assert.Equal(new UpdatePackage(new Uri("https://updates.example/pkg"), digest.ToUpperInvariant(), 10), newer.Package);
        // A package URL on another host, or a digest that isn't 64 hex characters, leaves Package
        // null.
        Assert.Null(UpdateFeed.Evaluate(Manifest("1.2.0", "https://elsewhere.example/pkg", digest, 10), "1.0.0", feed).Package);
        Assert.Null(UpdateFeed.Evaluate(Manifest("1.2.0", sha256: "xyz", size: 10), "1.0.0", feed).Package);
        Assert.Equal(UpdateState.Current, UpdateFeed.Evaluate(Manifest("1.0.0"), "1.0.0", feed).State);
        // A manifest without the expected fields, or a running version that doesn't parse, gives
        // Unavailable rather than a guess.
        Assert.Equal(UpdateState.Unavailable, UpdateFeed.Evaluate("{}"u8, "1.0.0", feed).State);
        Assert.Equal(UpdateState.Unavailable, UpdateFeed.Evaluate(Manifest("1.2.0"), "dev", feed).State);
        // A plain-http feed address is refused outright.
        Assert.Null(UpdateFeed.ConfiguredAddress("http://updates.example/feed.json"));
    }

    [Fact]
    public void PurchaseReminder_is_due_at_each_seventh_send_of_a_day_until_dismissed()
    {
        var reminder = new PurchaseReminder();
        var repeated = Guid.NewGuid();
        // Six sends, the first with the id `repeated`.
        for (var count = 0; count < 6; count++)
            reminder.Record(count == 0 ? repeated : Guid.NewGuid(), "2026-12-13");
        // Sending `repeated` again is not counted, so the count stays at 6 and no reminder is due.
        reminder.Record(repeated, "2026-12-13");
        Assert.False(reminder.NeedsReminder);

        // The seventh distinct send of the day makes the reminder due.
        reminder.Record(Guid.NewGuid(), "2026-12-13");
        Assert.True(reminder.NeedsReminder);
        reminder.Dismiss();
        Assert.False(reminder.NeedsReminder);
        // After Dismiss, seven more sends bring the count to 14 and the reminder is due again. It
        // falls due at every multiple of seven.
        for (var count = 0; count < 7; count++)
            reminder.Record(Guid.NewGuid(), "2026-12-13");
        Assert.True(reminder.NeedsReminder);

        // A new day restarts the count at 1 and clears the due state.
        reminder.Record(Guid.NewGuid(), "2026-12-14");
        Assert.Equal(1, reminder.Count);
        Assert.False(reminder.NeedsReminder);
        // 23:00 at offset zero gives that same day, so the date comes from the value's own offset.
        Assert.Equal("2026-12-13", PurchaseReminder.Today(new DateTimeOffset(2026, 12, 13, 23, 0, 0, TimeSpan.Zero)));
    }

    [Fact]
    public void EchoGuard_ignores_one_local_copy_of_a_remote_write_and_forgets_the_oldest()
    {
        // With remember: 2 the guard holds at most two pending remote writes, text or bytes.
        var guard = new EchoGuard(remember: 2);
        guard.RecordRemoteWrite("from phone");
        guard.RecordRemoteWrite([1, 2, 3]);

        // A match is consumed: the first local copy is ignored and the second is not. A byte
        // prefix such as [1, 2] does not match [1, 2, 3].
        Assert.True(guard.ShouldIgnore("from phone"));
        Assert.False(guard.ShouldIgnore("from phone"));
        Assert.False(guard.ShouldIgnore([1, 2]));

        // The pending writes are now [1, 2, 3] and "b". Adding "c" drops the oldest, so [1, 2, 3]
        // is no longer ignored.
        guard.RecordRemoteWrite("b");
        guard.RecordRemoteWrite("c");
        Assert.False(guard.ShouldIgnore([1, 2, 3]));
        Assert.True(guard.ShouldIgnore("c"));
    }

    [Fact]
    public void LatestOnlyQueue_keeps_only_the_newest_value_and_hands_it_out_once()
    {
        var queue = new LatestOnlyQueue<string>();
        // Offer returns the value it replaced, or null if none was pending. Take empties the
        // queue, so a second Take returns null.
        Assert.Null(queue.Offer("first"));
        Assert.Equal("first", queue.Offer("second"));
        Assert.Equal("second", queue.Take());
        Assert.Null(queue.Take());
        Assert.False(queue.HasPending);
    }

    [Fact]
    public async Task ConnectionWatchdog_waits_its_interval_retries_sooner_after_failure_and_notices_sleep()
    {
        var time = new ManualTime(new DateTimeOffset(2026, 12, 13, 9, 0, 0, TimeSpan.Zero));
        var watchdog = new ConnectionWatchdog(time);
        var answer = true;
        var probes = 0;
        // The probe counts calls and returns whatever `answer` holds at that moment.
        Task<bool> Probe(CancellationToken _) { probes++; return Task.FromResult(answer); }

        var first = await watchdog.TickAsync(Probe);
        Assert.Equal(new WatchdogTick(ConnectionState.Connected, true, false, ConnectionWatchdog.DefaultInterval), first);

        // 10 seconds is under the default interval, so the tick returns without probing.
        time.Advance(TimeSpan.FromSeconds(10));
        Assert.False((await watchdog.TickAsync(Probe)).Checked);
        Assert.Equal(1, probes);

        // At 35 seconds in, the interval has passed. A failed probe marks the state Disconnected
        // and asks for the shorter RetryInterval.
        time.Advance(TimeSpan.FromSeconds(25));
        answer = false;
        var failed = await watchdog.TickAsync(Probe);
        Assert.Equal(ConnectionState.Disconnected, failed.State);
        Assert.Equal(ConnectionWatchdog.RetryInterval, failed.NextDelay);

        // A ten-minute gap between ticks is reported as ResumedFromSleep, and the probe runs
        // again.
        time.Advance(TimeSpan.FromMinutes(10));
        answer = true;
        var resumed = await watchdog.TickAsync(Probe);
        Assert.True(resumed.ResumedFromSleep);
        Assert.Equal(ConnectionState.Connected, resumed.State);

        // RequestImmediateCheck makes the next tick probe even though the interval has not passed.
        watchdog.RequestImmediateCheck();
        Assert.True((await watchdog.TickAsync(Probe)).Checked);
        // A probe that throws lets the exception escape TickAsync, and the state stays at its last
        // value, Connected.
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
        {
            watchdog.RequestImmediateCheck();
            return watchdog.TickAsync(_ => throw new InvalidOperationException());
        });
        Assert.Equal(ConnectionState.Connected, watchdog.State);
    }
}
