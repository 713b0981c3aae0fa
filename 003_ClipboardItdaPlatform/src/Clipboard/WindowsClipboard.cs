using System.Buffers.Binary;
using System.ComponentModel;
using System.Runtime.InteropServices;
using ClipboardItda.Core.Model;

namespace ClipboardItda.Platform.Clipboard;

public sealed class WindowsClipboard : IDisposable
{
    /// <summary>
    /// Standard clipboard format numbers, fixed by Win32.
    /// </summary>
    private const uint CfUnicodeText = 13;
    private const uint CfDib = 8;
    private const uint CfHdrop = 15;
    private const uint CfDibV5 = 17;
    private const uint GmemMoveable = 0x0002;
    private const int ErrorAccessDenied = 5;
    /// <summary>
    /// Registered once per process; every program registering "PNG" gets the same id, so the PNG
    /// bytes pass between programs.
    /// </summary>
    private static readonly uint PngFormat = RegisterClipboardFormat("PNG");

    private readonly int _maximumAttempts;

    /// <summary>
    /// Runs the clipboard calls and supplies the window handle the clipboard is opened with.
    /// An injected host is shared and left running.
    /// </summary>
    private readonly ClipboardHost _host;
    /// <summary>
    /// Only a host this instance created is disposed; an injected one stays running for its other
    /// users.
    /// </summary>
    private readonly bool _ownsHost;

    public WindowsClipboard(ClipboardHost? host = null, int maximumAttempts = 10)
    {
        _maximumAttempts = maximumAttempts;
        _ownsHost = host is null;
        _host = host ?? new ClipboardHost();
        // Started here so every later call can be marshalled onto the host's thread.
        _host.Start();
    }

    /// <summary>
    /// Reads text from the clipboard.
    /// </summary>
    public string? ReadText() =>
        WithClipboard(_ =>
        {
            IntPtr handle = GetClipboardData(CfUnicodeText);
            if (handle == IntPtr.Zero)
                return null;

            IntPtr pointer = GlobalLock(handle);
            if (pointer == IntPtr.Zero)
                return null;

            try
            {
                // The text is null-terminated in the block, so the string ends at the first null
                // character.
                return Marshal.PtrToStringUni(pointer);
            }
            finally
            {
                // The handle still belongs to the clipboard, so it is only unlocked, never freed.
                GlobalUnlock(handle);
            }
        });

    /// <summary>
    /// Reads file paths from the clipboard.
    /// </summary>
    public IReadOnlyList<string> ReadFileDrop() =>
        WithClipboard<IReadOnlyList<string>?>(_ =>
        {
            IntPtr handle = GetClipboardData(CfHdrop);
            if (handle == IntPtr.Zero)
                return Array.Empty<string>();

            // Index 0xFFFFFFFF makes DragQueryFile return the file count instead of copying a
            // name.
            uint count = DragQueryFile(handle, uint.MaxValue, null, 0);
            // At most 64 paths are returned; any further files are dropped.
            List<string> values = new((int)Math.Min(count, 64));
            for (uint index = 0; index < count && index < 64; index++)
            {
                // A null buffer returns the name length in characters, without the terminating
                // null.
                uint length = DragQueryFile(handle, index, null, 0);
                if (length == 0)
                    continue;
                // One extra character for the terminator DragQueryFile writes.
                char[] buffer = new char[(int)length + 1];
                if (DragQueryFile(handle, index, buffer, length + 1) > 0)
                    values.Add(new string(buffer, 0, (int)length));
            }
            return values;
        }) ?? Array.Empty<string>();

    /// <summary>
    /// Writes plain text to the clipboard.
    /// </summary>
    public void WriteText(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        WithClipboard<object?>(_ =>
        {
            // Writing needs clipboard ownership; EmptyClipboard makes the window passed to
            // OpenClipboard the owner and clears the other formats.
            if (!EmptyClipboard())
                throw new Win32Exception(Marshal.GetLastWin32Error(), "Could not clear the clipboard.");

            // UTF-16 takes two bytes per character plus a two-byte terminator; "abc" needs 8
            // bytes.
            int byteCount = (text.Length + 1) * 2;
            IntPtr handle = GlobalAlloc(GmemMoveable, (nuint)byteCount);
            if (handle == IntPtr.Zero)
                throw new Win32Exception(Marshal.GetLastWin32Error(), "Could not allocate clipboard memory.");

            IntPtr pointer = GlobalLock(handle);
            if (pointer == IntPtr.Zero)
            {
                GlobalFree(handle);
                throw new Win32Exception(Marshal.GetLastWin32Error(), "Could not lock clipboard memory.");
            }

            try
            {
                Marshal.Copy(text.ToCharArray(), 0, pointer, text.Length);
                // The terminator goes after the last character, at byte offset length * 2.
                Marshal.WriteInt16(pointer, text.Length * 2, 0);
            }
            finally
            {
                GlobalUnlock(handle);
            }

            // After a successful SetClipboardData the system owns the block, so it is freed only
            // when the call fails.
            if (SetClipboardData(CfUnicodeText, handle) == IntPtr.Zero)
            {
                GlobalFree(handle);
                throw new Win32Exception(Marshal.GetLastWin32Error(), "Could not write to the clipboard.");
            }

            return null;
        });
    }

    /// <summary>
    /// The clipboard's image as PNG: the registered PNG format up to the end of its IEND chunk,
    /// else CF_DIBV5 or CF_DIB converted to PNG. Null when the clipboard holds none of these.
    /// </summary>
    public byte[]? ReadImagePng() =>
        WithClipboard(_ =>
        {
            // PNG is tried first because it keeps transparency, which a DIB often loses.
            byte[]? png = ReadFormat(PngFormat);
            if (png is not null)
                return ThroughEndChunk(png);

            // CF_DIBV5 is preferred because it can carry an alpha mask.
            byte[]? dib = ReadFormat(CfDibV5) ?? ReadFormat(CfDib);
            return dib is null ? null : ClipboardImageCodec.DibToPng(dib);
        });

