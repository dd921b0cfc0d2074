/*
 * Runs the cloud explorer, the Upload and Remote upload tabs, and the Media tab. A stack of opened
 * folders marks the current folder, and each load fetches that folder's subfolders, files and
 * recent files into a list that is filtered locally, so search and filter changes need no server
 * call. Uploads become TransferItems on App.Queue; their completion callbacks come back through
 * Ui, then reload the folder or, on the Upload tab, build one share link once every file has
 * reported. Actions on selected rows call App.Api and then reload, and Guard turns thrown errors
 * into messages.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;
using TorroLio.Api;
using TorroLio.Services;

namespace TorroLio;

// Files (the cloud explorer), Upload, Remote upload and Media tabs.
public partial class MainWindow
{
    // One explorer row: a folder or a file.
    private sealed record Entry(FolderData? Folder, FileData? File)
    {
        /// <summary>
        /// Every Entry built in LoadFilesTab has exactly one of Folder and File set, so the File!
        /// fallbacks here only run for file rows.
        /// </summary>
        public string Name => Folder?.Name ?? File!.Name;
        public string Uuid => Folder?.Uuid ?? File!.Uuid;
        public bool IsFolder => Folder is not null;
        /// <summary>
        /// This is the text the explorer list shows: folders end in a slash, and files show their
        /// name followed by the size from FormatSize.
        /// </summary>
        public override string ToString() => IsFolder ? Name + "/" : $"{Name} — {VersionsDialog.FormatSize(File!.SizeBytes)}";
    }

    /// <summary>
    /// The top of the stack is the open folder. LoadFilesTab reverses it to print the path from the
    /// root, so pushing A and then B shows "/A/B".
    /// </summary>
    private readonly Stack<FolderData> _path = new(); // empty = the root
    /// <summary>
    /// Holds the unfiltered listing of the current folder. ApplyFilter only narrows this list, so
    /// typing or changing a filter never reloads from the server.
    /// </summary>
    private List<Entry> _loaded = new();
    /// <summary>
    /// Holds what Move picked, across any navigation, until a Paste finishes without error.
    /// </summary>
    private List<Entry> _marked = new(); // by Move, for Paste
    private bool _filesGrid;
    /// <summary>
    /// Holds the last fetched media list in server order; ShowMedia sorts a copy of it for display.
    /// </summary>
    private List<FileData> _media = new();
    private bool _mediaLoaded; // no server call before the Media tab first opens

    /// <summary>
    /// Null at the root. It is passed as the parent folder for listing, new folders, moves, uploads
    /// and remote uploads.
    /// </summary>
    private string? CurrentUuid => _path.TryPeek(out var f) ? f.Uuid : null;
    /// <summary>
    /// Video wins over audio, and anything else, including no button checked, counts as images.
    /// </summary>
    private string MediaKind => MediaCatVideoBtn.IsChecked == true ? "video" : MediaCatAudioBtn.IsChecked == true ? "audio" : "image";

    private void InitFiles()
    {
        PasteButton.Visibility = Visibility.Collapsed;
        SearchHint.Text = "Search";
        DropHint.Text = "Drop files or folders here to upload";
        MediaEmptyLabel.Text = "Nothing here yet";
        ViewToggleButton.Content = "View: list";
        RecentFilesList.DisplayMemberPath = "Name";
        MediaList.DisplayMemberPath = "Name";
        // FillCombo selects index 0, and that can raise the filter handler before any listing is
        // loaded, which is harmless because ApplyFilter only filters _loaded.
        FillCombo(FilterType, "All", "Images", "Video", "Audio", "Documents");
        FillCombo(FilterSize, "Any", "< 1 MB", "1–100 MB", "> 100 MB");
        FillCombo(FilterDate, "Any time", "Today", "Last 7 days", "Last 30 days");
        FillCombo(MediaSortBox, "Newest", "Oldest", "Name", "Size");
        // If this check raises the category handler, _mediaLoaded is still false, so nothing is
        // fetched yet.
        MediaCatPhotosBtn.IsChecked = true;
    }

    /// <summary>
    /// The tuple assigns left to right, so ItemsSource is set before index 0 is selected from it.
    /// </summary>
    private static void FillCombo(ComboBox box, params string[] items) => (box.ItemsSource, box.SelectedIndex) = (items, 0);

    private async Task LoadFilesTab()
    {
        // The folder is captured before the three awaits so the result can be dropped if the user
        // opens another folder while they run.
        var uuid = CurrentUuid;
        var folders = await App.Api.ListFoldersAsync(uuid);
        var files = await App.Api.ListFilesAsync(uuid);
        var recent = await App.Api.ListRecentFilesAsync();
        if (uuid != CurrentUuid) return; // navigated away meanwhile
        // Folders come first, then files, each in the order the server returned them.
        _loaded = [.. folders.Select(f => new Entry(f, null)), .. files.Select(f => new Entry(null, f))];
        PathLabel.Text = "/" + string.Join("/", _path.Reverse().Select(f => f.Name));
        RecentFilesList.ItemsSource = recent;
        RecentFilesPanel.Visibility = VisibleIf(recent.Count > 0);
        ApplyFilter();
    }

    // Folders stay whatever the filters, for navigation.
    private void ApplyFilter()
    {
        var query = SearchBox.Text.Trim();
        SearchHint.Visibility = VisibleIf(query.Length == 0);
        // An empty query matches every name, because Contains with an empty string is true. The
        // name search applies to folders too; only the type, size and date filters skip them.
        ItemList.ItemsSource = _loaded.Where(e => e.Name.Contains(query, StringComparison.OrdinalIgnoreCase) && (e.File is null || Matches(e.File))).ToList();
    }

    private bool Matches(FileData f)
    {
        // 1 << 20 is 1,048,576 bytes.
        const long MB = 1 << 20;
        var mime = f.MimeType;
        // The indices follow the item order given to FillCombo. Documents match text types or any
        // MIME type containing one of the words, so "application/pdf" counts.
        var type = FilterType.SelectedIndex switch
        {
            1 => mime.StartsWith("image/"), 2 => mime.StartsWith("video/"), 3 => mime.StartsWith("audio/"),
            4 => mime.StartsWith("text/") || new[] { "pdf", "document", "word", "excel", "powerpoint" }.Any(mime.Contains),
            _ => true,
        };
        // The bounds are inclusive in the middle band: a file of exactly 1 MB or exactly 100 MB
        // counts as "1–100 MB", and "> 100 MB" needs at least one byte more.
        var size = FilterSize.SelectedIndex switch
        {
            1 => f.SizeBytes < MB, 2 => f.SizeBytes is >= MB and <= 100 * MB, 3 => f.SizeBytes > 100 * MB, _ => true,
        };
        // The age is in fractional days, so a file 6.9 days old passes "Last 7 days". "Today"
        // compares calendar dates, so a file from 23:59 yesterday fails it.
        var age = (DateTime.Now - f.CreatedAt.ToLocalTime()).TotalDays;
        var date = FilterDate.SelectedIndex switch
        {
            1 => f.CreatedAt.ToLocalTime().Date == DateTime.Today, 2 => age <= 7, 3 => age <= 30, _ => true,
        };
        return type && size && date;
    }

    private List<Entry> Selected => ItemList.SelectedItems.Cast<Entry>().ToList();

    // Says so when no file is selected.
    private async Task WithFiles(Func<List<FileData>, Task> work)
    {
        // Folder rows in the selection are dropped, so a mixed selection acts on its files only.
        var files = Selected.Where(e => e.File is not null).Select(e => e.File!).ToList();
        if (files.Count == 0) MessageBox.Show(this, "Select a file first.", "Upload.am");
        else await Guard(() => work(files));
    }

    /// <summary>
    /// A null entry, meaning nothing is selected, completes with no effect.
    /// </summary>
    private Task OpenEntry(Entry? entry)
    {
        if (entry?.Folder is { } folder)
        {
            _path.Push(folder);
            return LoadFilesTab();
        }
        return entry?.File is { } file ? OpenCloudFile(file) : Task.CompletedTask;
    }

    private async Task OpenCloudFile(FileData file)
    {
        // Each file gets its own temp folder named by its uuid, so two cloud files with the same
        // name do not overwrite each other. GetFileName strips any directory parts from the cloud
        // name.
        var dir = Path.Combine(Path.GetTempPath(), "Upload.am", file.Uuid);
        Directory.CreateDirectory(dir);
        var path = Path.Combine(dir, Path.GetFileName(file.Name));
        StatusLine.Text = $"Downloading {file.Name}...";
        await App.Api.DownloadFileAsync(file.Uuid, path);
        StatusLine.Text = "";
        // The file is opened only after the download has finished; if the download throws, Guard
        // reports it and Open is not reached.
        Open(path);
    }

    /// <summary>
    /// A double-click goes through the same path as the Open menu item.
    /// </summary>
    private void OnOpenItem(object sender, MouseButtonEventArgs e) => OnOpenFileMenu(sender, e);

    private async void OnOpenFileMenu(object sender, RoutedEventArgs e) => await Guard(() => OpenEntry(ItemList.SelectedItem as Entry));

    private async void OnUp(object sender, RoutedEventArgs e)
    {
        // TryPop fails at the root, so Up does nothing there.
        if (_path.TryPop(out _)) await Guard(LoadFilesTab);
    }

    private async void OnRefreshFiles(object sender, RoutedEventArgs e) => await Guard(LoadFilesTab);

    private async void OnNewFolder(object sender, RoutedEventArgs e) => await Guard(async () =>
    {
        if (Ask("New folder name") is not { } name) return;
        await App.Api.EnsurePathAsync(name, CurrentUuid);
        await LoadFilesTab();
    });

    // done gets the result, or null when the upload failed.
    private static void QueueUpload(string path, string? folderUuid, Action<TransferItem, UploadResult?> done)
    {
        // A null folder uuid sends the file to the cloud root, as UploadAndLink relies on.
        var item = new TransferItem { Title = Path.GetFileName(path), Kind = JobKind.Upload, LocalPath = path, RemoteFolderUuid = folderUuid };
        // The callback captures item so that done also receives the finished TransferItem, which
        // carries its title and error.
        item.OnFinished = (ok, r) => done(item, ok ? r : null);
        App.Queue.Enqueue(item);
    }

    private async Task UploadIntoOpenFolder(IEnumerable<string> paths)
    {
        // The target is captured so every file goes to the folder that was open when the upload
        // started, even if the user navigates away.
        var target = CurrentUuid;
        // Each finished file posts its own reload to the UI thread, and only while the target
        // folder is still the one shown.
        Action<TransferItem, UploadResult?> reload = (_, _) => Ui(() => { if (CurrentUuid == target) _ = Guard(LoadFilesTab); });
        foreach (var path in paths)
        {
            if (!Directory.Exists(path)) { QueueUpload(path, target, reload); continue; }
            // Relative paths are taken from the parent so the dropped folder's own name is kept:
            // dropping C:\x\Pics creates "Pics" and "Pics/2023", not "2023".
            var parent = Path.GetDirectoryName(path) ?? path;
            var cloud = new Dictionary<string, string>();
            // Prepend adds the dropped folder itself. Every local directory is mapped to its cloud
            // folder uuid before any file is queued, and backslashes become the slashes the cloud
            // paths use.
            foreach (var dir in Directory.EnumerateDirectories(path, "*", SearchOption.AllDirectories).Prepend(path))
                cloud[dir] = (await App.Api.EnsurePathAsync(Path.GetRelativePath(parent, dir).Replace('\\', '/'), target)).Uuid;
            // Every file's directory was enumerated above, so the dictionary lookup finds it.
            foreach (var file in Directory.EnumerateFiles(path, "*", SearchOption.AllDirectories))
                QueueUpload(file, cloud[Path.GetDirectoryName(file)!], reload);
        }
        await LoadFilesTab(); // shows the new folders right away
    }

    private string[] PickFiles()
    {
        var dialog = new OpenFileDialog { Multiselect = true };
        // A cancelled dialog gives an empty array, so the callers skip it.
        return dialog.ShowDialog(this) == true ? dialog.FileNames : [];
    }

    /// <summary>
    /// A drag carrying no files yields an empty array rather than null.
    /// </summary>
    private static string[] Dropped(DragEventArgs e) => e.Data.GetData(DataFormats.FileDrop) as string[] ?? [];

    private async void OnUploadFiles(object sender, RoutedEventArgs e)
    {
        if (PickFiles() is { Length: > 0 } paths) await Guard(() => UploadIntoOpenFolder(paths));
    }

    private async void OnFilesDrop(object sender, DragEventArgs e)
    {
        // The overlay is hidden before the upload awaits, so it does not stay up during folder
        // creation.
        DropZoneOverlay.Visibility = Visibility.Collapsed;
        if (Dropped(e) is { Length: > 0 } paths) await Guard(() => UploadIntoOpenFolder(paths));
    }

    private void OnFilesDragOver(object sender, DragEventArgs e) => DragFeedback(e, DropZoneOverlay);
    private void OnFilesDragEnter(object sender, DragEventArgs e) => DragFeedback(e, DropZoneOverlay);
    private void OnFilesDragLeave(object sender, DragEventArgs e) => DropZoneOverlay.Visibility = Visibility.Collapsed;

    private static void DragFeedback(DragEventArgs e, UIElement overlay)
    {
        // Only file drops are accepted, with the Copy effect; anything else shows the no-drop
        // cursor and hides the overlay.
        var files = e.Data.GetDataPresent(DataFormats.FileDrop);
        e.Effects = files ? DragDropEffects.Copy : DragDropEffects.None;
        overlay.Visibility = VisibleIf(files);
    }

    private async void OnDownload(object sender, RoutedEventArgs e) => await WithFiles(files =>
    {
        // A cancelled folder picker queues nothing. Each download is saved under its cloud name,
        // stripped to a file name, in the chosen folder.
        if (PickFolder() is { } dir)
            foreach (var f in files)
                App.Queue.Enqueue(new TransferItem { Title = f.Name, Kind = JobKind.Download, RemoteFileUuid = f.Uuid, LocalPath = Path.Combine(dir, Path.GetFileName(f.Name)) });
        return Task.CompletedTask;
    });

    private async Task ShareLink(ShareOptions options)
    {
        var share = await App.Api.CreateShareAsync(options);
        // The link goes to the clipboard before the box is shown, so it is copied even if the box
        // is simply closed.
        Clipboard.SetText(share.Url);
        MessageBox.Show(this, $"{share.Url}\n\n(copied)", "Upload.am");
    }

    /// <summary>
    /// WithFiles guarantees at least one file; only the first selected file gets the link.
    /// </summary>
    private async void OnShare(object sender, RoutedEventArgs e) =>
        await WithFiles(f => ShareLink(new ShareOptions { FileUuids = { f[0].Uuid }, Title = f[0].Name }));

    /// <summary>
    /// One link covers every selected file, with a title such as "3 files".
    /// </summary>
    private async void OnBatchLink(object sender, RoutedEventArgs e) =>
        await WithFiles(f => ShareLink(new ShareOptions { FileUuids = f.Select(x => x.Uuid).ToList(), Title = $"{f.Count} files" }));

    private async void OnAddToShare(object sender, RoutedEventArgs e) => await WithFiles(async files =>
    {
        // Revoked links are left out, so the 1-based numbers shown match the positions in this
        // filtered list.
        var shares = (await App.Api.ListSharesAsync()).Where(s => !s.Revoked).ToList();
        if (shares.Count == 0) throw new InvalidOperationException("No share links yet.");
        var list = string.Join("\n", shares.Select((s, i) => $"{i + 1}. {s.Title} {s.Url}"));
        if (Ask($"Add to share link number:\n{list}") is not { } answer) return;
        // With three links, the answer "2" picks shares[1]. "0", "4" or "x" throws, and Guard
        // shows the message.
        if (!int.TryParse(answer, out var n) || n < 1 || n > shares.Count) throw new InvalidOperationException($"No share link number {answer}.");
        var share = await App.Api.AddToShareAsync(shares[n - 1].Uuid, files.Select(f => f.Uuid).ToList());
        MessageBox.Show(this, $"Added {files.Count} file(s) to {share.Url}", "Upload.am");
    });

    /// <summary>
    /// A cancelled or empty password throws instead of creating an unprotected link.
    /// </summary>
    private async void OnProtectFile(object sender, RoutedEventArgs e) => await WithFiles(f =>
        Ask($"Password for the link to {f[0].Name}", secret: true) is { } password
            ? ShareLink(new ShareOptions { FileUuids = { f[0].Uuid }, Title = f[0].Name, Password = password })
            : throw new InvalidOperationException("A password is needed."));

    private async void OnRename(object sender, RoutedEventArgs e) => await Guard(async () =>
    {
        // The prompt is prefilled with the current name; a cancel or an empty answer renames
        // nothing.
        if (ItemList.SelectedItem is not Entry entry || Ask("New name", entry.Name) is not { } name) return;
        await App.Api.RenameAsync(entry.IsFolder, entry.Uuid, name);
        await LoadFilesTab();
    });

    private void OnMove(object sender, RoutedEventArgs e)
    {
        // A new Move replaces any earlier marks. An empty selection hides Paste again.
        _marked = Selected;
        PasteButton.Visibility = VisibleIf(_marked.Count > 0);
        StatusLine.Text = $"{_marked.Count} marked: open the target folder, then Paste";
    }

    private async void OnPasteHere(object sender, RoutedEventArgs e) => await Guard(async () =>
    {
        // A failure keeps them marked; moving again into the same folder is harmless.
        foreach (var entry in _marked) await App.Api.MoveAsync(entry.IsFolder, entry.Uuid, CurrentUuid);
        _marked.Clear();
        PasteButton.Visibility = Visibility.Collapsed;
        StatusLine.Text = "";
        await LoadFilesTab();
    });

    private async void OnVersions(object sender, RoutedEventArgs e) => await WithFiles(async f =>
    {
        // The dialog is modal, and the folder is reloaded only if it reports a change.
        var dialog = new VersionsDialog(f[0]) { Owner = this };
        dialog.ShowDialog();
        if (dialog.Changed) await LoadFilesTab();
    });

    private async void OnDelete(object sender, RoutedEventArgs e) => await Guard(async () =>
    {
        var entries = Selected;
        // Nothing is deleted until the count is confirmed.
        if (entries.Count == 0 || !Confirm($"Move {entries.Count} item(s) to the trash?")) return;
        foreach (var entry in entries) await App.Api.DeleteAsync(entry.IsFolder, entry.Uuid);
        await LoadFilesTab();
    });

    /// <summary>
    /// The download address is opened in the browser instead of being saved locally.
    /// </summary>
    private async void OnPreviewFile(object sender, RoutedEventArgs e) =>
        await WithFiles(async f => Open(await App.Api.GetDownloadUrlAsync(f[0].Uuid)));

    private void OnItemContextMenuOpening(object sender, ContextMenuEventArgs e)
    {
        var entries = Selected;
        // File-only actions need a selection made up only of files; all the other items need any
        // selection. A folder plus a file therefore disables Share but leaves the others enabled.
        var onlyFiles = entries.Count > 0 && entries.All(x => x.File is not null);
        foreach (var item in ItemList.ContextMenu.Items.OfType<MenuItem>())
            item.IsEnabled = item.Header is "Preview" or "Share" or "Batch link" or "Add to share" or "Protect" or "Versions" or "Download" ? onlyFiles : entries.Count > 0;
    }

    private void OnSearchChanged(object sender, TextChangedEventArgs e) => ApplyFilter();

    // Also fires while InitFiles fills the boxes: only re-filters what is loaded.
    private void OnFilterChanged(object sender, SelectionChangedEventArgs e) => ApplyFilter();

    private void OnToggleView(object sender, RoutedEventArgs e)
    {
        _filesGrid = !_filesGrid;
        SetGrid(ItemList, _filesGrid);
        ViewToggleButton.Content = _filesGrid ? "View: grid" : "View: list";
    }

    private static void SetGrid(ListView list, bool grid)
    {
        // A WrapPanel gives the grid; a VirtualizingStackPanel keeps long lists cheap in list
        // view.
        list.ItemsPanel = new ItemsPanelTemplate(new FrameworkElementFactory(grid ? typeof(WrapPanel) : typeof(VirtualizingStackPanel)));
        // so the WrapPanel wraps at the list's width
        ScrollViewer.SetHorizontalScrollBarVisibility(list, grid ? ScrollBarVisibility.Disabled : ScrollBarVisibility.Auto);
    }

    /// <summary>
    /// A cancelled picker passes an empty array, and UploadAndLink then queues nothing and changes
    /// no text.
    /// </summary>
    private async void OnUploadTabBrowse(object sender, RoutedEventArgs e) => await Guard(() => UploadAndLink(PickFiles()), UploadTabHint);

    private async void OnUploadTabDrop(object sender, DragEventArgs e)
    {
        UploadDropZoneOverlay.Visibility = Visibility.Collapsed;
        await Guard(() => UploadAndLink(Dropped(e)), UploadTabHint);
    }

    private void OnUploadTabDragOver(object sender, DragEventArgs e) => DragFeedback(e, UploadDropZoneOverlay);
    private void OnUploadTabDragEnter(object sender, DragEventArgs e) => DragFeedback(e, UploadDropZoneOverlay);
    private void OnUploadTabDragLeave(object sender, DragEventArgs e) => UploadDropZoneOverlay.Visibility = Visibility.Collapsed;

    // Into the root; then one link for those that made it.
    private Task UploadAndLink(string[] paths)
    {
        // Dropped folders are flattened into their files, all of which go to the cloud root
        // without their folder structure.
        var files = paths.SelectMany(p => Directory.Exists(p) ? Directory.EnumerateFiles(p, "*", SearchOption.AllDirectories) : [p]).ToList();
        var options = new UploadOptions { CreateGroupLink = files.Count > 1 };
        // These lists are only touched inside Ui callbacks, on the UI thread.
        List<string> uuids = [], failed = [];
        if (files.Count > 0) UploadTabHint.Text = $"Uploading {files.Count} file(s)...";
        foreach (var file in files)
            QueueUpload(file, null, (item, r) => Ui(async () =>
            {
                if (r is null) failed.Add($"{item.Title}: {item.Error}");
                else uuids.Add(r.FileUuid);
                // The link is made once, when the last file reports. For example, three files with
                // two done and one failed make a sum of 3, and the link covers the two. With zero
                // files no callback runs, so no link is made.
                if (uuids.Count + failed.Count == files.Count) await Guard(Link, UploadTabHint);
            }));
        return Task.CompletedTask;

        async Task Link()
        {
            var failures = string.Concat(failed.Select(f => "\nFailed: " + f));
            // If nothing uploaded, only the failures are shown and no share is created.
            if (uuids.Count == 0) { UploadTabHint.Text = "Upload failed." + failures; return; }
            // A single file is named after its own file; more than one gives a count such as "2
            // files".
            var title = options.CreateGroupLink ? $"{uuids.Count} files" : Path.GetFileName(files[0]);
            var share = await App.Api.CreateShareAsync(new ShareOptions { FileUuids = uuids, Title = title });
            Clipboard.SetText(share.Url);
            UploadTabHint.Text = $"{(options.CreateGroupLink ? "Group link" : "Link")} (copied): {share.Url}{failures}";
        }
    }

    private async void OnRemoteUploadFetch(object sender, RoutedEventArgs e) => await Guard(RemoteUpload, RemoteUploadStatus);

    private async void OnRemoteUploadUrlKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter) await Guard(RemoteUpload, RemoteUploadStatus);
    }

    private async Task RemoteUpload()
    {
        var url = RemoteUploadUrlBox.Text.Trim();
        // Only absolute http or https addresses are accepted; others get a hint rather than an
        // exception.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || uri.Scheme is not ("http" or "https"))
        { RemoteUploadStatus.Text = "Enter a full http:// or https:// address."; return; }
        RemoteUploadStatus.Text = "Fetching...";
        // The fetched file is saved into the open explorer folder, or the root.
        var file = await App.Api.RemoteUploadAsync(url, CurrentUuid);
        RemoteUploadStatus.Text = $"Saved {file.Name} ({VersionsDialog.FormatSize(file.SizeBytes)})";
    }

    private async Task LoadMediaTab()
    {
        // The flag is set before the await, so category changes made from now on trigger a fetch.
        _mediaLoaded = true;
        var kind = MediaKind;
        var files = await App.Api.ListMediaAsync(kind);
        if (kind != MediaKind) return; // category changed meanwhile
        _media = files;
        ShowMedia();
    }

    private void ShowMedia()
    {
        // The indices follow MediaSortBox: 0 newest first, 1 oldest first, 2 name ignoring case, 3
        // largest first.
        var shown = (MediaSortBox.SelectedIndex switch
        {
            1 => _media.OrderBy(f => f.CreatedAt), 2 => _media.OrderBy(f => f.Name, StringComparer.OrdinalIgnoreCase),
            3 => _media.OrderByDescending(f => f.SizeBytes), _ => _media.OrderByDescending(f => f.CreatedAt),
        }).ToList();
        MediaList.ItemsSource = shown;
        MediaEmptyLabel.Visibility = VisibleIf(shown.Count == 0);
    }

    private async void OnMediaCategoryChanged(object sender, RoutedEventArgs e)
    {
        if (_mediaLoaded) await Guard(LoadMediaTab);
    }

    private void OnMediaFilterChanged(object sender, SelectionChangedEventArgs e) => ShowMedia();
    private void OnMediaGridView(object sender, RoutedEventArgs e) => SetGrid(MediaList, true);
    private void OnMediaListView(object sender, RoutedEventArgs e) => SetGrid(MediaList, false);
    private async void OnRefreshMedia(object sender, RoutedEventArgs e) => await Guard(LoadMediaTab);

    private async void OnOpenMediaItem(object sender, MouseButtonEventArgs e)
    {
        // ItemsSource is the sorted list from ShowMedia, so the index passed to PlayAudio matches
        // the order on screen.
        if (MediaList.SelectedItem is not FileData file || MediaList.ItemsSource is not List<FileData> shown) return;
        // Audio goes to PlayAudio with the shown list and its position; any other type is
        // downloaded and opened like an explorer file.
        if (file.MimeType.StartsWith("audio/")) PlayAudio(shown, shown.IndexOf(file));
        else await Guard(() => OpenCloudFile(file));
    }
}
