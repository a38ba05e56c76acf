namespace IxdeTro.App;

/// <summary>The icon in the notification area: open, add a download, exit, and notices.</summary>
public sealed class TrayIcon : IDisposable
{
    private readonly System.Windows.Forms.NotifyIcon _icon;
    private bool _disposed;

    public TrayIcon(Action show, Action add, Action exit)
    {
        var menu = new System.Windows.Forms.ContextMenuStrip();
        menu.Items.Add("Open IxdeTro", null, (_, _) => show());
        menu.Items.Add("Add download…", null, (_, _) => add());
        menu.Items.Add("Exit", null, (_, _) => exit());
        _icon = new System.Windows.Forms.NotifyIcon
        {
            Icon = PlaceholderIcon(), Text = "IxdeTro", ContextMenuStrip = menu, Visible = true
        };
        _icon.DoubleClick += (_, _) => show();
    }

    public void Notify(string title, string text)
    {
        if (!_disposed) _icon.ShowBalloonTip(5000, title, text, System.Windows.Forms.ToolTipIcon.Info);
    }

    /// <summary>App exit calls this twice (ExitApp, then OnExit); the second call does nothing.</summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        // Hidden first, so the icon leaves the tray at once instead of on the next mouse-over.
        _icon.Visible = false;
        _icon.Dispose();
    }

    /// <summary>A blank placeholder until the app has its own icon: a plain square in the accent colour.</summary>
    private static System.Drawing.Icon PlaceholderIcon()
    {
        using var bmp = new System.Drawing.Bitmap(16, 16);
        using (var g = System.Drawing.Graphics.FromImage(bmp))
            g.Clear(System.Drawing.Color.FromArgb(0x5b, 0x8c, 0xff));
        return System.Drawing.Icon.FromHandle(bmp.GetHicon());
    }
}
