/*
 * Saves, reads and deletes a single generic Windows credential under a fixed target name through
 * the advapi32 credential functions, with the password held as UTF-16 bytes. The CREDENTIAL layout
 * must match the native structure field for field for marshalling to work. Memory returned by
 * CredRead goes back through CredFree, while the buffer built for CredWrite is freed here.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace SlideDeckManager.Platform;

/// <summary>
/// Stores the RoomShare password in Windows Credential Manager rather than in a file,
/// under the operator's own account:
///   Generic, CRED_TYPE GENERIC, TargetName "SlideDeckManager/RoomShare"
/// </summary>
internal static class WinCredentials
{
    private const string Target = "SlideDeckManager/RoomShare";
    private const int CRED_TYPE_GENERIC = 1;
    /// <summary>
    /// Keeps the credential across this user's later logons on this machine.
    /// </summary>
    private const int CRED_PERSIST_LOCAL_MACHINE = 2;

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct CREDENTIAL
    {
        public int Flags, Type;
        public string TargetName, Comment;
        public System.Runtime.InteropServices.ComTypes.FILETIME LastWritten;
        public int CredentialBlobSize;
        public IntPtr CredentialBlob;
        public int Persist, AttributeCount;
        public IntPtr Attributes;
        public string TargetAlias, UserName;
    }

    [DllImport("advapi32.dll", EntryPoint = "CredWriteW", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CredWrite(ref CREDENTIAL cred, int flags);
    [DllImport("advapi32.dll", EntryPoint = "CredReadW", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CredRead(string target, int type, int flags, out IntPtr cred);
    [DllImport("advapi32.dll", EntryPoint = "CredDeleteW", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CredDelete(string target, int type, int flags);
    [DllImport("advapi32.dll", EntryPoint = "CredFree")]
    private static extern void CredFree(IntPtr cred);

    /// <summary>
    /// Writing to the same target replaces any stored password. The unmanaged buffer is needed only
    /// for the call, so it is freed in finally whether or not the write succeeds.
    /// </summary>
    public static void SavePassword(string user, string password)
    {
        // UTF-16 uses two bytes per character, e.g. an 8-character password gives a 16-byte blob;
        // an empty password gives a zero-size blob.
        var blob = Encoding.Unicode.GetBytes(password);
        var ptr = Marshal.AllocHGlobal(blob.Length);
        try
        {
            Marshal.Copy(blob, 0, ptr, blob.Length);
            var cred = new CREDENTIAL
            {
                Type = CRED_TYPE_GENERIC,
                TargetName = Target,
                CredentialBlob = ptr,
                CredentialBlobSize = blob.Length,
                Persist = CRED_PERSIST_LOCAL_MACHINE,
                UserName = user,
                Comment = "Slide Deck Manager - room share account",
            };
            if (!CredWrite(ref cred, 0))
                throw new InvalidOperationException(
                    $"Couldn't save the password (Windows error {Marshal.GetLastWin32Error()}).");
        }
        finally { Marshal.FreeHGlobal(ptr); }
    }

    /// <summary>Null when nothing is saved,
    /// empty string when a password was stored that happens to be blank.</summary>
    public static string? LoadPassword()
    {
        // Any read failure, not only a missing entry, returns null.
        if (!CredRead(Target, CRED_TYPE_GENERIC, 0, out var ptr)) return null;
        try
        {
            var cred = Marshal.PtrToStructure<CREDENTIAL>(ptr);
            if (cred.CredentialBlobSize == 0 || cred.CredentialBlob == IntPtr.Zero) return "";
            // The byte count is halved to a character count to match the UTF-16 encoding used in
            // SavePassword.
            return Marshal.PtrToStringUni(cred.CredentialBlob, cred.CredentialBlobSize / 2);
        }
        finally { CredFree(ptr); }
    }

    /// <summary>
    /// The result is ignored, so deleting when nothing is stored passes silently.
    /// </summary>
    public static void Delete() => CredDelete(Target, CRED_TYPE_GENERIC, 0);
}
