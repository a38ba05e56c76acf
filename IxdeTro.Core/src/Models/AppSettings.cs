namespace IxdeTro.Core.Models;

/// <summary>Settings of the app. The UI edits a copy (Clone).</summary>
public sealed class AppSettings
{
    /// <summary>New downloads default to this folder.</summary>
    public string DownloadDirectory { get; set; } = AppPaths.DefaultDownloadDir;

    /// <summary>When set, a new download is saved into its category folder.</summary>
    public bool SortIntoCategoryFolders { get; set; }

    /// <summary>Closing the window hides the app to the tray instead of exiting.</summary>
    public bool CloseToTray { get; set; } = true;

    /// <summary>Start the app when you sign in to Windows.</summary>
    public bool StartWithWindows { get; set; }

    /// <summary>Restart unfinished downloads when the app starts.</summary>
    public bool AutoResumeOnStartup { get; set; } = true;

    /// <summary>Retry silently up to MaxRetries before showing a failure.</summary>
    public bool AutoRetryFailed { get; set; } = true;

    /// <summary>When a download matches an existing file or queued run, ask how to handle it instead of deciding silently.</summary>
    public bool AskBeforeDuplicate { get; set; } = true;

    /// <summary>App theme.</summary>
    public AppTheme Theme { get; set; }

    // ------------------------------ video settings ------------------------------

    /// <summary>Container for merged video downloads: "mp4" or "mkv".</summary>
    public string DefaultVideoContainer { get; set; } = "mp4";

    /// <summary>Prefer H.264 as the video codec.</summary>
    public bool PreferH264 { get; set; } = true;

    /// <summary>Use supported hardware encoders.</summary>
    public bool UseHardwareAcceleration { get; set; } = true;

    /// <summary>Default video quality ("best" by default).</summary>
    public string DefaultVideoQuality { get; set; } = "best";

    // ------------------------------ browser integration ------------------------------

    /// <summary>Download files the browser hands to the app.</summary>
    public bool InterceptBrowserDownloads { get; set; } = true;

    /// <summary>Show a confirmation window before a browser download starts.</summary>
    public bool ShowDialogForBrowserDownloads { get; set; } = true;

    /// <summary>Floating download button that appears over video pages.</summary>
    public bool ShowVideoButton { get; set; } = true;

    /// <summary>File extensions the browser bridge downloads by default; others are left to the browser.</summary>
    public List<string> InterceptExtensions { get; set; } = DefaultInterceptExtensions();

    // ------------------------------ notifications and updates ------------------------------

    /// <summary>Show a Windows notification when a file finishes.</summary>
    public bool ShowCompletionNotification { get; set; } = true;

    /// <summary>Watch the clipboard for download links.</summary>
    public bool MonitorClipboard { get; set; } = true;

    /// <summary>Check the signed update manifest automatically.</summary>
    public bool AutoCheckUpdates { get; set; } = true;

    /// <summary>Interface language ("system" by default).</summary>
    public string Language { get; set; } = "system";

    /// <summary>Update version the user chose to skip ("Skip this version").</summary>
    public string? SkippedVersion { get; set; }

    /// <summary>When the last automatic check ran.</summary>
    public DateTimeOffset? LastUpdateCheck { get; set; }

    /// <summary>Downloads running at the same time.</summary>
    public int MaxConcurrentDownloads { get; set; } = 3;

    /// <summary>Maximum connections for one file.</summary>
    public int MaxConnectionsPerDownload { get; set; } = 8;

    /// <summary>Attempts after a network or server error.</summary>
    public int MaxRetries { get; set; } = 10;

    /// <summary>Global download speed limit, bytes per second (0 = unlimited).</summary>
    public long GlobalSpeedLimit { get; set; }

    public long MinInterceptSizeBytes { get; set; }

    public bool ShowFloatingWidget { get; set; }

    /// <summary>Default extensions the browser bridge downloads.</summary>
    public static List<string> DefaultInterceptExtensions() => new()
    {
        "zip", "rar", "7z", "tar", "gz", "bz2", "xz", "zst", "iso", "img", "exe", "msi", "msix", "appx", "apk", "dmg",
        "deb", "rpm", "bin", "mp4", "mkv", "avi", "mov", "wmv", "flv", "webm", "m4v", "ts", "vid", "mpg", "mpeg", "3gp",
        "mp3", "m4a", "aac", "flac", "wav", "ogg", "opus", "wma", "pdf", "epub", "doc", "docx", "xls", "xlsx", "ppt",
        "pptx", "torrent",
    };

    /// <summary>
    /// Changes made to the returned copy never reach this instance, because every field is either a
    /// value, an immutable string or a freshly copied list.
    /// </summary>
    public AppSettings Clone()
    {
        // MemberwiseClone copies fields shallowly, which is enough for the bools, numbers, enum,
        // strings and the nullable DateTimeOffset.
        var c = (AppSettings)MemberwiseClone();
        // The list is the only mutable reference field. Without its own copy, adding or removing
        // an extension in the edited settings would also change the original. Order is preserved.
        // DefaultInterceptExtensions likewise returns a new list on every call, so no two
        // instances share a default list.
        c.InterceptExtensions = new List<string>(InterceptExtensions);
        return c;
    }
}
