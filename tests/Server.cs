using System.IO;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using TorroLio;
using TorroLio.Services;
using UploadAmServer;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)] // App, its queue and the signed-in account are shared

namespace Upload.am.Tests;

/// <summary>The stub server started in-process once, with the program pointed at it; a fresh account per test.</summary>
static class Server
{
    public static readonly string Url;
    static readonly HttpClient Http = new();

    static Server()
    {
        // Port 0 lets the OS pick a free port. Urls then holds the one actually bound.
        var app = StubServer.StartAsync("http://127.0.0.1:0").GetAwaiter().GetResult();
        Url = app.Urls.First();
        // Before ApiClient reads it; settings and state/ go to a folder of this run's own.
        Environment.SetEnvironmentVariable("UPLOADAM_URL", Url);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateTempSubdirectory("uploadam_cfg").FullName);
    }

    public static async Task<string> SignInNewAccountAsync()
    {
        // A fresh address per test, so no state carries over between tests through the account.
        var email = $"user{Guid.NewGuid():N}@example.com";
        await PostAsync("/_stub/accounts", new { email, password = "secret-pass", name = "Test" });
        // Stored on App.Api so later client calls and PostAsync act as this account.
        App.Api.Token = await App.Api.SignInAsync(email, "secret-pass", null);
        await App.RefreshMeAsync();
        return email;
    }

    /// <summary>A stub-only route (plan, latest version); the bearer is the signed-in account's.</summary>
    public static async Task PostAsync(string path, object body)
    {
        using var req = new HttpRequestMessage(HttpMethod.Post, Url + path) { Content = JsonContent.Create(body) };
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", App.Api.Token);
        (await Http.SendAsync(req)).EnsureSuccessStatusCode();
    }

    /// <summary>A temp folder with the given files, written long enough ago to count as settled.</summary>
    public static string Folder(params (string Path, string Text)[] files)
    {
        var dir = Directory.CreateTempSubdirectory("uploadam").FullName;
        foreach (var (path, text) in files)
        {
            var full = Path.Combine(dir, path);
            Directory.CreateDirectory(Path.GetDirectoryName(full)!);
            File.WriteAllText(full, text);
            // Set after writing, since the write itself stamps the current time.
            File.SetLastWriteTimeUtc(full, DateTime.UtcNow.AddMinutes(-1));
        }
        return dir;
    }

    public static async Task DrainAsync()
    {
        // Caps the wait at 600 × 50 ms = 30 s. After that the assert fails instead of hanging.
        for (var i = 0; i < 600 && App.Queue.Items.Any(t => t.Status is "Queued" or "Running"); i++) await Task.Delay(50);
        Assert.DoesNotContain(App.Queue.Items, t => t.Status is "Queued" or "Running");
    }

    public static async Task<List<string>> NamesAsync(string? folderUuid) =>
        (await App.Api.ListFilesAsync(folderUuid)).Select(f => f.Name).Order().ToList();
}
