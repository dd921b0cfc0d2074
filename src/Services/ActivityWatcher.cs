using TorroLio.Api;

namespace TorroLio.Services;

/// <summary>
/// A light background watch over the account, for the things that concern
/// the user rather than the machine — someone downloading their share links,
/// and new files arriving in their Inbox. It polls infrequently and reports
/// through the tray. The first tick only establishes a baseline, so signing
/// in never produces a burst of notifications.
/// </summary>
public sealed class ActivityWatcher : IDisposable
{
    private static readonly TimeSpan Interval = TimeSpan.FromMinutes(2);

    private System.Threading.Timer? _timer;
    private readonly Dictionary<string, int> _knownDownloadCounts = [];
    private HashSet<string> _knownPendingUuids = [];
    private bool _firstTick = true;

    public void Start()
    {
        Stop();
        _timer = new System.Threading.Timer(_ => _ = Tick(), null,
            TimeSpan.FromSeconds(20), Interval);
    }

    public void Stop()
    {
        _timer?.Dispose();
        _timer = null;
        _firstTick = true;
        _knownDownloadCounts.Clear();
        _knownPendingUuids = [];
    }

    private async Task Tick()
    {
        try
        {
            await CheckShares();
            await CheckInbox();
        }
        catch (Exception ex)
        {
            // Background watchers stay silent; never crash the tray over this.
            AppSettings.Log("ActivityWatcher tick failed: " + ex.Message);
        }
        finally
        {
            _firstTick = false;
        }
    }

    private async Task CheckShares()
    {
        var shares = await App.Api.ListSharesAsync();
        foreach (var share in shares)
        {
            if (_knownDownloadCounts.TryGetValue(share.Uuid, out var known)
                && share.DownloadCount > known
                && !_firstTick)
            {
                var what = string.IsNullOrEmpty(share.Title) ? "your link" : $"\"{share.Title}\"";
                var delta = share.DownloadCount - known;
                App.Tray?.Tip("Upload.am",
                    delta == 1
                        ? $"{what} was downloaded — {share.DownloadCount} total."
                        : $"{what} was downloaded {delta} more times — {share.DownloadCount} total.");
            }
            _knownDownloadCounts[share.Uuid] = share.DownloadCount;
        }
    }

    private async Task CheckInbox()
    {
        var pending = await App.Api.ListInboxPendingAsync();
        var uuids = pending.Select(f => f.Uuid).ToHashSet();
        if (!_firstTick)
        {
            var newFiles = pending.Where(f => !_knownPendingUuids.Contains(f.Uuid)).ToList();
            if (newFiles.Count == 1)
                App.Tray?.Tip("Upload.am", $"New file in your Inbox: {newFiles[0].Name}");
            else if (newFiles.Count > 1)
                App.Tray?.Tip("Upload.am", $"{newFiles.Count} new files in your Inbox.");
        }
        _knownPendingUuids = uuids;
    }

    public void Dispose() => Stop();
}
