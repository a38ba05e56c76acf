using System.Text.Json.Serialization;

namespace IxdeTro.Core.Engine;

/// <summary>
/// What the browser extension shows when a page has video: one entry per grabbable stream,
/// plus the page title and, if something went wrong, an error.
/// </summary>
public sealed class FormatList
{
    /// <summary>
    /// A list defaults to ok with no options, so an error response must set Ok to false itself.
    /// </summary>
    [JsonPropertyName("ok")]    public bool Ok { get; set; } = true;
    [JsonPropertyName("title")] public string Title { get; set; } = "";
    [JsonPropertyName("error")] public string? Error { get; set; }

    [JsonPropertyName("options")]
    public List<FormatOption> Options { get; set; } = new();
}

public sealed class FormatOption
{
    [JsonPropertyName("id")]    public string Id { get; set; } = "";
    [JsonPropertyName("label")] public string Label { get; set; } = "";
    [JsonPropertyName("audio")] public bool Audio { get; set; }
    /// <summary>
    /// A size of -1 means unknown, so 0 remains a real zero-byte size.
    /// </summary>
    [JsonPropertyName("size")]  public long Size { get; set; } = -1;   // -1 = unknown
    /// <summary>Optional note shown with this format.</summary>
    [JsonPropertyName("note")]  public string? Note { get; set; }
}
