/*
 * Holds one sidebar entry's fixed key, label, glyph and category flag with a mutable count,
 * raising change notifications so bound views refresh both the number and its text.
 */
using System.ComponentModel;

namespace IxdeTro.App;

/// <summary>Sidebar entry: key + display name + image resource + live count.</summary>
public sealed class NavItem : INotifyPropertyChanged
{
    private int _count;

    public NavItem(string key, string label, string glyph, bool isCategory)
    {
        Key = key;
        Label = label;
        Glyph = glyph;
        IsCategory = isCategory;
    }

    public string Key { get; }
    public string Label { get; }
    public string Glyph { get; }
    public bool IsCategory { get; }

    public int Count
    {
        get => _count;
        set
        {
            if (_count == value) return;
            _count = value;
            PropertyChanged?.Invoke(this, new(nameof(Count)));
            // CountText is derived from _count, so it needs its own notification; setting the
            // count from 3 to 0 turns the displayed text empty.
            PropertyChanged?.Invoke(this, new(nameof(CountText)));
        }
    }

    public string CountText => _count > 0 ? _count.ToString() : "";

    public event PropertyChangedEventHandler? PropertyChanged;
}
