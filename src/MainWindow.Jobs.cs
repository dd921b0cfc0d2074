/*
 * Runs the Backup, Sync and Vault tabs, which edit the job and pair lists in App.Settings, save
 * them, and restart the watchers where what they follow changed. Encrypted jobs store only a salt
 * and a verifier; the passphrase sits in EncryptionKeyCache under the job id, and Unlock fills the
 * cache before any run. Engine notices and queue changes can arrive from other threads and reach
 * the window through Ui, and all of them are unhooked when the window closes. The Inbox, Trash and
 * Transfers tabs read from App.Api and App.Queue. Handlers throw for a missing selection or bad
 * input, and Guard turns that into a message.
 */
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using TorroLio.Api;
using TorroLio.Services;

namespace TorroLio;

// Backup, Sync, Vault, Inbox, Trash and Transfers tabs.
public partial class MainWindow
{
    /// <summary>
    /// The order here fixes the order of the Transfers summary and of the status filter; each name
    /// is compared with TransferItem.Status.
    /// </summary>
    static readonly string[] Statuses = { "Queued", "Running", "Done", "Failed" };
    /// <summary>
    /// Volatile because the queue's worker thread sets the flag and the UI thread clears it.
    /// </summary>
    volatile bool _transfersPending;

    /// <summary>A list row: the object and the line shown for it.</summary>
    private sealed record Listed<T>(T Item, string Text) { public override string ToString() => Text; }

    private void InitJobs()
    {
        // Each notice shows on its tab and in the status line.
        Action<string> backup = t => Ui(() => ShowNotice(BackupNotice.Text = t));
        // The Vault may send null, which is shown as an empty notice.
        Action<string?> vault = t => Ui(() => ShowNotice(VaultNotice.Text = t ?? ""));
        Action<string> sync = t => Ui(() => ShowNotice(SyncNotice.Text = t));
        BackupEngine.Notice += backup;
        VaultEngine.Notice += vault;
        SyncEngine.Notice += sync;
        // Queue changes drive both the status line and the Transfers list.
        App.Queue.Changed += OnQueueChanged;
        // The engines and the queue outlive this window (the tray keeps running).
        Closed += (_, _) =>
        {
            BackupEngine.Notice -= backup;
            VaultEngine.Notice -= vault;
            SyncEngine.Notice -= sync;
            App.Queue.Changed -= OnQueueChanged;
        };
        // "All" at index 0 means no filter, which ShowTransfers reads from the index.
        TransferStatusFilter.ItemsSource = Statuses.Prepend("All").ToList();
        TransferKindFilter.ItemsSource = Enum.GetNames<JobKind>().Prepend("All").ToList();
        TransferStatusFilter.SelectedIndex = TransferKindFilter.SelectedIndex = 0;
        InboxPendingList.DisplayMemberPath = TrashList.DisplayMemberPath = nameof(FileData.Name);
        SyncLiveBox.IsChecked = App.Settings.SyncLive;
        // The recent-files panels are hidden until a row is selected.
        BackupRecentPanel.Visibility = SyncRecentPanel.Visibility = Visibility.Collapsed; // until a row is selected
        ShowTransfers();
    }

    /// <summary>Runs synchronous handler work through Guard.</summary>
    private Task Act(Action work) => Guard(() => { work(); return Task.CompletedTask; });

    /// <summary>The selected row's object, else "select one first".</summary>
    private static T Pick<T>(ListView list, string what) where T : class => list.SelectedItem switch
    {
        // Listed rows give their item, and lists bound straight to objects, such as Inbox and
        // Trash, give the object itself; no selection throws for Guard to show.
        Listed<T> row => row.Item,
        T item => item,
        _ => throw new InvalidOperationException($"Select {what} first."),
    };

    /// <summary>
    /// Gives null when nothing is selected or the row is not a Listed&lt;T&gt;.
    /// </summary>
    private static T? RowItem<T>(ListView list) where T : class => (list.SelectedItem as Listed<T>)?.Item;

    /// <summary>Fills a list, keeping the selected object selected.</summary>
    private static void Fill<T>(ListView list, IEnumerable<T> items, Func<T, string> text) where T : class
    {
        var was = RowItem<T>(list);
        var rows = items.Select(i => new Listed<T>(i, text(i))).ToList();
        list.ItemsSource = rows;
        // With T constrained to a class, == compares references, so the selection survives a
        // refill as long as the same settings object is listed again; otherwise nothing stays
        // selected.
        list.SelectedItem = rows.FirstOrDefault(r => r.Item == was);
    }

