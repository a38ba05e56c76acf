using System.Text.Json.Serialization;

namespace IxdeTro.Core.Streams;

/// <summary>One piece of a stream download: a playlist segment (or the init section) of one track.</summary>
public sealed class StreamPart
{
    /// <summary>0 for the video (or only) track, 1 for a separate audio track.</summary>
    public int Track { get; set; }
    /// <summary>Position in the track's playlist, from 1 ("part 1 of 40"); the init section is -1.</summary>
    public int Index { get; set; }
    /// <summary>The fMP4 init section (the playlist's map), which goes before the fragments.</summary>
    public bool IsInit { get; set; }
    public bool Done { get; set; }
    public long Bytes { get; set; }
    /// <summary>A connection is fetching this part now. Not persisted.</summary>
    [JsonIgnore] public bool Active { get; set; }

    /// <summary>The persisted fields; Active stays false.</summary>
    public StreamPart Clone() => new() { Track = Track, Index = Index, IsInit = IsInit, Done = Done, Bytes = Bytes };
}
