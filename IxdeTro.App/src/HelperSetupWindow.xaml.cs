using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using IxdeTro.Core.Engine;
using IxdeTro.Core.Streams;

namespace IxdeTro.App;

/// <summary>
/// The dialog that asks before installing the missing helpers. It shows the
/// whole list and where the helpers will be installed. Declining is
/// remembered, so that callers which respect it don't ask again.
/// </summary>
public partial class HelperSetupWindow
{
    /// <summary>
    /// This holds the dialog currently shown. Ask() clears it when ShowDialog returns, even on an
    /// exception.
    /// </summary>
    private static HelperSetupWindow? _open;

    private readonly DownloadManager _mgr = App.Manager;
    private readonly List<Row> _rows;
    private CancellationTokenSource? _cts;
    private bool _installing, _done;

    /// <summary>Shows the window if anything is missing. Returns whether
    /// everything is now installed.</summary>
    public static bool Ask(Window owner, string? reason = null, bool respectDeclined = false)
    {
        var settings = App.Manager.Settings;
        var missing = HelperSetup.Missing(settings);
        if (missing.Count == 0) return true;
        // Declining is checked only after the missing list. With nothing missing, the result is
        // true whatever was declined.
        if (respectDeclined && settings.HelperSetupDeclined) return false;

        // One window, however many call sites fire: two open at once would be
        // two consent prompts appearing from nowhere over a download.
        if (_open is not null) { _open.Activate(); return false; }

        var win = new HelperSetupWindow(missing, reason);
        Popup.Place(win, owner);
        _open = win;
        try { win.ShowDialog(); }
        finally { _open = null; }
        // A second caller that only activated an open window gets false, even if that window later
        // succeeds.
        return win.Installed;
    }

    /// <summary>Whether all of them arrived. This is false however the window was shut.</summary>
    public bool Installed { get; private set; }

    private HelperSetupWindow(List<Helper> missing, string? reason)
    {
        InitializeComponent();
        _rows = [.. missing.Select(h => new Row(h))];
        HelperList.ItemsSource = _rows;
        ToolsPathRun.Text = HelperInstaller.ToolsDir;

        var names = HelperSetup.Describe(missing);
        ReasonText.Text = (reason is null ? "" : reason + " ") +
            (missing.Count == 1
                ? "IxdeTro needs the free, open-source " + names + " for this. May it download and install it?"
                : $"IxdeTro uses free, open-source helpers for this, and {missing.Count} aren't on this PC yet. May it download and install them?");

        // yt-dlp is the one that goes stale, so it's the one with a switch.
        var ytInList = missing.Contains(HelperInstaller.YtDlpHelper) || YtDlpIsOurs();
        AutoUpdateBox.Visibility = ytInList ? Visibility.Visible : Visibility.Collapsed;
        // The box starts ticked unless the user declined earlier and auto-update is off.
        AutoUpdateBox.IsChecked = _mgr.Settings.AutoUpdateYtDlp || !_mgr.Settings.HelperSetupDeclined;

        // Closing mid-install would let a download land after the work had
        // visibly stopped. Refuse the close while one is running, and cancel it instead.
        Closing += (_, e) =>
        {
            // Cancelling makes the running install return "cancelled", and the close is refused.
            // The window stays open until the user closes it again.
            if (_installing) { e.Cancel = true; _cts?.Cancel(); }
        };
    }

    private static bool YtDlpIsOurs()
        => YtDlp.Find(App.Manager.Settings.YtDlpPath) is { } p &&
           string.Equals(Path.GetDirectoryName(p), HelperInstaller.ToolsDir, StringComparison.OrdinalIgnoreCase);

    private async void Install_Click(object sender, RoutedEventArgs e)
    {
        // After success the same button reads "Done" and just closes.
        if (_done) { Close(); return; }

        _installing = true;
        _cts = new CancellationTokenSource();
        InstallButton.IsEnabled = false;
        NeverButton.Visibility = Visibility.Hidden;
        LaterButton.Content = "Cancel";
        AutoUpdateBox.IsEnabled = false;
        ProgressPanel.Visibility = Visibility.Visible;

        var s = _mgr.Settings;
        // Pressing Install withdraws an earlier "Don't ask again".
        s.HelperSetupDeclined = false;
        if (AutoUpdateBox.Visibility == Visibility.Visible)
            s.AutoUpdateYtDlp = AutoUpdateBox.IsChecked == true;
        s.Save();

        string? failure = null;
        foreach (var row in _rows)
        {
            row.State = "Downloading…";
            // Each helper is installed in its own call, so the row states can update one by one.
            // The whole list can't be passed at once for that reason.
            failure = await HelperSetup.InstallAsync(_mgr, [row.Helper],
                text => StatusText.Text = text,
                f => InstallBar.Value = (_rows.IndexOf(row) + f) / _rows.Count,
                _cts.Token);
            row.State = failure is null ? "✓ Installed" : "Not installed";
            // The first failure stops the remaining rows. They keep the "Not installed" label they
            // started with.
            if (failure is not null) break;
        }

        _installing = false;
        LaterButton.Content = "Close";
        InstallButton.IsEnabled = true;
        AutoUpdateBox.IsEnabled = true;

        if (failure is null)
        {
            s.Save();
            // Installed is taken from a fresh availability check, not from the loop's result.
            Installed = HelperSetup.Missing(s).Count == 0;
            InstallBar.Value = 1;
            StatusText.Text = "✓ All set. YouTube and HD videos will now download in full quality.";
            InstallButton.Content = "Done";
            InstallButton.Tag = "\uE73E";
            _done = true;
        }
        else
        {
            InstallButton.Content = "Try again";
            // A "busy" failure keeps whatever status line InstallAsync already wrote.
            if (failure == "cancelled")
                StatusText.Text = "Cancelled. Nothing half-finished was left behind.";
        }
    }

    private void Later_Click(object sender, RoutedEventArgs e)
    {
        // During an install this button reads "Cancel" and only cancels. Closing waits for the
        // install to finish.
        if (_installing) { _cts?.Cancel(); return; }
        Close();
    }

    private void Never_Click(object sender, RoutedEventArgs e)
    {
        _mgr.Settings.HelperSetupDeclined = true;
        _mgr.Settings.Save();
        Close();
    }

    private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ButtonState == MouseButtonState.Pressed) DragMove();
    }

    public sealed class Row : INotifyPropertyChanged
    {
        public Row(Helper h) { Helper = h; }

        public Helper Helper { get; }
        public string Name => Helper.Name;
        /// <summary>
        /// Capitalises the first letter. An empty Purpose would throw here.
        /// </summary>
        public string Purpose => char.ToUpper(Helper.Purpose[0]) + Helper.Purpose[1..];

        private string _state = "Not installed";
        public string State
        {
            get => _state;
            set { _state = value; Changed(); }
        }

        public event PropertyChangedEventHandler? PropertyChanged;
        private void Changed([System.Runtime.CompilerServices.CallerMemberName] string? n = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
    }
}
