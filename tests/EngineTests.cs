using System.IO;
using System.Security.Cryptography;
using TorroLio;
using TorroLio.Services;

namespace Upload.am.Tests;

public class EngineTests
{
    static BackupJob Job(string dir, string? passphrase = null)
    {
        var job = new BackupJob { Id = BackupJob.StableId(dir), LocalPath = dir };
        if (passphrase is null) return job;
        job.EncryptionEnabled = true;
        job.EncryptionSalt = FileCrypto.NewSalt();
        job.EncryptionVerifier = FileCrypto.MakeVerifier(passphrase, job.EncryptionSalt);
        return job;
    }

    /// <summary>
    /// The mirror folder is named after the local folder, and EnsurePathAsync returns the existing
    /// folder.
    /// </summary>
    static async Task<string> MirrorAsync(string dir) => (await App.Api.EnsurePathAsync(Path.GetFileName(dir))).Uuid;

    /// <summary>Runs the job until its uploads are done; answers its notice.</summary>
    static async Task<string?> BackupAsync(BackupJob job)
    {
        string? notice = null;
        Action<string> onNotice = n => notice = n;
        // Notice is static, so the handler is detached in finally. Otherwise later tests would
        // keep writing into this local.
        BackupEngine.Notice += onNotice;
        try { await BackupEngine.RunJobAsync(job, App.Queue, _ => { }); }
        finally { BackupEngine.Notice -= onNotice; }
        // RunJobAsync only queues the uploads. Draining waits for them.
        await Server.DrainAsync();
        return notice;
    }

    [Fact]
    public async Task Backup_mirrors_the_folder_and_a_second_run_uploads_nothing()
    {
        await Server.SignInNewAccountAsync();
        var dir = Server.Folder(("a.txt", "one"), ("sub/b.txt", "two"));
        var job = Job(dir);
        await BackupAsync(job);

        var mirror = await MirrorAsync(dir);
        Assert.Equal(["a.txt"], await Server.NamesAsync(mirror));
        var sub = Assert.Single(await App.Api.ListFoldersAsync(mirror));
        Assert.Equal("sub", sub.Name);
        Assert.Equal(["b.txt"], await Server.NamesAsync(sub.Uuid));

        // Count before the rerun. Unchanged files must not be queued again.
        var queued = App.Queue.Items.Count;
        await BackupAsync(job);
        Assert.Equal(queued, App.Queue.Items.Count);
    }

    [Fact]
    public async Task Backup_keeps_to_the_selected_subfolders()
    {
        await Server.SignInNewAccountAsync();
        var dir = Server.Folder(("top.txt", "1"), ("keep/a.txt", "2"), ("skip/b.txt", "3"));
        var job = Job(dir);
        job.IncludedSubfolders = ["keep"];
        await BackupAsync(job);

        var mirror = await MirrorAsync(dir);
        Assert.Equal(["top.txt"], await Server.NamesAsync(mirror));
        // Only "keep" is mirrored, while top-level files still go up.
        Assert.Equal(["keep"], (await App.Api.ListFoldersAsync(mirror)).Select(f => f.Name));
    }

    [Fact]
    public async Task Backup_skips_a_file_over_the_plan_limit_with_a_notice()
    {
        await Server.SignInNewAccountAsync();
        // Either small file fits the quota, not both: one is skipped, not queued for the server to refuse.
        await Server.PostAsync("/_stub/plan", new { name = "Tiny", storage_bytes = 8, max_file_bytes = 10, vault = false });
        await App.RefreshMeAsync();
        // big.txt at 100 bytes is over max_file_bytes 10. The two 5-byte files fit alone but make
        // 10 together, over the storage of 8.
        var dir = Server.Folder(("small.txt", "12345"), ("other.txt", "67890"), ("big.txt", new string('x', 100)));
        var job = Job(dir);
        Assert.Contains("skipped", await BackupAsync(job));
        Assert.Contains(Assert.Single(await Server.NamesAsync(await MirrorAsync(dir))), new[] { "small.txt", "other.txt" });
        // Skipped files never enter the queue, so every item this job queued finishes as Done.
        Assert.All(App.Queue.Items.Where(t => t.JobId == job.Id), t => Assert.Equal("Done", t.Status));
    }

    [Fact]
    public async Task Encrypted_backup_uploads_ciphertext_that_only_its_passphrase_decrypts()
    {
        await Server.SignInNewAccountAsync();
        var dir = Server.Folder(("note.txt", "top secret"));
        var job = Job(dir, "pass phrase");
        // The passphrase must be cached under the job id before the run. Without it the job stays
        // locked, as the test below shows.
        EncryptionKeyCache.Set(job.Id, "pass phrase");
        await BackupAsync(job);

        var file = Assert.Single(await App.Api.ListFilesAsync(await MirrorAsync(dir)));
        Assert.Equal("note.txt.enc", file.Name);
        var work = Server.Folder();
        var downloaded = Path.Combine(work, file.Name);
        await App.Api.DownloadFileAsync(file.Uuid, downloaded);
        Assert.DoesNotContain("top secret", File.ReadAllText(downloaded));

        var plain = Path.Combine(work, "note.txt");
        Assert.ThrowsAny<CryptographicException>(() => FileCrypto.DecryptFile(downloaded, plain, "wrong"));
        // A wrong passphrase leaves no partial plaintext file behind.
        Assert.False(File.Exists(plain));
        FileCrypto.DecryptFile(downloaded, plain, "pass phrase");
        Assert.Equal("top secret", File.ReadAllText(plain));
    }

