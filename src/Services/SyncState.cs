using System.IO;
using System.Text.Json;

namespace TorroLio.Services;

/// <summary>What a backup job, the vault or a sync pair has already moved, per relative path, kept in
/// AppSettings.Dir/state/{id}.json. Files still in the queue are held in memory only, so a crash
/// never records an upload that did not finish.</summary>
public sealed class SyncState
{
    public sealed class Entry
    {
        public long Size { get; set; }
        public DateTime WriteUtc { get; set; }
        public string? Sha256 { get; set; }
        public string? FileUuid { get; set; }
        public DateTime DoneUtc { get; set; }
    }

    // One instance per id, so a run still in the queue and the next scan share their in-flight marks.
    static readonly Dictionary<string, SyncState> Loaded = new();

    readonly string _file;
    readonly Dictionary<string, Entry> _done;
    readonly Dictionary<string, (long Size, DateTime WriteUtc)> _inFlight = new();

    SyncState(string file, Dictionary<string, Entry> done) { _file = file; _done = done; }

    public static SyncState Load(string id)
    {
        lock (Loaded)
        {
            if (Loaded.TryGetValue(id, out var state)) return state;
            var file = Path.Combine(AppSettings.Dir, "state", id + ".json");
            Dictionary<string, Entry>? done = null;
            try { if (File.Exists(file)) done = JsonSerializer.Deserialize<Dictionary<string, Entry>>(File.ReadAllText(file)); }
            catch (Exception ex) { AppSettings.Log($"State {id} unreadable, starting over: {ex.Message}"); }
            return Loaded[id] = new SyncState(file, done ?? new());
        }
    }

    public bool NeedsUpload(string relPath, long size, DateTime writeUtc)
    {
        lock (_done)
            return !(_inFlight.TryGetValue(relPath, out var f) && f == (size, writeUtc))
                && !(_done.TryGetValue(relPath, out var e) && e.Size == size && e.WriteUtc == writeUtc);
    }

    public void MarkInFlight(string relPath, long size, DateTime writeUtc) { lock (_done) _inFlight[relPath] = (size, writeUtc); }

    public void ClearInFlight(string relPath, long size, DateTime writeUtc)
    {
        lock (_done) if (_inFlight.TryGetValue(relPath, out var f) && f == (size, writeUtc)) _inFlight.Remove(relPath);
    }

    /// <summary>Records a finished transfer (an upload, or a sync pull) and saves.</summary>
    public void MarkUploaded(string relPath, long size, DateTime writeUtc, string? sha256, string? fileUuid)
    {
        lock (_done)
        {
            ClearInFlight(relPath, size, writeUtc);
            _done[relPath] = new Entry { Size = size, WriteUtc = writeUtc, Sha256 = sha256, FileUuid = fileUuid, DoneUtc = DateTime.UtcNow };
            Save();
        }
    }

    /// <summary>Where a cloud file was last written locally, so a sync can follow renames and deletions.</summary>
    public string? PathOf(string fileUuid)
    {
        lock (_done) return _done.FirstOrDefault(kv => kv.Value.FileUuid == fileUuid).Key;
    }

    public void Forget(string relPath) { lock (_done) if (_done.Remove(relPath)) Save(); }

    /// <summary>The latest finished files, newest first.</summary>
    public List<string> Recent(int count)
    {
        lock (_done) return _done.OrderByDescending(kv => kv.Value.DoneUtc).Take(count).Select(kv => kv.Key).ToList();
    }

    void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_file)!);
        File.WriteAllText(_file, JsonSerializer.Serialize(_done));
    }
}
