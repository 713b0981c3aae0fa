namespace ClipboardItda.Core.Bridge;

/// 연결 감시기의 한 번의 결과.
public sealed record WatchdogTick(
    ConnectionState State,
    bool Checked,
    bool ResumedFromSleep,
    TimeSpan NextDelay);

/// 한 간격으로 상태를 한 번 조회하는 감시기.
///
/// ## 별도 루프가 아니라 단일 러너의 구성품이다
///
/// 호출자는 한 번에 하나만 돌리며 프로브 예외를 대체하지 않고 올라오게 한다.
///
/// ## 측정 경계
///
/// - 시각은 <see cref="TimeProvider"/>만 쓴다. 간격은 운영에서 30초를 기준으로 삼고 생성자에서 바꿀 수 있다.
/// - 절전 복귀는 조회 간격이 예상보다 길게 벌어진 것으로 감지한다.
public sealed class ConnectionWatchdog
{
    /// 운영 조회 간격.
    public static readonly TimeSpan DefaultInterval = TimeSpan.FromSeconds(30);

    /// 실패 뒤 다시 조회하는 간격.
    public static readonly TimeSpan RetryInterval = TimeSpan.FromSeconds(5);

    /// 예상 간격보다 이만큼 더 벌어진 조회 두 번 사이는 감시기가 돌지 않은 시간으로 본다.
    public static readonly TimeSpan SleepGapThreshold = TimeSpan.FromMinutes(2);

    private readonly TimeProvider _time;
    private readonly TimeSpan _interval;
    private readonly object _lock = new();
    private DateTimeOffset? _lastObservedAt;
    private DateTimeOffset? _nextDueAt;
    private int _consecutiveFailures;
    private TimeSpan _scheduledDelay;
    private ConnectionState _state;
    private long _generation;
    private CancellationTokenSource? _inFlight;

    public ConnectionWatchdog(TimeProvider? time = null, TimeSpan? interval = null)
    {
        _time = time ?? TimeProvider.System;
        _interval = interval ?? DefaultInterval;
        _scheduledDelay = TimeSpan.Zero;
    }

    public ConnectionState State
    {
        get { lock (_lock) return _state; }
    }

    /// 한 번 조회한다. 조회가 이미 진행 중이거나 다음 조회 시각 전이면 조회하지 않고 현재 상태를 돌려준다.
    ///
    /// <para>조율은 토큰이 아니라 세대 수로 한다. 복귀나 <see cref="RequestImmediateCheck"/>가 진행 중인 조회를
    /// 대신하면 그 조회의 토큰을 취소하고, 뒤늦게 끝난 옛 조회는 상태나 스케줄을 바꾸지 않는다.</para>
    public async Task<WatchdogTick> TickAsync(
        Func<CancellationToken, Task<bool>> probe,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(probe);
        cancellationToken.ThrowIfCancellationRequested();

        // Linked, so both caller cancellation and being superseded cancel the probe.
        CancellationTokenSource attempt =
            CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);

        var now = _time.GetUtcNow();
        WatchdogTick? immediate = null;
        CancellationTokenSource? superseded = null;
        DateTimeOffset resolvedAt;
        WatchdogTick? result = null;
        bool cancelled = false;
        long generation;
        bool resumed;

        lock (_lock)
        {
            // The gap is measured against the last scheduled delay, falling back to the interval.
            // With 30s, more than 150s between ticks counts as a resume.
            var scheduled = _scheduledDelay > TimeSpan.Zero ? _scheduledDelay : _interval;
            // The first tick, or the first after RequestImmediateCheck, never counts as a resume.
            resumed = _lastObservedAt is { } last && now - last > scheduled + SleepGapThreshold;
            // Updated on every tick, including skipped ones, so the gap is measured between ticks.
            _lastObservedAt = now;

            if (resumed)
            {
                // A new generation makes the old probe's late result ignored; resetting failures
                // returns the delay to the interval.
                superseded = SupersedeLocked();
                _consecutiveFailures = 0;
                _nextDueAt = null;
            }

            generation = _generation;

            if (_inFlight is not null)
            {
                immediate = new WatchdogTick(_state, false, false, DelayLocked());
            }
            else if (_nextDueAt is { } due && now < due)
            {
                immediate = new WatchdogTick(_state, false, false, DelayLocked());
            }
            else
            {
                // 이 조회가 진행 중 자리를 잡는다.
                _inFlight = attempt;
            }
        }

        // Cancel callbacks may run synchronously, so they must not run under _lock.
        CancelOutsideLock(superseded);

        if (immediate is not null)
        {
            // 조회를 만들지 않은 경로도 자기 토큰은 자기가 닫는다.
            attempt.Dispose();
            return immediate;
        }

