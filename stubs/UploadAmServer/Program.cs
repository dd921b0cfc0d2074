// Stand-in for the upload.am server, used by tests (in-process) and local runs
// (dotnet run --project stubs/UploadAmServer -- --urls http://127.0.0.1:5080).
// State lives in memory, file bytes in a temp folder. Billing, e-mail and real TOTP are not rebuilt:
// plans and coupons come only from the stub-only /_stub routes; two-factor login takes a recovery code.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.StaticFiles;

namespace UploadAmServer;

public static class StubServer
{
    public static async Task Main(string[] args)
    {
        var i = Array.IndexOf(args, "--urls");
        var app = await StartAsync(i >= 0 && i + 1 < args.Length ? args[i + 1] : "http://127.0.0.1:5080");
        Console.WriteLine("upload.am stub on " + app.Urls.First());
        await app.WaitForShutdownAsync();
    }

    public static async Task<WebApplication> StartAsync(string url)
    {
        var builder = WebApplication.CreateBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.UseUrls(url).ConfigureKestrel(o => o.Limits.MaxRequestBodySize = null);
        builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower);
        var app = builder.Build();
        new Stub(app).Map();
        await app.StartAsync();
        return app;
    }
}

sealed class Fail(int code, string message) : Exception(message) { public int Code => code; }
sealed record Plan(string Name, long StorageBytes, long? MaxFileBytes, bool Vault);
sealed record Ver(string Uuid, int Version, string OriginalName, long SizeBytes, DateTime CreatedAt, string Blob, string Sha);
sealed record Ghost(long At, Node Node, List<(string Uuid, string Name)> Chain);
sealed record Up(int Id, Account A, string Name, long Size, string? Folder, string Key, string Uuid);
sealed record Rules(string? Ext = null, long? MaxFileBytes = null, int? MaxFiles = null, int? TtlHours = null, bool RequireName = false, bool RequireEmail = false);

sealed class Node
{
    public string Uuid = Stub.NewId(), Name = "", Blob = "", Sha = "", Mime = "";
    public string? Parent;
    public bool Folder, Trashed, Gone, Inbox;
    public long Size, Changed;
    public int Version = 1;
    public DateTime Created = DateTime.UtcNow;
    public List<Ver> Versions = new();
}

sealed class Account
{
    public string Email = "", Password = "", Name = "", Referral = Stub.Rand(4), InboxToken = Stub.Rand(12);
    public string? Avatar;
    public Plan Plan = new("Free", 10L << 30, 2L << 30, false);
    public long Bonus;
    public bool NotifyDownload = true, NotifyExpiring = true, TwoFactor, InboxOn;
    public List<string> Codes = new();
    public HashSet<string> Coupons = new();
    public Rules Rules = new();
    public Dictionary<string, Node> Nodes = new();
    public List<Ghost> Ghosts = new();
}

sealed class Share
{
    public string Uuid = Stub.NewId();
    public required Account A;
    public required List<string> Files;
    public string? Password, Title;
    public int Count;
    public DateTime Created = DateTime.UtcNow;
}

sealed class Ctx(Stub stub, HttpContext h, JsonElement body)
{
    Account? _account;
    public Account A => _account ??= stub.Auth(h) ?? throw new Fail(401, "Sign in first.");
    public string Base => $"{h.Request.Scheme}://{h.Request.Host}";
    public Stream Body => h.Request.Body;
    public string R(string k) => h.Request.RouteValues[k]?.ToString() ?? "";
    public string? Q(string k) => h.Request.Query[k].FirstOrDefault() is { Length: > 0 } v ? v : null;
    JsonElement? E(string k) => body.ValueKind == JsonValueKind.Object && body.TryGetProperty(k, out var v) && v.ValueKind != JsonValueKind.Null ? v : null;
    public string? S(string k) => E(k)?.ToString();
    public long? L(string k) => E(k)?.GetInt64();
    public bool? B(string k) => E(k)?.GetBoolean();
    public List<string> Strs(string k) => E(k)?.EnumerateArray().Select(x => x.GetString() ?? "").ToList() ?? new();
    public T As<T>() => body.Deserialize<T>(Stub.Json)!;
}