    /// <summary>
    /// "g" is the culture's short date and time; null prints "never".
    /// </summary>
    private static string LocalTime(DateTime? utc) => utc?.ToLocalTime().ToString("g") ?? "never";

    private static Visibility VisibleIf(bool visible) => visible ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// Used after changes that alter what the watchers follow: backup jobs, the Vault and live
    /// sync.
    /// </summary>
    private static void SaveAndRewatch()
    {
        App.Settings.Save();
        App.RestartWatchers();
    }

    /// <summary>The latest files a job or pair moved; no id (nothing selected) hides the panel.</summary>
    private static void ShowRecent(string? id, Border panel, ListView list, TextBlock empty, string emptyText)
    {
        // Shows up to 20 recent paths. A null id gives an empty list and hides the whole panel.
        var recent = id is null ? new List<string>() : SyncState.Load(id).Recent(20);
        panel.Visibility = VisibleIf(id is not null);
        list.ItemsSource = recent;
        empty.Text = emptyText;
        empty.Visibility = VisibleIf(recent.Count == 0);
    }

    private Task OpenRecent(ListView list, string? root) => Act(() =>
    {
        // The recent entries are paths relative to the job's or pair's local folder.
        if (root is not null && list.SelectedItem is string rel) Open(Path.Combine(root, rel));
    });

    /// <summary>A job for a folder not backed up yet nor the Vault (they would share state and key).</summary>
    private static BackupJob NewJob(string path)
    {
        // The id comes from the path alone, and the Vault job is included in the check, so the
        // Vault folder cannot also be a backup. The Vault may be null, hence j?.Id.
        var id = BackupJob.StableId(path);
        if (App.Settings.Jobs.Append(App.Settings.VaultJob).Any(j => j?.Id == id))
            throw new InvalidOperationException($"{path} is already backed up or is the Vault.");
        return new BackupJob { Id = id, LocalPath = path };
    }

    /// <summary>A new passphrase, asked twice; the job keeps only salt and verifier. False when cancelled.</summary>
    private bool SetUpPassphrase(BackupJob job)
    {
        // Ask returns null on cancel or an empty answer, which ends setup without changes.
        if (Ask("Passphrase (it cannot be recovered if forgotten):", secret: true) is not { } pass) return false;
        if (Ask("The passphrase again:", secret: true) is not { } again) return false;
        // Nothing on the job has changed yet when the two entries differ.
        if (again != pass) throw new InvalidOperationException("The passphrases do not match.");
        job.EncryptionEnabled = true;
        job.EncryptionSalt = FileCrypto.NewSalt();
        job.EncryptionVerifier = FileCrypto.MakeVerifier(pass, job.EncryptionSalt);
        // The passphrase is cached at once, so the first run needs no second entry.
        EncryptionKeyCache.Set(job.Id, pass);
        return true;
    }

    /// <summary>True once the job's key is in memory (asked and checked if needed); false when cancelled.</summary>
    private bool Unlock(BackupJob job)
    {
        // Jobs without encryption, or whose key is already cached, pass with no prompt.
        if (!job.EncryptionEnabled || EncryptionKeyCache.TryGet(job.Id, out _)) return true;
        if (Ask($"Passphrase for {job.LocalPath}:", secret: true) is not { } pass) return false;
        // The passphrase is checked against the stored salt and verifier before it is cached, so a
        // wrong one never reaches the engines.
        if (!FileCrypto.VerifyPassphrase(pass, job.EncryptionSalt!, job.EncryptionVerifier!))
            throw new InvalidOperationException($"Wrong passphrase for {job.LocalPath}.");
        EncryptionKeyCache.Set(job.Id, pass);
        return true;
    }

    // Backup

    private Task LoadBackupTab()
    {
        // The time comes from the single LastBackupUtc setting, so every row shows the same last
        // backup.
        Fill(JobList, App.Settings.Jobs, j => $"{j.LocalPath} → {j.RemoteParentName ?? "root"} · " +
            $"{(j.EncryptionEnabled ? "encrypted" : "not encrypted")} · last backup {LocalTime(App.Settings.LastBackupUtc)}");
        return Task.CompletedTask;
    }