        bool observed;
        try
        {
            observed = await probe(attempt.Token).ConfigureAwait(false);
        }
        catch (Exception)
        {
            // A failed probe leaves state and failure count unchanged and only books the next due
            // time, unless superseded or cancelled by the caller.
            resolvedAt = _time.GetUtcNow();
            bool current;
            lock (_lock)
            {
                ReleaseLocked(attempt);

                // 이보다 새로운 세대가 있으면 예약은 그쪽 몫이므로 건드리지 않는다.
                current = generation == _generation;
                if (current && !cancellationToken.IsCancellationRequested)
                    _nextDueAt = resolvedAt + (_scheduledDelay > TimeSpan.Zero ? _scheduledDelay : _interval);
            }

            attempt.Dispose();

            if (!current && !cancellationToken.IsCancellationRequested)
            {
                // 이 실패는 옛 조회의 것이라 예약도 건드리지 않았다.
                return Stale();
            }

            // The caller sees the probe's exception, including its own cancellation.
            throw;
        }

        resolvedAt = _time.GetUtcNow();

        lock (_lock)
        {
            ReleaseLocked(attempt);

            // Caller cancellation wins over a completed result; nothing changes and
            // OperationCanceledException is thrown below.
            if (cancellationToken.IsCancellationRequested)
            {
                cancelled = true;
            }
            else if (generation != _generation)
            {
                // 복귀·즉시 조회가 이 조회를 대신했으면 스케줄을 과거 값으로 되돌리지 않는다.
                result = new WatchdogTick(_state, false, false, DelayLocked());
            }
            else
            {
                if (observed)
                {
                    _state = ConnectionState.Connected;
                    _consecutiveFailures = 0;
                }
                else
                {
                    _state = ConnectionState.Disconnected;
                    // Capped at 10; any nonzero count selects the retry interval.
                    _consecutiveFailures = Math.Min(_consecutiveFailures + 1, 10);
                }

                var delay = DelayLocked();
                _scheduledDelay = delay;
                _nextDueAt = resolvedAt + delay;
                // Using the finish time keeps a slow probe from looking like a sleep gap on the
                // next tick.
                _lastObservedAt = resolvedAt;
                result = new WatchdogTick(_state, true, resumed, delay);
            }
        }

        attempt.Dispose();

        if (cancelled || result is null)
        {
            throw new OperationCanceledException(cancellationToken);
        }

        return result;
    }

    /// 다음 조회까지의 간격. 실패가 거듭되면 짧아지고 회복하면 운영 간격으로 돌아간다.
    public TimeSpan NextDelay()
    {
        lock (_lock) return DelayLocked();
    }

    /// 진행 중인 조회를 옛 세대로 만들어 취소하고, 다음 조회가 간격을 기다리지 않고 바로 일어나게 한다.
    public void RequestImmediateCheck()
    {
        CancellationTokenSource? superseded;
        lock (_lock)
        {
            superseded = SupersedeLocked();
            // Clearing these means the next tick probes at once, cannot report a resume, and
            // measures gaps against the interval.
            _lastObservedAt = null;
            _nextDueAt = null;
            _consecutiveFailures = 0;
            _scheduledDelay = TimeSpan.Zero;
        }

        CancelOutsideLock(superseded);
    }

    private TimeSpan DelayLocked()
    {
        if (_consecutiveFailures == 0) return _interval;
        // The retry delay never exceeds the interval; with a 2s interval, failures still wait 2s.
        return RetryInterval < _interval ? RetryInterval : _interval;
    }

    /// 진행 중이던 조회를 옛 세대로 만든다. 호출자는 취소를 잠금 밖으로 내보낸다.
    private CancellationTokenSource? SupersedeLocked()
    {
        _generation++;
        return _inFlight;
    }

    /// 같은 조회만 자기가 잡은 자리를 비운다. 다른 조회가 잡은 자리는 덮어쓰지 않는다.
    private void ReleaseLocked(CancellationTokenSource attempt)
    {
        // A stale probe finishing late must not clear the slot a newer probe holds.
        if (ReferenceEquals(_inFlight, attempt))
            _inFlight = null;
    }

    private WatchdogTick Stale()
    {
        lock (_lock) return new WatchdogTick(_state, false, false, DelayLocked());
    }

    /// 취소 콜백이 잠금 안에서 돌지 않도록 잠금 밖에서 취소한다.
    private static void CancelOutsideLock(CancellationTokenSource? superseded)
    {
        if (superseded is null) return;
        try
        {
            // Ignored: the source may already be disposed, and callback failures must not escape
            // the caller.
            superseded.Cancel();
        }
        catch (ObjectDisposedException)
        {
        }
        catch (AggregateException)
        {
        }
    }
}
