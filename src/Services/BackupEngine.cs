using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using TorroLio.Api;

namespace TorroLio.Services;

/// <summary>
/// Walks a job folder and queues an upload for anything that is new or changed since the last
/// run. Re-runnable: already-uploaded files are skipped via the local state file.
/// </summary>
public static class BackupEngine
{
    public static event Action<string>? Notice; // user-facing warning toast (e.g. files skipped over the plan size limit)

    // A file can still be mid-write when a real-time FileSystemWatcher fires its Changed/Created
    // event — see FileRules.IsSettled.
    static readonly TimeSpan SettleWindow = TimeSpan.FromSeconds(2);

    // A job whose scan outlives the scheduler's check interval would otherwise let the next tick
    // start a second RunJobAsync on the same in-memory state. One gate per job id, shared by an
    // explicit "Backup now" and the background scheduler alike.
    static readonly Dictionary<string, SemaphoreSlim> JobLocks = new();

    static SemaphoreSlim LockFor(string jobId)
    {
        lock (JobLocks)
        {
            // Created on first use and never removed, giving one gate per job id for the life of
            // the process.
            if (!JobLocks.TryGetValue(jobId, out var gate)) JobLocks[jobId] = gate = new SemaphoreSlim(1, 1);
            return gate;
        }
    }

    public static async Task RunJobAsync(BackupJob job, TransferQueue queue, Action<string> status)
    {
        var gate = LockFor(job.Id);
        if (!await gate.WaitAsync(0)) return; // a run is already mid-scan for this job — skip rather than overlap
        try { await RunJobCore(job, queue, status); }
        finally { gate.Release(); }
    }

    static async Task RunJobCore(BackupJob job, TransferQueue queue, Action<string> status)
    {
        // Throws before any remote folder is created or state is loaded.
        if (!Directory.Exists(job.LocalPath)) throw new DirectoryNotFoundException(job.LocalPath);

        // Resolve the encryption key once per run, not per file.
        string? passphrase = null;
        if (job.EncryptionEnabled)
        {
            // An empty passphrase counts as locked. The run ends without scanning, and
            // LastBackupUtc is left as it was.
            if (!EncryptionKeyCache.TryGet(job.Id, out passphrase) || string.IsNullOrEmpty(passphrase))
            {
                Notice?.Invoke($"\"{new DirectoryInfo(job.LocalPath).Name}\" is encrypted and locked — open its " +
                               "Encryption settings and unlock it to resume syncing.");
                return;
            }
        }

        var state = SyncState.Load(job.Id);
        var rootName = new DirectoryInfo(job.LocalPath).Name;

        status.Invoke($"Preparing {rootName}…");
        // Only reuse a remembered mirror folder for THIS path.
        var dest = string.IsNullOrWhiteSpace(job.RemoteParentUuid)
            ? await App.Api.EnsurePathAsync(rootName)
            : await App.Api.EnsurePathAsync(rootName, parentUuid: job.RemoteParentUuid);

        // Plan guards — fetched once per run rather than per file. A failed fetch (null Me)
        // defaults fail-open rather than silently skipping every file.
        var plan = App.Me?.Plan;
        long remaining = App.Me?.StorageRemainingBytes ?? long.MaxValue;
        long maxFile = plan?.MaxFileBytes ?? long.MaxValue;
        string[] files;
        try { files = Directory.GetFiles(job.LocalPath, "*", SearchOption.AllDirectories); }
        catch (Exception ex)
        {
            AppSettings.Log($"Backup scan failed for {job.LocalPath}: {ex.Message}");
            // Rethrown after logging, so LastBackupUtc is not updated.
            throw;
        }

        // An explicit subfolder selection (BackupJob.IncludedSubfolders) acts as an allow-list
        // ON TOP OF the normal IsIgnored rules — it narrows which top-level subfolders are scanned.
        var subfolderFilter = job.IncludedSubfolders is null
            ? null
            : new HashSet<string>(job.IncludedSubfolders, StringComparer.OrdinalIgnoreCase);

        // Relative dir → remote folder uuid, filled as subfolders are created remotely.
        var folderCache = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) { [""] = dest.Uuid };
        int queued = 0, skippedUnchanged = 0, skippedRules = 0, skippedTooBig = 0, skippedSubfolder = 0;
        foreach (var file in files)
        {
            if (FileRules.IsIgnored(file)) { skippedRules++; continue; }
            // A file still being actively rewritten isn't a complete, uploadable file yet — the
            // next watcher event or the next scheduled run picks it up once it has settled.
            if (!FileRules.IsSettled(file, SettleWindow)) continue;

            var relPath = Path.GetRelativePath(job.LocalPath, file);
            var relDir = Path.GetDirectoryName(relPath) ?? "";
            if (subfolderFilter is not null && relDir.Length > 0)
            {
                // Both separators are split, so "Photos\2023" and "Photos/2023" both give
                // "Photos".
                var topLevel = relDir.Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)[0];
                if (!subfolderFilter.Contains(topLevel)) { skippedSubfolder++; continue; }
            }