    private async void OnAddBackup(object sender, RoutedEventArgs e) => await Act(() =>
    {
        if (PickFolder() is not { } path) return;
        var job = NewJob(path); // goes to the cloud root (RemoteParentUuid null)
        // Answering yes and then cancelling the passphrase abandons the whole job; answering no
        // adds it without encryption.
        if (Confirm("Encrypt this folder's files before they leave this computer?") && !SetUpPassphrase(job)) return;
        App.Settings.Jobs.Add(job);
        SaveAndRewatch();
        LoadBackupTab();
    });

    private async void OnRemoveBackup(object sender, RoutedEventArgs e) => await Act(() =>
    {
        var job = Pick<BackupJob>(JobList, "a backup");
        if (!Confirm($"Stop backing up {job.LocalPath}? Uploaded files stay in the cloud.")) return;
        App.Settings.Jobs.Remove(job);
        // The cached key for the removed job is dropped together with the job.
        EncryptionKeyCache.Clear(job.Id);
        SaveAndRewatch();
        LoadBackupTab();
    });

    private async void OnPickSubfolders(object sender, RoutedEventArgs e) => await Act(() =>
    {
        var job = Pick<BackupJob>(JobList, "a backup");
        // A TextBlock: an underscore in a name is no access key.
        var boxes = Directory.GetDirectories(job.LocalPath).Select(Path.GetFileName).Select(name => new CheckBox
        {
            Content = new TextBlock { Text = name },
            Tag = name,
            IsChecked = job.IncludedSubfolders?.Contains(name!, StringComparer.OrdinalIgnoreCase) ?? true,
        }).ToList();
        var ok = new Button { Content = "OK", IsDefault = true, MinWidth = 70 };
        var dialog = new Window
        {
            Title = "Subfolders to back up", Owner = this, Width = 360, SizeToContent = SizeToContent.Height,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Content = Column(new ScrollViewer { MaxHeight = 480, Content = Column(boxes.ToArray<UIElement>()) }, ok),
        };
        ok.Click += (_, _) => dialog.DialogResult = true;
        if (dialog.ShowDialog() != true) return;
        var chosen = boxes.Where(b => b.IsChecked == true).Select(b => (string)b.Tag).ToList();
        // Saving with every box checked stores null, meaning all subfolders, including ones
        // created later. Three subfolders with two checked store just those two names.
        job.IncludedSubfolders = chosen.Count == boxes.Count ? null : chosen;
        App.Settings.Save();
    });

    private async void OnBackupNow(object sender, RoutedEventArgs e)
    {
        // The selected job alone runs, or else every job, copied so the loop is unaffected if the
        // list changes during a run.
        var jobs = RowItem<BackupJob>(JobList) is { } one ? new List<BackupJob> { one } : App.Settings.Jobs.ToList();
        BackupNotice.Text = "";
        // A wrong passphrase or a failure skips that job, not the rest.
        foreach (var job in jobs)
            await Guard(async () =>
            {
                // The engine's progress text is marshalled to the UI thread for the status line.
                if (Unlock(job)) await BackupEngine.RunJobAsync(job, App.Queue, s => Ui(() => StatusLine.Text = s));
            });
        // The reload refreshes the last-backup time on every row.
        await LoadBackupTab();
    }

    private void OnBackupJobSelected(object sender, SelectionChangedEventArgs e) =>
        ShowRecent(RowItem<BackupJob>(JobList)?.Id, BackupRecentPanel, BackupRecentFilesList,
            BackupRecentEmptyLabel, "No files backed up yet");

    private async void OnBackupRecentFileOpen(object sender, MouseButtonEventArgs e) =>
        await OpenRecent(BackupRecentFilesList, RowItem<BackupJob>(JobList)?.LocalPath);

    // Sync

    private Task LoadSyncTab()
    {
        Fill(SyncPairList, App.Settings.SyncPairs, p => $"{p.CloudFolderName} → {p.LocalPath} · last synced {LocalTime(p.LastSyncedUtc)}");
        return Task.CompletedTask;
    }

    private async Task Pull(SyncPair pair, bool full)
    {
        StatusLine.Text = $"Syncing {pair.LocalPath}…";
        await SyncEngine.PullAsync(pair, full);
        StatusLine.Text = $"Synced {pair.LocalPath}.";
        await LoadSyncTab(); // reselecting the pair refreshes its recent files
    }

