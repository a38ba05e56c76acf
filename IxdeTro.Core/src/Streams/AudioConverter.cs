using IxdeTro.Core.Engine;
using IxdeTro.Core.Models;
using IxdeTro.Core.Util;

namespace IxdeTro.Core.Streams;

/// <summary>
/// Turns the audio a video download produced into an MP3.
/// </summary>
/// <remarks>
/// ffmpeg pulls the audio out of the downloaded file. The source is removed and the item then points at
/// the new '.mp3' file in the same folder.
/// </remarks>
public static class AudioConverter
{
    /// <summary>kbit/s.</summary>
    public const int Bitrate = 320;

    /// <exception cref="FileNotFoundException">The download produced no file.</exception>
    public static async Task ToMp3Async(DownloadItem item, AppSettings settings, CancellationToken ct)
    {
        string source = item.FullPath;
        if (!File.Exists(source))
            throw new FileNotFoundException("The downloaded file to turn into MP3 is missing.", source);

        string? ffmpeg = Ffmpeg.Find(settings.FfmpegPath);
        if (ffmpeg is null)
        {
            // Better to keep the video than to fail the whole download over a missing optional tool.
            item.Note = "Saved the video instead of an MP3: converting needs ffmpeg. Install it in Settings → Video.";
            return;
        }

        item.Note = "Converting to MP3…";

        // Written next to the source under its own name, then swapped in.
        string temp = source + ".converting.mp3";
        try
        {
            await Ffmpeg.RunAsync(ffmpeg, new[]
            {
                "-y", "-loglevel", "error",
                "-i", source,
                "-vn",                                    // no video - this is an audio file
                "-map", "0:a:0",                          // the source's own (first) audio stream
                "-c:a", "libmp3lame",
                "-b:a", $"{Bitrate}k",
                "-map_metadata", "0", "-id3v2_version", "3",
                temp
            }, ct, "Couldn't convert this to MP3").ConfigureAwait(false);
        }
        catch
        {
            // The partial output is removed and the progress note cleared before the failure
            // propagates.
            TryDelete(temp);
            item.Note = null;
            throw;
        }

        // The source goes only after ffmpeg succeeded, so a failed conversion leaves the video in
        // place.
        File.Delete(source);

        string baseName = Path.GetFileNameWithoutExtension(source);
        // A file name that is only an extension would otherwise give '.mp3' with no base name.
        if (string.IsNullOrWhiteSpace(baseName))
            baseName = "audio";

        // The MP3 gets a name not already used in the folder, so an existing file with the same
        // name isn't overwritten.
        string name = FileNames.Unique(item.Folder, FileNames.Sanitize(baseName + ".mp3"), File.Exists);
        string dest = Path.Combine(item.Folder, name);
        File.Move(temp, dest);

        item.FileName = name;
        // Both counts are set to the new file's size so the item shows as complete for the MP3,
        // not the video.
        long size = new FileInfo(dest).Length;
        item.TotalBytes = size;
        item.DownloadedBytes = size;
        item.Note = null;
    }

    private static void TryDelete(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); } catch { }
    }
}
