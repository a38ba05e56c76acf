using System.ComponentModel;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using IxdeTro.Core.Bridge;
using IxdeTro.Core.Engine;
using IxdeTro.Core.Models;

namespace IxdeTro.App;

/// <summary>
/// The downloads list with its category sidebar, and the commands for the selected downloads
/// and the queue. It also takes the browser's requests and hides to the tray.
/// </summary>
public partial class MainWindow : Window
{
    private readonly DownloadManager _mgr = App.Manager;
    private readonly List<NavItem> _nav;
    private readonly ICollectionView _view;
    private string _filter = "All";

    public MainWindow()
    {
        InitializeComponent();
        _nav = [new NavItem("All", "All downloads", "\uE896", false),
                .. Categories.All.Select(c => new NavItem(c, c,
                    CategoryVisuals.Glyphs.GetValueOrDefault(c, CategoryVisuals.Glyphs["Other"]), true))];
        NavList.ItemsSource = _nav;
        _view = CollectionViewSource.GetDefaultView(_mgr.Items);
        _view.Filter = o => _filter == "All" || ((DownloadItem)o).Category == _filter;
        DownloadList.ItemsSource = _view;
        NavList.SelectedIndex = 0;
        _mgr.Items.CollectionChanged += (_, _) => UpdateCounts();
        UpdateCounts();
        UpdateButtons();

        // The manager raises these on its worker threads.
        _mgr.DownloadStarted += item => Dispatcher.BeginInvoke(() => OnStarted(item));
        _mgr.DownloadCompleted += item => Dispatcher.BeginInvoke(() => OnCompleted(item));
        _mgr.DownloadFailed += item => Dispatcher.BeginInvoke(() => App.Tray?.Notify("Download failed", $"{item.FileName}: {item.Error}"));
        IsVisibleChanged += (_, _) => { if (IsVisible) App.OnWindowShown(); };
        Closing += OnClosing;
        // Reached only when the window really closes (CloseToTray off), not on an exit already under way.
        Closed += (_, _) => { if (!App.IsExiting) App.ExitApp(); };
    }

    // ---------- called by App and the tray ----------

    public void ShowFromTray()
    {
        Show();
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Popup.BringToFront(this);
    }

    public void ShowAddDialog(BrowserRequest? request = null)
    {
        var win = new AddDownloadWindow(_mgr, null, request);
        Popup.Place(win, this);
        win.ShowDialog();
    }

    /// <summary>A download the extension sent: a format picked in its menu, or captured media, is queued
    /// as it is; anything else goes through the add dialog, or straight into the queue when the dialog
    /// is turned off.</summary>
    public async void HandleBrowserRequest(BrowserRequest request)
    {
        if (request.Format is not null || request.IsCaptured)
        {
            try { await BrowserFormats.AddChosenAsync(_mgr, request, CancellationToken.None); }
            catch (Exception ex) { App.Tray?.Notify("IxdeTro couldn't add the download", ex.Message); }
        }
        else if (_mgr.Settings.ShowDialogForBrowserDownloads)
            ShowAddDialog(request);
        else
        {
            bool video = request.IsPage || request.IsStream;
            _mgr.Add(new NewDownload
            {
                Url = request.Url,
                FileName = video ? request.VideoFileName() : request.FileName,
                KnownSize = !video && request.FileSize > 0 ? request.FileSize : -1,
                Referrer = request.Referrer,
                Cookies = request.Cookies,
                UserAgent = request.UserAgent,
                VisitorData = request.VisitorData,
                Kind = request.IsPage ? DownloadKind.Site : request.IsStream ? DownloadKind.Stream : DownloadKind.File,
            }, startNow: true);
        }
    }

    public void StartBridge()
    {
        var port = _mgr.Settings.BridgePort;
        try { App.Bridge.Start(port); }
        catch (Exception ex)
        {
            App.Tray?.Notify("The browser extension can't reach IxdeTro",
                $"Port {port} couldn't be opened: {ex.Message}");
        }
    }

