using System.Collections.Generic;

namespace TorroLio.Services;

// Holds a backup job's plaintext passphrase IN MEMORY ONLY — never persisted, never written to
// settings.json or state/. The engine needs it every time a new file is encrypted for upload,
// so it has to survive for the app session.
public static class EncryptionKeyCache
{
    /// <summary>
    /// Every access takes this lock because Dictionary is not thread-safe and callers may run on
    /// different threads.
    /// </summary>
    static readonly object Gate = new();
    static readonly Dictionary<string, string> Keys = new();

    /// <summary>
    /// Overwrites any passphrase already held for the job.
    /// </summary>
    public static void Set(string jobId, string passphrase) { lock (Gate) Keys[jobId] = passphrase; }

    public static bool TryGet(string jobId, out string passphrase)
    {
        // On a miss, passphrase is null despite its non-nullable type, so check the return value.
        lock (Gate) return Keys.TryGetValue(jobId, out passphrase!);
    }

    /// <summary>
    /// Clearing an unknown job id is a no-op.
    /// </summary>
    public static void Clear(string jobId) { lock (Gate) Keys.Remove(jobId); }
}
