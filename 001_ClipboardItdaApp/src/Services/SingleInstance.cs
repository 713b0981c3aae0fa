namespace ClipboardItda.App.Services;

/// <summary>
/// Enforces one copy running, and gives a second start a way to say "come forward" or "close" without
/// showing another interface.
/// </summary>
/// <remarks>
/// <para>
/// A signal with no listener yet simply sets the event; the first copy receives it once it begins
/// listening.
/// </para>
/// <para>
/// The names live in the <c>Local\</c> namespace, so they are scoped to the current session.
/// </para>
/// </remarks>
public sealed class SingleInstance : IDisposable
{
    private const string MutexName = @"Local\clipboard-itda.instance";
    private const string SignalName = @"Local\clipboard-itda.show";

    /// <summary>
    /// The name of the event that asks the running copy to close.
    /// </summary>
    public const string QuitSignalName = @"Local\clipboard-itda.quit";

    private readonly Mutex _mutex;
    private readonly EventWaitHandle _signal;
    private readonly EventWaitHandle _quit;
    private Thread? _listener;
    private readonly CancellationTokenSource _stop = new();

    private SingleInstance(Mutex mutex, EventWaitHandle signal, EventWaitHandle quit, bool isFirst)
    {
        _mutex = mutex;
        _signal = signal;
        _quit = quit;
        IsFirst = isFirst;
    }

    /// <summary>True when this is the first interface copy, and should start the engine.</summary>
    public bool IsFirst { get; }

    /// <summary>Raised on the listener thread when another copy asks this one to come forward.</summary>
    public event EventHandler? ShowRequested;

    /// <summary>Raised on the listener thread when another start asks the running copy to close.</summary>
    public event EventHandler? QuitRequested;

    /// <summary>Takes the claim. <see cref="IsFirst"/> is true for the copy that should start the engine.</summary>
    public static SingleInstance Acquire(string? scope = null)
    {
        var suffix = string.IsNullOrEmpty(scope) ? string.Empty : "." + scope;
        // Passing true requests initial ownership. `created` is true only when this call created
        // the mutex, and that alone decides IsFirst. The scope suffix gives each scope its own set
        // of names.
        var mutex = new Mutex(true, MutexName + suffix, out var created);
        // AutoReset wakes the listener once per Set. Repeated signals sent before the listener
        // waits collapse into one.
        var signal = new EventWaitHandle(false, EventResetMode.AutoReset, SignalName + suffix);
        var quit = new EventWaitHandle(false, EventResetMode.AutoReset, QuitSignalName + suffix);
        return new SingleInstance(mutex, signal, quit, created);
    }

    /// <summary>
    /// Starts a background thread that waits for another copy's signals and raises
    /// <see cref="ShowRequested"/> or <see cref="QuitRequested"/>. <see cref="Dispose"/> ends the
    /// thread. Does nothing unless this is the <see cref="IsFirst"/> copy, or when already listening.
    /// </summary>
    public void ListenForOtherCopies()
    {
        if (!IsFirst || _listener != null)
        {
            return;
        }

        _listener = new Thread(() =>
        {
            // The order fixes the WaitAny indices: 0 means show, 1 means quit, and 2, the stop
            // token, ends the loop.
            var handles = new WaitHandle[] { _signal, _quit, _stop.Token.WaitHandle };
            while (true)
            {
                var index = WaitHandle.WaitAny(handles);
                if (index == 0)
                {
                    // Handlers run on this background thread and must marshal to the UI
                    // themselves. An exception thrown by a handler ends the listener.
                    ShowRequested?.Invoke(this, EventArgs.Empty);
                    continue;
                }

                if (index == 1)
                {
                    QuitRequested?.Invoke(this, EventArgs.Empty);
                    continue;
                }

                // Only the stop token reaches here, after Dispose cancels it.
                break;
            }
        }) { IsBackground = true, Name = "clipboard-itda-instance" };
        _listener.Start();
    }

    /// <summary>Asks the running copy to come forward. Called on this (second) copy.</summary>
    public void SignalRunningCopy() => _signal.Set();

    /// <summary>Asks the running copy to close, if one is listening.</summary>
    public static void SignalQuit(string? scope = null)
    {
        var suffix = string.IsNullOrEmpty(scope) ? string.Empty : "." + scope;
        // A missing event means no copy has ever opened it, so there is nothing to signal and
        // nothing is created.
        if (EventWaitHandle.TryOpenExisting(QuitSignalName + suffix, out var quit))
        {
            using (quit)
            {
                quit.Set();
            }
        }
    }

    /// <summary>Stops listening and releases the claim.</summary>
    public void Dispose()
    {
        _stop.Cancel();
        // The wait is capped at one second. The thread is a background thread, so a hung handler
        // cannot keep the process alive.
        _listener?.Join(TimeSpan.FromSeconds(1));

        if (IsFirst)
        {
            try
            {
                // Only the copy that holds ownership may release. ApplicationException is raised
                // when Dispose runs on a thread that doesn't own the mutex.
                _mutex.ReleaseMutex();
            }
            catch (ApplicationException)
            {
            }
        }

        _mutex.Dispose();
        _signal.Dispose();
        _quit.Dispose();
        _stop.Dispose();
    }
}
