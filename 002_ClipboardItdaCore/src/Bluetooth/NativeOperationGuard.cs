/*
 * Counts native calls that may outlive a caller's cancelled await, so shutdown can wait for them
 * to finish. AwaitAsync counts each call in through Enter before awaiting it, and a background
 * Watch task counts it out through Leave only once the native task itself ends, even after a
 * cancellation. A completion source tells Watch whether the caller took the value; if the caller
 * was cancelled instead, Watch hands any late non-null result to the discard callback.
 * WaitUntilSettledAsync waits on the idle source, which is replaced when the count leaves zero and
 * completed when it returns to zero.
 */
namespace ClipboardItda.Core.Bluetooth;

public sealed class NativeOperationGuard
{
    private readonly object _lock = new();
    /// <summary>
    /// Starts completed, so SettledTask reports idle before any call is counted.
    /// </summary>
    private TaskCompletionSource _idle = SettledSource();
    private int _outstanding;

    public bool Settled { get { lock (_lock) { return _outstanding == 0; } } }
    public int Outstanding { get { lock (_lock) { return _outstanding; } } }
    public Task SettledTask { get { lock (_lock) { return _idle.Task; } } }

    /// <summary>
    /// Await one native call. If the await is cancelled while the native call
    /// is still unanswered, the call still counts as outstanding until it
    /// settles, and a value that arrives late goes to <paramref name="discardLate"/>.
    /// </summary>
    public async Task<T> AwaitAsync<T>(Task<T> native, Action<T>? discardLate = null, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(native);
        Enter();
        var taken = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Not awaited on purpose: it outlives a cancelled caller and owns the matching Leave.
        _ = Watch(native, discardLate, taken);
        try
        {
            T value = await native.WaitAsync(cancellationToken).ConfigureAwait(false);
            // The caller took the value, so nothing is discarded.
            taken.TrySetResult(true);
            return value;
        }
        catch (OperationCanceledException)
        {
            // False marks the value as abandoned, so Watch routes a late result to discardLate.
            taken.TrySetResult(false);
            throw;
        }
        catch
        {
            // A native fault is not an abandonment, so nothing is discarded.
            taken.TrySetResult(true);
            throw;
        }
    }

    public async Task AwaitAsync(Task native, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(native);
        await AwaitAsync(Wrapped(native), cancellationToken: cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Waits up to the budget for every outstanding native call to settle.</summary>
    public async Task<bool> WaitUntilSettledAsync(TimeSpan budget, CancellationToken cancellationToken = default)
    {
        if (budget <= TimeSpan.Zero)
        {
            return Settled;
        }
        try
        {
            await SettledTask.WaitAsync(budget, cancellationToken).ConfigureAwait(false);
            return true;
        }
        catch (TimeoutException)
        {
            return false;
        }
        catch (OperationCanceledException)
        {
            // On cancellation the current count decides the answer instead of an exception.
            return Settled;
        }
    }

    private async Task Watch<T>(Task<T> native, Action<T>? discardLate, TaskCompletionSource<bool> taken)
    {
        try
        {
            bool applied = await taken.Task.ConfigureAwait(false);
            bool abandoned = !applied;
            T value;
            try { value = await native.ConfigureAwait(false); }
            catch (Exception) { return; }
            if (abandoned && discardLate is not null && value is not null)
            {
                try { discardLate(value); }
                catch (Exception) { }
            }
        }
        finally
        {
            Leave();
        }
    }

    private static async Task<bool> Wrapped(Task native)
    {
        await native.ConfigureAwait(false);
        return true;
    }

    private void Enter()
    {
        lock (_lock)
        {
            // Only the step up from zero creates a fresh pending source; later entries share it.
            if (_outstanding++ == 0)
            {
                _idle = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            }
        }
    }

    private void Leave()
    {
        lock (_lock)
        {
            // Reaching zero completes the current source and releases waiters on SettledTask.
            if (--_outstanding == 0)
            {
                _idle.TrySetResult();
            }
        }
    }

    private static TaskCompletionSource SettledSource()
    {
        var source = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        source.SetResult();
        return source;
    }
}
