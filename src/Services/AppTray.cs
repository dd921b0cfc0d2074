using System;
using System.IO;
using System.Windows;
using System.Drawing;

namespace TorroLio.Services;

/// Minimal, self-contained tray icon (no NuGet dependency — uses built-in System.Windows.Forms).
public sealed class AppTray : IDisposable
{
    readonly System.Windows.Forms.NotifyIcon _icon;

    public AppTray()
    {
        _icon = new System.Windows.Forms.NotifyIcon
        {
            Text = "Upload.am",
            Visible = true,
            Icon = LoadAppIcon(),
        };

        var menu = new System.Windows.Forms.ContextMenuStrip();
        menu.Items.Add("Open", null, (_, _) => App.ShowMain());
        // Async lambda handlers return immediately, so the menu closes while the run continues in
        // the background.
        menu.Items.Add("Backup now", null, async (_, _) => await App.RunAllBackupsAsync());
        menu.Items.Add("Sync now", null, async (_, _) => await App.RunAllSyncsAsync());
        menu.Items.Add("Upload files...", null, (_, _) => App.ShowMainAndGoTo("Upload"));
        menu.Items.Add("Show queue", null, (_, _) => App.ShowMainAndGoTo("Transfers"));
        menu.Items.Add(new System.Windows.Forms.ToolStripSeparator());
        menu.Items.Add("Pause transfers", null, (_, _) =>
        { /* Transfers screen owns the pause toggle; tray item just opens it */ App.ShowMainAndGoTo("Transfers"); });
        menu.Items.Add(new System.Windows.Forms.ToolStripSeparator());
        menu.Items.Add("Quit", null, (_, _) => App.Quit());

        _icon.ContextMenuStrip = menu;
        // NotifyIcon shows its ContextMenuStrip only on a right click — a left click did
        // nothing, which felt like the app hung. Left click now opens the window (the usual
        // tray-app convention); right click keeps the menu.
        _icon.MouseClick += (_, e) => { if (e.Button == System.Windows.Forms.MouseButtons.Left) App.ShowMain(); };
        // A double click also raises MouseClick for the left button, so ShowMain runs more than
        // once and must tolerate repeated calls.
        _icon.DoubleClick += (_, _) => App.ShowMain();
    }

    /// <summary>
    /// Uses the running executable's own icon and falls back to the generic application icon if the
    /// path is unknown or extraction fails.
    /// </summary>
    static System.Drawing.Icon LoadAppIcon()
    {
        try
        {
            var exe = Environment.ProcessPath;
            if (!string.IsNullOrEmpty(exe) && File.Exists(exe)
                && System.Drawing.Icon.ExtractAssociatedIcon(exe) is { } ico) return ico;
        }
        catch { }
        return SystemIcons.Application;
    }

    public void Tip(string title, string text)
    {
        // A failed notification is swallowed, since a balloon is never worth an exception.
        try { _icon.ShowBalloonTip(2500, title, text, System.Windows.Forms.ToolTipIcon.Info); }
        catch { }
    }

    /// <summary>
    /// Hiding before disposing keeps a stale icon from lingering in the tray.
    /// </summary>
    public void Dispose() { _icon.Visible = false; _icon.Dispose(); }
}
