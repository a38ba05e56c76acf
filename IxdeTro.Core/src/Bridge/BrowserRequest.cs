using IxdeTro.Core.Util;

namespace IxdeTro.Core.Bridge;

/// <summary>What the browser extension sends about a link: the link, the page's headers, and what it saw.</summary>
public sealed class BrowserRequest
{
    public string Url { get; set; } = "";
    public string? Referrer { get; set; }
    public string? Cookies { get; set; }
    public string? UserAgent { get; set; }
    /// <summary>YouTube's visitor_data from the player request the browser was watching.</summary>
    public string? VisitorData { get; set; }
    public string? FileName { get; set; }
    /// <summary>Size the browser was told; 0 or less when unknown.</summary>
    public long FileSize { get; set; }
    public string? Mime { get; set; }
    /// <summary>The option picked in the extension's format menu (a FormatOption id), if any.</summary>
    public string? Format { get; set; }
    /// <summary>Captured media: the audio stream that plays beside the video one.</summary>
    public string? AudioUrl { get; set; }
    /// <summary>Captured media: the video's height.</summary>
    public int Height { get; set; }
    /// <summary>A page with a video on it, for yt-dlp or the YouTube reader.</summary>
    public bool IsPage { get; set; }
    /// <summary>An HLS playlist.</summary>
    public bool IsStream { get; set; }
    /// <summary>Media captured playing in the browser.</summary>
    public bool IsCaptured { get; set; }

    /// <summary>A file name for the video: the browser's name, else the link's, as .mp4.</summary>
    public string VideoFileName()
    {
        var name = Path.GetFileNameWithoutExtension(string.IsNullOrWhiteSpace(FileName) ? FileNames.FromUrl(Url) : FileName);
        return FileNames.Sanitize(name.Length > 0 ? name : "video") + ".mp4";
    }
}
