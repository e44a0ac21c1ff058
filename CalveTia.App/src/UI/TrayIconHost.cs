using System.Runtime.Versioning;
using System.Windows;
using Forms = System.Windows.Forms;
using Strings = CalveTia.App.Resources.Strings;

namespace CalveTia.App.UI;

/// <summary>The notification-area icon that brings the main window back after it was hidden.</summary>
[SupportedOSPlatform("windows")]
public sealed class TrayIconHost : IDisposable
{
    private readonly Forms.NotifyIcon _icon;

    public TrayIconHost(Window window, string iconPath, Action exit)
    {
        var menu = new Forms.ContextMenuStrip();
        menu.Items.Add(Strings.Tray_Show, null, (_, _) => ShowWindow(window));
        menu.Items.Add(Strings.Tray_Exit, null, (_, _) => exit());
        _icon = new Forms.NotifyIcon
        {
            // Relative to the exe, not the working directory (autostart runs from elsewhere).
            Icon = new System.Drawing.Icon(System.IO.Path.Combine(AppContext.BaseDirectory, iconPath)),
            Text = window.Title,
            ContextMenuStrip = menu,
            Visible = true
        };
        _icon.DoubleClick += (_, _) => ShowWindow(window);
    }

    private static void ShowWindow(Window window)
    {
        window.Show();
        if (window.WindowState == WindowState.Minimized)
            window.WindowState = WindowState.Normal;
        window.Activate();
    }

    public void Dispose() => _icon.Dispose();
}
