using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using IxdeTro.Core.Util;

namespace IxdeTro.Core.Streams;

/// <summary>
/// Finding and running yt-dlp, which reads the video off a site's page: wherever the settings say,
/// next to the app, inside IxdeTro's own tools folder, or on PATH — where Ffmpeg looks.
/// </summary>
public static class YtDlp
{
    private static string ExeName => OperatingSystem.IsWindows() ? "yt-dlp.exe" : "yt-dlp";
    private static string DenoName => OperatingSystem.IsWindows() ? "deno.exe" : "deno";

    public static string? Find(string? configuredPath) => Ffmpeg.Find(configuredPath, ExeName);

    /// <summary>
    /// The Deno that yt-dlp would use to read YouTube's player: beside that yt-dlp first, then where
    /// the other helpers are looked for.
    /// </summary>
    public static string? FindJsRuntime(string? ytDlpExe)
    {
        var beside = Path.GetDirectoryName(ytDlpExe ?? "");
        return !string.IsNullOrEmpty(beside) && File.Exists(Path.Combine(beside, DenoName))
            ? Path.Combine(beside, DenoName)
            : Ffmpeg.Find(null, DenoName);
    }

    // Sites whose pages go to yt-dlp straight away, known by their host alone.
    private static readonly string[] SiteHosts =
    [
        "youtube.com", "youtu.be", "vimeo.com", "dailymotion.com", "twitch.tv", "tiktok.com", "instagram.com",
        "facebook.com", "twitter.com", "x.com", "reddit.com", "soundcloud.com", "bilibili.com", "rumble.com",
    ];

    public static bool IsSitePage(string url) => Uri.TryCreate(url, UriKind.Absolute, out var u)
        && SiteHosts.Any(h => u.Host.Equals(h, StringComparison.OrdinalIgnoreCase)
                              || u.Host.EndsWith("." + h, StringComparison.OrdinalIgnoreCase));

    /// <summary>Every run of yt-dlp, its command and what it printed, in one log beside the downloads' logs.</summary>
    public static string LogPath => Path.Combine(DownloadLog.Folder, "yt-dlp.log");

    public static void Log(string text) => DownloadLog.Write("yt-dlp", text);

    public static ProcessStartInfo NewStartInfo(string exe, List<string> args)
    {
        var psi = new ProcessStartInfo(exe)
        {
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardOutput = true, RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8,
        };
        // Titles and paths come back in UTF-8 whatever the console's code page is.
        psi.Environment["PYTHONIOENCODING"] = "utf-8";
        foreach (var a in args) psi.ArgumentList.Add(a);
        return psi;
    }

    /// <summary>The arguments as one command line for the log, quoted where they need it.</summary>
    public static string Describe(List<string> args) => string.Join(" ", args.Select(a =>
        a.Length == 0 || a.Any(c => char.IsWhiteSpace(c) || c == '"') ? "\"" + a.Replace("\"", "\\\"") + "\"" : a));

