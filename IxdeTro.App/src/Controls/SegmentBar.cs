using System;
using System.Windows;
using System.Windows.Media;
using IxdeTro.Core.Models;

namespace IxdeTro.App.Controls;

/// <summary>Map of a download: where each part of the file has arrived (segments by byte range,
/// stream parts as equal cells). Kinds without parts show one bar. Redrawn by InvalidateVisual.</summary>
public sealed class SegmentBar : FrameworkElement
{
    public DownloadItem? Item { get; set; }

    private Color ResColor(string key, Color fallback)
        => TryFindResource(key) is SolidColorBrush b ? b.Color : fallback;

    protected override void OnRender(DrawingContext dc)
    {
        double w = ActualWidth, h = ActualHeight;
        if (w <= 0 || h <= 0) return;

        var done = Frozen(new SolidColorBrush(ResColor("AccentBrush", Color.FromRgb(0x5b, 0x8c, 0xff))));
        var live = Frozen(new SolidColorBrush(ResColor("SuccessBrush", Color.FromRgb(0x4c, 0xc3, 0x8a))));
        dc.PushClip(new RectangleGeometry(new Rect(0, 0, w, h), 4, 4));
        dc.DrawRectangle(Frozen(new SolidColorBrush(ResColor("GraphBackBrush", Color.FromRgb(0x13, 0x16, 0x1c)))),
            null, new Rect(0, 0, w, h));

        var item = Item;
        if (item is not null)
        {
            var parts = item.IsStream ? item.SnapshotParts() : null;
            var segments = item.IsStream ? null : item.SnapshotSegments();
            if (parts is { Count: > 0 } && !item.IsCompleted)
            {
                // One equal cell per part: finished ones filled, running ones in the live colour.
                double cell = w / parts.Count;
                for (int i = 0; i < parts.Count; i++)
                    if (parts[i].Done || parts[i].Active)
                        dc.DrawRectangle(parts[i].Done ? done : live, null, new Rect(i * cell, 0, cell, h));
            }
            else if (segments is { Count: > 0 } && item.TotalBytes > 0 && !item.IsCompleted)
            {
                // Each segment fills from its start as far as it got; a running one shows its edge.
                double scale = w / item.TotalBytes;
                foreach (var s in segments)
                {
                    dc.DrawRectangle(done, null, new Rect(s.Start * scale, 0, Math.Max(0, s.Downloaded * scale), h));
                    if (s.Active) dc.DrawRectangle(live, null, new Rect(Math.Min(w - 2, s.Position * scale), 0, 2, h));
                }
            }
            else
                dc.DrawRectangle(done, null, new Rect(0, 0, w * item.Progress / 100.0, h));
        }
        dc.Pop();
    }

    private static Brush Frozen(Brush b) { b.Freeze(); return b; }
}
