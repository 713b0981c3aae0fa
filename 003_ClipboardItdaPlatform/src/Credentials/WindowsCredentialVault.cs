/*
 * Stores, reads, removes and lists pairing tokens as generic Windows Credential Manager entries
 * through P/Invoke into advapi32. Each entry's target name is the configured prefix, a colon and
 * the account, so Save, Load and Delete for one account address the same entry, and Accounts lists
 * entries by that prefix and strips it off again. Tokens are kept as UTF-8 bytes, and Save and
 * Load clear their own copies of those bytes after use.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;

namespace ClipboardItda.Platform.Credentials;

public sealed class WindowsCredentialVault
{
    public const string DefaultTargetPrefix = "clipboard-itda";
    public const string StoreIdentifier = "windows_credential_manager_v1";

    /// <summary>
    /// Native constants passed to, or compared with, the Credential Manager calls.
    /// </summary>
    private const int CredTypeGeneric = 1;
    private const int CredPersistLocalMachine = 2;
    private const int ErrorNotFound = 1168;
    private const int ErrorNoSuchLogonSession = 1312;

    private readonly string _targetPrefix;

    public WindowsCredentialVault(string targetPrefix = DefaultTargetPrefix)
    {
        _targetPrefix = targetPrefix;
    }

    [DllImport("advapi32.dll", EntryPoint = "CredWriteW", CharSet = CharSet.Unicode, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool CredWrite(ref NativeCredential credential, int flags);

    [DllImport("advapi32.dll", EntryPoint = "CredReadW", CharSet = CharSet.Unicode, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool CredRead(string target, int type, int reservedFlag, out nint credentialPtr);

    [DllImport("advapi32.dll", EntryPoint = "CredDeleteW", CharSet = CharSet.Unicode, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool CredDelete(string target, int type, int flags);

    [DllImport("advapi32.dll", EntryPoint = "CredEnumerateW", CharSet = CharSet.Unicode, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool CredEnumerate(string filter, int flags, out int count, out nint credentials);

    [DllImport("advapi32.dll", EntryPoint = "CredFree")]
    private static extern void CredFree(nint buffer);

    /// <summary>
    /// With the default prefix, account "phone-1" gives "clipboard-itda:phone-1", which Accounts
    /// later cuts back to "phone-1".
    /// </summary>
    private string TargetName(string account) => _targetPrefix + ":" + account;

    public void Save(string account, string token)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(account);
        // Empty and whitespace tokens are rejected, so the blob is never zero-length and
        // AllocHGlobal always gets a positive size.
        ArgumentException.ThrowIfNullOrWhiteSpace(token);
        var blob = Encoding.UTF8.GetBytes(token);
        // The bytes go into unmanaged memory because the native struct carries the blob as a raw
        // pointer.
        var native = Marshal.AllocHGlobal(blob.Length);
        try
        {
            Marshal.Copy(blob, 0, native, blob.Length);
            // Local-machine persistence keeps the entry beyond the current logon session; writing
            // again for the same account replaces the stored token.
            var credential = new NativeCredential
            {
                Type = CredTypeGeneric,
                TargetName = TargetName(account),
                CredentialBlobSize = blob.Length,
                CredentialBlob = native,
                Persist = CredPersistLocalMachine,
                UserName = account,
            };
            if (!CredWrite(ref credential, 0))
                throw new Win32Exception(Marshal.GetLastWin32Error(), "Could not store the pairing token.");
        }
        finally
        {
            // Zeroing has to happen before FreeHGlobal, since freed memory may not be written, and
            // it runs whether or not CredWrite succeeded.
            for (var i = 0; i < blob.Length; i++)
                Marshal.WriteByte(native, i, 0);
            Marshal.FreeHGlobal(native);
            Array.Clear(blob);
        }
    }

    public string? Load(string account)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(account);
        // A missing entry is a normal outcome and yields null; any other failure throws with the
        // Win32 error code.
        if (!CredRead(TargetName(account), CredTypeGeneric, 0, out var pointer))
        {
            var error = Marshal.GetLastWin32Error();
            if (error != ErrorNotFound) throw new Win32Exception(error, "Could not read the pairing token.");
            return null;
        }
        try
        {
            // The blob pointer in the copied struct points into the buffer CredRead allocated, so
            // the bytes are copied out before CredFree runs in the finally block.
            var credential = Marshal.PtrToStructure<NativeCredential>(pointer);
            // An entry without blob bytes is reported as absent, the same as a missing one.
            if (credential.CredentialBlobSize <= 0 || credential.CredentialBlob == nint.Zero) return null;
            var blob = new byte[credential.CredentialBlobSize];
            Marshal.Copy(credential.CredentialBlob, blob, 0, blob.Length);
            try { return Encoding.UTF8.GetString(blob); }
            finally { Array.Clear(blob); }
        }
        finally
        {
            CredFree(pointer);
        }
    }

    public bool Delete(string account)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(account);
        // Returns true when an entry was removed and false when none existed, so a second delete
        // returns false instead of throwing.
        if (CredDelete(TargetName(account), CredTypeGeneric, 0))
            return true;
        var error = Marshal.GetLastWin32Error();
        if (error != ErrorNotFound) throw new Win32Exception(error, "Could not remove the pairing token.");
        return false;
    }

    public IReadOnlyList<string> Accounts()
    {
        // The trailing * makes the filter match every target starting with the prefix and colon;
        // not-found and no-logon-session failures mean an empty list.
        if (!CredEnumerate(_targetPrefix + ":*", 0, out var count, out var pointers))
        {
            var error = Marshal.GetLastWin32Error();
            if (error == ErrorNotFound || error == ErrorNoSuchLogonSession)
                return Array.Empty<string>();
            throw new Win32Exception(error, "Could not list the stored pairing tokens.");
        }
        try
        {
            var prefix = _targetPrefix + ":";
            var accounts = new List<string>(count);
            for (var i = 0; i < count; i++)
            {
                // The result is an array of count pointers to credential structs, the i-th at
                // offset i times the pointer size.
                var pointer = Marshal.ReadIntPtr(pointers, i * nint.Size);
                var credential = Marshal.PtrToStructure<NativeCredential>(pointer);
                var target = credential.TargetName;
                if (target.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                    accounts.Add(target[prefix.Length..]);
            }
            return accounts;
        }
        finally
        {
            // One CredFree releases the pointer array together with the structs and strings it
            // refers to.
            CredFree(pointers);
        }
    }

    /// <summary>
    /// Field order and types follow the native credential struct, since this sequential layout is
    /// used both to pass a credential to CredWrite and to read those returned by CredRead and
    /// CredEnumerate.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct NativeCredential
    {
        public int Flags;
        public int Type;
        [MarshalAs(UnmanagedType.LPWStr)] public string TargetName;
        [MarshalAs(UnmanagedType.LPWStr)] public string? Comment;
        public long LastWritten;
        public int CredentialBlobSize;
        public nint CredentialBlob;
        public int Persist;
        public int AttributeCount;
        public nint Attributes;
        [MarshalAs(UnmanagedType.LPWStr)] public string? TargetAlias;
        [MarshalAs(UnmanagedType.LPWStr)] public string UserName;
    }
}
