/*
 * Starts the WPF message loop without a main window, signs in from the stored token or a dialog,
 * and only then starts the background work: tray, backup scheduler, activity watcher and folder
 * watchers. The static properties are state other code reaches through App: the API client, the
 * account, the settings and the one transfer queue. Sign-out tears this down and runs the same
 * sign-in path again. Folder changes are debounced into one job run, and live sync pulls every
 * pair each minute; both log failures rather than throw.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using TorroLio.Api;
using TorroLio.Auth;
using TorroLio.Services;

namespace TorroLio;

/// <summary>The start: signs in, then keeps the tray, the scheduler and the watchers going.
/// Static (not an Application subclass) so the engines below it run without WPF.</summary>
public static class App
{
    public static ApiClient Api { get; } = new();
    public static MeResponse? Me { get; set; }
    public static AppSettings Settings { get; } = AppSettings.Load();
    public static TransferQueue Queue { get; } = new();
    public static AppTray? Tray { get; private set; }

    static readonly BackupScheduler Scheduler = new();
    static readonly ActivityWatcher Activity = new();
    static readonly List<FileSystemWatcher> Watchers = new();
    static Timer? _liveSync;
    static MainWindow? _main;

    [STAThread]
    public static void Main(string[] args)
    {
        // With OnExplicitShutdown, closing the sign-in dialog or the main window does not end the
        // process; only Shutdown does.
        var app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
        app.Startup += async (_, _) =>
        {
            // Cancelling sign-in ends the app before any background work has started.
            if (!await SignInAsync()) { app.Shutdown(); return; }
            // With --tray, no window opens and the tray icon alone is shown.
            if (!args.Contains("--tray")) ShowMain();
        };
        app.Run();
    }

    /// <summary>Uses the saved session, else asks for sign-in; then starts the background work.</summary>
    static async Task<bool> SignInAsync()
    {
        // Only a 401 clears the saved token and leads to the dialog below; any other failure keeps
        // the token and leaves Me null.
        Api.Token = CredentialStore.ReadToken();
        try { if (Api.Token is not null) Me = await Api.GetMeAsync(); }
        catch (HttpRequestException ex) when (ex.StatusCode == HttpStatusCode.Unauthorized) { Api.Token = null; }
        catch (Exception ex) { AppSettings.Log($"Account fetch failed: {ex.Message}"); } // offline: run on the saved session
        if (Api.Token is null)
        {
            if (new SignInWindow().ShowDialog() != true) return false;
            // The dialog sets Api.Token itself before closing with true, which is what the !
            // relies on.
            CredentialStore.SaveToken(Api.Token!);
        }
        // Applied before the watchers and scheduler can start transfers; the setter also restarts
        // the throttle's window.
        GlobalThrottle.LimitKbps = Settings.SpeedLimitKbps;
        Tray = new AppTray();
        Scheduler.Restart();
        Activity.Start();
        RestartWatchers();
        return true;
    }

    public static async Task SignOutAsync()
    {
        CredentialStore.DeleteToken();
        Api.Token = null;
        Me = null;
        Scheduler.Stop();
        Activity.Stop();
        StopWatchers();
        Tray?.Dispose();
        Tray = null;
        _main?.Close();
        // Runs the full sign-in again, so another account can sign in at once; cancelling the
        // dialog quits.
        if (await SignInAsync()) ShowMain();
        else Quit();
    }

    public static async Task RefreshMeAsync() => Me = await Api.GetMeAsync();

    /// <summary>Real-time backup: a change in a job's (or the vault's) folder runs that job once
    /// things go quiet; live sync pulls every pair on a timer.</summary>
    public static void RestartWatchers()
    {
        // Stopping first lets this run after each settings change without leaving old watchers or
        // a second timer behind.
        StopWatchers();
        // VaultJob may be null, hence the check; a job whose folder does not exist gets no
        // watcher.
        if (Settings.RealTimeSync)
            foreach (var job in Settings.Jobs.Append(Settings.VaultJob))
                if (job is not null && Directory.Exists(job.LocalPath)) Watch(job);
        // The first pull comes one minute after start, then one every minute; the task is
        // discarded, and RunAllSyncsAsync logs its own failures.
        if (Settings.SyncLive) _liveSync = new Timer(_ => _ = RunAllSyncsAsync(), null, TimeSpan.FromMinutes(1), TimeSpan.FromMinutes(1));
    }

    static void Watch(BackupJob job)
    {
        var w = new FileSystemWatcher(job.LocalPath) { IncludeSubdirectories = true };
        // Debounced past BackupEngine's settle window, so a file still being written is complete by then.
        var debounce = new Timer(_ => _ = RunJobAsync(job));
        // The timer starts with no due time, so nothing runs before the first event. Each event
        // pushes the one-shot timer back to 3 s, so a burst collapses into one run: writes at 0, 1
        // and 2 s run the job at 5 s.
        FileSystemEventHandler changed = (_, _) => debounce.Change(TimeSpan.FromSeconds(3), Timeout.InfiniteTimeSpan);
        w.Created += changed;
        w.Changed += changed;
        w.Renamed += (_, _) => debounce.Change(TimeSpan.FromSeconds(3), Timeout.InfiniteTimeSpan);
        // The timer lives exactly as long as its watcher, so the Dispose in StopWatchers ends
        // both.
        w.Disposed += (_, _) => debounce.Dispose();
        w.EnableRaisingEvents = true;
        Watchers.Add(w);
    }

    static void StopWatchers()
    {
        foreach (var w in Watchers) w.Dispose();
        Watchers.Clear();
        _liveSync?.Dispose();
        _liveSync = null;
    }

    /// <summary>Runs one backup job, or the vault when it is the vault job.</summary>
    public static async Task RunJobAsync(BackupJob job)
    {
        try
        {
            // Errors are logged, not rethrown, so one failing job neither stops RunAllBackupsAsync
            // nor escapes a timer callback.
            if (job == Settings.VaultJob) await VaultEngine.RunAsync(job, Queue);
            else await BackupEngine.RunJobAsync(job, Queue, _ => { });
        }
        catch (Exception ex) { AppSettings.Log($"Backup {job.LocalPath}: {ex.Message}"); }
    }

    public static async Task RunAllBackupsAsync()
    {
        // ToList takes a snapshot, so the job list can change while a job is awaited.
        foreach (var job in Settings.Jobs.ToList()) await RunJobAsync(job);
    }

    public static async Task RunAllSyncsAsync()
    {
        foreach (var pair in Settings.SyncPairs.ToList())
        {
            try { await SyncEngine.PullAsync(pair, full: false); }
            catch (Exception ex) { AppSettings.Log($"Sync {pair.LocalPath}: {ex.Message}"); }
        }
    }

    public static void ShowMain()
    {
        // There is at most one window: it is reused until closed, then created anew on the next
        // call.
        if (_main is null)
        {
            _main = new MainWindow();
            _main.Closed += (_, _) => _main = null; // closing the window leaves the tray running
        }
        _main.Show();
        if (_main.WindowState == WindowState.Minimized) _main.WindowState = WindowState.Normal;
        _main.Activate();
    }

    public static void ShowMainAndGoTo(string tabHeader)
    {
        ShowMain();
        // ShowMain has just created or reused the window, so _main is set here.
        _main!.GoToTab(tabHeader);
    }

    public static void Quit()
    {
        StopWatchers();
        Tray?.Dispose();
        Application.Current.Shutdown();
    }
}

/// <summary>E-mail, password, and the two-factor code for accounts that have it on.</summary>
internal sealed class SignInWindow : Window
{
    public SignInWindow()
    {
        Title = "Sign in to Upload.am";
        Width = 320;
        SizeToContent = SizeToContent.Height;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        var email = new TextBox();
        var password = new PasswordBox();
        var code = new TextBox();
        var error = new TextBlock { TextWrapping = TextWrapping.Wrap };
        var signIn = new Button { Content = "Sign in", IsDefault = true };
        signIn.Click += async (_, _) =>
        {
            signIn.IsEnabled = false;
            try
            {
                // A blank two-factor field is sent as null rather than as an empty code.
                App.Api.Token = await App.Api.SignInAsync(email.Text.Trim(), password.Password, code.Text.Trim() is { Length: > 0 } c ? c : null);
                // The dialog closes with true only once the account has loaded; a failure here
                // shows its message and keeps the dialog open.
                await App.RefreshMeAsync();
                DialogResult = true;
            }
            catch (Exception ex) { error.Text = ex.Message; }
            // Also reached after success, when the dialog is already closing.
            signIn.IsEnabled = true;
        };
        var panel = new StackPanel { Margin = new Thickness(12) };
        foreach (var child in new UIElement[] { new TextBlock { Text = "E-mail" }, email, new TextBlock { Text = "Password" }, password,
                     new TextBlock { Text = "Two-factor code (if it is on)" }, code, error, signIn })
            panel.Children.Add(child);
        Content = panel;
    }
}
