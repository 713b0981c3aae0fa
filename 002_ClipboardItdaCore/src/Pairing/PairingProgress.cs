namespace ClipboardItda.Core.Pairing;

using ClipboardItda.Core.Wire;

/// The status-poll owner: cadence, bounded retries, and the generation that keeps an old
/// session's answer out of a newer one.
///
/// Kept free of the network on purpose. `PairingClient` owns the bytes; this owns the rules
/// that decide *when* the next read happens, *how many* failures are tolerable, and *whether* a
/// late answer still belongs to the attempt that requested it. Keeping the rules separate is
/// what lets the state machine be tested without a phone on the other end.
///
/// Thread-safe. The poll happens on a background thread while cancel, the user-facing retry and
/// `Begin` arrive from the UI thread.
public sealed class PairingProgress
{
    /// The contract's status interval plus 200 ms, shared with `PairingClient`.
    public static readonly TimeSpan MinimumPollInterval =
        ProtocolContract.PairingStatusInterval + TimeSpan.FromMilliseconds(200);

    public static readonly TimeSpan MaximumPollInterval = TimeSpan.FromSeconds(5);

    /// `WIFI_PAIRING_TRANSIENT_ERROR` is "retry up to three times", so the third consecutive
    /// failure demands the user's decision rather than looping forever against a dead route.
    public const int MaxTransientFailures = 3;

    /// After this many back-to-back slow-downs the loop stops hammering a phone that has asked
    /// repeatedly to be left alone, and waits for the user instead.
    public const int MaxConsecutiveRateLimits = 8;

    /// The cadence is server-paced, so attempt counts are defense-in-depth - not user policy.
    /// The deadlines and the retained identity bound the loop; this count is sized so a
    /// compliant exchange still fits.
    public static readonly int MaxPolls =
        (int)(ProtocolContract.PairingRequestWindow.Ticks / MinimumPollInterval.Ticks) + 50;

    private readonly TimeProvider _time;
    private readonly object _lock = new();

    /// <summary>
    /// Begin and Invalidate both increment this. A caller keeps the value it was handed and checks
    /// IsCurrent before applying an answer, so anything from before the latest increment is
    /// dropped.
    /// </summary>
    private long _generation;
    private int _pollCount;
    private int _statusFailures;
    private int _completionFailures;
    private int _rateLimits;
    private bool _pollInFlight;
    private bool _paused;
    private PairingHalt? _halt;
    private TimeSpan _spacing;
    private DateTimeOffset? _lastPollFinished;
    private DateTimeOffset? _requestDeadline;
    private DateTimeOffset? _recoveryDeadline;

    public PairingProgress(TimeProvider? time = null)
    {
        _time = time ?? TimeProvider.System;
        _spacing = MinimumPollInterval;
    }

    public long Generation
    {
        get
        {
            lock (_lock) { return _generation; }
        }
    }

    public bool Paused
    {
        get
        {
            lock (_lock) { return _paused; }
        }
    }

    public PairingHalt? Halt
    {
        get
        {
            lock (_lock) { return _halt; }
        }
    }

    /// The interval the next poll will honour, including any slow-down the phone has asked for.
    public TimeSpan PollInterval
    {
        get
        {
            lock (_lock) { return _spacing; }
        }
    }

    public int PollCount
    {
        get
        {
            lock (_lock) { return _pollCount; }
        }
    }

    /// Starts a new generation and returns it. Every counter and pause resets.
    public long Begin()
    {
        lock (_lock)
        {
            _generation++;
            _pollCount = 0;
            _statusFailures = 0;
            _completionFailures = 0;
            _rateLimits = 0;
            _spacing = MinimumPollInterval;
            _lastPollFinished = null;
            // A poll still running from the previous generation no longer blocks the new one. Its
            // EndPoll, carrying the old generation, leaves this flag alone.
            _pollInFlight = false;
            _requestDeadline = null;
            _recoveryDeadline = null;
            _paused = false;
            _halt = null;
            return _generation;
        }
    }

    /// Makes every outstanding answer stale without starting anything new - what back and cancel
    /// "immediately ignore completion callbacks" means.
    public long Invalidate()
    {
        lock (_lock)
        {
            _generation++;
            _pollInFlight = false;
            _requestDeadline = null;
            _recoveryDeadline = null;
            // Paused with no halt: MayPoll refuses, but there is no reason to show.
            _paused = true;
            _halt = null;
            return _generation;
        }
    }

