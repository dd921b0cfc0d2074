/*
 * Shows a file's version history in a list and lets the user restore or download the selected
 * version. The constructor starts Load without waiting, and Load maps each version into a Row for
 * binding. A successful restore sets Changed and reloads the list, so whoever opened the dialog
 * can read Changed afterwards.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using TorroLio.Api;

namespace TorroLio;

/// <summary>
/// Version history of a file: list earlier versions, restore one, download
/// one. Restoring adds a new version — nothing is ever deleted.
/// </summary>
public partial class VersionsDialog : Window
{
    private readonly FileData _file;
    public bool Changed { get; private set; }

    public VersionsDialog(FileData file)
    {
        InitializeComponent();
        _file = file;
        TitleText.Text = $"Versions of \"{file.Name}\"";
        // The returned task is discarded, so the window opens at once; Load catches its own
        // exceptions and shows them in a message box.
        _ = Load();
    }

    private async System.Threading.Tasks.Task Load()
    {
        try
        {
            var versions = await App.Api.ListVersionsAsync(_file.Uuid);
            VersionList.ItemsSource = versions.Select(v => new Row
            {
                VersionNumber = v.Version,
                Name = v.OriginalName ?? _file.Name,
                Size = FormatSize(v.SizeBytes),
                Saved = v.CreatedAt?.ToLocalTime().ToString("g") ?? "",
                Version = v,
            }).ToList();
            if (versions.Count == 0) TitleText.Text += " — no earlier versions yet";
        }
        catch (Exception ex) { MessageBox.Show(ex.Message, "Upload.am"); }
    }

    /// <summary>A version row adapted for display (binding paths can't take a
    /// VersionData literal / project a nullable directly).</summary>
    private sealed class Row
    {
        public int VersionNumber { get; set; }
        public string Name { get; set; } = "";
        public string Size { get; set; } = "";
        public string Saved { get; set; } = "";
        public VersionData Version { get; set; } = new();
    }

    internal static string FormatSize(long bytes)
    {
        double v = bytes;
        string[] u = ["B", "KB", "MB", "GB", "TB"];
        int i = 0;
        // Divides by 1024 until the value is below 1024 or TB is reached, e.g. 1536 bytes gives
        // 1.5 and "1.5 KB".
        while (v >= 1024 && i < u.Length - 1) { v /= 1024; i++; }
        return $"{v:0.#} {u[i]}";
    }

    private async void OnRestoreVersion(object sender, RoutedEventArgs e)
    {
        // With nothing selected, the handler does nothing.
        if (VersionList.SelectedItem is not Row row) return;
        if (MessageBox.Show($"Make version {row.VersionNumber} the current file? " +
                "The current content becomes a new version — nothing is deleted.",
                "Upload.am", MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
        try
        {
            await App.Api.RestoreVersionAsync(_file.Uuid, row.Version.Uuid);
            Changed = true;
            // Reloading after the restore makes the list show the version the server added.
            await Load();
            MessageBox.Show("Restored.", "Upload.am");
        }
        catch (Exception ex) { MessageBox.Show(ex.Message); }
    }

    private async void OnDownloadVersion(object sender, RoutedEventArgs e)
    {
        if (VersionList.SelectedItem is not Row row) return;
        try
        {
            var url = await App.Api.GetVersionDownloadUrlAsync(_file.Uuid, row.Version.Uuid);
            // UseShellExecute is needed so the URL opens in the system's default handler rather
            // than being run as a program.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Exception ex) { MessageBox.Show(ex.Message); }
    }

    private void OnClose(object sender, RoutedEventArgs e) => Close();
}
