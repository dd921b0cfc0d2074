/*
 * Defines the shapes of data exchanged with a JSON HTTP API, with snake_case keys bound to C#
 * properties by System.Text.Json attributes. Response classes wrap their payload under "data", and
 * ChangesResponse also carries "meta". Property initializers set the values kept when a key is
 * absent. ShareOptions and UploadOptions carry no JSON attributes.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace TorroLio.Api;

public sealed class ChangesData
{
    /// <summary>
    /// An absent key leaves these empty lists; an explicit JSON null still replaces them with null.
    /// </summary>
    [JsonPropertyName("files")]   public List<ChangedFile> Files     { get; set; } = new();
    [JsonPropertyName("folders")] public List<ChangedFolder> Folders { get; set; } = new();
}
public sealed class ChangesResponse
{
    /// <summary>
    /// Both default to fresh instances, so a response without "data" or "meta" still yields
    /// non-null objects.
    /// </summary>
    [JsonPropertyName("data")] public ChangesData Data { get; set; } = new();
    [JsonPropertyName("meta")] public ChangesMeta Meta { get; set; } = new();
}

public sealed class AvatarConfirmResponse
{
    [JsonPropertyName("avatar_url")] public string? AvatarUrl { get; set; }
}

/// <summary>
/// Strings default to "" and NodeId to 0 when their keys are missing.
/// </summary>
public sealed class UploadTokenResponse
{
    [JsonPropertyName("upload_url")] public string UploadUrl { get; set; } = "";
    [JsonPropertyName("node_id")]    public int NodeId { get; set; }
    [JsonPropertyName("object_key")] public string ObjectKey { get; set; } = "";
    [JsonPropertyName("public_uuid")] public string PublicUuid { get; set; } = "";
}

/// <summary>
/// Same fields as UploadTokenResponse, except UploadId takes the place of UploadUrl.
/// </summary>
public sealed class MultipartCreateResponse
{
    [JsonPropertyName("upload_id")]  public string UploadId { get; set; } = "";
    [JsonPropertyName("node_id")]    public int NodeId { get; set; }
    [JsonPropertyName("object_key")] public string ObjectKey { get; set; } = "";
    [JsonPropertyName("public_uuid")] public string PublicUuid { get; set; } = "";
}

public sealed class SignPartResponse
{
    [JsonPropertyName("url")] public string Url { get; set; } = "";
}

public sealed class ShareData
{
    [JsonPropertyName("uuid")]                   public string Uuid { get; set; } = "";
    [JsonPropertyName("url")]                    public string Url { get; set; } = "";
    [JsonPropertyName("title")]                  public string? Title { get; set; }
    [JsonPropertyName("password_protected")]     public bool PasswordProtected { get; set; }
    /// <summary>
    /// Null here means the key was absent or null; DownloadCount below defaults to 0 instead.
    /// </summary>
    [JsonPropertyName("max_downloads")]          public int? MaxDownloads { get; set; }
    [JsonPropertyName("download_count")]         public int DownloadCount { get; set; }
    [JsonPropertyName("burn_after_download")]    public bool BurnAfterDownload { get; set; }
    [JsonPropertyName("revoked")]                public bool Revoked { get; set; }
    /// <summary>
    /// Both timestamps stay null unless the JSON supplies a date string System.Text.Json can parse.
    /// </summary>
    [JsonPropertyName("expires_at")]             public DateTime? ExpiresAt { get; set; }
    [JsonPropertyName("created_at")]             public DateTime? CreatedAt { get; set; }
}

public sealed class ShareListResponse
{
    [JsonPropertyName("data")] public List<ShareData> Data { get; set; } = new();
}

public sealed class VersionListResponse
{
    [JsonPropertyName("data")] public List<VersionData> Data { get; set; } = new();
}

public sealed class InboxRules
{
    [JsonPropertyName("ext")]            public string? Ext { get; set; }
    /// <summary>
    /// A long holds byte counts past int's limit of about 2 GiB.
    /// </summary>
    [JsonPropertyName("max_file_bytes")] public long? MaxFileBytes { get; set; }
    [JsonPropertyName("max_files")]      public int? MaxFiles { get; set; }
    [JsonPropertyName("ttl_hours")]      public int? TtlHours { get; set; }
    [JsonPropertyName("require_name")]   public bool RequireName { get; set; }
    [JsonPropertyName("require_email")]  public bool RequireEmail { get; set; }
}
/// <summary>
/// FileUuids starts as an empty list, so callers can add to it without a null check.
/// </summary>
public sealed class ShareOptions
{
    public string? Ttl { get; set; }
    public int? MaxDownloads { get; set; }
    public string? Password { get; set; }
    public bool BurnAfterDownload { get; set; }
    public string? Title { get; set; }
    public List<string> FileUuids { get; set; } = new();
}
/// <summary>
/// As a record, two results with the same hash and uuid compare equal.
/// </summary>
public sealed record UploadResult(string Sha256, string FileUuid);

public sealed class UploadOptions
{
    public string? Password { get; set; }
    public int? MaxDownloads { get; set; }
    public string? LinkTtl { get; set; }
    public bool CreateGroupLink { get; set; }
}
