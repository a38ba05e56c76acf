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
    Downloading,
    Processing,
    Paused,
    Completed,
    Failed,
    Canceled,
}