            FileInfo info;
            try { info = new FileInfo(file); } catch { continue; }
            // Change is judged by size and last write time only.
            if (!state.NeedsUpload(relPath, info.Length, info.LastWriteTimeUtc)) { skippedUnchanged++; continue; }

            // Too big for the plan — skip honestly (counted toward the Notice below) rather than
            // hard-stopping the whole run; the rest of the folder should still back up.
            if (info.Length > maxFile)
            {
                // This counter covers both the size limit and the quota skips.
                skippedTooBig++;
                AppSettings.Log($"SKIP (plan file size limit) {relPath}");
                continue;
            }
            // Not enough storage left for this particular file — same reasoning as above.
            if (info.Length > remaining)
            {
                skippedTooBig++;
                AppSettings.Log($"SKIP (not enough storage quota) {relPath}");
                continue;
            }

            // Mirror the local folder layout remotely (created once per distinct subfolder).
            if (!folderCache.TryGetValue(relDir, out var parentUuid))
            {
                // Backslashes become '/', and the path is created under the mirror root.
                var sub = await App.Api.EnsurePathAsync(relDir.Replace('\\', '/'), dest.Uuid);
                parentUuid = sub.Uuid;
                folderCache[relDir] = parentUuid;
            }

            // sizeAtQueue/writeTimeAtQueue are captured per iteration — the OnFinished closure
            // below runs later and must use the values recorded at queue time.
            var sizeAtQueue = info.Length;
            var writeTimeAtQueue = info.LastWriteTimeUtc;

            // For encrypted jobs, write the encrypted copy to a temp dir first, upload that, clean
            // up after — the original plaintext file is never modified or sent as-is.
            string uploadPath = file;
            string displayName = relPath;
            string? tempDirToCleanup = null;

            if (job.EncryptionEnabled)
            {
                try
                {
                    // A fresh directory per file keeps same-named files from different folders
                    // apart.
                    tempDirToCleanup = Path.Combine(Path.GetTempPath(), "torrolio_enc_" + Guid.NewGuid().ToString("N"));
                    Directory.CreateDirectory(tempDirToCleanup);
                    uploadPath = Path.Combine(tempDirToCleanup, Path.GetFileName(file) + ".enc");
                    FileCrypto.EncryptFile(file, uploadPath, passphrase!, Convert.FromBase64String(job.EncryptionSalt!));
                    displayName = relPath + " (encrypted)";
                }
                catch (Exception ex)
                {
                    AppSettings.Log($"Encrypt failed for {relPath}: {ex.Message}");
                    // The file is not marked in flight, so the next run tries it again.
                    if (tempDirToCleanup != null) { try { Directory.Delete(tempDirToCleanup, true); } catch { } }
                    continue;
                }
            }

            // Mark in-flight BEFORE the queue can possibly complete, so a change for the same
            // path can never skip this upload as "unchanged" while it's still pending.
            state.MarkInFlight(relPath, sizeAtQueue, writeTimeAtQueue);
            // For example, with 100 MB remaining, queuing a 60 MB file leaves 40 MB, so a
            // following 50 MB file is skipped this run.
            remaining -= sizeAtQueue; // this run's own queue counts against the quota

            queue.Enqueue(new TransferItem
            {
                Title = displayName,
                Kind = JobKind.BackupFile,
                LocalPath = uploadPath,
                RemoteFolderUuid = parentUuid,
                JobId = job.Id,
                OnFinished = (ok, result) =>
                {
                    if (ok) state.MarkUploaded(relPath, sizeAtQueue, writeTimeAtQueue, result?.Sha256, result?.FileUuid);
                    else state.ClearInFlight(relPath, sizeAtQueue, writeTimeAtQueue);
                    if (tempDirToCleanup != null) { try { Directory.Delete(tempDirToCleanup, true); } catch { } }
                },
            });
            queued++;
        }

        // Stamped when queuing ends, not when the uploads finish.
        App.Settings.LastBackupUtc = DateTime.UtcNow;
        App.Settings.Save();
        AppSettings.Log($"Backup scan {job.LocalPath}: queued {queued}, unchanged {skippedUnchanged}, " +
                        $"ignored {skippedRules}, over limit {skippedTooBig}, outside selected subfolders {skippedSubfolder}");
        // Ignored files and files outside the selected subfolders raise no notice.
        if (skippedTooBig > 0)
            Notice?.Invoke($"{skippedTooBig} file(s) in \"{rootName}\" were skipped — over the plan's file size limit or storage quota.");
    }
}
