using IxdeTro.Core.Models;
using IxdeTro.Core.Streams;

namespace IxdeTro.Core.Engine;

/// <summary>
/// Everything needed to queue one download; all properties are init-only, so they are set once at
/// creation.
/// </summary>
public sealed class NewDownload
{
    /// <summary>
    /// The only required property; every other property may be left unset.
    /// </summary>
    public required string Url { get; init; }
    public string? FileName { get; init; }
    public string? Folder { get; init; }
    public string? Category { get; init; }
    /// <summary>
    /// -1 means the size is unknown, and audio picks always pass -1.
    /// </summary>
    public long KnownSize { get; init; } = -1;
    public string? Referrer { get; init; }
    public string? Cookies { get; init; }
    public string? UserAgent { get; init; }

    /// <summary>Which flavour of download this is — a plain file,
    /// an auto-captured raw stream, or a site page to extract.</summary>
    public DownloadKind Kind { get; init; }

    /// <summary>For <see cref="DownloadKind.Stream"/> with separate streams —
    /// the picked variant's video playlist (or only, if muxed).</summary>
    public string? VideoPlaylist { get; init; }
    /// <summary>The picked variant's separate audio playlist, if any.</summary>
    public string? AudioPlaylist { get; init; }
    /// <summary>The picked variant's label and height, shown on the row.</summary>
    public string? QualityLabel { get; init; }
    /// <summary>
    /// For site pages, the height cap taken from an "h" option id; 0 leaves it uncapped.
    /// </summary>
    public int MaxHeight { get; init; }

    /// <summary>Keep only the audio (MP3).</summary>
    public bool AudioOnly { get; init; }

    /// <summary>An audio-only stream to join the primary one, when the player
    /// pairs a video track with a separate audio stream.</summary>
    public string? AudioUrl { get; init; }

    /// <summary>A visitor_data value for a page that needs it, captured from the
    /// player request the browser was watching.</summary>
    public string? VisitorData { get; init; }

    /// <summary>Track tags the browser read off the page's player UI.</summary>
    public TrackMeta? Meta { get; init; }

    /// <summary>Add the item waiting for confirmation; it downloads nothing until started.</summary>
    public bool AwaitingConfirm { get; init; }
}
