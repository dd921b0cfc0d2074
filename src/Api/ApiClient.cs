/*
 * Wraps the service's HTTP API for the rest of the app: each public method maps to one request
 * path, and every request, API or signed address, ends up in Send. Call serializes the body as
 * snake_case JSON and reads the reply the same way. Send prefixes the base address and adds the
 * bearer Token only for paths that start with '/'. Uploads take one of two routes by size: up to
 * PartSize, a token request, one PUT and a confirm; above it, a multipart create, a sign-and-PUT
 * per part, then complete.
 */
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using TorroLio.Services;

namespace TorroLio.Api;

/// <summary>The upload.am REST API: one call per server job, JSON in and out, bearer token.</summary>
public sealed class ApiClient
{
    /// <summary>Server address, read once; UPLOADAM_URL points a run at another server.</summary>
    public static readonly string BaseUrl = (Environment.GetEnvironmentVariable("UPLOADAM_URL") ?? "https://upload.am").TrimEnd('/');

    // Files above one part go up through the multipart calls, one part at a time.
    public const long PartSize = 8L << 20;

    /// <summary>
    /// Web defaults make reading case-insensitive, and the snake_case_lower policy renames members
    /// both ways: the anonymous body new { folderUuid } goes out as folder_uuid, and new {
    /// token.NodeId } goes out as node_id.
    /// </summary>
    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };
    /// <summary>
    /// With no client timeout, an 8 MiB part on a slow or throttled link, or a large download read
    /// as a stream, is not cut off by HttpClient's default 100 seconds.
    /// </summary>
    readonly HttpClient _http = new() { Timeout = Timeout.InfiniteTimeSpan };

    /// <summary>
    /// Send reads this on every API-path request; while it is null, no Authorization header is
    /// sent. Signed addresses never get it.
    /// </summary>
    public string? Token { get; set; }

    // --- Account ---
    public async Task<string> SignInAsync(string email, string password, string? code) =>
        Str(await Call<JsonElement>(HttpMethod.Post, "/api/auth/login", new { email, password, code }), "token");
    public Task<MeResponse> GetMeAsync() => Call<MeResponse>(HttpMethod.Get, "/api/me");
    /// <summary>Changes the given account fields (name, email, notification flags); answers the account.</summary>
    public Task<MeResponse> UpdateMeAsync(object fields) => Call<MeResponse>(HttpMethod.Patch, "/api/me", fields);
    /// <summary>
    /// The reply is read as a JsonElement and dropped; only a failure status matters, and Send
    /// turns that into an exception.
    /// </summary>
    public Task ChangePasswordAsync(string currentPassword, string newPassword) =>
        Call<JsonElement>(HttpMethod.Post, "/api/me/password", new { currentPassword, newPassword });
    /// <summary>Turns two-factor on or off; turning it on answers the recovery codes once.</summary>
    public Task<MeResponse> SetTwoFactorAsync(bool enabled) => Call<MeResponse>(HttpMethod.Post, "/api/me/two-factor", new { enabled });
    public async Task<string> RedeemCouponAsync(string code) =>
        Str(await Call<JsonElement>(HttpMethod.Post, "/api/coupons/redeem", new { code }), "message");
    /// <summary>
    /// The avatar goes through the same single-PUT route as a small file, with no folder and no
    /// progress. The node is then attached to the account by its id, and the picture's address
    /// comes back, possibly null.
    /// </summary>
    public async Task<string?> UploadAvatarAsync(string path)
    {
        var token = await PutSmallAsync(path, null, null, default);
        return (await Call<AvatarConfirmResponse>(HttpMethod.Post, "/api/me/avatar", new { token.NodeId })).AvatarUrl;
    }

    // --- Files and folders ---
    public async Task<List<FolderData>> ListFoldersAsync(string? parentUuid) =>
        (await Call<FolderListResponse>(HttpMethod.Get, "/api/folders?parent_uuid=" + parentUuid)).Data;
    /// <summary>
    /// A null folderUuid concatenates as an empty string, so the query ends in folder_uuid= with no
    /// value. The same holds for ListFoldersAsync and for the since cursor of GetChangesAsync.
    /// </summary>
    public async Task<List<FileData>> ListFilesAsync(string? folderUuid) =>
        (await Call<DataBox<List<FileData>>>(HttpMethod.Get, "/api/files?folder_uuid=" + folderUuid)).Data;
    /// <summary>The account's files of one kind (image, video, audio), wherever they are.</summary>
    public async Task<List<FileData>> ListMediaAsync(string kind) =>
        (await Call<DataBox<List<FileData>>>(HttpMethod.Get, "/api/files/media?type=" + kind)).Data;
    public async Task<List<FileData>> ListRecentFilesAsync() =>
        (await Call<DataBox<List<FileData>>>(HttpMethod.Get, "/api/files/recent")).Data;
    /// <summary>Finds or creates a folder path ("a/b/c") under parentUuid (null = the root).</summary>
    public async Task<FolderData> EnsurePathAsync(string path, string? parentUuid = null) =>
        (await Call<EnsureFolderResponse>(HttpMethod.Post, "/api/folders/ensure", new { path, parentUuid })).Data;
    /// <summary>
    /// Kind picks the path segment, so one method serves both: folder=true with uuid abc gives
    /// PATCH /api/folders/abc.
    /// </summary>
    public Task RenameAsync(bool folder, string uuid, string name) =>
        Call<JsonElement>(HttpMethod.Patch, $"/api/{Kind(folder)}/{uuid}", new { name });
    /// <summary>
    /// A null parentUuid is still written, as JSON null under parent_uuid.
    /// </summary>
    public Task MoveAsync(bool folder, string uuid, string? parentUuid) =>
        Call<JsonElement>(HttpMethod.Post, $"/api/{Kind(folder)}/{uuid}/move", new { parentUuid });
    /// <summary>Moves a file or folder to the trash.</summary>
    public Task DeleteAsync(bool folder, string uuid) => Call<JsonElement>(HttpMethod.Delete, $"/api/{Kind(folder)}/{uuid}");
    public async Task<FileData> RemoteUploadAsync(string url, string? folderUuid) =>
        (await Call<DataBox<FileData>>(HttpMethod.Post, "/api/remote-upload", new { url, folderUuid })).Data;
    public async Task<ChangesResponse> GetChangesAsync(string folderUuid, string? cursor) =>
        await Call<ChangesResponse>(HttpMethod.Get, $"/api/folders/{folderUuid}/changes?since={cursor}");

    /// <summary>A signed address that downloads the file without the token (browser, audio player).</summary>
    public async Task<string> GetDownloadUrlAsync(string fileUuid) =>
        Str(await Call<JsonElement>(HttpMethod.Get, $"/api/files/{fileUuid}/download"), "url");

    /// <summary>
    /// Makes two requests: the API call for a signed address, then a token-free GET of that
    /// address. The body is streamed to disk in 64 KiB reads, so memory use does not grow with file
    /// size.
    /// </summary>
    public async Task DownloadFileAsync(string fileUuid, string localPath, IProgress<double>? progress = null, CancellationToken ct = default)
    {
        using var res = await Send(HttpMethod.Get, await GetDownloadUrlAsync(fileUuid), null, ct);
        // Without a Content-Length, total stays 0 and no progress is reported, which also avoids
        // dividing by zero.
        var total = res.Content.Headers.ContentLength ?? 0;
        var temp = localPath + ".part"; // FileRules ignores it, so a half-written file is never backed up
        await using (var input = await res.Content.ReadAsStreamAsync(ct))
        await using (var output = File.Create(temp))
        {
            var buffer = new byte[64 * 1024];
            long done = 0;
            for (int read; (read = await input.ReadAsync(buffer, ct)) > 0;)
            {
                await output.WriteAsync(buffer.AsMemory(0, read), ct);
                done += read;
                if (total > 0) progress?.Report((double)done / total);
            }
        }
        // Runs only after both streams are closed; the finished file then replaces localPath,
        // overwriting any earlier copy.
        File.Move(temp, localPath, true);
    }

    /// <summary>
    /// Sizes up to and including PartSize (8 × 1,048,576 bytes) take the single-PUT route, so a
    /// file of exactly 8 MiB is still small. On either route, the returned hash and uuid come from
    /// the server's file record and are not computed here.
    /// </summary>
    public async Task<UploadResult> UploadFileAsync(string path, string? folderUuid, IProgress<double>? progress = null, CancellationToken ct = default)
    {
        var name = Path.GetFileName(path);
        var size = new FileInfo(path).Length;
        FileData file;
        if (size <= PartSize)
        {
            var token = await PutSmallAsync(path, folderUuid, progress, ct);
            file = (await Call<DataBox<FileData>>(HttpMethod.Post, "/api/uploads/confirm", new { token.NodeId })).Data;
        }
        else
        {
            var upload = await Call<MultipartCreateResponse>(HttpMethod.Post, "/api/uploads/multipart", new { name, size, folderUuid });
            // Part numbers start at 1, and the loop runs while the part's offset is inside the
            // file. For 20 MiB, parts 1, 2 and 3 start at 0, 8 and 16 MiB, the last one 4 MiB
            // long; part 4 (offset 24 MiB) is not sent. Each part is signed just before its PUT.
            for (var part = 1; (part - 1) * PartSize < size; part++)
            {
                var sign = await Call<SignPartResponse>(HttpMethod.Post, "/api/uploads/multipart/sign", new { upload.UploadId, partNumber = part });
                await PutPartAsync(sign.Url, path, (part - 1) * PartSize, size, progress, ct);
            }
            // Complete is reached only after every part has been PUT; a failed part throws out of
            // the loop first.
            file = (await Call<DataBox<FileData>>(HttpMethod.Post, "/api/uploads/multipart/complete", new { upload.UploadId })).Data;
        }
        return new UploadResult(file.Sha256, file.Uuid);
    }

    /// <summary>
    /// First half of the small route: the server answers a signed UploadUrl and a NodeId, and the
    /// file is PUT to that address. The caller must still confirm the NodeId on its own endpoint.
    /// </summary>
    async Task<UploadTokenResponse> PutSmallAsync(string path, string? folderUuid, IProgress<double>? progress, CancellationToken ct)
    {
        var size = new FileInfo(path).Length;
        var token = await Call<UploadTokenResponse>(HttpMethod.Post, "/api/uploads", new { name = Path.GetFileName(path), size, folderUuid });
        await PutPartAsync(token.UploadUrl, path, 0, size, progress, ct);
        return token;
    }

    // PUTs one part of the file (at most PartSize bytes from offset), progress counted over the whole file.
    async Task PutPartAsync(string url, string path, long offset, long size, IProgress<double>? progress, CancellationToken ct)
    {
        // The whole part is held in memory, at most PartSize bytes; the last part of a 20 MiB
        // file, at offset 16 MiB, takes 4 MiB.
        var bytes = new byte[Math.Min(PartSize, size - offset)];
        // ReadExactlyAsync throws EndOfStreamException if the file has shrunk since its size was
        // taken.
        await using (var file = File.OpenRead(path)) { file.Position = offset; await file.ReadExactlyAsync(bytes, ct); }
        // Maps the part's own 0..1 progress onto the whole file: halfway through part 2 of a 20
        // MiB file reports (8 + 0.5 × 8) / 20 = 0.6.
        var partProgress = progress is null ? null : new Progress<double>(p => progress.Report((offset + p * bytes.Length) / size));
        // The global speed limit is read at this moment and passed in together with the
        // cancellation token.
        using var content = new ProgressStreamContent(new MemoryStream(bytes), bytes.Length, partProgress, GlobalThrottle.LimitKbps, ct);
        // The response is disposed at once; Send has already thrown if the PUT failed.
        using var _ = await Send(HttpMethod.Put, url, content, ct);
    }

    // --- Shares ---
    public async Task<ShareData> CreateShareAsync(ShareOptions options) =>
        (await Call<DataBox<ShareData>>(HttpMethod.Post, "/api/shares", options)).Data;
    public async Task<List<ShareData>> ListSharesAsync() => (await Call<ShareListResponse>(HttpMethod.Get, "/api/shares")).Data;
    public async Task<ShareData> AddToShareAsync(string shareUuid, List<string> fileUuids) =>
        (await Call<DataBox<ShareData>>(HttpMethod.Post, $"/api/shares/{shareUuid}/files", new { fileUuids })).Data;

    // --- Versions ---
    public async Task<List<VersionData>> ListVersionsAsync(string fileUuid) =>
        (await Call<VersionListResponse>(HttpMethod.Get, $"/api/files/{fileUuid}/versions")).Data;
    public Task RestoreVersionAsync(string fileUuid, string versionUuid) =>
        Call<JsonElement>(HttpMethod.Post, $"/api/files/{fileUuid}/versions/{versionUuid}/restore");
    public async Task<string> GetVersionDownloadUrlAsync(string fileUuid, string versionUuid) =>
        Str(await Call<JsonElement>(HttpMethod.Get, $"/api/files/{fileUuid}/versions/{versionUuid}/download"), "url");

    // --- Inbox ---
    public async Task<InboxData> GetInboxAsync() => (await Call<DataBox<InboxData>>(HttpMethod.Get, "/api/inbox")).Data;
    public async Task<InboxData> SetInboxEnabledAsync(bool enabled) =>
        (await Call<DataBox<InboxData>>(HttpMethod.Patch, "/api/inbox", new { enabled })).Data;
    /// <summary>A new public link; the old one stops working.</summary>
    public async Task<InboxData> RegenerateInboxLinkAsync() => (await Call<DataBox<InboxData>>(HttpMethod.Post, "/api/inbox/regenerate")).Data;
    public Task SaveInboxRulesAsync(InboxRules rules) => Call<JsonElement>(HttpMethod.Put, "/api/inbox/rules", rules);
    public async Task<List<FileData>> ListInboxPendingAsync() =>
        (await Call<DataBox<List<FileData>>>(HttpMethod.Get, "/api/inbox/pending")).Data;
    /// <summary>Accepted, the file joins the account; declined, it is dropped.</summary>
    public Task DecideInboxFileAsync(string uuid, bool accept) =>
        Call<JsonElement>(HttpMethod.Post, $"/api/inbox/pending/{uuid}/{(accept ? "accept" : "decline")}");

    // --- Trash ---
    public async Task<List<FileData>> ListTrashAsync() => (await Call<DataBox<List<FileData>>>(HttpMethod.Get, "/api/trash")).Data;
    public Task RestoreFromTrashAsync(string uuid) => Call<JsonElement>(HttpMethod.Post, $"/api/trash/{uuid}/restore");
    /// <summary>
    /// Unlike DeleteAsync, which moves an item to the trash, this goes through the trash path
    /// itself.
    /// </summary>
    public Task DeleteForeverAsync(string uuid) => Call<JsonElement>(HttpMethod.Delete, $"/api/trash/{uuid}");

    static string Kind(bool folder) => folder ? "folders" : "files";
    /// <summary>
    /// Reads a string field from a reply: a JSON null gives "", and a missing field makes
    /// GetProperty throw KeyNotFoundException.
    /// </summary>
    static string Str(JsonElement e, string name) => e.GetProperty(name).GetString() ?? "";

    async Task<T> Call<T>(HttpMethod method, string path, object? body = null)
    {
        // A null body sends no content. Otherwise the runtime type is serialized, so anonymous
        // objects keep their members. Calls made through here pass no cancellation token.
        using var res = await Send(method, path, body is null ? null : JsonContent.Create(body, body.GetType(), options: Json), default);
        // The reply is read with the same snake_case options, so field names map just as they do
        // outgoing.
        return (await res.Content.ReadFromJsonAsync<T>(Json))!;
    }

    // The one request helper: API paths get the token; signed addresses (upload, download) go as they are.
    // A failure throws the server's {"message"} so the caller can show it.
    async Task<HttpResponseMessage> Send(HttpMethod method, string pathOrUrl, HttpContent? content, CancellationToken ct)
    {
        // A leading '/' marks an API path; anything else is taken as a complete signed address.
        var api = pathOrUrl.StartsWith('/');
        using var req = new HttpRequestMessage(method, api ? BaseUrl + pathOrUrl : pathOrUrl) { Content = content };
        if (api && Token is not null) req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", Token);
        // ResponseHeadersRead returns once the headers arrive, which lets DownloadFileAsync stream
        // the body instead of having it buffered whole.
        var res = await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct);
        if (res.IsSuccessStatusCode) return res;
        string? message = null;
        // Any failure reading or parsing the body, including a missing or non-string message, is
        // swallowed so the status text below is used instead.
        try { message = JsonDocument.Parse(await res.Content.ReadAsStringAsync(ct)).RootElement.GetProperty("message").GetString(); }
        catch { }
        res.Dispose();
        // For example, a 404 with a non-JSON body throws "The server answered 404 Not Found.".
        // StatusCode is kept on the exception, which lets App test for 401.
        throw new HttpRequestException(message ?? $"The server answered {(int)res.StatusCode} {res.ReasonPhrase}.", null, res.StatusCode);
    }
}
