using System.Windows.Controls.Primitives;
using System.Windows.Media.Animation;

namespace IxdeTro.App;

/// <summary>Moves a progress bar to a new value over one refresh tick instead of in a jump.</summary>
public static class Smooth
{
    public static void SetValue(RangeBase bar, double value)
    {
        if (value == bar.Value) return;
        // Going back (a restart) jumps; only progress forwards glides.
        if (value < bar.Value)
        {
            bar.BeginAnimation(RangeBase.ValueProperty, null);
            bar.Value = value;
            return;
        }
        bar.BeginAnimation(RangeBase.ValueProperty, new DoubleAnimation(value, TimeSpan.FromMilliseconds(250)));
    }
}