    public static string ReadClipboard()
    {
        // Another program can hold the clipboard; that reads as empty.
        try { return Clipboard.ContainsText() ? Clipboard.GetText().Trim() : ""; }
        catch { return ""; }
    }

    public static bool LooksLikeUrl(string? text)
        => Uri.TryCreate(text?.Trim(), UriKind.Absolute, out var u)
           && (u.Scheme == Uri.UriSchemeHttp || u.Scheme == Uri.UriSchemeHttps) && u.Host.Length > 0;

    // ---------- the manager's events ----------

    private void OnStarted(DownloadItem item)
    {
        // A tray launch shows no windows of its own accord.
        if (_mgr.Settings.ShowProgressWindow && !App.Quiet) DownloadProgressWindow.ShowFor(item);
    }

    private void OnCompleted(DownloadItem item)
    {
        // An open progress window shows the end itself, following its own "when done" choices.
        if (_mgr.Settings.ShowCompleteWindow && !App.Quiet && !DownloadProgressWindow.IsOpenFor(item.Id))
            DownloadProgressWindow.ShowFor(item, complete: true);
        if (_mgr.Settings.NotifyOnComplete) App.Tray?.Notify("Download complete", item.FileName);
    }

    private void OnClosing(object? sender, CancelEventArgs e)
    {
        if (App.IsExiting) return;
        if (_mgr.Settings.CloseToTray)
        {
            e.Cancel = true;
            Hide();
            return;
        }
        DownloadProgressWindow.CloseAll();
    }

    // ---------- sidebar and list ----------

    private void UpdateCounts()
    {
        foreach (var n in _nav)
            n.Count = n.IsCategory ? _mgr.Items.Count(i => i.Category == n.Key) : _mgr.Items.Count;
    }

    private void Nav_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        _filter = (NavList.SelectedItem as NavItem)?.Key ?? "All";
        _view.Refresh();
    }

    private List<DownloadItem> Selected => DownloadList.SelectedItems.Cast<DownloadItem>().ToList();

    private void UpdateButtons()
        => StartButton.IsEnabled = PauseButton.IsEnabled = RemoveButton.IsEnabled = DownloadList.SelectedItems.Count > 0;

    private void List_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e) => UpdateButtons();

    private void List_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if ((e.OriginalSource as FrameworkElement)?.DataContext is DownloadItem item)
            DownloadProgressWindow.ShowFor(item);
    }

    private void List_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Delete) Remove_Click(sender, e);
    }

    // ---------- commands ----------

    private void Add_Click(object sender, RoutedEventArgs e) => ShowAddDialog();

    private void Start_Click(object sender, RoutedEventArgs e)
    {
        foreach (var item in Selected) _mgr.Start(item);
    }

    private void Pause_Click(object sender, RoutedEventArgs e)
    {
        foreach (var item in Selected) _mgr.Pause(item);
    }

    private void Remove_Click(object sender, RoutedEventArgs e)
    {
        var items = Selected;
        if (items.Count == 0) return;
        var what = items.Count == 1 ? $"\"{items[0].FileName}\"" : $"{items.Count} downloads";
        var answer = MessageBox.Show(this,
            $"Remove {what} from the list?\n\nAlso delete the downloaded files? Yes deletes them, No keeps them.",
            "IxdeTro", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
        if (answer == MessageBoxResult.Cancel) return;
        foreach (var item in items)
        {
            DownloadProgressWindow.CloseFor(item.Id);
            _mgr.Remove(item, deleteFiles: answer == MessageBoxResult.Yes);
        }
    }

    private void StartQueue_Click(object sender, RoutedEventArgs e) => _mgr.StartQueue();

    private void PauseAll_Click(object sender, RoutedEventArgs e) => _mgr.PauseAll();
}
