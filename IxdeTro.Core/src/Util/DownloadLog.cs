using IxdeTro.Core.Engine;

namespace IxdeTro.Core.Util;

/// <summary>
/// What happened to a download, one log file per download (or "network" for the connection layer),
/// in the logs folder beside the settings, for when something goes wrong.
/// </summary>
public static class DownloadLog
{
    private static readonly object Lock = new();

    public static string Folder => Path.Combine(AppSettings.DataDir, "logs");

    public static void Write(string name, string text)
    {
        try
        {
            lock (Lock)
            {
                Directory.CreateDirectory(Folder);
                File.AppendAllText(Path.Combine(Folder, FileNames.Sanitize(name) + ".log"),
                    $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {text}{Environment.NewLine}");
            }
        }
        catch (IOException) { /* a log that can't be written never stops a download */ }
        catch (UnauthorizedAccessException) { }
    }

    /// <summary>"206 Partial Content, Content-Range bytes 0-0/5000, 1 bytes, video/mp4": what the server answered.</summary>
    public static string Describe(HttpResponseMessage resp)
    {
        var h = resp.Content.Headers;
        var bits = new List<string> { $"{(int)resp.StatusCode} {resp.ReasonPhrase}" };
        if (h.ContentRange != null) bits.Add("Content-Range " + h.ContentRange);
        if (h.ContentLength is long len) bits.Add(len + " bytes");
        if (h.ContentType != null) bits.Add(h.ContentType.ToString());
        if (resp.Headers.AcceptRanges.Count > 0) bits.Add("Accept-Ranges " + string.Join(",", resp.Headers.AcceptRanges));
        if (resp.RequestMessage?.RequestUri is { } uri) bits.Add("from " + uri.Host);
        return string.Join(", ", bits);
    }
}
