using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace AllaVio;

/// <summary>Small helpers that every screen uses.</summary>
public static class Ui
{
    public static Brush Brush(string key) => (Brush)Application.Current.FindResource(key);

    /// <summary>Looks the key up from that element, so a card with its own palette gets its own.</summary>
    public static Brush Brush(string key, FrameworkElement from) => (Brush)from.FindResource(key);

    public static Visibility Show(bool on) => on ? Visibility.Visible : Visibility.Collapsed;

    public static Geometry Geo(string pathData)
    {
        var geometry = Geometry.Parse(pathData);
        geometry.Freeze();
        return geometry;
    }

    /// <summary>The arc of a ring from 12 o'clock clockwise, for a fraction from 0 to 1.</summary>
    public static Geometry Ring(double cx, double cy, double r, double fraction)
    {
        var f = Math.Clamp(fraction, 0, 1);
        // An arc can't end where it starts, so a full ring is a circle.
        Geometry geometry = f >= 1 ? new EllipseGeometry(new Point(cx, cy), r, r) : new StreamGeometry();
        if (geometry is StreamGeometry arc && f > 0)
            using (var c = arc.Open())
            {
                var angle = f * 2 * Math.PI;
                c.BeginFigure(new Point(cx, cy - r), false, false);
                c.ArcTo(new Point(cx + r * Math.Sin(angle), cy - r * Math.Cos(angle)), new Size(r, r), 0, f > 0.5, SweepDirection.Clockwise, true, false);
            }
        geometry.Freeze();
        return geometry;
    }

    // The buttons that showed their prompt, with what they showed before.
    private static readonly ConditionalWeakTable<Button, object> armed = new();

    /// <summary>A first press shows the prompt on the button and answers false; the next press answers true.</summary>
    public static bool Sure(Button button, string prompt)
    {
        if (armed.TryGetValue(button, out var before))
        {
            armed.Remove(button);
            button.Content = before;
            return true;
        }
        armed.Add(button, button.Content);
        button.Content = prompt;
        return false;
    }
}
