using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using WinForms = System.Windows.Forms;

namespace TorroLio;

// The constructor, tab loading and the small helpers every tab shares.
public partial class MainWindow
{
    /// <summary>
    /// The tab loaders run only on a tab change, so the tab shown first is not loaded here.
    /// </summary>
    public MainWindow()
    {
        InitializeComponent();
        Title = "Upload.am";
        Width = 1100;
        Height = 720;
        InitShell();
        InitFiles();
        InitJobs();
    }

    /// <summary>
    /// The header must match exactly; First throws when no tab has it.
    /// </summary>
    public void GoToTab(string header) =>
        MainTabs.SelectedItem = MainTabs.Items.Cast<TabItem>().First(t => (string)t.Header == header);

    private async void OnMainTabChanged(object sender, SelectionChangedEventArgs e)
    {
        // Lists and combo boxes inside the tabs bubble their SelectionChanged up to here too.
        if (e.Source != MainTabs || MainTabs.SelectedItem is not TabItem tab) return;
        // Tabs without a loader, and unknown headers, load nothing.
        await Guard(() => (string)tab.Header switch
        {
            "Files" => LoadFilesTab(),
            "Media" => LoadMediaTab(),
            "Backup" => LoadBackupTab(),
            "Sync" => LoadSyncTab(),
            "Vault" => LoadVaultTab(),
            "Inbox" => LoadInboxTab(),
            "Trash" => LoadTrashTab(),
            "Transfers" => LoadTransfersTab(),
            "Account" => LoadAccountTab(),
            "Settings" => LoadSettingsTab(),
            _ => Task.CompletedTask,
        });
    }

    /// <summary>Runs a handler's work; a failure is shown (in <paramref name="status"/> when given), never swallowed.</summary>
    private async Task Guard(Func<Task> work, TextBlock? status = null)
    {
        try
        {
            // Cleared first, so an earlier error does not stay up after a success.
            if (status is not null) status.Text = "";
            await work();
        }
        catch (Exception ex)
        {
            if (status is not null) status.Text = ex.Message;
            else MessageBox.Show(this, ex.Message, "Upload.am");
        }
    }

    /// <summary>The one prompt: a line of text (hidden when secret); null when cancelled or left empty.</summary>
    private string? Ask(string prompt, string value = "", bool secret = false)
    {
        var text = new TextBox { Text = value };
        var password = new PasswordBox();
        var ok = new Button { Content = "OK", IsDefault = true, MinWidth = 70 };
        var dialog = new Window
        {
            Title = "Upload.am", Owner = this, Width = 360, SizeToContent = SizeToContent.Height,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Content = Column(new TextBlock { Text = prompt, TextWrapping = TextWrapping.Wrap }, secret ? password : text, ok),
        };
        ok.Click += (_, _) => dialog.DialogResult = true;
        // Closing the window by its frame leaves DialogResult unset, which counts as cancel.
        if (dialog.ShowDialog() != true) return null;
        // A typed line is trimmed, so only spaces counts as empty. A secret is taken exactly as
        // typed.
        var answer = secret ? password.Password : text.Text.Trim();
        return answer.Length > 0 ? answer : null;
    }

    private bool Confirm(string question) =>
        MessageBox.Show(this, question, "Upload.am", MessageBoxButton.YesNo) == MessageBoxResult.Yes;

    /// <summary>Opens a web page in the browser, or a local file in its program.</summary>
    private static void Open(string urlOrPath) => Process.Start(new ProcessStartInfo(urlOrPath) { UseShellExecute = true });

    private static string? PickFolder()
    {
        // The WinForms dialog holds native resources, hence the using.
        using var dialog = new WinForms.FolderBrowserDialog();
        return dialog.ShowDialog() == WinForms.DialogResult.OK ? dialog.SelectedPath : null;
    }

    /// <summary>Runs on the UI thread; background work (queue, engines) reports through this.</summary>
    private void Ui(Action action) => Dispatcher.BeginInvoke(action);
}
