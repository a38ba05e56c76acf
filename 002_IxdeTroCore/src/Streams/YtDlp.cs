namespace IxdeTro.Core.Streams;

/// <summary>
/// Finding and running yt-dlp, which reads the video off a site's page: wherever the settings say,
/// next to the app, inside IxdeTro's own tools folder, or on PATH — where Ffmpeg looks.
/// </summary>
public static class YtDlp
{
    private static string ExeName => OperatingSystem.IsWindows() ? "yt-dlp.exe" : "yt-dlp";
    private static string DenoName => OperatingSystem.IsWindows() ? "deno.exe" : "deno";

    public static string? Find(string? configuredPath) => FindProgram(configuredPath, ExeName);

    /// <summary>
    /// The Deno that yt-dlp would use to read YouTube's player: beside that yt-dlp first, then where
    /// the other helpers are looked for.
    /// </summary>
    public static string? FindJsRuntime(string? ytDlpExe)
    {
        var beside = Path.GetDirectoryName(ytDlpExe ?? "");
        return !string.IsNullOrEmpty(beside) && File.Exists(Path.Combine(beside, DenoName))
            ? Path.Combine(beside, DenoName)
            : FindProgram(null, DenoName);
    }

    private static string? FindProgram(string? configuredPath, string exeName)
    {
        // The setting may name the program itself or the folder holding it.
        if (!string.IsNullOrWhiteSpace(configuredPath))
        {
            if (File.Exists(configuredPath)) return configuredPath;
            var inDir = Path.Combine(configuredPath, exeName);
            if (File.Exists(inDir)) return inDir;
        }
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
}
