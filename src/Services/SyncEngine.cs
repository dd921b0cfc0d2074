using System.IO;

namespace TorroLio.Services;

/// <summary>One-way sync: a cloud folder mirrored into a local folder. A pull asks the server what
/// changed under the folder since the pair's cursor (everything, for a full pull) and applies it:
/// new and changed files are downloaded, deleted ones removed, subfolders created or removed.</summary>
public static class SyncEngine
{
    public static event Action<string>? Notice;

    /// <summary>
    /// Holds one gate per pair id, made on first pull and never removed. The lock is needed because
    /// Dictionary is not thread-safe.
    /// </summary>
    static readonly Dictionary<string, SemaphoreSlim> PairLocks = new();

    public static async Task PullAsync(SyncPair pair, bool full)
    {
        SemaphoreSlim? gate;
        lock (PairLocks)
            if (!PairLocks.TryGetValue(pair.Id, out gate)) PairLocks[pair.Id] = gate = new SemaphoreSlim(1, 1);
        // WaitAsync(0) does not wait, so a second caller is dropped rather than queued.
        if (!await gate.WaitAsync(0)) return; // the live timer and "Sync now" never pull the same pair twice at once
        try { await PullCore(pair, full); }
        finally { gate.Release(); }
    }

    static async Task PullCore(SyncPair pair, bool full)
    {
        var changes = await App.Api.GetChangesAsync(pair.CloudFolderUuid, full ? null : pair.Cursor);
        var state = SyncState.Load(pair.Id);
        var root = Path.GetFullPath(pair.LocalPath);
        string Local(string rel) // a server path never reaches outside the pair's folder
        {
            var path = Path.GetFullPath(Path.Combine(root, rel));
            // The separator is added before the prefix test. With root C:\Sync, "..\Sync2\a"
            // resolves to C:\Sync2\a, which starts with "C:\Sync" but not with "C:\Sync\". An
            // empty rel, which resolves to the root itself, is rejected too.
            return path.StartsWith(Path.TrimEndingDirectorySeparator(root) + Path.DirectorySeparatorChar) ? path : throw new IOException($"{rel} is outside {root}");
        }

        Directory.CreateDirectory(pair.LocalPath);
        foreach (var folder in changes.Data.Folders)
        {
            var local = Local(Rel(folder.Path));
            // A deleted folder is removed with everything inside it.
            if (!folder.Deleted) Directory.CreateDirectory(local);
            else if (Directory.Exists(local)) Directory.Delete(local, true);
        }

        var failed = 0;
        foreach (var file in changes.Data.Files)
        {
            var rel = Rel(file.Path);
            try
            {
                // The file's earlier local copy goes when the file is deleted, renamed or moved.
                var previous = state.PathOf(file.Uuid);
                if (previous is not null && (file.Deleted || previous != rel))
                {
                    // The stored path also goes through Local, so an out-of-root record throws and
                    // counts as a failed file.
                    if (File.Exists(Local(previous))) File.Delete(Local(previous));
                    state.Forget(previous);
                }
                if (file.Deleted)
                {
                    if (File.Exists(Local(rel))) File.Delete(Local(rel));
                    continue;
                }
                Directory.CreateDirectory(Path.GetDirectoryName(Local(rel))!);
                await App.Api.DownloadFileAsync(file.Uuid, Local(rel));
                var info = new FileInfo(Local(rel));
                // The record keeps the uuid, so a later rename or move can find this copy through
                // PathOf.
                state.MarkUploaded(rel, info.Length, info.LastWriteTimeUtc, null, file.Uuid);
            }
            catch (Exception ex)
            {
                failed++;
                AppSettings.Log($"Sync pull {file.Path}: {ex.Message}");
            }
        }

        if (failed == 0) pair.Cursor = changes.Meta.Cursor; // otherwise the next pull asks for the same changes again
        // This is stamped even when some files failed; only the cursor is held back.
        pair.LastSyncedUtc = DateTime.UtcNow;
        App.Settings.Save();
        if (failed > 0)
            Notice?.Invoke($"{failed} file(s) from \"{pair.CloudFolderName}\" could not be pulled — the next sync tries them again.");
    }

    static string Rel(string serverPath) => serverPath.Replace('/', Path.DirectorySeparatorChar);
}
