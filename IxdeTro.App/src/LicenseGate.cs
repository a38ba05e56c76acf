using IxdeTro.Core.Licensing;
using IxdeTro.Core.Util;
using System.Net.Http;
using System.Windows;
using System.Windows.Threading;

namespace IxdeTro.App;

/// <summary>
/// The app's one licence check.
/// </summary>
/// <remarks>
/// Runs before the main window is built, and re-runs every 12 hours
/// afterwards. A licence revoked on the server takes IxdeTro down while
/// it's running, not only at its next launch. A check that can't reach
/// the server doesn't end any of this, because the cached result is what counts.
/// </remarks>
public static class LicenseGate
{
    private static LicenseClient? _client;
    private static DispatcherTimer? _timer;
    private static bool _locking;

    public static LicenseInfo? Current { get; private set; }
    /// <summary>
    /// When the build has no server configured, every check passes and Current may stay null.
    /// </summary>
    public static bool IsLicensed => !ServerConfig.Configured || Current is not null;
    public static LicenseClient? Client => _client;

    public static string AppVersion
    {
        get
        {
            var v = typeof(App).Assembly.GetName().Version ?? new Version(1, 0, 0);
            // A Version with no build part has Build = -1, so it is clamped to 0. For example, 2.3
            // becomes "2.3.0".
            return $"{v.Major}.{v.Minor}.{Math.Max(0, v.Build)}";
        }
    }

    /// <summary>
    /// Returns false if IxdeTro may not start. Without a valid cached
    /// licence, it shows the activation window.
    /// </summary>
    public static bool EnsureLicensed(HttpClient http)
    {
        // Not built for a server: work normally.
        if (!ServerConfig.Configured) return true;

        _client = new LicenseClient(http,
            ServerConfig.BaseUrl,
            ServerConfig.PublicKeyPem,
            Path.Combine(IxdeTro.Core.Engine.AppSettings.DataDir, "license.json"),
            DeviceIdentity.Id, DeviceIdentity.Name, AppVersion);

        var cached = _client.CheckCached();
        if (cached.Ok)
        {
            Current = cached.License;
            return true;
        }

        // With no activation yet, the window opens without an error line. Any other cached problem
        // shows its message.
        return Activate(cached.Problem == LicenseProblem.NotActivated ? null : cached.Message, null);
    }

    /// <summary>Starts the periodic re-check. Call this once the main window exists.</summary>
    public static void StartChecks()
    {
        if (_client is null) return;
        // The first check runs at once without being awaited. The timer then repeats it every 12
        // hours.
        CheckNowAsync();
        _timer = new DispatcherTimer { Interval = TimeSpan.FromHours(12) };
        _timer.Tick += (_, _) => CheckNowAsync();
        _timer.Start();
    }

    public static async Task CheckNowAsync()
    {
        if (_client is null) return;
        var r = await _client.ValidateAsync();

        // GraceOnly = cached while the server was unreachable: a network
        // blip must never lock a paying customer out.
        if (r.Ok || (r.Problem == LicenseProblem.GraceOnly && r.License is not null))
        {
            // An Ok result with no licence keeps the existing one.
            Current = r.License ?? Current;
            return;
        }

        Lock(r.Message);
    }

    private static void Lock(string? reason)
    {
        // The periodic check can tick again while a dialog opened by an
        // earlier tick is still up. ShowDialog() pumps messages, so
        // without this guard a second Lock() would open a second
        // dialog behind the first.
        if (_locking) return;
        // _locking is reset in finally so that a later tick can lock again after this dialog
        // closes.
        _locking = true;
        try { LockCore(reason); }
        finally { _locking = false; }
    }

    private static void LockCore(string? reason)
    {
        Current = null;
        // Downloads are paused before the dialog is shown, so nothing keeps running while the
        // licence is invalid.
        App.Manager.PauseAll();

        // Use the live window as the owner when there is one.
        var owner = Application.Current.MainWindow is { IsVisible: true } w ? w : null;
        // Cancelling the activation exits the app. Success sets Current and leaves it running.
        if (!Activate(reason, owner))
            App.ExitApp();
    }

    /// <summary>Shows the activation window. Returns false if it was cancelled.</summary>
    public static bool Activate(string? reason, Window? owner)
    {
        // Without a client (no server configured), activation counts as passed.
        if (_client is null) return true;
        var win = new ActivationWindow(_client, reason);
        if (owner is not null) { win.Owner = owner; win.WindowStartupLocation = WindowStartupLocation.CenterOwner; }
        if (win.ShowDialog() == true && win.Result?.License is not null)
        {
            Current = win.Result.License;
            return true;
        }
        return false;
    }

    public static async Task<LicenseResult?> DeactivateAsync()
    {
        if (_client is null) return null;
        var r = await _client.DeactivateAsync();
        // Current is cleared only when the server reports the device no longer activated. Other
        // outcomes keep the licence.
        if (r.Problem == LicenseProblem.NotActivated) Current = null;
        return r;
    }
}
