namespace IxdeTro.Core.Streams;

/// <summary>What a site's page offers: its title, the site, the length, and the qualities, best first.</summary>
public sealed class SiteVideoInfo
{
    public string Title { get; set; } = "";
    /// <summary>The site's name, e.g. "Youtube"; empty for any other page.</summary>
    public string Site { get; set; } = "";
    public double DurationSeconds { get; set; }
    public List<SiteVideoQuality> Qualities { get; set; } = new();
}

/// <summary>
/// One height on offer (0: whatever the page has). EstimatedBytes is 0 when unknown; NeedsMerge
/// means video and sound come separately at this height, so ffmpeg has to join them.
/// </summary>
public sealed record SiteVideoQuality(int Height, string Label, long EstimatedBytes, bool NeedsMerge);
