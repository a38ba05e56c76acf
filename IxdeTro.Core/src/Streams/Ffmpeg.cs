using System.Diagnostics;
using IxdeTro.Core.Engine;

namespace IxdeTro.Core.Streams;

/// <summary>
/// Finding and running ffmpeg: wherever the settings say, next to the app,
/// inside IxdeTro's own tools folder, or on PATH.
/// </summary>
public static class Ffmpeg
{
    private static string ExeName => OperatingSystem.IsWindows() ? "ffmpeg.exe" : "ffmpeg";

    public static string? Find(string? configuredPath) => Find(configuredPath, ExeName);

    /// <summary>A helper program by its file name, looked for where ffmpeg is (yt-dlp and Deno live there too).</summary>
    internal static string? Find(string? configuredPath, string exeName)
    {
        // The setting may name the program itself or the folder holding it; both are tried before
        // any other place.
        if (!string.IsNullOrWhiteSpace(configuredPath))
        {
            if (File.Exists(configuredPath))
                return configuredPath;
            var inDir = Path.Combine(configuredPath, exeName);
            if (File.Exists(inDir))
                return inDir;
        }
        // Order is the search priority: app folder, then the tools folder, then each PATH entry in
        // turn.
        var candidates = new List<string>
        {
            Path.Combine(AppContext.BaseDirectory, exeName),
            Path.Combine(HelperInstaller.ToolsDir, exeName),
        };
        var path = Environment.GetEnvironmentVariable("PATH") ?? "";
        candidates.AddRange(path.Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries)
            .Select(dir => Path.Combine(dir.Trim('"'), exeName)));
        return candidates.FirstOrDefault(File.Exists);
    }

    /// <summary>
    /// Runs ffmpeg to completion, or turns a failed run into an IOException
    /// carrying the last two lines it printed to its error output.
    /// Stops the run with the caller: a cancelled download kills ffmpeg too.
    /// </summary>
    public static async Task RunAsync(string exe, IEnumerable<string> args, CancellationToken ct,
        string failure = "ffmpeg couldn't merge the video")
    {
        var psi = new ProcessStartInfo(exe) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardError = true, RedirectStandardOutput = true };
        foreach (var a in args)
            psi.ArgumentList.Add(a);
        // Start can return null without throwing; that case becomes the same IOException callers
        // already handle.
        using var proc = Process.Start(psi) ?? throw new IOException("Couldn't start ffmpeg.");
        // Drain both pipes at once: an unread pipe fills up and blocks ffmpeg.
        var errTask = proc.StandardError.ReadToEndAsync(ct);
        var outTask = proc.StandardOutput.ReadToEndAsync(ct);
        try { await proc.WaitForExitAsync(ct).ConfigureAwait(false); }
        catch (OperationCanceledException) { try { proc.Kill(entireProcessTree: true); } catch { } throw; }
        if (proc.ExitCode != 0)
        {
            var log = await errTask.ConfigureAwait(false);
            // Only the last two non-empty lines are kept, e.g. a ten-line log yields lines nine
            // and ten joined by a space.
            var tail = string.Join(" ", log.Split('\n', StringSplitOptions.RemoveEmptyEntries).TakeLast(2)).Trim();
            throw new IOException(failure + " (" + tail + ")");
        }
        // Awaited so the output read finishes before the process is disposed.
        await outTask.ConfigureAwait(false);
    }
}
