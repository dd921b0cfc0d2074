using System.IO;

namespace TorroLio.Services;

/// <summary>Which local files the engines leave alone, and when a file is complete enough to upload.</summary>
public static class FileRules
{
    static readonly string[] IgnoredNames = ["desktop.ini", "thumbs.db", ".ds_store"];
    static readonly string[] IgnoredExtensions = [".tmp", ".temp", ".part", ".crdownload", ".partial", ".swp"];

    /// <summary>System and temporary files: OS metadata, editors' lock files, half-finished downloads.</summary>
    public static bool IsIgnored(string path)
    {
        var name = Path.GetFileName(path).ToLowerInvariant();
        if (IgnoredNames.Contains(name) || name.StartsWith("~$") || IgnoredExtensions.Contains(Path.GetExtension(name))) return true;
        try { return (File.GetAttributes(path) & (FileAttributes.Hidden | FileAttributes.System | FileAttributes.Temporary)) != 0; }
        catch { return true; } // gone or unreadable since the scan
    }

    /// <summary>True once the file has not been written to for <paramref name="window"/>.</summary>
    public static bool IsSettled(string path, TimeSpan window)
    {
        try { return DateTime.UtcNow - File.GetLastWriteTimeUtc(path) >= window; }
        catch { return false; }
    }
}
