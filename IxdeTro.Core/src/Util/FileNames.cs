namespace IxdeTro.Core.Util;

/// <summary>File names for downloads: taken from a link, made safe for Windows, kept unique.</summary>
public static class FileNames
{
    private static readonly char[] Invalid = "<>:\"/\\|?*".ToCharArray();

    /// <summary>The last path segment of the link, unescaped; "download" when the link names none.</summary>
    public static string FromUrl(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)) return "download";
        var last = uri.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries).LastOrDefault();
        return Sanitize(last == null ? "" : Uri.UnescapeDataString(last));
    }

    /// <summary>
    /// Replaces characters Windows refuses in a name with '_' and drops trailing dots and spaces;
    /// an empty result becomes "download". Very long names are cut, keeping the extension.
    /// </summary>
    public static string Sanitize(string name)
    {
        var chars = name.Select(c => c < 32 || Invalid.Contains(c) ? '_' : c).ToArray();
        var clean = new string(chars).Trim().TrimEnd('.', ' ');
        if (clean.Length > 180)
        {
            var ext = Path.GetExtension(clean);
            clean = clean[..(180 - ext.Length)] + ext;
        }
        return clean.Length == 0 ? "download" : clean;
    }

    /// <summary>
    /// The name itself when <paramref name="taken"/> says its full path in <paramref name="folder"/>
    /// is free, else "name (2).ext", "name (3).ext"… up to the first free one.
    /// </summary>
    public static string Unique(string folder, string fileName, Func<string, bool> taken)
    {
        if (!taken(Path.Combine(folder, fileName))) return fileName;
        var stem = Path.GetFileNameWithoutExtension(fileName);
        var ext = Path.GetExtension(fileName);
        for (int n = 2; ; n++)
        {
            var candidate = $"{stem} ({n}){ext}";
            if (!taken(Path.Combine(folder, candidate))) return candidate;
        }
    }
}
