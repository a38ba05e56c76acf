using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using IxdeTro.Core.Bridge;
using IxdeTro.Core.Engine;
using IxdeTro.Core.Models;
using IxdeTro.Core.Streams;
using IxdeTro.Core.Updates;

namespace IxdeTro.App;

public partial class App : Application
{
    private static Mutex? _singleInstance;
    private static Action? _whenWindowShown;     // prompts that wait for the window to show

    public static DownloadManager Manager { get; private set; } = null!;
    public static BridgeServer Bridge { get; private set; } = null!;
    public static TrayIcon Tray { get; private set; } = null!;
    public static bool IsExiting { get; private set; }
    public static bool Quiet { get; set; }       // launched with --tray: no window shows up

    public static readonly HttpClient Web = new() { Timeout = TimeSpan.FromSeconds(20) };

    /// <summary>Run an action once the app window is visible (or right away if it is).</summary>
    public static void WhenWindowShown(Action action)
    {
        // Covers both a window that was never shown and one hidden to the tray.
        var win = Application.Current.MainWindow;
        if (win != null && win.IsVisible) action();
        else _whenWindowShown += action;
    }
    public static void OnWindowShown()
    {
        Quiet = false;
        // The queue is cleared before it is posted, so each action runs once even if the window is
        // shown again.
        var a = _whenWindowShown;
        _whenWindowShown = null;
        if (a != null) Current.Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, a);
    }

    protected override void OnStartup(StartupEventArgs e)
    {
        // The flag is read before the mutex check, so a second launch with --tray exits without
        // showing any message box.
        bool quiet = Array.Exists(e.Args, a => a.Equals("--tray", StringComparison.OrdinalIgnoreCase));

        // single instance: a second launch just points at the running one
        _singleInstance = new Mutex(true, "IxdeTro.SingleInstance", out bool firstInstance);
        // The named mutex is held for the life of the process through the static field. A second
        // process sees firstInstance false and shuts down before settings, the bridge or the tray
        // icon are created.
        if (!firstInstance)
        {
            if (!quiet)
                MessageBox.Show("IxdeTro is already running. Look for its icon in the system tray.", "IxdeTro",
                                MessageBoxButton.OK, MessageBoxImage.Information);
            Shutdown();
            return;
        }

        base.OnStartup(e);
        DispatcherUnhandledException += OnUnhandledException;

        // Download items may report progress from worker threads. Running inline when already on
        // the UI thread avoids queueing a delegate behind itself.
        DownloadItem.UiDispatch = a => { if (Current.Dispatcher.CheckAccess()) a(); else Current.Dispatcher.BeginInvoke(a, DispatcherPriority.Background); }; // any thread -> the UI thread
        var settings = AppSettings.Load();
        Quiet = quiet;                                        // launched with --tray (e.g. at sign-in): stay hidden
        StartupRegistration.Apply(settings.StartWithWindows); // keep the Run entry pointing at this exe
        // Unlike UiDispatch, Invoke blocks the caller until the UI thread has run the action.
        Manager = new DownloadManager(settings) { Dispatch = a => Current.Dispatcher.Invoke(a) };
        ThemeManager.Initialize();                                              // every window picks the theme up
        // The licence check runs after the theme is set up, so a key prompt is themed, and before
        // Manager.Load, so an unactivated copy never loads downloads or starts the bridge.
        if (!LicenseGate.EnsureLicensed(Web))                                   // unactivated: ask for a key, or quit
        {
            ExitApp();
            return;
        }
        Manager.Load();

        Bridge = new BridgeServer
        {
            HasSiteHelper = () => Manager.HasSiteHelper,
            YouTubeMode = () => Manager.Settings.YouTubeMethod == "Capture" ? "capture" : "app",
            CheckLink = (r, ct) => Manager.CheckBrowserLinkAsync(r, ct),
            StartBrowserDownload = s =>
            {
                // An empty or whitespace Reason from the extension is replaced by a fixed
                // explanation, so the item always carries one.
                Manager.AddBrowserDownload(s.Ref, s.Url, s.FileName, s.FileSize, s.Referrer,
                                           string.IsNullOrWhiteSpace(s.Reason) ? "this site only lets the browser download it" : s.Reason);
                // Always reports that the download was accepted. Failures inside
                // AddBrowserDownload surface as exceptions, not as false.
                return true;
            },
            ListFormats = (r, ct) => BrowserFormats.ListAsync(Manager, r, ct),
            UpdateBrowserDownload = u => Manager.UpdateBrowserDownload(u.Ref, u.Received, u.Total, u.State, u.Paused, u.Path, u.Error),
            BlockReason = () => LicenseGate.IsLicensed
                ? (UpdateManager.PendingRequired != null ? "IxdeTro is installing a required update. Try again in a minute." : null)
                : "IxdeTro needs to be activated. Open IxdeTro and enter your license key."
        };

        // MainWindow is assigned explicitly because WhenWindowShown reads
        // Application.Current.MainWindow to decide whether to run now or queue.
        var main = new MainWindow();
        MainWindow = main;
        // While a failed licence check has the app locked, the tray opens nothing.
        Tray = new TrayIcon(() => { if (LicenseGate.IsLicensed) main.ShowFromTray(); },
                            () => { if (LicenseGate.IsLicensed) main.ShowAddDialog(); },
                            ExitApp);
        // Bridge events arrive off the UI thread. Both handlers marshal with BeginInvoke before
        // touching settings or windows.
        Bridge.DownloadRequested += r => Current.Dispatcher.BeginInvoke(new Action(() => { RecordExtension(); main.HandleBrowserRequest(r); }));
        Bridge.ExtensionHello += (browser, version) => Current.Dispatcher.BeginInvoke(new Action(() => { RecordExtension(browser); WarnIfOldExtension(browser, version); }));
        // keep a copy of the bundled extension ready for setup, off the UI thread
        _ = Task.Run(() => { try { BrowserIntegration.EnsureExtensionExtracted(); } catch { } });

        main.StartBridge();
        // With --tray no window is shown, so Quiet stays true until OnWindowShown clears it.
        if (!quiet)
            main.Show();

        // Once the app is idle, start the background checks, then ask the setup questions.
        Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new Func<Task>(async () =>
        {
            // Deferred to ApplicationIdle so the first window paints before any network work or
            // prompts start.
            LicenseGate.StartChecks();
            _ = LoadYouTubeClientsAsync();       // YouTube's current clients, so the app lane keeps working
            // Update in the background: start the updater and check once now.
            UpdateManager.Start(Web);
            await UpdateManager.CheckAsync();
            // CheckAsync may start an update restart that calls ExitApp. Returning here keeps
            // helper updates and setup prompts from starting in a process that is shutting down.
            if (IsExiting) return;                // update restart - no prompts for a process that's leaving
            HelperSetup.AutoUpdateYtDlpAsync(Manager);
            Manager.UpdateSiteHelperAsync = () => HelperSetup.UpdateYtDlpAsync(Manager, TimeSpan.FromMinutes(10));
            // offered at install time, so a "no" there means "don't"
            if (InstallerChoices.AutoInstallHelpers) InstallerChoices.InstallHelpersQuietlyAsync();

            // A tray launch has nobody looking, so the questions wait until the window first
            // appears and then follow quickly (2 s). A normal launch waits 25 s before the browser
            // question.
            if (Quiet) WhenWindowShown(() => AskSetupQuestions(main, TimeSpan.FromSeconds(2)));
            else AskSetupQuestions(main, TimeSpan.FromSeconds(25));
        }));
    }

    /// <summary>Ask about the helper tools first (unless the installer handles them),
    /// then, after a delay, about the browser extension.</summary>
    private static void AskSetupQuestions(MainWindow main, TimeSpan browserDelay)
    {
        // Also checked again in the timer tick, because the app can start exiting during the
        // delay.
        if (IsExiting) return;
        if (!InstallerChoices.AutoInstallHelpers)
            HelperSetupWindow.Ask(main.IsVisible ? main : null, respectDeclined: true);

        var wait = new System.Windows.Threading.DispatcherTimer { Interval = browserDelay };
        wait.Tick += (_, _) =>
        {
            // Stopped first so the one-shot timer cannot fire twice if the dialog takes a while.
            wait.Stop();
            if (!IsExiting)
                BrowserSetupWindow.Ask(main.IsVisible ? main : null);
        };
        wait.Start();
    }

    /// <summary>Note that a browser extension answered. Settings are only saved
    /// when something actually changed.</summary>
    /// <param name="browser">Name of the browser that answered, if the announcement said which; null otherwise.</param>
    private static void RecordExtension(string? browser = null)
    {
        var settings = Manager.Settings;
        // Read before ExtensionLastSeen is overwritten. Otherwise the first sighting would never
        // be detected.
        bool firstSighting = settings.ExtensionLastSeen == null;
        bool newBrowser = browser != null
                          && !settings.ExtensionBrowsers.Contains(browser, StringComparer.OrdinalIgnoreCase);

        // The timestamp is updated in memory on every hello but is written to disk only together
        // with the other changes below.
        settings.ExtensionLastSeen = DateTime.Now;                 // always, so later launches don't ask again
        if (newBrowser)
            settings.ExtensionBrowsers.Add(browser!);

        // only write when something has changed
        if (firstSighting || newBrowser)
            settings.Save();

        // let the setup window know this browser answered
        if (browser != null)
            BrowserSetupWindow.NotifyHello(browser);
    }

    /// <summary>Fetch YouTube's current client list from our server and use it ahead of
    /// the built-in defaults, so the app lanes keep working when YouTube changes them.</summary>
    private static async Task LoadYouTubeClientsAsync()
    {
        if (!ServerConfig.Configured) return;
        try
        {
            const string path = "/api/youtube-clients.json";
            // Any exception, including a non-success status from GetStringAsync, is swallowed
            // below. The built-in client list stays in use.
            var json = await Web.GetStringAsync("https://ixdetro.cylania.com" + path);
            var clients = YouTubeDirect.ParseClients(json);
            // Server clients come first and the defaults follow, so the defaults remain a
            // fallback. A null parse result leaves the list unchanged.
            if (clients != null) YouTubeDirect.Clients = clients.Concat(YouTubeDirect.DefaultClients).ToList();
        }
        catch { /* network off, timeout, bad JSON: next launch retries */ }
    }

    /// <summary>
    /// Say once per session that a browser is still running an older copy of the extension
    /// than the bundled one, so the user restarts or reloads it. Quiet launches never see this.
    /// </summary>
    private static void WarnIfOldExtension(string browser, string version)
    {
        if (_oldExtensionWarned || Quiet) return;
        var bundled = BrowserIntegration.BundledExtensionVersion;
        // An unparsable version on either side, or a running version at least as new, gives no
        // warning. For example, 1.4 against bundled 1.5 warns, and 1.5 against 1.5 does not.
        if (!Version.TryParse(version, out var running) ||
            !Version.TryParse(bundled, out var current) ||
            running >= current) return;

        // Set before notifying, so other browsers saying hello later in the session get no
        // warning.
        _oldExtensionWarned = true;
        Tray?.Notify("Restart " + browser + " to update the IxdeTro extension",
            $"{browser} is still using IxdeTro extension {version} (new: {bundled}). Restart {browser}, or open its Extensions page and click the reload button on IxdeTro.");
    }
    private static bool _oldExtensionWarned;

    public static void ExitApp()
    {
        // Set first so idle work and pending timers see the exit and stop prompting.
        IsExiting = true;
        Tray?.Dispose();
        Current.Shutdown();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // Each disposal is wrapped separately so a failure in one doesn't skip the others. The
        // null checks cover an exit before the bridge was created, such as an unlicensed start.
        try { Bridge?.Dispose(); } catch { }
        try { Manager?.Dispose(); } catch { }
        Tray?.Dispose();
        base.OnExit(e);
    }

    private void OnUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
    {
        try
        {
            var log = Path.Combine(AppSettings.DataDir, "error.log");
            File.AppendAllText(log, $"[{DateTime.Now:u}] {e.Exception}\n\n");
        }
        catch { }
        MessageBox.Show("Something went wrong:\n\n" + e.Exception.Message, "IxdeTro",
                        MessageBoxButton.OK, MessageBoxImage.Warning);
        // Marking the exception handled keeps the process alive after the message, so the tray app
        // keeps running.
        e.Handled = true;
    }
}