    public bool IsCurrent(long generation)
    {
        lock (_lock) { return generation == _generation; }
    }

    /// The request deadline and recovery deadline gate every poll and resume independently,
    /// each honoured until its own expiry; only positive remaining times are taken.
    public void SetDeadlines(long? requestRemainingMs, long? sessionRemainingMs)
    {
        // Read once so both deadlines are measured from the same instant.
        var now = _time.GetUtcNow();
        lock (_lock)
        {
            // A null, zero or negative value leaves an existing deadline as it was rather than
            // clearing it.
            if (requestRemainingMs is > 0) _requestDeadline = now.AddMilliseconds(requestRemainingMs.Value);
            if (sessionRemainingMs is > 0) _recoveryDeadline = now.AddMilliseconds(sessionRemainingMs.Value);
        }
    }

    public int RemainingSeconds
    {
        get
        {
            lock (_lock)
            {
                if (_requestDeadline is not { } deadline)
                {
                    return 0;
                }

                var remaining = deadline - _time.GetUtcNow();
                // Rounded up so the display reaches 0 only at expiry: 1.2 s left shows 2. No
                // request deadline reads as 0 here, even though HasRequestTimeLocked treats it as
                // time left.
                return remaining > TimeSpan.Zero ? (int)Math.Ceiling(remaining.TotalSeconds) : 0;
            }
        }
    }

    /// A missing request deadline counts as time left; a missing recovery deadline does not.
    private bool HasRequestTimeLocked() =>
        _requestDeadline is not { } deadline || deadline > _time.GetUtcNow();

    /// <summary>
    /// With no recovery deadline set, polling runs only while the request deadline allows.
    /// </summary>
    private bool HasRecoveryTimeLocked() =>
        _recoveryDeadline is { } deadline && deadline > _time.GetUtcNow();

    /// Whether another poll is permitted at all: not paused, and the attempt budget unspent.
    /// Exposed separately from `TryBeginPoll` so a caller can check without rate-limiting.
    public bool MayPoll()
    {
        lock (_lock) { return MayPollLocked(); }
    }

    private bool MayPollLocked()
    {
        if (_paused || _halt is not null)
        {
            return false;
        }

        if (!HasRequestTimeLocked() && !HasRecoveryTimeLocked())
        {
            // Recorded from inside the permission check, so the next reader of Halt sees this
            // reason.
            StopLocked("연결 요청 시간이 끝났습니다. 휴대폰에서 새 요청을 시작해 주세요.");
            return false;
        }

        if (_pollCount >= MaxPolls)
        {
            StopLocked("상태 확인 한도에 도달했습니다. 새 요청을 시작해 주세요.");
            return false;
        }

        // Each true result spends one unit of the MaxPolls budget, including calls through
        // MayPoll.
        _pollCount++;
        return true;
    }

    /// Claims the next poll slot, or returns false if it is too soon. One poll in flight at a
    /// time: a second caller waits rather than stacking connections on the server.
    public bool TryBeginPoll()
    {
        lock (_lock)
        {
            if (_pollInFlight)
            {
                return false;
            }

            // The gap is measured from when the last poll finished. A slow reply therefore does
            // not shorten the wait before the next one.
            if (_lastPollFinished is { } finished && _time.GetUtcNow() - finished < _spacing)
            {
                return false;
            }

            if (!MayPollLocked())
            {
                return false;
            }

            _pollInFlight = true;
            return true;
        }
    }

    /// Releases the in-flight slot. Always pair with `TryBeginPoll`, including on the failure
    /// path - a leaked slot strands polling.
    public void EndPoll(long? generation = null)
    {
        lock (_lock)
        {
            // A late EndPoll from an older generation must not free the slot a newer poll holds. A
            // null generation releases unconditionally.
            if (generation is null || generation == _generation)
            {
                _pollInFlight = false;
            }

            // Stamped even for a stale generation, so the next poll still waits a full interval.
            _lastPollFinished = _time.GetUtcNow();
        }
    }

