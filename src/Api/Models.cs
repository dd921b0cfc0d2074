/*
 * Shapes for JSON exchanged with a web API. Each property is bound to a snake_case key through
 * JsonPropertyName for System.Text.Json. Payloads arrive either as a bare object or under a "data"
 * key, through DataBox<T> or the folder wrappers. Nested objects such as PlanInfo and FolderData
 * are filled in during the same deserialization. Non-nullable strings and objects start as "" or a
 * new instance, so a key missing from the JSON leaves that value rather than null.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TorroLio.Api;

/// <summary>
/// Account profile: storage counters in bytes, plan limits, referral figures, notification
/// switches, payout wallet and two-factor state.
/// </summary>
public sealed class MeResponse
{
    [JsonPropertyName("id")] public int Id { get; set; }
    [JsonPropertyName("email")] public string Email { get; set; } = "";
    [JsonPropertyName("name")] public string Name { get; set; } = "";
    /// <summary>
    /// Used and remaining storage are read as separate values; nothing here derives one from the
    /// other or from Plan.StorageBytes.
    /// </summary>
    [JsonPropertyName("storage_used_bytes")] public long StorageUsedBytes { get; set; }
    [JsonPropertyName("storage_remaining_bytes")] public long StorageRemainingBytes { get; set; }
    [JsonPropertyName("plan")] public PlanInfo Plan { get; set; } = new();
    [JsonPropertyName("avatar_url")] public string? AvatarUrl { get; set; }
    [JsonPropertyName("referral_bonus_bytes")] public long ReferralBonusBytes { get; set; }
    [JsonPropertyName("referral_enabled")] public bool ReferralEnabled { get; set; }
    [JsonPropertyName("referral_code")] public string? ReferralCode { get; set; }
    [JsonPropertyName("referral_url")] public string? ReferralUrl { get; set; }
    [JsonPropertyName("referral_count")] public int ReferralCount { get; set; }
    /// <summary>
    /// Nullable, so a missing or null key gives null rather than 0, keeping "no value" apart from a
    /// zero bonus.
    /// </summary>
    [JsonPropertyName("referral_bonus_per_invite_bytes")] public long? ReferralBonusPerInviteBytes { get; set; }
    /// Privacy: email when someone downloads by link.
    [JsonPropertyName("notify_on_download")] public bool NotifyOnDownload { get; set; }
    /// Privacy: email when a shared item ends within 24h.
    [JsonPropertyName("notify_expiring_shares")] public bool NotifyExpiringShares { get; set; }
    [JsonPropertyName("payout_wallet_network")] public string? PayoutWalletNetwork { get; set; }
    [JsonPropertyName("payout_wallet_address")] public string? PayoutWalletAddress { get; set; }
    [JsonPropertyName("two_factor_enabled")] public bool TwoFactorEnabled { get; set; }
    /// <summary>
    /// Stays null when the key is missing or null.
    /// </summary>
    [JsonPropertyName("two_factor_recovery_codes")] public List<string>? TwoFactorRecoveryCodes { get; set; }
}

/// <summary>
/// Generic envelope for payloads under "data"; for example {"data":{...}} read as
/// DataBox&lt;FileData&gt; puts the FileData in Data. default! silences the nullable warning, so
/// Data is null for reference types until the JSON fills it.
/// </summary>
public sealed class DataBox<T>
{
    [JsonPropertyName("data")] public T Data { get; set; } = default!;
}

public sealed class FolderListResponse
{
    /// <summary>
    /// Starts as an empty list, so a missing "data" key yields zero folders rather than null.
    /// </summary>
    [JsonPropertyName("data")] public List<FolderData> Data { get; set; } = new();
}

public sealed class EnsureFolderResponse
{
    [JsonPropertyName("data")] public FolderData Data { get; set; } = new();
    [JsonPropertyName("created")] public bool Created { get; set; }
}

public sealed class PlanInfo
{
    [JsonPropertyName("name")] public string Name { get; set; } = "";
    [JsonPropertyName("storage_bytes")] public long StorageBytes { get; set; }
    /// <summary>
    /// Nullable: null when the key is missing or null, which is distinct from a limit of 0.
    /// </summary>
    [JsonPropertyName("max_file_bytes")] public long? MaxFileBytes { get; set; }
    [JsonPropertyName("vault")] public bool Vault { get; set; }
}

public sealed class FolderData
{
    [JsonPropertyName("uuid")] public string Uuid { get; set; } = "";
    [JsonPropertyName("name")] public string Name { get; set; } = "";
}

public sealed class FileData
{
    [JsonPropertyName("uuid")] public string Uuid { get; set; } = "";
    [JsonPropertyName("name")] public string Name { get; set; } = "";
    [JsonPropertyName("size_bytes")] public long SizeBytes { get; set; }
    [JsonPropertyName("mime_type")] public string MimeType { get; set; } = "";
    [JsonPropertyName("sha256")] public string Sha256 { get; set; } = "";
    /// <summary>
    /// Non-nullable, so a missing key leaves DateTime.MinValue, unlike VersionData.CreatedAt, which
    /// stays null.
    /// </summary>
    [JsonPropertyName("created_at")] public DateTime CreatedAt { get; set; }
}

public sealed class VersionData
{
    [JsonPropertyName("uuid")] public string Uuid { get; set; } = "";
    [JsonPropertyName("version")] public int Version { get; set; }
    [JsonPropertyName("original_name")] public string? OriginalName { get; set; }
    [JsonPropertyName("size_bytes")] public long SizeBytes { get; set; }
    [JsonPropertyName("created_at")] public DateTime? CreatedAt { get; set; }
}

/// A file or folder under the synced folder that changed since the cursor; Path is relative to it.
public sealed class ChangedFile
{
    [JsonPropertyName("uuid")] public string Uuid { get; set; } = "";
    [JsonPropertyName("path")] public string Path { get; set; } = "";
    [JsonPropertyName("deleted")] public bool Deleted { get; set; }
}

public sealed class ChangedFolder
{
    [JsonPropertyName("path")] public string Path { get; set; } = "";
    [JsonPropertyName("deleted")] public bool Deleted { get; set; }
}

public sealed class ChangesMeta
{
    /// <summary>
    /// Nullable; null when the response carries no cursor value.
    /// </summary>
    [JsonPropertyName("cursor")] public string? Cursor { get; set; }
}

public sealed class InboxData
{
    [JsonPropertyName("enabled")] public bool Enabled { get; set; }
    [JsonPropertyName("url")] public string Url { get; set; } = "";
    /// <summary>
    /// Starts as a new InboxRules, so a missing "rules" key still leaves a non-null object.
    /// </summary>
    [JsonPropertyName("rules")] public InboxRules Rules { get; set; } = new();
}
