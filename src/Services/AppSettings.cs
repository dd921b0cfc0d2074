using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace TorroLio.Services;

/// <summary>
/// A one-way sync pair: a chosen cloud folder mirrored to one local folder.
/// </summary>
public sealed class SyncPair
{
    public string Id { get; set; } = "";            // deterministic id derived from local path + cloud folder
    public string LocalPath { get; set; } = "";     // full local path
    public string CloudFolderUuid { get; set; } = "";
    public string CloudFolderName { get; set; } = "";
    public string? Cursor { get; set; }             // server "now", resumed on next pull
    public DateTime? LastSyncedUtc { get; set; }

    /// Stable per-pair id — the same folder pair always maps to the same state file, so sync state
    /// survives app restarts and reinstalls.
    public static string StableId(string localPath, string cloudFolderUuid)
        => Convert.ToHexString(System.Security.Cryptography.SHA1.HashData(
            System.Text.Encoding.UTF8.GetBytes(Path.GetFullPath(localPath).TrimEnd('\\', '/').ToLowerInvariant() + "|" + cloudFolderUuid)));
}

public sealed class AppSettings
{
    public bool RealTimeSync { get; set; } = true;  // upload as files appear/change
    public bool Autostart { get; set; }
    public string Schedule { get; set; } = "manual"; // manual | hourly | daily
    public int DailyHour { get; set; } = 3;          // hour of day for daily runs
    public int SpeedLimitKbps { get; set; }          // 0 = unlimited
    public List<BackupJob> Jobs { get; set; } = new();
    public DateTime? LastBackupUtc { get; set; }
    public List<SyncPair> SyncPairs { get; set; } = new(); // one-way folder sync
    public bool SyncLive { get; set; } = true;            // real-time updates

    /// <summary>
    /// The single "My Vault" device backup.
    /// </summary>
    public BackupJob? VaultJob { get; set; }
    public DateTime? LastVaultSyncUtc { get; set; }

    /// <summary>
    /// Playback volume for the in-app audio player, 0–1.
    /// </summary>
    public double AudioVolume { get; set; } = 1.0;

    public static string Dir =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Upload.am");
    public static string PathFile => Path.Combine(Dir, "settings.json");
    public static string LogFile => Path.Combine(Dir, "log.txt");

    public static AppSettings Load()
    {
        // Any failure here (unreadable file, malformed JSON, or the re-save below throwing) falls
        // through to defaults instead of surfacing an exception.
        try
        {
            if (File.Exists(PathFile))
            {
                var raw = File.ReadAllText(PathFile);
                // A file holding the JSON literal null deserializes to null, so it also yields
                // defaults.
                var s = JsonSerializer.Deserialize<AppSettings>(raw) ?? new AppSettings();
                var changed = false;
                // Jobs saved without an Id get one derived from their local path, and the file is
                // rewritten once so the id stays fixed from then on.
                foreach (var j in s.Jobs)
                    if (string.IsNullOrWhiteSpace(j.Id)) { j.Id = BackupJob.StableId(j.LocalPath); changed = true; }
                if (changed) s.Save();
                return s;
            }
        }
        catch { }
        // A missing file gives defaults; nothing is written until Save is called.
        return new AppSettings();
    }

    public void Save()
    {
        // The folder may not exist on first run, so it is created before writing. Unlike Load and
        // Log, write errors propagate to the caller.
        Directory.CreateDirectory(Dir);
        File.WriteAllText(PathFile, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
    }

    /// <summary>
    /// Best-effort: logging never throws. Timestamps are local time, not UTC.
    /// </summary>
    public static void Log(string line)
    {
        try
        {
            Directory.CreateDirectory(Dir);
            File.AppendAllText(LogFile, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss}  {line}{Environment.NewLine}");
        }
        catch { }
    }
}
