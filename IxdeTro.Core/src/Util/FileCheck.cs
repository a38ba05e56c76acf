namespace IxdeTro.Core.Util;

/// <summary>
/// Looks at the start of a finished download for the signs that it isn't the file its name says:
/// a web page (a login or error page saved under the file's name), or a known file type whose
/// signature isn't there.
/// </summary>
public static class FileCheck
{
    private static readonly Dictionary<string, byte[]> Signatures = new(StringComparer.OrdinalIgnoreCase)
    {
        [".zip"] = "PK"u8.ToArray(), [".docx"] = "PK"u8.ToArray(), [".xlsx"] = "PK"u8.ToArray(),
        [".pptx"] = "PK"u8.ToArray(), [".apk"] = "PK"u8.ToArray(), [".jar"] = "PK"u8.ToArray(),
        [".pdf"] = "%PDF"u8.ToArray(), [".exe"] = "MZ"u8.ToArray(), [".msi"] = [0xD0, 0xCF, 0x11, 0xE0],
        [".7z"] = [0x37, 0x7A, 0xBC, 0xAF], [".rar"] = "Rar!"u8.ToArray(), [".gz"] = [0x1F, 0x8B],
        [".png"] = [0x89, 0x50, 0x4E, 0x47], [".jpg"] = [0xFF, 0xD8, 0xFF], [".jpeg"] = [0xFF, 0xD8, 0xFF],
        [".gif"] = "GIF8"u8.ToArray(),
    };

    /// <summary>What is wrong with the file at <paramref name="partPath"/>, or null. Reading it may throw IOException.</summary>
    public static string? Problem(string partPath, string fileName)
    {
        var head = new byte[512];
        int read;
        using (var fs = new FileStream(partPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            read = fs.ReadAtLeast(head, head.Length, throwOnEndOfStream: false);
        if (read == 0) return null;

        var ext = Path.GetExtension(fileName).ToLowerInvariant();
        var text = System.Text.Encoding.ASCII.GetString(head, 0, read).TrimStart().ToLowerInvariant();
        if (ext is not (".htm" or ".html" or ".xhtml") && (text.StartsWith("<!doctype html") || text.StartsWith("<html")))
            return "it is a web page, not the file";
        if (Signatures.TryGetValue(ext, out var sig) && !head.AsSpan(0, read).StartsWith(sig))
            return $"it doesn't start the way a {ext.TrimStart('.').ToUpperInvariant()} file does";
        return null;
    }
}