    /// <summary>A number yt-dlp printed ("1234", "1234.5"); "NA" or anything else gives 0.</summary>
    public static long ParseLong(string s)
        => double.TryParse(s.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? (long)v : 0;

    /// <summary>A warning in the output that says why the run failed better than its ERROR line does.</summary>
    public static string? ExplainWarnings(string output)
    {
        var warnings = output.Split('\n').Where(l => l.StartsWith("WARNING:", StringComparison.Ordinal)).ToList();
        bool Has(params string[] bits) => warnings.Any(w => bits.Any(b => w.Contains(b, StringComparison.OrdinalIgnoreCase)));
        if (Has("JavaScript runtime", "JS runtime", "challenge solving failed", "nsig extraction failed"))
            return "yt-dlp couldn't read this site's player: it needs Deno, which isn't installed. Install it in Settings → Video, then try again.";
        if (Has("ffmpeg is not installed", "ffmpeg not found"))
            return "This video needs ffmpeg to join its video and sound, and ffmpeg isn't installed. Install it in Settings → Video.";
        return null;
    }

    /// <summary>The last ERROR line without yt-dlp's tags and its plea to report the issue; null when there is none.</summary>
    public static string? CleanError(string errors)
    {
        var line = errors.Split('\n').Select(l => l.Trim()).LastOrDefault(l => l.Length > 0);
        if (line is null) return null;
        // "ERROR: [generic] abc: Unable to ... (caused by ...); please report ..." keeps "Unable to ...".
        line = Regex.Replace(line, @"^ERROR:\s*(\[[^\]]+\]\s*(\S+:\s)?)?", "");
        line = Regex.Replace(line, @"\s*(\(caused by|; please report).*$", "");
        if (line.StartsWith("Unsupported URL", StringComparison.OrdinalIgnoreCase))
            return "No video was found on this page.";
        return line.Length > 300 ? line[..300] + "…" : line;
    }

    /// <summary>Points yt-dlp at the Deno found for it, so it can read YouTube's player.</summary>
    public static IEnumerable<string> RuntimeArgs(string exe)
        => FindJsRuntime(exe) is { } deno ? ["--js-runtimes", "deno:" + deno] : [];

    /// <summary>
    /// The browser's referrer and user agent as headers, and its cookies (a Cookie header's
    /// "a=1; b=2") as the Netscape cookie file yt-dlp reads, valid for the page's host only.
    /// </summary>
    public static IEnumerable<string> HeaderArgs(string? referrer, string? cookies, string? userAgent, string url)
    {
        var args = new List<string>();
        if (!string.IsNullOrWhiteSpace(referrer)) args.AddRange(["--add-headers", "Referer:" + referrer.Trim()]);
        if (!string.IsNullOrWhiteSpace(userAgent)) args.AddRange(["--add-headers", "User-Agent:" + userAgent.Trim()]);
        if (!string.IsNullOrWhiteSpace(cookies) && Uri.TryCreate(url, UriKind.Absolute, out var u))
        {
            var lines = cookies.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(c => c.Split('=', 2))
                .Select(kv => $"{u.Host}\tFALSE\t/\tFALSE\t0\t{kv[0]}\t{(kv.Length > 1 ? kv[1] : "")}");
            var file = Path.Combine(Path.GetTempPath(), "IxdeTro", $"cookies-{FileNames.Sanitize(u.Host)}.txt");
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            File.WriteAllText(file, "# Netscape HTTP Cookie File\n" + string.Join("\n", lines) + "\n");
            args.AddRange(["--cookies", file]);
        }
        return args;
    }

    /// <summary>Asks yt-dlp (-J) what the page holds: one row per height, best first.</summary>
    public static async Task<SiteVideoInfo> ProbeAsync(string exe, string url, string? referrer, string? cookies,
        string? userAgent, CancellationToken ct)
    {
        var args = new List<string> { "-J", "--no-playlist", "--no-colors" };
        args.AddRange(RuntimeArgs(exe));
        args.AddRange(HeaderArgs(referrer, cookies, userAgent, url));
        args.Add(url);
        Log($"\n=== {DateTime.Now:yyyy-MM-dd HH:mm:ss} probe\n{exe} {Describe(args)}");

        using var proc = Process.Start(NewStartInfo(exe, args)) ?? throw new IOException("Couldn't start yt-dlp.");
        var outTask = proc.StandardOutput.ReadToEndAsync(ct);
        var errTask = proc.StandardError.ReadToEndAsync(ct);
        try { await proc.WaitForExitAsync(ct).ConfigureAwait(false); }
        catch (OperationCanceledException) { try { proc.Kill(entireProcessTree: true); } catch { } throw; }
        var json = await outTask.ConfigureAwait(false);
        var err = await errTask.ConfigureAwait(false);
        Log(err.Trim() + "\n(exit code " + proc.ExitCode + ")");
        if (proc.ExitCode != 0 || !json.TrimStart().StartsWith('{'))
            throw new InvalidOperationException(ExplainWarnings(err)
                ?? CleanError(string.Join("\n", err.Split('\n').Where(l => l.StartsWith("ERROR:", StringComparison.Ordinal))))
                ?? $"yt-dlp stopped with exit code {proc.ExitCode}. Details: {LogPath}");
        return Parse(json);
    }

    private static SiteVideoInfo Parse(string json)
    {
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        // A playlist (several videos on one page) is read as its first video.
        if (root.TryGetProperty("entries", out var entries) && entries.ValueKind == JsonValueKind.Array
            && entries.EnumerateArray().FirstOrDefault(e => e.ValueKind == JsonValueKind.Object) is { ValueKind: JsonValueKind.Object } first)
            root = first;

        var duration = Num(root, "duration");
        var formats = root.TryGetProperty("formats", out var f) && f.ValueKind == JsonValueKind.Array
            ? f.EnumerateArray().ToList() : [root];
        // A missing codec is unknown, so only "none" says a stream lacks video or sound.
        bool HasVideo(JsonElement x) => Str(x, "vcodec") != "none";
        bool HasAudio(JsonElement x) => Str(x, "acodec") != "none";
        // Exact size, yt-dlp's guess, or the bitrate (kbit/s) over the whole length.
        long Size(JsonElement x) => (long)(Num(x, "filesize") ?? Num(x, "filesize_approx") ?? Num(x, "tbr") * 125 * duration ?? 0);
        var audio = formats.Where(x => !HasVideo(x) && HasAudio(x)).OrderByDescending(x => Num(x, "tbr") ?? 0).FirstOrDefault();

        var rows = formats.Where(x => HasVideo(x) && Num(x, "height") > 0)
            .GroupBy(x => (int)Num(x, "height")!.Value)
            .OrderByDescending(g => g.Key)
            .Select(g =>
            {
                var best = g.OrderByDescending(x => Num(x, "tbr") ?? 0).First();
                var merge = !g.Any(HasAudio);
                return new SiteVideoQuality(g.Key, $"{g.Key}p",
                    Size(best) + (HasAudio(best) || audio.ValueKind == JsonValueKind.Undefined ? 0 : Size(audio)), merge);
            }).ToList();
        // A page (or a plain media file) that names no height still has its one video.
        if (rows.Count == 0 && formats.Any(HasVideo))
            rows.Add(new SiteVideoQuality(0, "Original", formats.Where(HasVideo).Max(Size), false));

        var site = Str(root, "extractor_key") ?? "";
        return new SiteVideoInfo
        {
            Title = Str(root, "title") ?? "video",
            Site = site is "Generic" or "HTML5MediaEmbed" ? "" : site,
            DurationSeconds = duration ?? 0,
            Qualities = rows,
        };
    }

    private static string? Str(JsonElement e, string name)
        => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    private static double? Num(JsonElement e, string name)
        => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetDouble() : null;
}
