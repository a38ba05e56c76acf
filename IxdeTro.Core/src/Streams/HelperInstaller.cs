using System.IO.Compression;
using System.Net.Http;
using IxdeTro.Core.Engine;

namespace IxdeTro.Core.Streams;

/// <summary>
/// A tool IxdeTro uses but doesn't ship, fetched once from its own project -- straight from the
/// source, pinned to nothing, so there's nothing of ours in the middle. IxdeTro stays small, and a
/// fix upstream reaches people without an update of our own. Lives in %LOCALAPPDATA%
/// \IxdeTro\tools.
///
/// The whole install is cancelable: a cancel deletes the half-written download and never replaces
/// an installed tool, so the next click is a clean retry rather than a file nobody knows the state of.
/// </summary>
public static class HelperInstaller
{
    /// <summary>yt-dlp -- reads sites' video (YouTube included). One .exe, replaced as-is.</summary>
    public static readonly Helper YtDlpHelper = new(
        "yt-dlp", "https://github.com/yt-dlp/yt-dlp/releases/latest/download/yt-dlp.exe",
        IsZip: false, new[] { "yt-dlp.exe" },
        "reads YouTube and other site videos");

    /// <summary>FFmpeg from its auto-builds -- joins video+audio into one file. A zip, so a little
    /// of it is taken out and kept (FFmpeg ships ffprobe too, and it's worth having).</summary>
    public static readonly Helper FfmpegHelper = new(
        "ffmpeg", "https://github.com/yt-dlp/FFmpeg-Builds/releases/download/latest/ffmpeg-master-latest-win64-gpl.zip",
        IsZip: true, new[] { "ffmpeg.exe", "ffprobe.exe" },
        "joins HD video and audio");

    /// <summary>
    /// Deno, for one reason: yt-dlp periodically has to decode what YouTube sends it, and without a
    /// runtime it can do only some of what a link has to offer -- the rest is silently missing from
    /// the list, which means "no video found" now and then and nothing you can do. Not a converter;
    /// just the thing yt-dlp asks for.
    /// </summary>
    public static readonly Helper DenoHelper = new(
        "Deno", "https://github.com/denoland/deno/releases/latest/download/deno-x86_64-pc-windows-msvc.zip",
        IsZip: true, new[] { "deno.exe" },
        "lets yt-dlp read YouTube's player");

    /// <summary>Every tool IxdeTro knows how to fetch.</summary>
    public static readonly Helper[] All = { YtDlpHelper, FfmpegHelper, DenoHelper };

    public static string ToolsDir
    {
        get
        {
            string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            if (string.IsNullOrEmpty(local)) local = Path.GetTempPath();   // a machine set up oddly
            return Path.Combine(local, "IxdeTro", "tools");
        }
    }

    /// <summary>Found now, and so able to do its job without installing anything.</summary>
    public static bool IsAvailable(Helper h, AppSettings settings) => h == YtDlpHelper
        ? YtDlp.Find(settings.YtDlpPath) != null
        : h == FfmpegHelper
            ? Ffmpeg.Find(settings.FfmpegPath) != null
            // The same lookup made for the yt-dlp that's found, so "available" here means
            // yt-dlp will actually find it when it runs.
            : h == DenoHelper
                ? YtDlp.FindJsRuntime(YtDlp.Find(settings.YtDlpPath)) != null
                : false;

    /// <summary>
    /// Fetches the helper from its project and puts it in place. GitHub's download links go through
    /// redirects to a CDN; HttpClient follows them. A download that is too small to be the real
    /// thing (a blocked network, an error page) is refused rather than installed.
    /// </summary>
    public static async Task InstallAsync(HttpClient http, Helper helper,
                                          IProgress<(long done, long total)>? progress,
                                          CancellationToken ct)
    {
        Directory.CreateDirectory(ToolsDir);
        // Named per helper, so different helpers never share a download file. FileMode.Create
        // truncates a leftover file.
        string download = Path.Combine(ToolsDir, helper.Name + ".download");
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, helper.Url);
            req.Headers.TryAddWithoutValidation("User-Agent", "IxdeTro");
            // Only headers are awaited, so the body streams through the loop below with progress
            // and cancellation, rather than being buffered whole.
            using var resp = await http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct)
                                       .ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode)
                throw new HttpRequestException($"GitHub answered {(int)resp.StatusCode} {resp.ReasonPhrase} for {helper.Name}.");

            // -1 when the server sends no length, so progress receivers must handle an unknown
            // total.
            long total = resp.Content.Headers.ContentLength ?? -1;
            await using var net = await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
            // This block closes the file before it is moved or opened as a zip.
            await using (var file = new FileStream(download, FileMode.Create, FileAccess.Write))
            {
                var buffer = new byte[128 * 1024];
                long done = 0;
                int n;
                while ((n = await net.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
                {
                    await file.WriteAsync(buffer.AsMemory(0, n), ct).ConfigureAwait(false);
                    done += n;
                    progress?.Report((done, total));
                }
            }

            if (!helper.IsZip)
            {
                // A non-zip helper is a single file, saved under its first executable name.
                Replace(download, Path.Combine(ToolsDir, helper.Executables[0]));
                return;
            }

            // Declared inside the try block, so the archive is closed before the finally block
            // deletes the download; Windows won't delete an open file.
            using var zip = ZipFile.OpenRead(download);
            foreach (string exe in helper.Executables)
            {
                // Matches on file name alone, ignoring folders inside the archive,
                // case-insensitively. The first match wins.
                var entry = zip.Entries.FirstOrDefault(e =>
                    string.Equals(Path.GetFileName(e.FullName), exe, StringComparison.OrdinalIgnoreCase));
                if (entry == null)
                {
                    // Only the main one is required; a missing companion isn't a reason to refuse
                    // the whole tool -- whatever it needed will say so when it's needed.
                    if (exe == helper.Executables[0]) throw new InvalidDataException(exe + " wasn't in the " + helper.Name + " download.");
                    continue;
                }
                string destination = Path.Combine(ToolsDir, exe);
                // Each executable is extracted beside its destination and only swapped in by
                // Replace, so a bad entry leaves the installed copy untouched.
                string extractTo = destination + ".new";
                entry.ExtractToFile(extractTo, overwrite: true);
                Replace(extractTo, destination);
            }
        }
        finally
        {
            // This always runs, including on cancel, so a partial download never survives. A
            // non-zip download has already been moved by then, so nothing is deleted. Errors are
            // swallowed so cleanup can't hide the exception that got here.
            try { if (File.Exists(download)) File.Delete(download); } catch { }
        }
    }

    // Swap a finished file in for the real name only once it's safely on disk, so a failed
    // download never replaces a working copy with a half-written one.
    private static void Replace(string source, string dest)
    {
        // Anything under 1 KiB is refused. For a zip, this applies to each extracted executable,
        // not to the archive.
        if (new FileInfo(source).Length < 1024) throw new InvalidDataException("The downloaded file looks broken.");
        File.Move(source, dest, overwrite: true);
    }
}