    /// <summary>
    /// Writes the image as both CF_DIB and PNG. CF_DIB is the standard clipboard bitmap format;
    /// PNG keeps the full color depth including transparency.
    /// </summary>
    public void WriteImage(byte[] png)
    {
        ArgumentNullException.ThrowIfNull(png);
        // Converted before opening the clipboard, so a bad PNG throws without the clipboard having
        // been held or cleared.
        byte[] dib = ClipboardImageCodec.PngToDib(png);
        WithClipboard<object?>(_ =>
        {
            if (!EmptyClipboard())
                throw new Win32Exception(Marshal.GetLastWin32Error(), "Could not clear the clipboard.");
            // Both formats go under one open clipboard, so readers see them as one image.
            PublishFormat(CfDib, dib);
            PublishFormat(PngFormat, png);
            return null;
        });
    }

    private static byte[]? ReadFormat(uint format)
    {
        IntPtr handle = GetClipboardData(format);
        if (handle == IntPtr.Zero)
            return null;
        long length = (long)GlobalSize(handle);
        if (length <= 0) // GlobalSize returns 0 on failure
            return null;
        IntPtr pointer = GlobalLock(handle);
        if (pointer == IntPtr.Zero)
            return null;
        try
        {
            // GlobalSize can round up, so the array may hold trailing bytes past the payload;
            // ReadImagePng cuts a PNG at the end of its IEND chunk.
            byte[] bytes = new byte[length];
            Marshal.Copy(pointer, bytes, 0, bytes.Length);
            return bytes;
        }
        finally
        {
            GlobalUnlock(handle);
        }
    }

    /// <summary>
    /// The PNG up to the end of its IEND chunk (its length, the "IEND" type and the 4-byte CRC),
    /// walking the chunks from the signature. Bytes with no IEND chunk are returned as they are.
    /// </summary>
    private static byte[] ThroughEndChunk(byte[] png)
    {
        for (long offset = 8; offset + 12 <= png.Length;)
        {
            long end = offset + 12 + BinaryPrimitives.ReadUInt32BigEndian(png.AsSpan((int)offset));
            if (png.AsSpan((int)offset + 4, 4).SequenceEqual("IEND"u8))
                return end <= png.Length ? png[..(int)end] : png;
            offset = end;
        }

        return png;
    }

    private static void PublishFormat(uint format, byte[] bytes)
    {
        // Once SetClipboardData succeeds the system owns the block; it is freed here only on failure.
        IntPtr handle = GlobalAlloc(GmemMoveable, (nuint)bytes.Length);
        if (handle == IntPtr.Zero)
            throw new Win32Exception(Marshal.GetLastWin32Error(), "Could not allocate clipboard memory.");
        IntPtr pointer = GlobalLock(handle);
        if (pointer == IntPtr.Zero)
        {
            GlobalFree(handle);
            throw new Win32Exception(Marshal.GetLastWin32Error(), "Could not lock clipboard memory.");
        }
        try
        {
            Marshal.Copy(bytes, 0, pointer, bytes.Length);
        }
        finally
        {
            GlobalUnlock(handle);
        }
        if (SetClipboardData(format, handle) == IntPtr.Zero)
        {
            GlobalFree(handle);
            throw new Win32Exception(Marshal.GetLastWin32Error(), "Could not write to the clipboard.");
        }
    }

    private T? WithClipboard<T>(Func<IntPtr, T?> action)
    {
        return _host.Invoke(window =>
        {
            // Another program may briefly hold the clipboard; retry the whole
            // operation with a capped backoff instead of failing on the first refusal.
            TimeSpan delay = TimeSpan.FromMilliseconds(10);
            for (int attempt = 1; ; attempt++)
            {
                // The action runs on the host's thread with its window as clipboard owner;
                // CloseClipboard always follows, even when the action throws.
                if (OpenClipboard(window))
                {
                    try
                    {
                        return action(window);
                    }
                    finally
                    {
                        CloseClipboard();
                    }
                }

                int error = Marshal.GetLastWin32Error();
                // Only access-denied (or no error code) means another program holds the clipboard;
                // any other error fails at once.
                if (attempt >= _maximumAttempts || (error != 0 && error != ErrorAccessDenied))
                    throw new Win32Exception(error, "The clipboard is held by another program.");

                Thread.Sleep(delay);
                // Waits run 10, 20, 40, 80, 160, then 200 ms; with 10 attempts that is at most
                // 1,310 ms of sleeping.
                delay = TimeSpan.FromMilliseconds(Math.Min(delay.TotalMilliseconds * 2, 200));
            }
        });
    }

    public void Dispose()
    {
        if (_ownsHost)
            _host.Dispose();
    }

    [DllImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool OpenClipboard(IntPtr newOwner);

    [DllImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool CloseClipboard();

    [DllImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool EmptyClipboard();

    [DllImport("user32.dll", SetLastError = true)]
    private static extern IntPtr GetClipboardData(uint format);

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern uint DragQueryFile(IntPtr drop, uint index, [Out] char[]? file, uint size);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern IntPtr SetClipboardData(uint format, IntPtr data);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr GlobalAlloc(uint flags, nuint bytes);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern nuint GlobalSize(IntPtr handle);

    [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern uint RegisterClipboardFormat(string name);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr GlobalFree(IntPtr handle);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr GlobalLock(IntPtr handle);

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GlobalUnlock(IntPtr handle);
}
