using System.IO;
using System.Text.Json;

namespace IxdeTro.Core.Engine;

/// <summary>
/// User preferences, persisted to %AppData%\IxdeTro\settings.json.
/// </summary>
public sealed class AppSettings
{
    private static string SettingsPath =>
        Path.Combine(DataDir, "settings.json");

    public int MaxConcurrent { get; set; } = 3;
    public int Connections { get; set; } = 8;
    /// <summary>Download speed cap in KB/s; 0 = unlimited.</summary>
    public long SpeedLimitKBps { get; set; } = 0;

    public string BaseFolder { get; set; } = DefaultFolder();
    public bool UseCategoryFolders { get; set; } = true;

    public int BridgePort { get; set; } = 47321;

    public bool ShowDialogForBrowserDownloads { get; set; } = true;
    public bool CloseToTray { get; set; } = true;
    public bool StartWithWindows { get; set; } = true;
    public bool HelperSetupDeclined { get; set; } = false;

    public string YouTubeMethod { get; set; } = "Auto";
    public bool AutoUpdateYtDlp { get; set; } = false;
    public DateTime? LastYtDlpUpdate { get; set; }

    public bool NotifyOnComplete { get; set; } = true;
    public bool ShowProgressWindow { get; set; } = true;
    public string Theme { get; set; } = "System";
    public bool ShowCompleteWindow { get; set; } = true;

    /// <summary>
    /// Browsers allowed to connect to the extension bridge, by exe name (e.g. "brave", "chrome").
    /// </summary>
    public List<string> ExtensionBrowsers { get; set; } = new();
    /// <summary>Set once the user declines browser setup.</summary>
    public bool BrowserSetupDeclined { get; set; }

    /// <summary>Build whose update prompt the user chose to skip.</summary>
    public string? SkippedUpdate { get; set; }

    /// <summary>When the browser extension last talked to this app.</summary>
    public DateTime? ExtensionLastSeen { get; set; }

    /// <summary>Path to FFmpeg, used to convert streams to .mp4 after the download.</summary>
    public string FfmpegPath { get; set; } = "";
    public bool ConvertStreamsToMp4 { get; set; } = true;

    /// <summary>Where yt-dlp lives.</summary>
    public string YtDlpPath { get; set; } = "";

    // ---------------------------------------------------------------
    // IO
    // ---------------------------------------------------------------

    public static string DataDir
    {
        get
        {
            // Reading this property creates the folder, so Save can write without checking for it
            // first.
            var dir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "IxdeTro");
            Directory.CreateDirectory(dir);
            return dir;
        }
    }

    public static string DefaultFolder() =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            "Downloads", "IxdeTro");

    /// <summary>
    /// Target folder for a category: BaseFolder\category when category folders are on,
    /// otherwise BaseFolder itself.
    /// </summary>
    public string FolderFor(string category) =>
        UseCategoryFolders ? Path.Combine(BaseFolder, category) : BaseFolder;

    /// <summary>
    /// Shallow copy: ExtensionBrowsers is the same list in both objects, so changing its contents
    /// through the clone also changes the original.
    /// </summary>
    public AppSettings Clone() => (AppSettings)MemberwiseClone();

    public void Normalize()
    {
        // Ranges kept after every load and save: 1–20 concurrent downloads, 1–32 connections, no
        // negative speed cap, and a port from 1024 to 65535, above the privileged range.
        MaxConcurrent = Math.Clamp(MaxConcurrent, 1, 20);
        Connections = Math.Clamp(Connections, 1, 32);
        SpeedLimitKBps = Math.Max(0, SpeedLimitKBps);
        BridgePort = Math.Clamp(BridgePort, 1024, 65535);
        // An empty or blank folder falls back to Downloads\IxdeTro in the user profile.
        if (string.IsNullOrWhiteSpace(BaseFolder)) BaseFolder = DefaultFolder();
    }

    public static AppSettings Load()
    {
        try
        {
            if (File.Exists(SettingsPath))
            {
                // A file containing the JSON literal null deserialises to null and gets defaults
                // here instead of a null reference.
                var s = JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(SettingsPath)) ?? new();
                s.Normalize();
                return s;
            }
        }
        catch { /* corrupt file — fall back to defaults */ }
        // Defaults are not written to disk here; the file appears only after Save.
        return new AppSettings();
    }

    public void Save()
    {
        // Normalising before writing means out-of-range values never reach the file.
        Normalize();
        // This writes in place, unlike the licence store; a crash partway can leave a corrupt
        // file, which Load then replaces with defaults.
        File.WriteAllText(SettingsPath,
            JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
    }
}
