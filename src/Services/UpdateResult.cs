namespace TorroLio.Services;

/// <summary>
/// Result of an update check.
/// </summary>
public enum UpdateStatus
{
    UpToDate,
    UpdateAvailable,
    Error
}

/// <summary>
/// Version and Error are never both set; on Error, Version is null.
/// </summary>
public sealed record UpdateResult(UpdateStatus Status, string? Version, string? Error);