sealed class Stub(WebApplication app)
{
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };
    static readonly object Ok = new { ok = true };
    static readonly FileExtensionContentTypeProvider _types = new();
    readonly object _gate = new();
    readonly string _dir = Directory.CreateTempSubdirectory("uploadam-stub-").FullName;
    readonly byte[] _secret = RandomNumberGenerator.GetBytes(32);
    readonly List<Account> _accounts = new();
    readonly Dictionary<string, Account> _tokens = new();
    readonly Dictionary<int, Up> _uploads = new();
    readonly Dictionary<string, Share> _shares = new();
    readonly Dictionary<string, long> _coupons = new();
    readonly HttpClient _fetch = new();
    long _clock;
    int _lastUpload;
    string _latest = "0.11.0";

    public static string Rand(int bytes) => Convert.ToHexString(RandomNumberGenerator.GetBytes(bytes)).ToLowerInvariant();
    public static string NewId() => Guid.NewGuid().ToString();
    public Account? Auth(HttpContext h) => _tokens.GetValueOrDefault(h.Request.Headers.Authorization.ToString().Replace("Bearer ", ""));
    static Fail No(int code, string message) => new(code, message);

    static string Mime(string name) => _types.TryGetContentType(name, out var t) ? t : "application/octet-stream";
    static string NewKey(string? name) => Guid.NewGuid().ToString("N") + new string(Path.GetExtension(name ?? "").Where(ch => ch == '.' || char.IsAsciiLetterOrDigit(ch)).ToArray());
    string P(string key) => Path.Combine(_dir, key);
    string Sig(string s) => Convert.ToHexString(HMACSHA256.HashData(_secret, Encoding.UTF8.GetBytes(s)))[..32];
    string Url(Ctx c, string verb, string key) => $"{c.Base}/blob/{key}?sig={Sig(verb + key)}";
    string Hash(string key) { using var s = File.OpenRead(P(key)); return Convert.ToHexString(SHA256.HashData(s)).ToLowerInvariant(); }

    static object Data(object o) => new { data = o };
    static object FileJson(Node n) => new { n.Uuid, n.Name, SizeBytes = n.Size, MimeType = n.Mime, Sha256 = n.Sha, CreatedAt = n.Created };
    static object ShareJson(Ctx c, Share s) => new { s.Uuid, Url = $"{c.Base}/s/{s.Uuid}", s.Title, PasswordProtected = s.Password != null, DownloadCount = s.Count, CreatedAt = s.Created };
    static object InboxJson(Ctx c) => Data(new { enabled = c.A.InboxOn, url = $"{c.Base}/i/{c.A.InboxToken}", rules = c.A.Rules });
    object Me(Ctx c, List<string>? codes = null)
    {
        var (a, used) = (c.A, Used(c.A));
        return new
        {
            Id = _accounts.IndexOf(a) + 1, a.Email, a.Name, StorageUsedBytes = used, StorageRemainingBytes = Math.Max(0, a.Plan.StorageBytes + a.Bonus - used), a.Plan,
            AvatarUrl = a.Avatar is null ? null : Url(c, "GET", a.Avatar), ReferralBonusBytes = a.Bonus, ReferralEnabled = true, ReferralCode = a.Referral,
            ReferralUrl = $"{c.Base}/r/{a.Referral}", ReferralCount = 0, ReferralBonusPerInviteBytes = 1L << 30, NotifyOnDownload = a.NotifyDownload,
            NotifyExpiringShares = a.NotifyExpiring, TwoFactorEnabled = a.TwoFactor, TwoFactorRecoveryCodes = codes,
        };
    }

    // From the node up to the account root.
    static List<(string Uuid, string Name)> Chain(Account a, Node? n)
    {
        var l = new List<(string, string)>();
        for (; n != null; n = a.Nodes.GetValueOrDefault(n.Parent ?? "")) l.Add((n.Uuid, n.Name));
        return l;
    }
    static string? Rel(List<(string Uuid, string Name)> chain, string root) =>
        chain.FindIndex(x => x.Uuid == root) is > 0 and var i ? string.Join("/", chain.Take(i).Reverse().Select(x => x.Name)) : null;
    static bool Live(Account a, Node n) => Chain(a, n).All(x => a.Nodes[x.Uuid] is { Trashed: false, Gone: false, Inbox: false });
    static List<Node> Tree(Account a, Node n) => a.Nodes.Values.Where(x => Chain(a, x).Any(y => y.Uuid == n.Uuid)).ToList();
    static IEnumerable<Node> Kids(Account a, string? parent) => a.Nodes.Values.Where(n => n.Parent == parent && n is { Trashed: false, Gone: false, Inbox: false });
    static long Used(Account a) => a.Nodes.Values.Where(n => !n.Folder && Live(a, n)).Sum(n => n.Size);
    static Node Get(Account a, string uuid, bool folder = false) => a.Nodes.TryGetValue(uuid, out var n) && n.Folder == folder && Live(a, n) ? n : throw No(404, "Not found.");
    static string? Folder(Account a, string? uuid) => string.IsNullOrEmpty(uuid) ? null : Get(a, uuid, true).Uuid;
    static string Name(string? name) => name?.Trim() is { Length: > 0 } n && n.IndexOfAny(['/', '\\']) < 0 ? n : throw No(400, "A name is needed (no slashes).");
    static void Shelve(Node n) => n.Versions.Add(new Ver(NewId(), n.Version++, n.Name, n.Size, n.Created, n.Blob, n.Sha));
    static void Fits(Account a, long size)
    {
        if (size > a.Plan.MaxFileBytes) throw No(413, "The file is larger than your plan allows.");
        if (Used(a) + size > a.Plan.StorageBytes + a.Bonus) throw No(413, "Not enough storage left.");
    }
    static void Prune(Account a) =>
        a.Nodes.Values.Where(n => n.Inbox && a.Rules.TtlHours is int h && n.Created < DateTime.UtcNow.AddHours(-h)).ToList().ForEach(n => a.Nodes.Remove(n.Uuid));

    // Stamps the node and everything under it; with ghost, first remembers where they were (rename, move).
    void Touch(Account a, Node n, bool ghost = false)
    {
        var t = ++_clock;
        foreach (var x in Tree(a, n))
        {
            if (ghost) a.Ghosts.Add(new Ghost(t, x, Chain(a, x)));
            x.Changed = t;
        }
    }

    // The same name in the same folder makes a new version of that file (its uuid stays).
    Node Commit(Account a, string name, string? folder, string key, string? uuid = null)
    {
        folder = Folder(a, folder);
        var n = Kids(a, folder).FirstOrDefault(x => !x.Folder && x.Name == name);
        if (n != null) Shelve(n);
        else a.Nodes[(n = new Node { Name = name, Parent = folder, Uuid = uuid != null && !a.Nodes.ContainsKey(uuid) ? uuid : NewId() }).Uuid] = n;
        (n.Blob, n.Size, n.Sha, n.Mime, n.Created) = (key, new FileInfo(P(key)).Length, Hash(key), Mime(name), DateTime.UtcNow);
        Touch(a, n);
        return n;
    }

    object NewUpload(Ctx c, bool multipart)
    {
        var (name, folder, size) = (Name(c.S("name")), Folder(c.A, c.S("folder_uuid")), c.L("size") ?? 0);
        Fits(c.A, size);
        var u = _uploads[++_lastUpload] = new Up(_lastUpload, c.A, name, size, folder, NewKey(name), Kids(c.A, folder).FirstOrDefault(x => x.Name == name)?.Uuid ?? NewId());
        return new { UploadUrl = multipart ? null : Url(c, "PUT", u.Key), UploadId = u.Id.ToString(), NodeId = u.Id, ObjectKey = u.Key, PublicUuid = u.Uuid };
    }
    // With take, all the bytes must have arrived and the upload ends.
    Up FindUpload(Ctx c, string field, bool take = false)
    {
        var u = _uploads.GetValueOrDefault(int.TryParse(c.S(field), out var id) ? id : 0) is { } x && x.A == c.A ? x : throw No(404, "No such upload.");
        var size = File.Exists(P(u.Key)) ? new FileInfo(P(u.Key)).Length : 0;
        if (take && size != u.Size) throw No(400, $"{size} bytes arrived but {u.Size} were announced.");
        if (take) _uploads.Remove(id);
        return u;
    }

    // API routes take a JSON body; the answer is JSON or an IResult; a failure answers {"message"}.
    void On(string verb, string pattern, Func<Ctx, Task<object>> f) => app.MapMethods(pattern, [verb], async (HttpContext h) =>
    {
        try
        {
            var text = pattern.StartsWith("/api") || pattern.StartsWith("/_") ? await new StreamReader(h.Request.Body).ReadToEndAsync() : "";
            var r = await f(new Ctx(this, h, string.IsNullOrWhiteSpace(text) ? default : JsonSerializer.Deserialize<JsonElement>(text)));
            return r as IResult ?? Results.Json(r, Json);
        }
        catch (Exception e) { return Results.Json(new { message = e.Message }, Json, statusCode: e is Fail x ? x.Code : 400); }
    });
    void Api(string verb, string pattern, Func<Ctx, object> f) => On(verb, pattern, c => { lock (_gate) return Task.FromResult(f(c)); });

    public void Map()
    {
        app.Lifetime.ApplicationStopped.Register(() => Directory.Delete(_dir, true));

        Api("POST", "/_stub/accounts", c =>
        {
            var (email, password) = (c.S("email") ?? "", c.S("password") ?? "");
            if (email == "" || password == "" || _accounts.Any(a => a.Email == email)) throw No(400, "A new e-mail and a password are needed.");
            _accounts.Add(new Account { Email = email, Password = password, Name = c.S("name") ?? email });
            return Ok;
        });
        Api("POST", "/_stub/plan", c => { c.A.Plan = new Plan(c.S("name") ?? "", c.L("storage_bytes") ?? 0, c.L("max_file_bytes"), c.B("vault") ?? false); return Ok; });
        Api("POST", "/_stub/coupons", c => { _coupons[c.S("code") ?? ""] = c.L("bonus_bytes") ?? 0; return Ok; });
        Api("POST", "/_stub/latest", c => { _latest = c.S("version") ?? _latest; return Ok; });
        Api("GET", "/desktop/latest.json", c => new { version = _latest });

        Api("POST", "/api/auth/login", c =>
        {
            var a = _accounts.FirstOrDefault(x => x.Email == c.S("email") && x.Password == c.S("password")) ?? throw No(401, "Wrong e-mail or password.");
            if (a.TwoFactor && !a.Codes.Contains(c.S("code")?.Trim() ?? "")) throw No(401, "A two-factor code is needed: enter one of your recovery codes.");
            var token = Rand(24);
            _tokens[token] = a;
            return new { token };
        });
        Api("GET", "/api/me", c => Me(c));
        Api("PATCH", "/api/me", c =>
        {
            c.A.Name = c.S("name") is not { } n ? c.A.Name : n.Trim() != "" ? n.Trim() : throw No(400, "The name can't be empty.");
            c.A.Email = c.S("email") ?? c.A.Email;
            c.A.NotifyDownload = c.B("notify_on_download") ?? c.A.NotifyDownload;
            c.A.NotifyExpiring = c.B("notify_expiring_shares") ?? c.A.NotifyExpiring;
            return Me(c);
        });
        Api("POST", "/api/me/password", c =>
        {
            if (c.S("current_password") != c.A.Password) throw No(400, "Current password is wrong.");
            c.A.Password = c.S("new_password") is { Length: > 0 } p ? p : throw No(400, "The new password can't be empty.");
            return Ok;
        });
        Api("POST", "/api/me/two-factor", c =>
        {
            var on = c.A.TwoFactor = c.B("enabled") ?? false;
            c.A.Codes = on ? Enumerable.Range(0, 8).Select(_ => Rand(3) + "-" + Rand(3)).ToList() : new();
            return Me(c, on ? c.A.Codes : null);
        });
        Api("POST", "/api/coupons/redeem", c =>
        {
            var code = c.S("code")?.Trim() ?? "";
            if (!_coupons.TryGetValue(code, out var bonus)) throw No(404, "This coupon does not exist.");
            if (!c.A.Coupons.Add(code)) throw No(400, "You already redeemed this coupon.");
            c.A.Bonus += bonus;
            return new { message = $"Coupon redeemed: {bonus >> 20} MB added to your storage." };
        });
        Api("POST", "/api/me/avatar", c => new { AvatarUrl = Url(c, "GET", c.A.Avatar = FindUpload(c, "node_id", true).Key) });

        // Uploads: a token with a signed PUT address, then confirm; large files go in signed parts.
        Api("POST", "/api/uploads", c => NewUpload(c, false));
        Api("POST", "/api/uploads/multipart", c => NewUpload(c, true));
        Api("POST", "/api/uploads/multipart/sign", c => new { url = Url(c, "PUT", $"{FindUpload(c, "upload_id").Key}.{c.L("part_number")}") });
        Api("POST", "/api/uploads/confirm", c => { var u = FindUpload(c, "node_id", true); return Data(FileJson(Commit(c.A, u.Name, u.Folder, u.Key, u.Uuid))); });
        Api("POST", "/api/uploads/multipart/complete", c =>
        {
            var u = FindUpload(c, "upload_id");
            using (var o = File.Create(P(u.Key)))
                for (var i = 1; File.Exists(P($"{u.Key}.{i}")); i++)
                    using (var part = File.OpenRead(P($"{u.Key}.{i}"))) part.CopyTo(o);
            FindUpload(c, "upload_id", true);
            return Data(FileJson(Commit(c.A, u.Name, u.Folder, u.Key, u.Uuid)));
        });
        On("PUT", "/blob/{key}", async c =>
        {
            var key = c.R("key");
            if (c.Q("sig") != Sig("PUT" + key)) throw No(403, "This upload address is not valid.");
            await using (var f = File.Create(P(key))) await c.Body.CopyToAsync(f);
            return Ok;
        });
        Api("GET", "/blob/{key}", c => c.Q("sig") == Sig("GET" + c.R("key")) ? Results.File(P(c.R("key")), Mime(c.R("key"))) : throw No(403, "This address is not valid."));
        On("POST", "/api/remote-upload", async c =>
        {
            lock (_gate) _ = c.A;
            if (!Uri.TryCreate(c.S("url"), UriKind.Absolute, out var uri) || uri.Scheme is not ("http" or "https")) throw No(400, "Only http and https addresses can be fetched.");
            var (name, key) = (Uri.UnescapeDataString(uri.Segments.Last()).Trim('/', '\\') is { Length: > 0 } s ? s : "download", NewKey(uri.AbsolutePath));
            try
            {
                using var res = (await _fetch.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead)).EnsureSuccessStatusCode();
                await using var f = File.Create(P(key));
                await res.Content.CopyToAsync(f);
            }
            catch (Exception e) { throw No(400, "The address could not be fetched: " + e.Message); }
            lock (_gate)
            {
                Fits(c.A, new FileInfo(P(key)).Length);
                return Data(FileJson(Commit(c.A, name, c.S("folder_uuid"), key)));
            }
        });

        Api("GET", "/api/folders", c => Data(Kids(c.A, Folder(c.A, c.Q("parent_uuid"))).Where(n => n.Folder).OrderBy(n => n.Name).Select(n => new { n.Uuid, n.Name }).ToList()));
        Api("GET", "/api/files", c => Data(Kids(c.A, Folder(c.A, c.Q("folder_uuid"))).Where(n => !n.Folder).OrderBy(n => n.Name).Select(FileJson).ToList()));
        Api("GET", "/api/files/media", c => Data(c.A.Nodes.Values.Where(n => n.Mime.StartsWith(c.Q("type") + "/") && Live(c.A, n)).OrderByDescending(n => n.Created).Select(FileJson).ToList()));
        Api("GET", "/api/files/recent", c => Data(c.A.Nodes.Values.Where(n => !n.Folder && Live(c.A, n)).OrderByDescending(n => n.Created).Take(10).Select(FileJson).ToList()));
        Api("POST", "/api/folders/ensure", c =>
        {
            var (parent, cur, created) = (Folder(c.A, c.S("parent_uuid")), (Node?)null, false);
            foreach (var p in (c.S("path") ?? "").Split(['/', '\\'], StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
            {
                cur = Kids(c.A, parent).FirstOrDefault(n => n.Folder && n.Name == p);
                if (cur is null)
                {
                    c.A.Nodes[(cur = new Node { Name = p, Parent = parent, Folder = true }).Uuid] = cur;
                    Touch(c.A, cur);
                    created = true;
                }
                parent = cur.Uuid;
            }
            return cur is null ? throw No(400, "The path is empty.") : new { data = new { cur.Uuid, cur.Name }, created };
        });
        foreach (var (folder, kind) in new[] { (false, "files"), (true, "folders") })
        {
            Api("PATCH", $"/api/{kind}/{{uuid}}", c => { var (n, name) = (Get(c.A, c.R("uuid"), folder), Name(c.S("name"))); Touch(c.A, n, true); n.Name = name; return Ok; });
            Api("POST", $"/api/{kind}/{{uuid}}/move", c =>
            {
                var (n, to) = (Get(c.A, c.R("uuid"), folder), Folder(c.A, c.S("parent_uuid")));
                if (Tree(c.A, n).Any(x => x.Uuid == to)) throw No(400, "A folder can't move into itself or its subfolders.");
                Touch(c.A, n, true);
                n.Parent = to;
                return Ok;
            });
            Api("DELETE", $"/api/{kind}/{{uuid}}", c => { var n = Get(c.A, c.R("uuid"), folder); n.Trashed = true; Touch(c.A, n); return Ok; });
        }
        Api("GET", "/api/files/{uuid}/download", c => new { url = Url(c, "GET", Get(c.A, c.R("uuid")).Blob) });

        // Versions: earlier contents, newest first, by uuid or number; a restore keeps the current content as a version.
        Ver FindVer(Ctx c) => Get(c.A, c.R("uuid")).Versions.FirstOrDefault(x => x.Uuid == c.R("v") || x.Version.ToString() == c.R("v")) ?? throw No(404, "No such version.");
        Api("GET", "/api/files/{uuid}/versions", c => Data(Get(c.A, c.R("uuid")).Versions.OrderByDescending(v => v.Version).ToList()));
        Api("GET", "/api/files/{uuid}/versions/{v}/download", c => new { url = Url(c, "GET", FindVer(c).Blob) });
        Api("POST", "/api/files/{uuid}/versions/{v}/restore", c =>
        {
            var (n, v) = (Get(c.A, c.R("uuid")), FindVer(c));
            Shelve(n);
            (n.Blob, n.Size, n.Sha, n.Created) = (v.Blob, v.SizeBytes, v.Sha, DateTime.UtcNow);
            Touch(c.A, n);
            return Data(FileJson(n));
        });

        Api("POST", "/api/shares", c =>
        {
            var files = c.Strs("file_uuids").Select(id => Get(c.A, id).Uuid).Distinct().ToList();
            var s = new Share
            {
                A = c.A, Files = files.Count > 0 ? files : throw No(400, "Pick at least one file."),
                Password = c.S("password") is { Length: > 0 } p ? p : null, Title = c.S("title"),
            };
            return Data(ShareJson(c, _shares[s.Uuid] = s));
        });
        Api("GET", "/api/shares", c => Data(_shares.Values.Where(s => s.A == c.A).Select(s => ShareJson(c, s)).ToList()));
        Api("POST", "/api/shares/{uuid}/files", c =>
        {
            var s = _shares.GetValueOrDefault(c.R("uuid")) is { } x && x.A == c.A ? x : throw No(404, "No such share.");
            s.Files = s.Files.Concat(c.Strs("file_uuids").Select(id => Get(c.A, id).Uuid)).Distinct().ToList();
            return Data(ShareJson(c, s));
        });
        Api("GET", "/s/{uuid}", c =>
        {
            var s = _shares.GetValueOrDefault(c.R("uuid")) ?? throw No(404, "This link does not exist.");
            if (s.Password != null && c.Q("password") != s.Password) throw No(403, "This link needs its password.");
            var id = c.Q("file") ?? s.Files[0];
            var n = Get(s.A, s.Files.Contains(id) ? id : "");
            s.Count++;
            return Results.File(P(n.Blob), n.Mime, n.Name);
        });

        Api("GET", "/api/inbox", InboxJson);
        Api("PATCH", "/api/inbox", c => { c.A.InboxOn = c.B("enabled") ?? c.A.InboxOn; return InboxJson(c); });
        Api("POST", "/api/inbox/regenerate", c => { c.A.InboxToken = Rand(12); return InboxJson(c); });
        Api("PUT", "/api/inbox/rules", c => { c.A.Rules = c.As<Rules>(); return InboxJson(c); });
        Api("GET", "/api/inbox/pending", c => { Prune(c.A); return Data(c.A.Nodes.Values.Where(n => n.Inbox).OrderBy(n => n.Created).Select(FileJson).ToList()); });
        Api("POST", "/api/inbox/pending/{uuid}/{decision}", c =>
        {
            Prune(c.A);
            var n = c.A.Nodes.GetValueOrDefault(c.R("uuid")) is { Inbox: true } x ? x : throw No(404, "This file is not waiting in the inbox.");
            c.A.Nodes.Remove(n.Uuid);
            return c.R("decision") == "accept" ? Data(FileJson(Commit(c.A, n.Name, null, n.Blob, n.Uuid))) : Ok;
        });
        On("PUT", "/i/{token}", async c =>
        {
            var key = NewKey(c.Q("name"));
            await using (var f = File.Create(P(key))) await c.Body.CopyToAsync(f);
            lock (_gate)
            {
                var a = _accounts.FirstOrDefault(x => x.InboxToken == c.R("token")) ?? throw No(404, "This inbox link does not exist.");
                var (name, size, r) = (a.InboxOn ? Name(c.Q("name")) : throw No(403, "This inbox is closed."), new FileInfo(P(key)).Length, a.Rules);
                var exts = (r.Ext ?? "").Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries).Select(e => "." + e.TrimStart('.').ToLowerInvariant());
                Prune(a);
                var why = exts.Any() && !exts.Contains(Path.GetExtension(name).ToLowerInvariant()) ? $"Only these file types are accepted: {r.Ext}."
                    : size > r.MaxFileBytes ? $"The file is larger than this inbox accepts ({r.MaxFileBytes} bytes)."
                    : a.Nodes.Values.Count(n => n.Inbox) >= r.MaxFiles ? "This inbox is full."
                    : r.RequireName && c.Q("uploader_name") is null ? "Your name is needed."
                    : r.RequireEmail && c.Q("uploader_email")?.Contains('@') != true ? "Your e-mail address is needed." : null;
                if (why != null) throw No(400, why);
                var n = new Node { Name = name, Inbox = true, Blob = key, Size = size, Sha = Hash(key), Mime = Mime(name) };
                return Data(FileJson(a.Nodes[n.Uuid] = n));
            }
        });

        Node Trashed(Ctx c) => c.A.Nodes.TryGetValue(c.R("uuid"), out var n) && n.Trashed && !n.Gone ? n : throw No(404, "Not in the trash.");
        Api("GET", "/api/trash", c => Data(c.A.Nodes.Values.Where(n => n.Trashed && !n.Gone).Select(FileJson).ToList()));
        Api("POST", "/api/trash/{uuid}/restore", c =>
        {
            var n = Trashed(c);
            n.Trashed = false;
            if (!Live(c.A, n)) n.Parent = null; // its folder is gone: back to the root
            Touch(c.A, n);
            return Ok;
        });
        Api("DELETE", "/api/trash/{uuid}", c =>
        {
            var n = Trashed(c);
            Tree(c.A, n).ForEach(x => x.Gone = true); // kept as tombstones for the changes call
            Touch(c.A, n);
            return Ok;
        });

        Api("GET", "/api/folders/{uuid}/changes", c =>
        {
            var (a, root) = (c.A, Get(c.A, c.R("uuid"), true).Uuid);
            long? since = c.Q("since") is { } q ? long.Parse(q) : null;
            var items = a.Nodes.Values.Where(n => since is null || n.Changed > since).Select(n => (n.Uuid, n.Folder, Path: Rel(Chain(a, n), root), Deleted: !Live(a, n)))
                .Where(x => x.Path != null && (since != null || !x.Deleted)).ToList();
            // Renamed or moved away since the cursor: the old path is gone.
            foreach (var g in a.Ghosts.Where(g => g.At > since))
                if (Rel(g.Chain, root) is { } old && !(Live(a, g.Node) && Rel(Chain(a, g.Node), root) == old)) items.Add((g.Node.Uuid, g.Node.Folder, old, true));
            var sorted = items.Distinct().OrderBy(x => !x.Deleted).ThenBy(x => x.Path!.Count(ch => ch == '/')).ThenBy(x => x.Path, StringComparer.Ordinal).ToList();
            return new
            {
                data = new { files = sorted.Where(x => !x.Folder).Select(x => new { x.Uuid, x.Path, x.Deleted }).ToList(), folders = sorted.Where(x => x.Folder).Select(x => new { x.Path, x.Deleted }).ToList() },
                meta = new { cursor = _clock.ToString() },
            };
        });
    }
}