    private async void OnAddSyncPair(object sender, RoutedEventArgs e) => await Guard(async () =>
    {
        if (PickFolder() is not { } local) return;
        if (Ask("Cloud folder to mirror into it (e.g. Photos/2024):") is not { } path) return;
        // For example "/Photos/2024/" becomes "Photos/2024".
        path = path.Trim('/');
        var folder = await App.Api.EnsurePathAsync(path);
        // The id depends on both the local folder and the cloud folder uuid, so the same pair
        // cannot be added twice.
        var pair = new SyncPair { Id = SyncPair.StableId(local, folder.Uuid), LocalPath = local, CloudFolderUuid = folder.Uuid, CloudFolderName = path };
        if (App.Settings.SyncPairs.Any(p => p.Id == pair.Id)) throw new InvalidOperationException("These folders are already synced.");
        App.Settings.SyncPairs.Add(pair);
        App.Settings.Save();
        await LoadSyncTab();
        // A new pair starts with a full pull.
        await Pull(pair, full: true);
    });

    private async void OnRemoveSyncPair(object sender, RoutedEventArgs e) => await Act(() =>
    {
        var pair = Pick<SyncPair>(SyncPairList, "a sync pair");
        if (!Confirm($"Stop syncing into {pair.LocalPath}? Local files stay.")) return;
        App.Settings.SyncPairs.Remove(pair);
        App.Settings.Save();
        LoadSyncTab();
    });

    /// <summary>
    /// Sync now pulls with full set to false, while Pull from cloud at the next handler passes
    /// true.
    /// </summary>
    private async void OnSyncNowSelected(object sender, RoutedEventArgs e) =>
        await Guard(() => Pull(Pick<SyncPair>(SyncPairList, "a sync pair"), full: false));

    private async void OnPullFromCloud(object sender, RoutedEventArgs e) =>
        await Guard(() => Pull(Pick<SyncPair>(SyncPairList, "a sync pair"), full: true));

    private async void OnSyncLiveToggle(object sender, RoutedEventArgs e) => await Act(() =>
    {
        App.Settings.SyncLive = SyncLiveBox.IsChecked == true;
        // The Sync tab box and the Settings tab box show the same setting and are kept in step.
        SyncLiveSettingsBox.IsChecked = App.Settings.SyncLive;
        SaveAndRewatch();
    });

    private void OnSyncPairSelected(object sender, SelectionChangedEventArgs e) =>
        ShowRecent(RowItem<SyncPair>(SyncPairList)?.Id, SyncRecentPanel, SyncRecentFilesList,
            SyncRecentEmptyLabel, "No files synced yet");

    private async void OnSyncRecentFileOpen(object sender, MouseButtonEventArgs e) =>
        await OpenRecent(SyncRecentFilesList, RowItem<SyncPair>(SyncPairList)?.LocalPath);

    // Vault

    private async Task LoadVaultTab()
    {
        // The account is refreshed first so that the plan check in ShowVault is current.
        await App.RefreshMeAsync();
        ShowVault();
    }

    private void ShowVault()
    {
        // A missing account or a plan without the Vault shows only the locked panel.
        var allowed = App.Me?.Plan.Vault == true;
        var job = App.Settings.VaultJob;
        VaultLockedPanel.Visibility = VisibleIf(!allowed);
        VaultSetupPanel.Visibility = VisibleIf(allowed && job is null);
        VaultActivePanel.Visibility = VisibleIf(allowed && job is not null);
        VaultNotice.Visibility = VisibleIf(allowed);
        if (job is null) return;
        // The Vault counts as unlocked while its key is in the cache.
        var unlocked = EncryptionKeyCache.TryGet(job.Id, out _);
        VaultPathLine.Text = job.LocalPath;
        VaultStatusLine.Text = $"{(unlocked ? "Unlocked" : "Locked")} · last synced {LocalTime(App.Settings.LastVaultSyncUtc)}";
        VaultUnlockBtn.Visibility = VisibleIf(!unlocked);
    }

    private async void OnOpenVaultPricing(object sender, RoutedEventArgs e) => await Act(() => Open($"{ApiClient.BaseUrl}/pricing"));

