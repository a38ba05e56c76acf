using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using IxdeTro.Core.Util;

namespace IxdeTro.App.Controls;

/// <summary>Live speed graph: an anti-aliased filled curve of the last 120 samples with
/// a gridded background and a rising accent gradient. Zero deps; redraws only on a new sample.</summary>
public sealed class SpeedGraph : FrameworkElement
{
    private readonly List<double> _samples = new();
    private const int MaxSamples = 120;

    private Color ResColor(string key, Color fallback)
        => TryFindResource(key) is SolidColorBrush b ? b.Color : fallback;

    public void AddSample(double bytesPerSecond)
    {
        _samples.Add(Math.Max(0, bytesPerSecond));
        // Only one sample is added per call, so removing the oldest keeps the count at MaxSamples
        // or below.
        if (_samples.Count > MaxSamples) _samples.RemoveAt(0);
        InvalidateVisual();
    }

    protected override void OnRender(DrawingContext dc)
    {
        double w = ActualWidth, h = ActualHeight;
        if (w <= 0 || h <= 0) return;

        Color accent = ResColor("AccentBrush", Color.FromRgb(0x5b, 0x8c, 0xff));
        Color line = ResColor("BorderBrush", Color.FromRgb(0x27, 0x2d, 0x39));
        Brush bg = Frozen(new SolidColorBrush(ResColor("GraphBackBrush", Color.FromRgb(0x13, 0x16, 0x1c))));
        Pen gridPen = FrozenPen(line, 1);
        Pen curvePen = FrozenPen(accent, 1.6);
        Brush fill = Frozen(new LinearGradientBrush(
            Color.FromArgb(0x70, accent.R, accent.G, accent.B), Color.FromArgb(0x05, accent.R, accent.G, accent.B), 90));
        Brush axisText = Frozen(new SolidColorBrush(ResColor("FaintBrush", Color.FromRgb(0x8c, 0x95, 0xa8))));

        // The rounded clip with a radius of 8 is pushed before drawing and popped at the end, so
        // the background, grid and curve all share the rounded corners.
        dc.PushClip(new RectangleGeometry(new Rect(0, 0, w, h), 8, 8));
        dc.DrawRectangle(bg, null, new Rect(0, 0, w, h));
        // 3 horizontal grid lines
        for (int i = 1; i < 4; i++)
            dc.DrawLine(gridPen, new Point(0, h * i / 4.0), new Point(w, h * i / 4.0));

        if (_samples.Count >= 2)
        {
            // Samples are clamped to zero or more, so an all-zero buffer gives a peak of 1 and a
            // flat line on the baseline.
            double peak = Math.Max(_samples.Max(), 1);                // floor of 1 B/s avoids a divide-by-zero blowup on tiny speeds
            // Spacing is MaxSamples - 1 gaps for MaxSamples samples (119 for 120), so a full
            // buffer spans exactly the width.
            double step = w / (MaxSamples - 1);                      // slots for a full buffer, so old samples slide off the left edge
            double top = 16, bottom = h - 2;                           // headroom above the tallest sample for the peak label
            // The newest sample sits at the right edge and older ones step leftward; a sample's
            // height is its share of the peak, so the peak reaches y = 16.
            Point P(int idx) => new(w - (_samples.Count - 1 - idx) * step,
                bottom - (_samples[idx] / peak) * (bottom - top));

            var area = new StreamGeometry();
            using (var ctx = area.Open())
            {
                // The area starts on the baseline below the oldest point and ends on the baseline
                // below the newest, so the gradient fill closes along the bottom edge.
                ctx.BeginFigure(new Point(P(0).X, bottom), true, true);
                for (int i = 0; i < _samples.Count; i++) ctx.LineTo(P(i), true, true);
                ctx.LineTo(new Point(P(_samples.Count - 1).X, bottom), true, false);
            }
            area.Freeze();
            dc.DrawGeometry(fill, null, area);

            var curve = new StreamGeometry();
            using (var ctx = curve.Open())
            {
                ctx.BeginFigure(P(0), false, false);
                for (int i = 1; i < _samples.Count; i++) ctx.LineTo(P(i), true, true);
            }
            curve.Freeze();
            dc.DrawGeometry(null, curvePen, curve);

            // The label is drawn only when the peak is above the 1 B/s floor, which means no label
            // for idle transfers.
            if (peak > 1)                                           // label the tallest sample's value in the corner
            {
                var label = new FormattedText("peak " + Format.Bytes((long)peak) + "/s",
                    System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
                    new Typeface("Segoe UI"), 10.5, axisText, VisualTreeHelper.GetDpi(this).PixelsPerDip);
                dc.DrawText(label, new Point(8, 3));
            }
        }
        dc.Pop();
    }

    private static Brush Frozen(Brush b) { b.Freeze(); return b; }
    private static Pen FrozenPen(Color c, double thickness)
    { var p = new Pen(new SolidColorBrush(c), thickness) { LineJoin = PenLineJoin.Round }; p.Freeze(); return p; }
}
