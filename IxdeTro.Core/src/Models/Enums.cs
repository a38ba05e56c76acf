namespace IxdeTro.Core.Models;

public enum AppTheme
{
    System,
    Light,
    Dark,
}

public enum DownloadKind
{
    /// <summary>A direct file.</summary>
    File,
    /// <summary>A video.</summary>
    Video,
    /// <summary>An HLS stream: a playlist of parts.</summary>
    Stream,
    /// <summary>A site page read by yt-dlp or the built-in YouTube reader.</summary>
    Site,
    /// <summary>Saved by the browser's own download handling.</summary>
    Browser,
    /// <summary>Media captured playing in the browser.</summary>
    Captured,
}

/// <summary>
/// Underlying values rise from Low to High, so comparisons follow priority.
/// </summary>
public enum DownloadPriority
{
    Low,
    Normal,
    High,
}

public enum DownloadStatus
{
    Queued,
    Connecting,
    Downloading,
    Processing,
    Paused,
    Completed,
    Failed,
    Canceled,
    Error,
}
