/*
 * Polls once a minute and, when the chosen schedule says a backup is due, runs each configured job
 * in turn through the backup engine and the shared queue. Restart cancels the previous loop's
 * token before starting a new loop; Stop only cancels.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace TorroLio.Services;

/// Runs automatic backups on a schedule: every hour, or once a day at a chosen hour.
public sealed class BackupScheduler
{
    private CancellationTokenSource? _cts;

    public void Restart()
    {
        _cts?.Cancel();
        _cts = new CancellationTokenSource();
        _ = Loop(_cts.Token);
    }

    public void Stop() => _cts?.Cancel();

    async Task Loop(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                // The delay comes first, so nothing runs in the first minute after Restart;
                // cancelling during it throws TaskCanceledException, which ends the loop.
                await Task.Delay(TimeSpan.FromMinutes(1), ct);
                if (!ShouldRun()) continue;
                if (App.Settings.Jobs.Count == 0) continue;

                AppSettings.Log("Scheduled backup starting");
                foreach (var job in App.Settings.Jobs.ToList())
                {
                    try { await BackupEngine.RunJobAsync(job, App.Queue, _ => { }); }
                    catch (Exception ex) { AppSettings.Log($"Schedule error: {ex.Message}"); }
                }
            }
            catch (TaskCanceledException) { break; }
            catch (Exception ex) { AppSettings.Log($"Scheduler: {ex.Message}"); }
        }
    }

    static bool ShouldRun()
    {
        var mode = App.Settings.Schedule;
        if (mode == "manual") return false;

        var last = App.Settings.LastBackupUtc;
        var now = DateTime.UtcNow;

        if (mode == "hourly")
            return last is null || now - last.Value >= TimeSpan.FromHours(1);

        if (mode == "daily")
        {
            // With DailyHour 3, a tick at 03:xx local time runs only if the last backup fell on an
            // earlier local day, so later ticks in that hour skip.
            if (DateTime.Now.Hour != App.Settings.DailyHour) return false;
            return last is null || DateTime.Now.Date > last.Value.ToLocalTime().Date; // not already run today (local day)
        }
        return false;
    }
}
