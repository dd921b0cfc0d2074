/*
 * Keeps one bearer token as a generic credential in Windows Credential Manager under a fixed
 * target, and reads or deletes it there. Saving writes the token's UTF-16 bytes into unmanaged
 * memory for CredWrite. Reading maps CredRead's buffer onto CREDENTIAL, rebuilds the string from
 * its blob, then releases the buffer with CredFree.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace TorroLio.Auth;

/// <summary>
/// Bearer tokens in Windows Credential Manager (DPAPI-backed, per user profile).
/// Never a plain file in %APPDATA%, and never the registry.
/// </summary>
internal static class CredentialStore
{
    private const string Target = "upload.am/Upload.am";

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CredWrite(ref CREDENTIAL credential, uint flags);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CredRead(string target, uint type, uint flags, out nint credential);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CredDelete(string target, uint type, uint flags);

    [DllImport("advapi32.dll")]
    private static extern void CredFree(nint buffer);

    public static void SaveToken(string token)
    {
        // Clears any earlier entry first; CredDelete's result is ignored, so having no entry yet
        // is fine.
        DeleteToken();
        var blob = Encoding.Unicode.GetBytes(token);
        var credential = new CREDENTIAL
        {
            Type = 1, // CRED_TYPE_GENERIC
            TargetName = Target,
            CredentialBlobSize = blob.Length,
            CredentialBlob = Marshal.AllocHGlobal(blob.Length),
            Persist = 2, // CRED_PERSIST_LOCAL_MACHINE
            UserName = "upload.am",
        };
        // CredWrite reads this unmanaged copy, which the finally block frees whether or not the
        // write succeeds.
        Marshal.Copy(blob, 0, credential.CredentialBlob, blob.Length);
        try
        {
            if (!CredWrite(ref credential, 0))
                throw new InvalidOperationException("Could not save the session.");
        }
        finally
        {
            Marshal.FreeHGlobal(credential.CredentialBlob);
        }
    }

    public static string? ReadToken()
    {
        // A false return, such as when no token is stored, yields null and leaves nothing to free.
        if (!CredRead(Target, 1, 0, out var buffer)) return null;
        try
        {
            var cred = Marshal.PtrToStructure<CREDENTIAL>(buffer);
            if (cred.CredentialBlob == nint.Zero || cred.CredentialBlobSize <= 0) return null;
            // The blob size is in bytes and each UTF-16 char takes two, so a stored "abc" of 6
            // bytes yields 3 chars.
            return Marshal.PtrToStringUni(cred.CredentialBlob, cred.CredentialBlobSize / 2);
        }
        finally
        {
            CredFree(buffer);
        }
    }

    public static void DeleteToken() => CredDelete(Target, 1, 0);

    /// <summary>
    /// Fields follow the native CREDENTIALW order, so PtrToStructure can read CredRead's buffer
    /// directly.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct CREDENTIAL
    {
        public uint Flags;
        public uint Type;
        public string TargetName;
        public string? Comment;
        public System.Runtime.InteropServices.ComTypes.FILETIME LastWritten;
        public int CredentialBlobSize;
        public nint CredentialBlob;
        public uint Persist;
        public uint AttributeCount;
        public nint Attributes;
        public string? TargetAlias;
        public string? UserName;
    }
}
