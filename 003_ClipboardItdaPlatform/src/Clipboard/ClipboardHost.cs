using System.Collections.Concurrent;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace ClipboardItda.Platform.Clipboard;

/// <summary>
/// A thread of its own with a message-only window that owns the clipboard. Every clipboard call
/// runs on this thread, which pumps its messages between calls, since the system sends clipboard
/// messages (such as a request to render) to the owner window.
/// </summary>
public sealed class ClipboardHost : IDisposable
{
    private const uint WmApp = 0x8000;
    private const uint WmQuit = 0x0012;
    private static readonly IntPtr MessageOnlyParent = new(-3);

    private readonly ConcurrentQueue<Action<IntPtr>> _work = new();
    private readonly object _lock = new();
    private Thread? _thread;
    private uint _threadId;
    private IntPtr _window;
    private bool _disposed;

    /// <summary>Starts the thread and waits until its window exists. A second call does nothing.</summary>
    public void Start()
    {
        lock (_lock)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            if (_thread is not null)
                return;

            using var ready = new ManualResetEventSlim();
            Exception? failure = null;
            _thread = new Thread(() => Run(ready, error => failure = error)) { IsBackground = true, Name = "clipboard-itda-clipboard" };
            _thread.SetApartmentState(ApartmentState.STA);
            _thread.Start();
            ready.Wait();
            if (failure is not null)
            {
                _thread = null;
                throw new InvalidOperationException("The clipboard window could not be made.", failure);
            }
        }
    }

    /// <summary>
    /// Runs <paramref name="call"/> on the host's thread with the host's window, and returns what it
    /// returns or throws what it throws.
    /// </summary>
    public T? Invoke<T>(Func<IntPtr, T?> call)
    {
        ArgumentNullException.ThrowIfNull(call);
        if (_thread is null || _disposed)
            throw new InvalidOperationException("The clipboard host is not running.");
        // A call made from the host's own thread runs at once rather than waiting for itself.
        if (Thread.CurrentThread == _thread)
            return call(_window);

        var done = new TaskCompletionSource<T?>(TaskCreationOptions.RunContinuationsAsynchronously);
        _work.Enqueue(window =>
        {
            try { done.SetResult(call(window)); }
            catch (Exception error) { done.SetException(error); }
        });
        if (!PostThreadMessage(_threadId, WmApp, IntPtr.Zero, IntPtr.Zero))
            throw new Win32Exception(Marshal.GetLastWin32Error(), "The clipboard host did not take the call.");
        return done.Task.GetAwaiter().GetResult();
    }

    /// <summary>Ends the message loop, destroys the window and waits for the thread.</summary>
    public void Dispose()
    {
        Thread? thread;
        lock (_lock)
        {
            if (_disposed)
                return;
            _disposed = true;
            thread = _thread;
        }

        if (thread is null)
            return;
        PostThreadMessage(_threadId, WmQuit, IntPtr.Zero, IntPtr.Zero);
        thread.Join(TimeSpan.FromSeconds(2));
    }

    private void Run(ManualResetEventSlim ready, Action<Exception> fail)
    {
        _threadId = GetCurrentThreadId();
        _window = CreateWindowEx(0, "STATIC", "clipboard-itda", 0, 0, 0, 0, 0, MessageOnlyParent, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
        if (_window == IntPtr.Zero)
        {
            fail(new Win32Exception(Marshal.GetLastWin32Error()));
            ready.Set();
            return;
        }

        // PeekMessage makes sure the thread has a message queue before Start returns, so no
        // posted call can be lost.
        PeekMessage(out _, IntPtr.Zero, 0, 0, 0);
        ready.Set();
        try
        {
            while (GetMessage(out var message, IntPtr.Zero, 0, 0) > 0)
            {
                if (message.Message == WmApp && message.Window == IntPtr.Zero)
                {
                    while (_work.TryDequeue(out var call))
                        call(_window);
                    continue;
                }

                TranslateMessage(ref message);
                DispatchMessage(ref message);
            }
        }
        finally
        {
            DestroyWindow(_window);
            // Calls queued after the loop ended are answered, not left waiting forever.
            while (_work.TryDequeue(out var call))
                call(IntPtr.Zero);
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct NativeMessage
    {
        public IntPtr Window;
        public uint Message;
        public IntPtr WParam;
        public IntPtr LParam;
        public uint Time;
        public int X;
        public int Y;
    }

    [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern IntPtr CreateWindowEx(uint exStyle, string className, string windowName, uint style,
        int x, int y, int width, int height, IntPtr parent, IntPtr menu, IntPtr instance, IntPtr parameter);

    [DllImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool DestroyWindow(IntPtr window);

    [DllImport("user32.dll")]
    private static extern int GetMessage(out NativeMessage message, IntPtr window, uint filterMin, uint filterMax);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool PeekMessage(out NativeMessage message, IntPtr window, uint filterMin, uint filterMax, uint remove);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool TranslateMessage(ref NativeMessage message);

    [DllImport("user32.dll")]
    private static extern IntPtr DispatchMessage(ref NativeMessage message);

    [DllImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool PostThreadMessage(uint threadId, uint message, IntPtr wParam, IntPtr lParam);

    [DllImport("kernel32.dll")]
    private static extern uint GetCurrentThreadId();
}
