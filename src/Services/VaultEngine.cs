using System.IO;
using TorroLio.Api;

namespace TorroLio.Services;

/// <summary>
/// Drop a folder in the local Vault and anything added appears on upload.am,
/// encrypted, without running a backup. File-at-a-time and additive: new and
/// changed files are uploaded, deletions are never mirrored. Folders under the
/// vault are discovered while walking, so nothing needs to be pre-registered.
/// </summary>
public static class VaultEngine
{
    /// <summary>Posted when the vault is locked or when files were skipped.</summary>
    public static event Action<string?>? Notice;

    private static readonly TimeSpan SettleWindow = TimeSpan.FromSeconds(2);
    private static readonly SemaphoreSlim RunLock = new(1, 1);

    public static async Task RunAsync(BackupJob vault, TransferQueue queue)
    {
        // One run at a time across all vaults; an overlapping call returns at once and is not
        // queued.
        if (!await RunLock.WaitAsync(0)) return;
        try
        {
            await RunCore(vault, queue);
        }
        finally
        {
            RunLock.Release();
        }
    }

    private static async Task RunCore(BackupJob vault, TransferQueue queue)
    {
        // A missing folder throws, whereas a locked vault only posts a notice.
        if (!Directory.Exists(vault.LocalPath)) throw new DirectoryNotFoundException(vault.LocalPath);

        // No passphrase, no sync.
        if (!EncryptionKeyCache.TryGet(vault.Id, out var passphrase) || string.IsNullOrEmpty(passphrase))
        {
            Notice?.Invoke("Vault is locked — enter its passphrase to resume syncing.");
            return;
        }

        var state = SyncState.Load(vault.Id);
        var dest = await App.Api.EnsurePathAsync("Vault", null);
        var plan = App.Me?.Plan;
        // With no signed-in user or no plan, no limit is applied here.
        var remaining = App.Me?.StorageRemainingBytes ?? long.MaxValue;
        var maxFile = plan?.MaxFileBytes ?? long.MaxValue;

        string[] localFiles;
        try
        {
            localFiles = Directory.GetFiles(vault.LocalPath, "*", SearchOption.AllDirectories);
        }
        catch (Exception ex)
        {
            AppSettings.Log($"Vault scan failed: {ex.Message}");
            throw;
        }

        // "" maps the vault top to the remote Vault folder. The comparison ignores case, so "Docs"
        // and "docs" share one remote folder.
        var folderCache = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) { [""] = dest.Uuid };
        var queued = 0;
        var skippedTooBig = 0;

        foreach (var file in localFiles)
        {
            if (FileRules.IsIgnored(file)) continue;
            if (!FileRules.IsSettled(file, SettleWindow)) continue;

            var relPath = Path.GetRelativePath(vault.LocalPath, file);
            var relDir = Path.GetDirectoryName(relPath) ?? "";

            FileInfo info;
            try { info = new FileInfo(file); }
            catch { continue; }

            // The state check comes before the size limits, so files already uploaded are never
            // counted as skipped.
            if (!state.NeedsUpload(relPath, info.Length, info.LastWriteTimeUtc)) continue;
            if (info.Length > maxFile || info.Length > remaining)
            {
                skippedTooBig++;
                AppSettings.Log($"Vault SKIP (plan file size limit or quota) {relPath}");
                continue;
            }

            if (!folderCache.TryGetValue(relDir, out var remoteFolder))
            {
                remoteFolder = (await App.Api.EnsurePathAsync(relDir.Replace('\\', '/'), dest.Uuid)).Uuid;
                folderCache[relDir] = remoteFolder;
            }

            // Size and time are taken before encrypting. If the file changes during encryption,
            // the record keeps the older values and the next scan uploads it again.
            var sizeAtQueue = info.Length;
            var writeTimeAtQueue = info.LastWriteTimeUtc;

            // Encrypt to a temp file; the queue uploads the ciphertext. Delete it after,
            // whatever happens.
            var tempDir = Path.Combine(Path.GetTempPath(), "torrolio_vault_" + Guid.NewGuid().ToString("N"));
            string encrypted;
            try
            {
                Directory.CreateDirectory(tempDir);
                encrypted = Path.Combine(tempDir, Path.GetFileName(file) + ".enc");
                FileCrypto.EncryptFile(file, encrypted, passphrase,
                    Convert.FromBase64String(vault.EncryptionSalt));
            }
            catch (Exception ex)
            {
                AppSettings.Log($"Vault encrypt failed for {relPath}: {ex.Message}");
                try { Directory.Delete(tempDir, true); } catch { }
                continue;
            }

            // Mark it in-flight now; only a confirmed upload turns the marker
            // into a real record.
            state.MarkInFlight(relPath, sizeAtQueue, writeTimeAtQueue);
            // Example: with 100 MB remaining, two 60 MB files: the first is queued and leaves 40
            // MB, and the second is skipped as over quota.
            remaining -= sizeAtQueue; // keep counting this pass's own queue against the quota

            queue.Enqueue(new TransferItem
            {
                Title = $"Vault: {relPath}",
                Kind = JobKind.Upload,
                LocalPath = encrypted,
                RemoteFolderUuid = remoteFolder,
                OnFinished = (ok, result) =>
                {
                    if (ok)
                    {
                        state.MarkUploaded(relPath, sizeAtQueue, writeTimeAtQueue, result?.Sha256, result?.FileUuid);
                    }
                    else
                    {
                        state.ClearInFlight(relPath, sizeAtQueue, writeTimeAtQueue);
                    }
                    try { Directory.Delete(tempDir, true); } catch { }
                },
            });
            queued++;
        }

        // Stamped when the scan ends, while queued uploads may still be running.
        App.Settings.LastVaultSyncUtc = DateTime.UtcNow;
        App.Settings.Save();

        AppSettings.Log($"Vault scan: queued {queued}, over limit {skippedTooBig}");
        if (skippedTooBig > 0)
            Notice?.Invoke($"{skippedTooBig} file(s) in the Vault were skipped — over the plan's file size limit or storage quota.");
    }
}
