using System.Text.Json.Serialization;

namespace IxdeTro.Core.Streams;

/// <summary>One Spotify song, as shown in the queue and written as song metadata.</summary>
public sealed class TrackMeta
{
    [JsonPropertyName("cover")]
    public string? CoverUrl {
        get; set;
    }

    [JsonPropertyName("durationMs")]
    public long DurationMs {
        get; set;
    }

    [JsonPropertyName("title")]
    public string Title { get; set; } = "";

    /// <summary>Artists separated by a comma.</summary>
    [JsonPropertyName("artists")]
    public string Artists { get; set; } = "";

    [JsonPropertyName("album")]
    public string Album { get; set; } = "";

    /// <summary>Artists and title, or the title alone when there are no artists.</summary>
    [JsonIgnore]
    public string DisplayName => string.IsNullOrWhiteSpace(Artists) ? Title : $"{Artists} - {Title}";

    /// <summary>
    /// yt-dlp searches YouTube for exactly this: the first artist, the title and "audio".
    /// </summary>
    [JsonIgnore]
    public string SearchUrl => ("ytsearch1:" + Artists.Split(',')[0].Trim() + " - " + Title + " audio").Replace('\n', ' ');

    /// <summary>
    /// Two tracks are equal only when every stored field matches, so the same song with a different
    /// cover or length counts as different.
    /// </summary>
    public override bool Equals(object? obj) =>
        obj is TrackMeta other
        && other.Title == Title
        && other.Artists == Artists
        && other.Album == Album
        && other.CoverUrl == CoverUrl
        && other.DurationMs == DurationMs;

    /// <summary>
    /// Uses the same fields as Equals, so equal tracks always hash alike.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(Title, Artists, Album, CoverUrl, DurationMs);

    public override string ToString() => $"{DisplayName} [{Album}] {CoverUrl} {DurationMs}";
}

/// <summary>A Spotify playlist or album with its whole track list.</summary>
public sealed record SpotifyCollection(string Kind, string Name, List<TrackMeta> Tracks);
