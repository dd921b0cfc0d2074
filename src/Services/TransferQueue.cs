using System.IO;
using TorroLio.Api;

namespace TorroLio.Services;

/// <summary>One upload or download waiting in, or done by, the transfer queue.</summary>
public sealed class TransferItem
{
    public string Title { get; set; } = "";
    public JobKind Kind { get; set; }
    /// <summary>The file to upload, or where a download is written.</summary>
    public string LocalPath { get; set; } = "";
    public string? RemoteFolderUuid { get; set; }
    /// <summary>The cloud file a download fetches.</summary>
    public string? RemoteFileUuid { get; set; }
    public string? JobId { get; set; }
    public Action<bool, UploadResult?>? OnFinished { get; set; }
    public string Status { get; set; } = "Queued"; // Queued | Running | Done | Failed
    public double Progress { get; set; }
    public string? Error { get; set; }

    public override string ToString() => $"{Title} — {Kind} — {Status}" +
        (Status == "Running" ? $" {Progress:P0}" : Error is null ? "" : $": {Error}");
}

/// <summary>Runs transfers one at a time, in order. Paused, it starts no new transfer and
/// picks up with the next queued one when resumed.</summary>
public sealed class TransferQueue
{
    readonly List<TransferItem> _items = new();
    readonly SemaphoreSlim _wake = new(0);
    bool _paused;

    /// <summary>Raised (on a worker thread) whenever an item is added or changes.</summary>
    public event Action? Changed;

    public TransferQueue() => _ = Task.Run(Work);

    public List<TransferItem> Items { get { lock (_items) return _items.ToList(); } }

    public bool Paused
    {
        get => _paused;
        set { _paused = value; _wake.Release(); Changed?.Invoke(); }
    }

    public void Enqueue(TransferItem item)
    {
        lock (_items) _items.Add(item);
        _wake.Release();
        Changed?.Invoke();
    }

    async Task Work()
    {
        while (true)
        {
            await _wake.WaitAsync();
            while (!_paused)
            {
                TransferItem? next;
                lock (_items) next = _items.FirstOrDefault(i => i.Status == "Queued");
                if (next is null) break;
                await Run(next);
            }
        }
    }

    async Task Run(TransferItem item)
    {
        item.Status = "Running";
        Changed?.Invoke();
        var progress = new Progress<double>(p => { item.Progress = p; Changed?.Invoke(); });
        UploadResult? result = null;
        var ok = false;
        try
        {
            if (item.Kind == JobKind.Download)
                await App.Api.DownloadFileAsync(item.RemoteFileUuid!, item.LocalPath, progress);
            else
                result = await App.Api.UploadFileAsync(item.LocalPath, item.RemoteFolderUuid, progress);
            ok = true;
        }
        catch (Exception ex)
        {
            item.Error = ex.Message;
            AppSettings.Log($"Transfer failed {item.Title}: {ex.Message}");
        }
        // Done only once its owner has recorded the result.
        try { item.OnFinished?.Invoke(ok, result); }
        catch (Exception ex) { AppSettings.Log($"Transfer callback {item.Title}: {ex.Message}"); }
        item.Status = ok ? "Done" : "Failed";
        if (ok) item.Progress = 1;
        Changed?.Invoke();
    }
}
