using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Input;

namespace IxdeTro.App;

/// <summary>
/// Offers the browser extension for each browser found: from its store listing where it is
/// published, otherwise unpacked from the copy bundled in the exe.
/// </summary>
public partial class BrowserSetupWindow : Window
{
    private static BrowserSetupWindow? _open;
    private readonly List<Row> _rows;

    /// <summary>Shows the window unless the user declined it, an extension already said hello,
    /// or no supported browser is installed.</summary>
    public static void Ask(Window? owner)
    {
        var settings = App.Manager.Settings;
        if (_open is not null || settings.BrowserSetupDeclined || settings.ExtensionLastSeen is not null) return;
        var browsers = BrowserIntegration.DetectBrowsers();
        if (browsers.Count == 0) return;

        var win = new BrowserSetupWindow(browsers);
        Popup.Place(win, owner);
        _open = win;
        win.Closed += (_, _) => _open = null;
        win.Show();
    }

    /// <summary>An extension said hello from this browser: mark it connected in an open window.</summary>
    public static void NotifyHello(string browser)
    {
        // The extension may name the browser ("Edge") or its exe ("msedge").
        foreach (var row in _open?._rows ?? [])
            if (browser.Equals(row.Name, StringComparison.OrdinalIgnoreCase) ||
                browser.Equals(Path.GetFileNameWithoutExtension(row.Browser.ExePath), StringComparison.OrdinalIgnoreCase))
            {
                row.State = "✓ Connected";
                row.Action = "Added";
            }
    }

    private BrowserSetupWindow(List<BrowserInfo> browsers)
    {
        InitializeComponent();
        _rows = [.. browsers.Select(b => new Row(b))];
        BrowserList.ItemsSource = _rows;
    }

    private void Add_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not Row row) return;
        var b = row.Browser;
        if (BrowserIntegration.StorePublished(b) && b.StoreUrl is not null)
        {
            row.State = BrowserIntegration.Open(b, b.StoreUrl + b.StoreId)
                ? "Click \"Add\" on the store page that opened in " + b.Name + "."
                : "Couldn't start " + b.Name + ".";
            return;
        }

        string folder;
        try { folder = BrowserIntegration.EnsureExtensionExtracted(); }
        catch (Exception ex) { row.State = ex.Message; return; }
        // A browser won't open its extensions page from outside, so the address goes on the
        // clipboard and the folder opens in Explorer, ready for "Load unpacked".
        try { Clipboard.SetText(b.ExtensionsPage); } catch { }
        BrowserIntegration.Open(b, b.ExtensionsPage);
        try { Process.Start("explorer.exe", "\"" + folder + "\""); } catch { }
        row.State = "Waiting for the extension…";
        StepsText.Text = $"In {b.Name}: go to {b.ExtensionsPage} (the address is on the clipboard), turn on Developer mode, " +
                         $"click \"Load unpacked\" and choose the folder that opened:\n{folder}";
        StepsText.Visibility = Visibility.Visible;
    }

    private void Never_Click(object sender, RoutedEventArgs e)
    {
        App.Manager.Settings.BrowserSetupDeclined = true;
        App.Manager.Settings.Save();
        Close();
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ButtonState == MouseButtonState.Pressed) DragMove();
    }

    public sealed class Row : INotifyPropertyChanged
    {
        private string _state = "Not added yet", _action = "Add";

        public Row(BrowserInfo b) { Browser = b; }

        public BrowserInfo Browser { get; }
        public string Name => Browser.Name;
        public string State { get => _state; set { _state = value; Changed(); } }
        public string Action { get => _action; set { _action = value; Changed(); } }

        public event PropertyChangedEventHandler? PropertyChanged;
        private void Changed([System.Runtime.CompilerServices.CallerMemberName] string? n = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
    }
}
