/*
 * Runs the window's shell: the status line, the Account and Settings tabs, and a small audio
 * player. InitShell has to run first. It fills the schedule choices and the Settings controls,
 * hooks the playback timer, disposes the audio engine when the window closes, and loads the
 * account. Account controls are filled from App.Me by FillAccount, and most actions refresh it
 * from the server's reply. Audio plays in the AudioEngine WebView2 through a script-side Audio
 * object named a. The engine is started lazily on the first track, and a 500 ms timer polls its
 * position and moves to the next track when one ends.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;
using TorroLio.Api;
using TorroLio.Services;
using static TorroLio.VersionsDialog;

namespace TorroLio;

// Menu, sidebar, status line, audio player, Account and Settings.
public partial class MainWindow
{
    /// <summary>
    /// Checked first thing in OnSaveSettings, so the Changed events raised while controls are being
    /// filled return early.
    /// </summary>
    private bool _fillingSettings; // LoadSettingsTab must not save
    /// <summary>
    /// Kept so ShowStatus can rebuild the line with the last notice whenever the transfer queue
    /// changes.
    /// </summary>
    private string? _notice;
    private List<FileData> _audioQueue = new();
    /// <summary>
    /// Index into _audioQueue; PlayTrack ignores indexes outside the list, so Prev on the first
    /// track or Next on the last does nothing.
    /// </summary>
    private int _audioIndex;
    /// <summary>
    /// True from mouse-down to mouse-up on the seek slider, so the timer does not move the thumb
    /// out from under the user.
    /// </summary>
    private bool _seeking;
    /// <summary>
    /// Created once by the first PlayTrack and awaited by every later one; AudioReady tests it
    /// before scripts run from the other controls.
    /// </summary>
    private Task? _audioInit;
    /// <summary>
    /// Enabled only while playing, and its state doubles as the play/pause state.
    /// </summary>
    private readonly DispatcherTimer _audioTimer = new() { Interval = TimeSpan.FromMilliseconds(500) };

    private void InitShell()
    {
        ScheduleBox.ItemsSource = new[] { "manual", "hourly", "daily" };
        LoadSettingsTab();
        // Range 0 to 1 matches the HTML audio volume property.
        AudioVolumeSlider.Maximum = 1;
        AudioVolumeSlider.Value = App.Settings.AudioVolume;
        _audioTimer.Tick += OnAudioTick;
        Closed += (_, _) => AudioEngine.Dispose(); // engine notices and queue progress come through InitJobs
        _ = Guard(ShowAccount, StatusLine);
    }

    private void ShowNotice(string? message) { _notice = message; ShowStatus(); }

    // Latest engine notice, then transfers left (the first is the running one).
    private void ShowStatus()
    {
        var left = App.Queue.Items.Where(i => i.Status is "Queued" or "Running").ToList();
        // With notice "Copied." and two active items, this reads "Copied. 2 transfer(s) left · X";
        // with no notice or no items, Trim drops the stray space.
        StatusLine.Text = $"{_notice} {(left.Count > 0 ? $"{left.Count} transfer(s) left · {left[0]}" : "")}".Trim();
    }

    private async void OnDecryptFile(object sender, RoutedEventArgs e) => await Guard(async () =>
    {
        var dialog = new OpenFileDialog { Filter = "Encrypted files|*.enc" };
        // Ask gives null on cancel; the pattern only binds a non-null passphrase.
        if (dialog.ShowDialog(this) != true || Ask("Passphrase:", secret: true) is not { } passphrase) return;
        // Drops only the last extension, so "report.pdf.enc" becomes "report.pdf".
        var target = Path.ChangeExtension(dialog.FileName, null);
        // Runs off the UI thread because key derivation and decryption are slow; DecryptFile
        // deletes its ".part" file before the exception reaches this catch.
        try { await Task.Run(() => FileCrypto.DecryptFile(dialog.FileName, target, passphrase)); }
        catch (CryptographicException) { throw new Exception("Wrong passphrase, or the file is damaged."); }
        MessageBox.Show(this, $"Decrypted to {target}", "Upload.am");
    });

    private void OnExit(object sender, RoutedEventArgs e) => App.Quit();
    private void OnNavAccount(object sender, RoutedEventArgs e) => GoToTab("Account");
    private void OnGoToSettings(object sender, RoutedEventArgs e) => GoToTab("Settings");

    private async void OnCheckUpdate(object sender, RoutedEventArgs e)
    {
        GoToTab("Settings");
        var r = await UpdateChecker.CheckAsync();
        UpdateLabel.Text = r.Status switch
        {
            UpdateStatus.UpToDate => "Up to date.",
            UpdateStatus.UpdateAvailable => $"Update available: {r.Version}",
            _ => $"Update check failed: {r.Error}",
        };
    }

    private void OnAbout(object sender, RoutedEventArgs e) => MessageBox.Show(this, $"Upload.am desktop {UpdateChecker.AppVersion}", "About");

    /// <summary>
    /// Relies on RefreshMeAsync having set App.Me.
    /// </summary>
    private async Task ShowAccount() { await App.RefreshMeAsync(); FillAccount(App.Me!); }

    private void FillAccount(MeResponse me)
    {
        AccountLine.Text = $"{me.Name}\n{me.Email}";
        ShowAvatar(HeaderAvatarImage, HeaderAvatarPlaceholder, me);
        ShowAvatar(AvatarImage, AvatarPlaceholder, me);
        // For example, 2 GB used and 8 GB remaining gives a 10 GB total and a bar at 20.
        var total = me.StorageUsedBytes + me.StorageRemainingBytes;
        // A total of zero would divide by zero, so the bar shows empty.
        StorageBar.Value = total == 0 ? 0 : 100.0 * me.StorageUsedBytes / total;
        StorageLabel.Text = $"{FormatSize(me.StorageUsedBytes)} of {FormatSize(total)} used";
        // One chained assignment shows or hides the sidebar hint, the sidebar button and the
        // referral card together.
        SidebarReferralHint.Visibility = SidebarReferralBtn.Visibility = ReferralCard.Visibility =
            me.ReferralEnabled ? Visibility.Visible : Visibility.Collapsed;
        SidebarReferralHint.Text = ReferralHint.Text = $"Invite friends: +{FormatSize(me.ReferralBonusPerInviteBytes ?? 0)} each.";
        ReferralUrlBox.Text = me.ReferralUrl ?? "";
        ReferralStatsLine.Text = $"{me.ReferralCount} joined · {FormatSize(me.ReferralBonusBytes)} earned";
        AccountNameBox.Text = me.Name;
        AccountEmailBox.Text = me.Email;
        TwoFactorEnabledBox.IsChecked = me.TwoFactorEnabled;
        TwoFactorStatusLine.Text = $"Two-factor authentication is {(me.TwoFactorEnabled ? "on" : "off")}.";
        NotifyOnDownloadBox.IsChecked = me.NotifyOnDownload;
        NotifyExpiringSharesBox.IsChecked = me.NotifyExpiringShares;
    }

    private static void ShowAvatar(Image image, TextBlock placeholder, MeResponse me)
    {
        var has = !string.IsNullOrEmpty(me.AvatarUrl);
        // A relative avatar path is resolved against the API base URL; an absolute one is used as
        // it is.
        image.Source = has ? new BitmapImage(new Uri(new Uri(ApiClient.BaseUrl), me.AvatarUrl)) : null;
        // The placeholder shows the name's first letter in upper case, or "?" for an empty name,
        // and is blank when an image is shown.
        placeholder.Text = has ? "" : me.Name.Length > 0 ? me.Name[..1].ToUpperInvariant() : "?";
    }

    private void OnAvatarBlockClick(object sender, MouseButtonEventArgs e) => GoToTab("Account");
    private void OnOpenPricing(object sender, RoutedEventArgs e) => Open($"{ApiClient.BaseUrl}/pricing");

    private async void OnCopyReferralLink(object sender, RoutedEventArgs e) => await Guard(() =>
    {
        // The throw expression turns a missing link into an error for Guard instead of copying an
        // empty string.
        Clipboard.SetText(App.Me?.ReferralUrl ?? throw new Exception("No referral link yet."));
        ShowNotice("Referral link copied.");
        return Task.CompletedTask;
    });

    private async void OnRedeemCouponSidebar(object sender, RoutedEventArgs e) => await RedeemCoupon(SidebarCouponBox, SidebarCouponStatus);
    private async void OnRedeemCoupon(object sender, RoutedEventArgs e) => await RedeemCoupon(CouponCodeBox, CouponStatus);

    private Task RedeemCoupon(TextBox box, TextBlock status) => Guard(async () =>
    {
        // Only the trimmed, non-empty code is sent.
        if (box.Text.Trim() is not { Length: > 0 } code) { status.Text = "Enter a coupon code."; return; }
        // The server's reply text becomes the status shown under the box.
        status.Text = await App.Api.RedeemCouponAsync(code);
        box.Clear();
        // Account data is reloaded after a redeem so the storage figures are current.
        await ShowAccount();
    }, status);

    private async void OnSignOut(object sender, RoutedEventArgs e) => await Guard(App.SignOutAsync);

    private void OnNavExplorer(object sender, RoutedEventArgs e) => GoToTab("Files");
    private void OnNavMedia(object sender, RoutedEventArgs e) => GoToTab("Media");
    private void OnNavUpload(object sender, RoutedEventArgs e) => GoToTab("Upload");
    private void OnNavRemoteUpload(object sender, RoutedEventArgs e) => GoToTab("Remote upload");
    private void OnNavBackup(object sender, RoutedEventArgs e) => GoToTab("Backup");
    private void OnNavSync(object sender, RoutedEventArgs e) => GoToTab("Sync");
    private void OnNavVault(object sender, RoutedEventArgs e) => GoToTab("Vault");
    private void OnNavInbox(object sender, RoutedEventArgs e) => GoToTab("Inbox");
    private void OnNavTransfers(object sender, RoutedEventArgs e) => GoToTab("Transfers");
    private void OnNavTrash(object sender, RoutedEventArgs e) => GoToTab("Trash");

    /// <summary>
    /// Replaces the whole queue, then starts the chosen track without awaiting it.
    /// </summary>
    private void PlayAudio(List<FileData> queue, int index) { _audioQueue = queue; _ = Guard(() => PlayTrack(index)); }

    private async Task PlayTrack(int index)
    {
        if (index < 0 || index >= _audioQueue.Count) return;
        _audioIndex = index;
        AudioPlayerTitle.Text = _audioQueue[index].Name;
        AudioPlayerBar.Visibility = Visibility.Visible;
        // The ??= starts the engine once; if a later call comes while it is still starting, that
        // call waits for the same task.
        await (_audioInit ??= StartAudioEngine());
        // Serializing the URL yields a quoted, escaped script string literal; the current slider
        // volume is set before play.
        await Audio($"a.src={JsonSerializer.Serialize(await App.Api.GetDownloadUrlAsync(_audioQueue[index].Uuid))};a.volume={Js(AudioVolumeSlider.Value)};a.play()");
        SetPlaying(true);
    }

    private async Task StartAudioEngine()
    {
        // play() comes from scripts, not a click: Chromium would block it.
        await AudioEngine.EnsureCoreWebView2Async(await CoreWebView2Environment.CreateAsync(null, null,
            new("--autoplay-policy=no-user-gesture-required")));
        // Stored on window so every later script can reach it as a.
        await Audio("window.a = new Audio()");
    }

    private Task<string> Audio(string script) => AudioEngine.ExecuteScriptAsync(script);
    private bool AudioReady => _audioInit is { IsCompletedSuccessfully: true };
    /// <summary>
    /// JSON writes numbers with a dot separator whatever the user's culture, as script code needs.
    /// </summary>
    private static string Js(double v) => JsonSerializer.Serialize(v);
    /// <summary>
    /// 125.7 seconds becomes "2:05".
    /// </summary>
    private static string Clock(double s) => $"{(int)s / 60}:{(int)s % 60:00}";

    private void SetPlaying(bool on) { _audioTimer.IsEnabled = on; AudioPlayPauseBtn.Content = on ? "Pause" : "Play"; }

    private async void OnAudioTick(object? sender, EventArgs e)
    {
        try
        {
            // The script returns [currentTime, duration, ended]; duration is NaN before metadata
            // loads, so "||0" gives 0, and "+" turns ended into 0 or 1.
            var s = JsonSerializer.Deserialize<double[]>(await Audio("[a.currentTime,a.duration||0,+a.ended]"))!;
            if (!_seeking) (AudioSeekSlider.Maximum, AudioSeekSlider.Value) = (s[1], s[0]);
            (AudioCurrentTime.Text, AudioDurationTime.Text) = (Clock(s[0]), Clock(s[1]));
            // Only a finished track goes on to stop the timer and advance.
            if (s[2] == 0) return;
            SetPlaying(false);
            // After the last track PlayTrack returns at once, so the player stays stopped.
            await PlayTrack(_audioIndex + 1);
        }
        catch (Exception ex) { SetPlaying(false); ShowNotice(ex.Message); }
    }

    private async void OnAudioPlayPause(object sender, RoutedEventArgs e) => await Guard(async () =>
    {
        // Before the engine has started there is no a to pause or play.
        if (!AudioReady) return;
        await Audio(_audioTimer.IsEnabled ? "a.pause()" : "a.play()");
        // Flips the timer, because a pause or play was just sent.
        SetPlaying(!_audioTimer.IsEnabled);
    });

    private async void OnAudioPrev(object sender, RoutedEventArgs e) => await Guard(() => PlayTrack(_audioIndex - 1));
    private async void OnAudioNext(object sender, RoutedEventArgs e) => await Guard(() => PlayTrack(_audioIndex + 1));
    private void OnAudioSeekDragStart(object sender, MouseButtonEventArgs e) => _seeking = true;

    private async void OnAudioSeekDragEnd(object sender, MouseButtonEventArgs e) => await Guard(async () =>
    {
        _seeking = false;
        if (AudioReady) await Audio($"a.currentTime={Js(AudioSeekSlider.Value)}");
    });

    private async void OnAudioVolumeChanged(object sender, RoutedPropertyChangedEventArgs<double> e) => await Guard(async () =>
    {
        // The volume is saved on every change, so it carries over to the next start.
        App.Settings.AudioVolume = e.NewValue;
        App.Settings.Save();
        if (AudioReady) await Audio($"a.volume={Js(e.NewValue)}");
    });

    private async void OnAudioPlayerClose(object sender, RoutedEventArgs e) => await Guard(async () =>
    {
        SetPlaying(false);
        AudioPlayerBar.Visibility = Visibility.Collapsed;
        if (AudioReady) await Audio("a.pause()");
    });

    private Task LoadAccountTab() => ShowAccount();

    private async void OnChangeAvatar(object sender, RoutedEventArgs e) => await Guard(async () =>
    {
        var dialog = new OpenFileDialog { Filter = "Images|*.png;*.jpg;*.jpeg;*.gif" };
        if (dialog.ShowDialog(this) != true) return;
        // Only the avatar URL changes locally; FillAccount then redraws both avatar spots.
        App.Me!.AvatarUrl = await App.Api.UploadAvatarAsync(dialog.FileName);
        FillAccount(App.Me);
    }, AvatarError);

    private async void OnSaveProfile(object sender, RoutedEventArgs e) => await Guard(async () =>
    {
        if (AccountNameBox.Text.Trim() is not { Length: > 0 } name) { AccountProfileError.Text = "Enter your name."; return; }
        // The server's reply replaces App.Me, so the boxes show what was actually stored.
        FillAccount(App.Me = await App.Api.UpdateMeAsync(new { Name = name, Email = AccountEmailBox.Text.Trim() }));
        AccountProfileError.Text = "Saved.";
    }, AccountProfileError);

    private async void OnChangePassword(object sender, RoutedEventArgs e) => await Guard(async () =>
    {
        if (CurrentPasswordBox.Password == "" || NewPasswordBox.Password == "")
        { AccountPasswordError.Text = "Enter both passwords."; return; }
        await App.Api.ChangePasswordAsync(CurrentPasswordBox.Password, NewPasswordBox.Password);
        CurrentPasswordBox.Clear();
        NewPasswordBox.Clear();
        AccountPasswordError.Text = "Password changed.";
    }, AccountPasswordError);

    private async void OnSaveTwoFactor(object sender, RoutedEventArgs e) => await Guard(async () =>
    {
        var on = TwoFactorEnabledBox.IsChecked == true;
        // The box goes back to its old state until the server answers; FillAccount then sets it
        // from the reply, so a failed call leaves the old state showing.
        TwoFactorEnabledBox.IsChecked = !on;
        FillAccount(App.Me = await App.Api.SetTwoFactorAsync(on));
        // Recovery codes are only shown when turning two-factor on, and only if the server sent
        // any.
        if (on && App.Me.TwoFactorRecoveryCodes is { Count: > 0 } codes)
            MessageBox.Show(this, "Recovery codes (shown once):\n" + string.Join("\n", codes), "Upload.am");
    }, TwoFactorStatusLine);

    private async void OnSaveNotificationPrefs(object sender, RoutedEventArgs e) => await Guard(async () =>
    {
        App.Me = await App.Api.UpdateMeAsync(new
        { NotifyOnDownload = NotifyOnDownloadBox.IsChecked == true, NotifyExpiringShares = NotifyExpiringSharesBox.IsChecked == true });
        NotifyPrefsStatus.Text = "Saved.";
    }, NotifyPrefsStatus);

    private void OnOpenPaymentHistory(object sender, RoutedEventArgs e) => Open($"{ApiClient.BaseUrl}/account/payments");

    private void OnPlanExpanderOpened(object sender, RoutedEventArgs e)
    {
        // Without plan data the panel is left as it was; otherwise it is rebuilt each time the
        // expander opens.
        if (App.Me?.Plan is not { } plan) return;
        PlanDetailsPanel.Children.Clear();
        foreach (var line in new[] { $"Plan: {plan.Name}", $"Storage: {FormatSize(plan.StorageBytes)}",
            "Largest file: " + (plan.MaxFileBytes is { } max ? FormatSize(max) : "no limit"),
            plan.Vault ? "Vault included" : "Vault not included" })
            PlanDetailsPanel.Children.Add(new TextBlock { Text = line });
    }

    /// <summary>
    /// All the work is synchronous; the task returned is already complete.
    /// </summary>
    private Task LoadSettingsTab()
    {
        var s = App.Settings;
        _fillingSettings = true;
        AutostartBox.IsChecked = s.Autostart;
        RealTimeBox.IsChecked = s.RealTimeSync;
        ScheduleBox.SelectedItem = s.Schedule;
        SyncLiveSettingsBox.IsChecked = s.SyncLive;
        SpeedBox.Text = s.SpeedLimitKbps.ToString();
        _fillingSettings = false;
        return Task.CompletedTask;
    }

    private async void OnSaveSettings(object sender, RoutedEventArgs e) => await Guard(async () =>
    {
        if (_fillingSettings) return;
        // Anything that is not a whole number of 0 or more, such as "abc" or "-5", resets the
        // controls to the saved values and nothing is saved.
        if (!int.TryParse(SpeedBox.Text, out var kbps) || kbps < 0)
        {
            await LoadSettingsTab();
            throw new Exception("Speed limit: whole KB/s, 0 = no limit. Not saved.");
        }
        var s = App.Settings;
        // AutoStart.Apply only runs when the box differs from the saved flag; ^= then flips the
        // flag to match.
        if (s.Autostart != (AutostartBox.IsChecked == true)) { AutoStart.Apply(!s.Autostart); s.Autostart ^= true; }
        s.RealTimeSync = RealTimeBox.IsChecked == true;
        s.Schedule = ScheduleBox.SelectedItem as string ?? "manual";
        // Setting LimitKbps also resets the shared throttle's window and byte count.
        s.SpeedLimitKbps = GlobalThrottle.LimitKbps = kbps;
        s.Save();
        App.RestartWatchers();
    });

    private void OnSyncLiveSettingsToggle(object sender, RoutedEventArgs e)
    {
        // The chained assignment keeps SyncLiveBox and the saved setting in step with this box.
        SyncLiveBox.IsChecked = App.Settings.SyncLive = SyncLiveSettingsBox.IsChecked == true;
        App.Settings.Save();
        App.RestartWatchers();
    }
}
