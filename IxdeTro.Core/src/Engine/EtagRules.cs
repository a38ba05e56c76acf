using System.Globalization;

namespace IxdeTro.Core.Engine;

/// <summary>
/// Reads nginx-style strong ETags, which carry the file's modification time and byte length in hex,
/// to tell when the file behind one address was rewritten between two responses.
/// </summary>
internal static class EtagRules
{
    /// <summary>
    /// True when both tags are nginx tags of the same size (equal to <paramref name="totalBytes"/> when
    /// that is positive) but with different modification times. Any tag that cannot be read gives false.
    /// </summary>
    public static bool SameNginxFile(string a, string b, long totalBytes)
    {
        if (!TryParse(a, out var timeA, out var sizeA) || !TryParse(b, out var timeB, out var sizeB))
        {
            return false;
        }
        // Example: "5f3a1b2c-1000" and "5f3a1c00-1000" give true when totalBytes is 0 or 4096
        // (0x1000). Equal mtimes mean the file is unchanged, and different sizes are not treated
        // as the same file.
        return sizeA == sizeB
            && (totalBytes <= 0 || sizeA == totalBytes)
            && timeA != timeB;
    }

    /// <summary>
    /// Splits an opaque tag into its mtime and size, the form nginx gives every file it serves:
    /// <c>"{mtime}-{size}"</c>, hex in both fields. Anything else, and any weak tag, comes back false.
    /// </summary>
    private static bool TryParse(string tag, out long time, out long size)
    {
        time = size = 0;
        var t = tag.Trim();
        // Checked before the quotes are stripped, because the weak prefix sits outside them.
        if (t.StartsWith("W/", StringComparison.Ordinal)) return false;
        t = t.Trim('"');

        int split = t.IndexOf('-');
        // Rejects a leading or trailing '-', so both fields are non-empty.
        if (split <= 0 || split >= t.Length - 1) return false;
        // Exactly one separator is expected.
        if (t.IndexOf('-', split + 1) >= 0) return false;

        // Bare hex digits only: no "0x" prefix and no sign. Each field must fit in a long.
        return long.TryParse(t.AsSpan(0, split), NumberStyles.AllowHexSpecifier,
                CultureInfo.InvariantCulture, out time)
            && long.TryParse(t.AsSpan(split + 1), NumberStyles.AllowHexSpecifier,
                CultureInfo.InvariantCulture, out size);
    }
}
