namespace TorroLio.Services;

/// <summary>One upload-bandwidth budget shared by every transfer (Settings.SpeedLimitKbps; 0 = unlimited).</summary>
public static class GlobalThrottle
{
    static readonly object Gate = new();
    static int _limitKbps;
    static DateTime _start = DateTime.UtcNow;
    static long _sent;

    public static int LimitKbps
    {
        get => _limitKbps;
        set { lock (Gate) { _limitKbps = value; _start = DateTime.UtcNow; _sent = 0; } }
    }

    /// <summary>Waits until <paramref name="bytes"/> more fit the limit.</summary>
    public static Task ThrottleAsync(int bytes, CancellationToken ct)
    {
        TimeSpan wait;
        lock (Gate)
        {
            if (_limitKbps <= 0) return Task.CompletedTask;
            var now = DateTime.UtcNow;
            var rate = _limitKbps * 1024.0;
            // After an idle spell start a new window, so idle time is not spent later as a burst.
            if (_start + TimeSpan.FromSeconds(_sent / rate) < now - TimeSpan.FromSeconds(1)) { _start = now; _sent = 0; }
            _sent += bytes;
            wait = _start + TimeSpan.FromSeconds(_sent / rate) - now;
        }
        return wait > TimeSpan.Zero ? Task.Delay(wait, ct) : Task.CompletedTask;
    }
}