    [Fact]
    public void Passphrase_verifier_accepts_the_right_passphrase_only()
    {
        var salt = FileCrypto.NewSalt();
        var verifier = FileCrypto.MakeVerifier("right", salt);
        Assert.True(FileCrypto.VerifyPassphrase("right", salt, verifier));
        Assert.False(FileCrypto.VerifyPassphrase("wrong", salt, verifier));
    }

    [Fact]
    public async Task Locked_encrypted_backup_gives_its_notice_and_uploads_nothing()
    {
        await Server.SignInNewAccountAsync();
        var queued = App.Queue.Items.Count;
        // "never cached" is never put in EncryptionKeyCache, so the job cannot unlock.
        Assert.Contains("locked", await BackupAsync(Job(Server.Folder(("a.txt", "x")), "never cached")));
        Assert.Equal(queued, App.Queue.Items.Count);
    }

    [Fact]
    public async Task Vault_is_locked_until_unlocked_then_uploads_encrypted_under_Vault()
    {
        await Server.SignInNewAccountAsync();
        // Either file fits the quota, encrypted too, but not both together.
        await Server.PostAsync("/_stub/plan", new { name = "Pro", storage_bytes = 190, max_file_bytes = 1L << 30, vault = true });
        await App.RefreshMeAsync();
        var vault = Job(Server.Folder(("diary.txt", new string('d', 100)), ("notes.txt", new string('n', 100))), "vault pass");
        string? notice = null;
        Action<string?> onNotice = n => notice = n;
        VaultEngine.Notice += onNotice;
        try
        {
            // This first run comes before the key is cached, so it only reports locked.
            await VaultEngine.RunAsync(vault, App.Queue);
            Assert.Contains("locked", notice);
            EncryptionKeyCache.Set(vault.Id, "vault pass");
            await VaultEngine.RunAsync(vault, App.Queue);
        }
        finally { VaultEngine.Notice -= onNotice; }
        // The second run's notice replaces "locked", because it also hit the quota.
        Assert.Contains("skipped", notice);
        await Server.DrainAsync();
        Assert.Contains(Assert.Single(await Server.NamesAsync((await App.Api.EnsurePathAsync("Vault")).Uuid)), new[] { "diary.txt.enc", "notes.txt.enc" });
    }

    [Fact]
    public async Task Sync_pull_brings_new_changed_and_deleted_files_and_only_those()
    {
        await Server.SignInNewAccountAsync();
        var cloud = await App.Api.EnsurePathAsync("Shared");
        var inner = await App.Api.EnsurePathAsync("inner", cloud.Uuid);
        var src = Server.Folder(("a.txt", "a1"), ("b.txt", "b1"), ("same.txt", "s"), ("later/a.txt", "a2"), ("later/c.txt", "c1"));
        await App.Api.UploadFileAsync(Path.Combine(src, "a.txt"), cloud.Uuid);
        await App.Api.UploadFileAsync(Path.Combine(src, "same.txt"), cloud.Uuid);
        var b = await App.Api.UploadFileAsync(Path.Combine(src, "b.txt"), inner.Uuid);
        var local = Server.Folder();
        var pair = new SyncPair { Id = SyncPair.StableId(local, cloud.Uuid), LocalPath = local, CloudFolderUuid = cloud.Uuid, CloudFolderName = "Shared" };

        // The first, full pull recreates the cloud subfolder "inner" as a local subfolder.
        await SyncEngine.PullAsync(pair, full: true);
        Assert.Equal("a1", File.ReadAllText(Path.Combine(local, "a.txt")));
        Assert.Equal("b1", File.ReadAllText(Path.Combine(local, "inner", "b.txt")));
        // Kept so the second pull can be shown to leave an unchanged file unwritten.
        var untouched = File.GetLastWriteTimeUtc(Path.Combine(local, "same.txt"));

        await App.Api.UploadFileAsync(Path.Combine(src, "later", "a.txt"), cloud.Uuid); // a new version of a.txt
        await App.Api.UploadFileAsync(Path.Combine(src, "later", "c.txt"), inner.Uuid);
        await App.Api.DeleteAsync(false, b.FileUuid);
        await Task.Delay(50);
        // full: false brings only what changed since the last pull: the new a.txt version, c.txt,
        // and b.txt's deletion.
        await SyncEngine.PullAsync(pair, full: false);

        Assert.Equal("a2", File.ReadAllText(Path.Combine(local, "a.txt")));
        Assert.Equal("c1", File.ReadAllText(Path.Combine(local, "inner", "c.txt")));
        Assert.False(File.Exists(Path.Combine(local, "inner", "b.txt")));
        Assert.Equal(untouched, File.GetLastWriteTimeUtc(Path.Combine(local, "same.txt")));
    }
}