    private async void OnSetUpVault(object sender, RoutedEventArgs e) => await Act(() =>
    {
        if (App.Me?.Plan.Vault != true) throw new InvalidOperationException("Your plan does not include the Vault.");
        if (PickFolder() is not { } path) return;
        var job = NewJob(path);
        // A Vault is always encrypted, so cancelling the passphrase cancels the setup.
        if (!SetUpPassphrase(job)) return;
        App.Settings.VaultJob = job;
        SaveAndRewatch();
        ShowVault();
    });

    private async void OnVaultSyncNow(object sender, RoutedEventArgs e) => await Guard(async () =>
    {
        // No Vault, or a cancelled passphrase, skips the run.
        if (App.Settings.VaultJob is not { } job || !Unlock(job)) return;
        await VaultEngine.RunAsync(job, App.Queue);
        ShowVault();
    });

    private async void OnVaultUnlock(object sender, RoutedEventArgs e) => await Act(() =>
    {
        // A wrong passphrase throws here, so ShowVault does not run and Guard shows the error.
        if (App.Settings.VaultJob is { } job) Unlock(job);
        ShowVault();
    });

    private async void OnRemoveVault(object sender, RoutedEventArgs e) => await Act(() =>
    {
        if (App.Settings.VaultJob is not { } job || !Confirm("Remove the Vault? Uploaded files stay in the cloud.")) return;
        // The key is cleared so the removed Vault leaves no cached passphrase behind.
        EncryptionKeyCache.Clear(job.Id);
        App.Settings.VaultJob = null;
        SaveAndRewatch();
        ShowVault();
    });

    // Inbox

    private async Task LoadInboxTab()
    {
        var inbox = await App.Api.GetInboxAsync();
        ShowInbox(inbox);
        var rules = inbox.Rules;
        InboxRuleExtBox.Text = rules.Ext ?? "";
        // Bytes become whole megabytes by a 20-bit shift: 5,242,880 shows 5, and 1,500,000 shows
        // 1.
        InboxRuleMaxFileMbBox.Text = rules.MaxFileBytes is { } bytes ? (bytes >> 20).ToString() : "";
        InboxRuleMaxFilesBox.Text = rules.MaxFiles?.ToString() ?? "";
        InboxRuleTtlHoursBox.Text = rules.TtlHours?.ToString() ?? "";
        InboxRuleRequireNameBox.IsChecked = rules.RequireName;
        InboxRuleRequireEmailBox.IsChecked = rules.RequireEmail;
        await LoadInboxPending();
    }

    /// <summary>
    /// The checkbox and the link always come from the server's reply.
    /// </summary>
    private void ShowInbox(InboxData inbox) => (InboxEnabledBox.IsChecked, InboxUrlBox.Text) = (inbox.Enabled, inbox.Url);

    private async Task LoadInboxPending() => InboxPendingList.ItemsSource = await App.Api.ListInboxPendingAsync();

    private async void OnInboxToggle(object sender, RoutedEventArgs e) =>
        await Guard(async () => ShowInbox(await App.Api.SetInboxEnabledAsync(InboxEnabledBox.IsChecked == true)));

    private async void OnCopyInboxLink(object sender, RoutedEventArgs e) => await Act(() =>
    {
        if (InboxUrlBox.Text.Length == 0) return;
        System.Windows.Clipboard.SetText(InboxUrlBox.Text);
        StatusLine.Text = "Inbox link copied.";
    });

    private async void OnRegenerateInboxLink(object sender, RoutedEventArgs e) => await Guard(async () =>
    {
        if (Confirm("Make a new Inbox link? The old link stops working."))
            ShowInbox(await App.Api.RegenerateInboxLinkAsync());
    });

    private async void OnSaveInboxRules(object sender, RoutedEventArgs e) => await Guard(async () =>
    {
        // Limit accepts digits only, since NumberStyles.None refuses signs, spaces and separators,
        // so "-1" and "1,000" throw and so does a value too big for an int. An empty box stays
        // null, and a number of megabytes becomes bytes: 5 gives 5,242,880.
        var rules = new InboxRules
        {
            Ext = InboxRuleExtBox.Text.Trim() is { Length: > 0 } ext ? ext : null,
            MaxFileBytes = Limit(InboxRuleMaxFileMbBox, "Largest file (MB)") * (1L << 20),
            MaxFiles = Limit(InboxRuleMaxFilesBox, "Most files"),
            TtlHours = Limit(InboxRuleTtlHoursBox, "Hours to live"),
            RequireName = InboxRuleRequireNameBox.IsChecked == true,
            RequireEmail = InboxRuleRequireEmailBox.IsChecked == true,
        };
        await App.Api.SaveInboxRulesAsync(rules);
        // Guard cleared this status when the save began, so "Saved." only appears after a save
        // succeeds.
        InboxRulesStatus.Text = "Saved.";
    }, InboxRulesStatus);

