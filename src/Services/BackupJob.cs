using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace TorroLio.Services;

/// <summary>A saved backup job: a local folder and the remote folder it backs
/// up into. Stored as settings so jobs survive restarts.</summary>
public sealed class BackupJob
{
    /// <summary>Stable identifier — a hash of the local path.</summary>
    public string Id { get; set; } = "";

    public string LocalPath { get; set; } = "";

    /// <summary>UUID of the remote folder to mirror into. Null means the
    /// account root.</summary>
    public string? RemoteParentUuid { get; set; }

    /// <summary>Display name of the remote folder (for the UI).</summary>
    public string? RemoteParentName { get; set; }

    /// <summary>The subfolders of LocalPath to back up — paths relative to
    /// LocalPath, e.g. "Documents" or "Photos\Vacation".</summary>
    public List<string>? IncludedSubfolders { get; set; }

    /// <summary>Client-side encryption for the job's files. Only a salt and a
    /// verifier are stored here, never the password itself.</summary>
    public bool EncryptionEnabled { get; set; }

    public string? EncryptionSalt { get; set; }

    public string? EncryptionVerifier { get; set; }

    public static string StableId(string localPath)
    {
        var normalized = Path.GetFullPath(localPath)
            .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
            .ToLowerInvariant();
        var hash = SHA1.HashData(Encoding.UTF8.GetBytes(normalized));
        return Convert.ToHexString(hash);
    }
}
