namespace IxdeTro.Core.Video;

/// <summary>One selectable quality row built from yt-dlp's format list.</summary>
public sealed class VideoQualityOption
{
    public string Id { get; set; } = "";
    public string Label { get; set; } = "";
    public string Detail { get; set; } = "";
    public List<string> Containers { get; set; } = [];
    public int? Height { get; set; }
    public double? Fps { get; set; }
    /// <summary>
    /// Either id may be null. VideoJob downloads audio separately only when its id differs from the
    /// video id.
    /// </summary>
    public string? VideoFormatId { get; set; }
    public string? AudioFormatId { get; set; }
    public string? VideoCodec { get; set; }
    public string? AudioCodec { get; set; }
    public long? SizeEstimate { get; set; }
    public bool AudioOnly { get; set; }
    public bool IsHls { get; set; }
    /// <summary>Native container of the source file ("mp4", "webm", "ts", ...).</summary>
    public string? SourceExtension { get; set; }

    /// <summary>
    /// Direct files offer MP4 first, plus their own container when it differs.
    /// </summary>
    public static List<string> DirectContainers(string? ext)
    {
        // Example: "webm" gives ["mp4", "webm"], while null, empty or "mp4" give ["mp4"].
        bool nonMp4 = !string.IsNullOrEmpty(ext) && ext != "mp4";
        return nonMp4 ? ["mp4", ext!] : ["mp4"];
    }
}

/// <summary>
/// VideoJob builds one per run, with cookie text unprotected from the item's stored copy.
/// </summary>
public sealed class YtDlpRequest
{
    public string Url { get; set; } = "";
    public string? Referrer { get; set; }
    public string? UserAgent { get; set; }
    public string? NetscapeCookies { get; set; }
}

/// <summary>The complete yt-dlp metadata for a page that contains video.</summary>
public sealed class VideoProbe
{
    public string Title { get; set; } = "";
    public string SourceUrl { get; set; } = "";
    public string? WebpageUrl { get; set; }
    public string? Thumbnail { get; set; }
    public string? Extractor { get; set; }
    public string? Uploader { get; set; }
    public double? Duration { get; set; }
    public bool IsLive { get; set; }
    public bool HasDrm { get; set; }
    public List<VideoQualityOption> Options { get; set; } = [];
}
