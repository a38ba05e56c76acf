using System.Windows.Media;

namespace IxdeTro.App;

/// <summary>Icon-font glyph and colour for each download category; "Other" is the fallback.</summary>
public static class CategoryVisuals
{
    public static readonly Dictionary<string, string> Glyphs = new()
    {
        ["Compressed"] = "\uF012", ["Documents"] = "\uE8A5", ["Music"] = "\uE8D6", ["Video"] = "\uE714",
        ["Programs"] = "\uE7B8", ["Images"] = "\uE91B", ["Other"] = "\uE7C3",
    };

    public static readonly Dictionary<string, Brush> Brushes = new()
    {
        ["Compressed"] = Make(0xE0, 0xA0, 0x30), ["Documents"] = Make(0x4A, 0x90, 0xE2), ["Music"] = Make(0xD6, 0x5D, 0xB1),
        ["Video"] = Make(0xE5, 0x53, 0x4B), ["Programs"] = Make(0x7B, 0x6C, 0xF2), ["Images"] = Make(0x3B, 0xB2, 0x73),
        ["Other"] = Make(0x8C, 0x95, 0xA8),
    };

    private static Brush Make(byte r, byte g, byte b)
    {
        var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
        brush.Freeze();
        return brush;
    }
}
