using IxdeTro.Core.Engine;
using IxdeTro.Core.Streams;
using Microsoft.Win32;

namespace IxdeTro.App;

/// <summary>
/// Choices that the installer recorded in the registry.
/// </summary>
/// <remarks>
/// These live in their own key, not inside <see cref="AppSettings"/>,
/// because the installer writes them.
/// </remarks>
public static class InstallerChoices
{
    private const string Key = @"Software\IxdeTro";

    /// <summary>The installer's "also set up the video helpers" box.</summary>
    public static bool AutoInstallHelpers
    {
        get
        {
            try
            {
                using var key = Registry.CurrentUser.OpenSubKey(Key);
                // Only a DWORD equal to 1 counts. A missing key, another value type, or any read
                // error means off.
                return key?.GetValue("AutoInstallHelpers") is int v && v == 1;
            }
            catch { return false; }
        }
    }

    /// <summary>
    /// Installs the missing helpers in the background. On success, it turns
    /// on yt-dlp auto-update and shows a tray notice.
    /// </summary>
    public static async Task InstallHelpersQuietlyAsync()
    {
        var settings = App.Manager.Settings;
        var missing = HelperSetup.Missing(settings);
        if (missing.Count == 0) return;

        // A failed, busy or cancelled install ends here silently, with auto-update untouched and
        // no tray notice.
        if (await HelperSetup.InstallAsync(App.Manager, missing, _ => { }) is not null) return;

        // Auto-update is turned on only after the helpers actually installed.
        settings.AutoUpdateYtDlp = true;
        settings.Save();
        App.Tray?.Notify("Video helpers are ready", "YouTube, HD video and MP3 downloads are set up.");
    }
}