    /// <summary>An empty box is no limit; anything but a whole number is refused.</summary>
    private static int? Limit(TextBox box, string what) => box.Text.Trim() is not { Length: > 0 } text ? null
        : int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out var n) ? n
        : throw new FormatException($"{what}: enter a whole number, or leave it empty for no limit.");

    private async void OnRefreshInboxPending(object sender, RoutedEventArgs e) => await Guard(LoadInboxPending);

    private async void OnAcceptInboxFile(object sender, RoutedEventArgs e) => await Guard(() => DecideInbox(true));

    private async void OnDeclineInboxFile(object sender, RoutedEventArgs e) => await Guard(() => DecideInbox(false));

    private async Task DecideInbox(bool accept)
    {
        // Throws for Guard to show when no pending file is selected.
        var file = Pick<FileData>(InboxPendingList, "a pending file");
        await App.Api.DecideInboxFileAsync(file.Uuid, accept);
        await LoadInboxPending();
        if (accept) await ShowAccount(); // the file now counts against storage
    }

    // Trash

    private async Task LoadTrashTab() => TrashList.ItemsSource = await App.Api.ListTrashAsync();

    private async void OnRefreshTrash(object sender, RoutedEventArgs e) => await Guard(LoadTrashTab);

    private async void OnRestoreFromTrash(object sender, RoutedEventArgs e) => await Guard(async () =>
    {
        // The selected trash file is restored and the list reloaded.
        await App.Api.RestoreFromTrashAsync(Pick<FileData>(TrashList, "a file").Uuid);
        await LoadTrashTab();
    });

    private async void OnForceDelete(object sender, RoutedEventArgs e) => await Guard(async () =>
    {
        var file = Pick<FileData>(TrashList, "a file");
        if (!Confirm($"Delete {file.Name} forever? This cannot be undone.")) return;
        await App.Api.DeleteForeverAsync(file.Uuid);
        await LoadTrashTab();
        // The account is refreshed after a permanent delete because storage is freed.
        await ShowAccount(); // storage freed
    });

    // Transfers

    private Task LoadTransfersTab()
    {
        ShowTransfers();
        return Task.CompletedTask;
    }

    // Worker thread, every progress tick: one repaint pending at most; the list only while its tab is open.
    private void OnQueueChanged()
    {
        // Only the first change posts a repaint; later ones return until that repaint starts.
        if (_transfersPending) return;
        _transfersPending = true;
        Ui(() =>
        {
            // The flag is cleared before repainting, so a change that arrives during the repaint
            // posts a fresh one.
            _transfersPending = false;
            ShowStatus();
            if (MainTabs.SelectedItem is TabItem { Header: "Transfers" }) ShowTransfers();
        });
    }

    private void ShowTransfers()
    {
        var items = App.Queue.Items;
        // The summary gives a count for every status, such as "2 queued · 1 running · 0 done · 0
        // failed".
        TransfersSummary.Text = string.Join(" · ", Statuses.Select(s => $"{items.Count(i => i.Status == s)} {s.ToLowerInvariant()}"));
        var status = TransferStatusFilter.SelectedIndex > 0 ? (string)TransferStatusFilter.SelectedItem : null;
        var kind = TransferKindFilter.SelectedIndex > 0 ? (string)TransferKindFilter.SelectedItem : null;
        // Kinds are compared by enum name, matching the names put into the filter by InitJobs.
        TransferList.ItemsSource = items.Where(i => (status is null || i.Status == status) && (kind is null || i.Kind.ToString() == kind)).ToList();
        PauseLabel.Text = App.Queue.Paused ? "Resume" : "Pause";
    }

    private void OnTransferFilterChanged(object sender, SelectionChangedEventArgs e) => ShowTransfers();

    private void OnPause(object sender, RoutedEventArgs e)
    {
        // Pausing flips the queue's flag and repaints so the button label changes at once.
        App.Queue.Paused = !App.Queue.Paused;
        ShowTransfers();
    }
}
