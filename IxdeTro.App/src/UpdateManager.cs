using System.Diagnostics;
using System.Net.Http;
using System.Windows;
using System.Windows.Threading;
using IxdeTro.Core.Updates;

namespace IxdeTro.App;

/// <summary>
/// Keeps IxdeTro current. A required release is downloaded and installed at once; any other
/// release is offered once, and a skipped one is not offered again.
/// </summary>
public static class UpdateManager
{
    private static UpdateClient? _client;
    private static DispatcherTimer? _timer;
    private static bool _asked;

    /// <summary>The required release being installed right now; the bridge turns requests away meanwhile.</summary>
    public static ReleaseInfo? PendingRequired { get; private set; }

    /// <summary>Sets up the client and re-checks every 12 hours.</summary>
    public static void Start(HttpClient http)
    {
        // Not built for a server: nothing to ask.
        if (!ServerConfig.Configured || _client is not null) return;
        _client = new UpdateClient(http, ServerConfig.BaseUrl, Version.Parse(LicenseGate.AppVersion));
        _timer = new DispatcherTimer { Interval = TimeSpan.FromHours(12) };
        _timer.Tick += (_, _) => _ = CheckAsync();
        _timer.Start();
    }

    public static async Task CheckAsync()
    {
        if (_client is null || PendingRequired is not null) return;
        ReleaseInfo? release;
        try { release = await _client.CheckAsync(); }
        catch { return; }                      // offline or a bad answer: the next check retries
        if (release is null) return;

        if (release.Required)
        {
            await InstallAsync(release);
            return;
        }

        var settings = App.Manager.Settings;
        var version = release.Version.ToString(3);
        if (_asked || settings.SkippedUpdate == version) return;
        _asked = true;
        // A tray launch asks once the window is opened.
        App.WhenWindowShown(async () =>
        {
            var answer = MessageBox.Show(
                $"IxdeTro {version} is available.\n\n{release.Notes}\n\nInstall it now?\n(No skips this version, Cancel asks again next time.)",
                "IxdeTro update", MessageBoxButton.YesNoCancel, MessageBoxImage.Information);
            if (answer == MessageBoxResult.Yes) await InstallAsync(release);
            else if (answer == MessageBoxResult.No)
            {
                settings.SkippedUpdate = version;
                settings.Save();
            }
        });
    }

    /// <summary>Downloads and checks the installer, starts it and exits so it can replace this exe.</summary>
    private static async Task InstallAsync(ReleaseInfo release)
    {
        if (release.Required) PendingRequired = release;
        try
        {
            var folder = Path.Combine(Path.GetTempPath(), "IxdeTro-update");
            var installer = await _client!.DownloadAsync(release, folder, null);
            Process.Start(new ProcessStartInfo(installer) { UseShellExecute = true });
            App.ExitApp();
        }
        catch (Exception ex)
        {
            App.Tray?.Notify("IxdeTro couldn't update", ex.Message);
        }
        finally
        {
            PendingRequired = null;
        }
    }
}