    /// Records a status answer. Returns true when polling should continue, false when it has
    /// given control back to the user (paused) - a failed store is reported, never swallowed.
    public bool RecordStatus(PairingOutcome outcome)
    {
        switch (outcome)
        {
            case PairingOutcome.Applied:
                lock (_lock)
                {
                    _statusFailures = 0;
                    _rateLimits = 0;
                    _spacing = MinimumPollInterval;
                }

                return true;

            case PairingOutcome.RateLimited:
                lock (_lock)
                {
                    // A slow-down is a live answer from the phone, so it clears the
                    // transient-failure streak.
                    _statusFailures = 0;
                    _rateLimits++;
                    _spacing = Spacing(_rateLimits);
                    if (_rateLimits < MaxConsecutiveRateLimits)
                    {
                        return true;
                    }
                }

                Pause("휴대폰이 확인 요청을 잠시 제한하고 있습니다. 잠시 뒤 계속 확인을 눌러 주세요.");
                return false;

            case PairingOutcome.Transient:
                lock (_lock)
                {
                    _statusFailures++;
                    if (_statusFailures < MaxTransientFailures)
                    {
                        return true;
                    }
                }

                Pause("연결 확인이 3회 실패했습니다. 계속 확인을 눌러 주세요.");
                return false;

            // Any other outcome, Fatal included, returns false without pausing or setting a halt.
            // The caller decides how to stop.
            default:
                return false;
        }
    }

    /// The minimum interval, doubled per consecutive slow-down up to four times, capped at 5 s.
    private static TimeSpan Spacing(int consecutiveRateLimits)
    {
        // The factor is 2 after one slow-down and 4 from two onward. With a 1.5 s minimum, for
        // example: 3 s, then 6 s capped to 5 s.
        var doubled = MinimumPollInterval * (1 << Math.Min(consecutiveRateLimits, 2));
        return doubled < MaximumPollInterval ? doubled : MaximumPollInterval;
    }

    /// Records a completion-check answer. `Fatal` ends polling at once; any other failure
    /// counts toward the cap and pauses at it.
    public bool RecordCompletion(PairingOutcome outcome)
    {
        if (outcome == PairingOutcome.Applied)
        {
            lock (_lock)
            {
                _completionFailures = 0;
            }

            return true;
        }

        // Fatal neither counts toward the cap nor pauses. The caller must Stop with its own
        // reason.
        if (outcome == PairingOutcome.Fatal)
        {
            return false;
        }

        lock (_lock)
        {
            // Counted apart from _statusFailures, so a streak of one kind is not cleared by
            // success of the other.
            _completionFailures++;
            if (_completionFailures < MaxTransientFailures)
            {
                return true;
            }
        }

        Pause("설정 확인이 3회 실패했습니다. 저장된 내용은 그대로 있습니다. 계속 확인을 눌러 주세요.");
        return false;
    }

    /// Stops with a result the user can act on. `AlreadyLocalized` tells the UI the reason is
    /// user-facing text from the phone that should be shown as-is.
    public void Pause(string reason, bool alreadyLocalized = false)
    {
        lock (_lock)
        {
            _paused = true;
            _halt = new PairingHalt(reason, alreadyLocalized);
        }
    }

    public void Stop(string reason, bool alreadyLocalized = false)
    {
        lock (_lock)
        {
            StopLocked(reason, alreadyLocalized);
        }
    }

    private void StopLocked(string reason, bool alreadyLocalized = false)
    {
        _paused = true;
        _halt = new PairingHalt(reason, alreadyLocalized);
    }

    /// Continues after a pause (for example a failed store) with the streaks reset. Refuses if
    /// both deadlines have gone or the poll budget is spent.
    public bool Resume()
    {
        lock (_lock)
        {
            if (!_paused)
            {
                return false;
            }

            if (!HasRequestTimeLocked() && !HasRecoveryTimeLocked())
            {
                return false;
            }

            // Resume resets the status, completion and rate-limit streaks but never _pollCount.
            // Only Begin clears that, so reaching the poll cap ends this generation.
            if (_pollCount >= MaxPolls)
            {
                return false;
            }

            _statusFailures = 0;
            _completionFailures = 0;
            _rateLimits = 0;
            _spacing = MinimumPollInterval;
            // The first poll after resuming waits a full minimum interval instead of firing
            // immediately.
            _lastPollFinished = _time.GetUtcNow();
            _paused = false;
            _halt = null;
            return true;
        }
    }
}
