using System.Globalization;

namespace IxdeTro.Core.Util;

/// <summary>Sizes and times as the windows show them.</summary>
public static class Format
{
    private static readonly string[] Units = { "B", "KB", "MB", "GB", "TB" };

    /// <summary>"512 B", "1.5 MB", "12 GB": one decimal below 10 of a unit, none above.</summary>
    public static string Bytes(long bytes)
    {
        if (bytes < 1024) return Math.Max(0, bytes) + " B";
        double value = bytes;
        int unit = 0;
        while (value >= 1024 && unit < Units.Length - 1) { value /= 1024; unit++; }
        return value.ToString(value < 10 ? "0.#" : "0", CultureInfo.InvariantCulture) + " " + Units[unit];
    }

    /// <summary>"0:42", "12:05", "1:02:03".</summary>
    public static string Duration(TimeSpan time)
    {
        if (time < TimeSpan.Zero) time = TimeSpan.Zero;
        return time.TotalHours >= 1
            ? $"{(int)time.TotalHours}:{time.Minutes:00}:{time.Seconds:00}"
            : $"{time.Minutes}:{time.Seconds:00}";
    }
}
