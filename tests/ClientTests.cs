/*
 * Tests the client against the in-process stub server that Server starts once. Each test signs in
 * a fresh account through Server, then drives App.Api or App.Queue, and checks the result by
 * listing, downloading or reading statuses. App, its queue and the signed-in account are shared
 * across tests, so tests that pause the queue restore it before they end. Queue tests add
 * TransferItems and then call Server.DrainAsync, which waits until no item is Queued or Running.
 */
using System.IO;
using System.Net.Http;
using TorroLio;
using TorroLio.Api;
using TorroLio.Services;

namespace Upload.am.Tests;

public class ClientTests
{
    [Fact]
    public async Task Sign_in_with_a_wrong_password_is_refused_with_the_servers_message()
    {
        // The account is created with a known password, so "wrong" can only be refused.
        var email = await Server.SignInNewAccountAsync();
        var ex = await Assert.ThrowsAsync<HttpRequestException>(() => App.Api.SignInAsync(email, "wrong", null));
        Assert.Contains("password", ex.Message, StringComparison.OrdinalIgnoreCase);
    }

    [Fact]
    public async Task Queue_uploads_and_downloads_the_same_bytes_large_files_in_parts()
    {
        await Server.SignInNewAccountAsync();
        var dir = Server.Folder(("small.txt", "hello"));
        var large = Path.Combine(dir, "large.bin");
        // The file is PartSize plus 12345 bytes, so it takes more than one part. Byte i holds i*7
        // mod 256 (for example, i=37 gives 259, stored as 3), so parts joined in the wrong order
        // or at the wrong offset change the bytes.
        File.WriteAllBytes(large, Enumerable.Range(0, (int)ApiClient.PartSize + 12345).Select(i => (byte)(i * 7)).ToArray());
        var folder = await App.Api.EnsurePathAsync("Round trip");
        var uuids = new Dictionary<string, string>();
        foreach (var path in new[] { Path.Combine(dir, "small.txt"), large })
            App.Queue.Enqueue(new TransferItem
            {
                Title = path, Kind = JobKind.Upload, LocalPath = path, RemoteFolderUuid = folder.Uuid,
                OnFinished = (ok, r) => { if (ok) lock (uuids) uuids[Path.GetFileName(path)] = r!.FileUuid; },
            });
        await Server.DrainAsync();
        // A count of 2 means both uploads succeeded, because failures add nothing.
        Assert.Equal(2, uuids.Count);

        var back = Server.Folder();
        foreach (var (name, uuid) in uuids)
            App.Queue.Enqueue(new TransferItem { Title = name, Kind = JobKind.Download, RemoteFileUuid = uuid, LocalPath = Path.Combine(back, name) });
        await Server.DrainAsync();
        Assert.Equal("hello", File.ReadAllText(Path.Combine(back, "small.txt")));
        Assert.Equal(File.ReadAllBytes(large), File.ReadAllBytes(Path.Combine(back, "large.bin")));
    }

    [Fact]
    public async Task Paused_queue_starts_nothing_until_resumed()
    {
        await Server.SignInNewAccountAsync();
        var item = new TransferItem { Title = "p", Kind = JobKind.Upload, LocalPath = Path.Combine(Server.Folder(("p.txt", "p")), "p.txt") };
        // The queue is paused before Enqueue, so the item must stay Queued for the whole 300 ms
        // wait.
        App.Queue.Paused = true;
        try
        {
            App.Queue.Enqueue(item);
            await Task.Delay(300);
            Assert.Equal("Queued", item.Status);
        }
        finally { App.Queue.Paused = false; }
        await Server.DrainAsync();
        Assert.Equal("Done", item.Status);
        // The item sets no RemoteFolderUuid, so the file is looked for in the listing for a null
        // folder.
        Assert.Equal(["p.txt"], await Server.NamesAsync(null));
    }

    [Fact]
    public async Task Restoring_a_version_makes_it_current_and_keeps_the_replaced_one()
    {
        await Server.SignInNewAccountAsync();
        var one = Server.Folder(("v.txt", "one"));
        var two = Server.Folder(("v.txt", "two"));
        var file = await App.Api.UploadFileAsync(Path.Combine(one, "v.txt"), null);
        // The same name is uploaded to the same null folder, so "two" becomes current and "one" is
        // left as the only earlier version.
        await App.Api.UploadFileAsync(Path.Combine(two, "v.txt"), null);

        // As VersionsDialog does: list, restore the one picked, list again.
        var version = Assert.Single(await App.Api.ListVersionsAsync(file.FileUuid));
        await App.Api.RestoreVersionAsync(file.FileUuid, version.Uuid);
        var current = Path.Combine(Server.Folder(), "current.txt");
        await App.Api.DownloadFileAsync(file.FileUuid, current);
        Assert.Equal("one", File.ReadAllText(current));
        // After the restore, "one" is current again and "two" is kept as a version, so the list
        // holds two entries.
        Assert.Equal(2, (await App.Api.ListVersionsAsync(file.FileUuid)).Count);
        Assert.Equal("one", await new HttpClient().GetStringAsync(await App.Api.GetVersionDownloadUrlAsync(file.FileUuid, version.Uuid)));
    }

    [Fact]
    public async Task Inbox_files_join_the_account_when_accepted_and_go_when_declined()
    {
        await Server.SignInNewAccountAsync();
        var inbox = await App.Api.SetInboxEnabledAsync(true);
        using var http = new HttpClient();
        foreach (var name in new[] { "keep.txt", "drop.txt" })
            (await http.PutAsync($"{inbox.Url}?name={name}&uploader_name=Ann&uploader_email=ann@example.com", new StringContent(name)))
                .EnsureSuccessStatusCode();

        var pending = await App.Api.ListInboxPendingAsync();
        await App.Api.DecideInboxFileAsync(pending.Single(f => f.Name == "keep.txt").Uuid, accept: true);
        await App.Api.DecideInboxFileAsync(pending.Single(f => f.Name == "drop.txt").Uuid, accept: false);

        // Accepting and declining both take a file out of pending, but only the accepted file
        // joins the account.
        Assert.Empty(await App.Api.ListInboxPendingAsync());
        Assert.Equal(["keep.txt"], await Server.NamesAsync(null));
    }

    [Fact]
    public async Task Update_check_tells_up_to_date_from_update_available()
    {
        await Server.SignInNewAccountAsync();
        // The stub reports the app's own version as the latest, so the check must return UpToDate.
        await Server.PostAsync("/_stub/latest", new { version = UpdateChecker.AppVersion });
        Assert.Equal(UpdateStatus.UpToDate, (await UpdateChecker.CheckAsync()).Status);
        // A higher version, "99.0.0", must be reported as available, and the result must match the
        // expected UpdateResult in all three fields.
        await Server.PostAsync("/_stub/latest", new { version = "99.0.0" });
        Assert.Equal(new UpdateResult(UpdateStatus.UpdateAvailable, "99.0.0", null), await UpdateChecker.CheckAsync());
    }
}
