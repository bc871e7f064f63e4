using System.Windows;
using System.Windows.Media;

namespace AllaVio;

/// <summary>
/// Day dial drawn directly in OnRender. All state is plain properties;
/// mutating them and calling Redraw() is the update path.
/// </summary>
public class Dial : FrameworkElement
{
    // A three-quarter ring with its gap at the bottom.
    const double R = 180;        // ring radius
    const double Thick = 22;     // ring thickness
    const double Start = 135;    // the day start sits at 135 degrees going clockwise
    const double Sweep = 270;

    static readonly Brush Track = Frozen(Color.FromArgb(18, 255, 255, 255));
    static readonly Brush Inner = Frozen(Color.FromArgb(13, 255, 255, 255));
    static readonly Brush Amber = Frozen(Color.FromRgb(0xFF, 0xC4, 0x6B));
    static readonly Brush Muted = Frozen(Color.FromRgb(0x8D, 0x86, 0xAD));
    static readonly Typeface Face = new(
        new FontFamily(new Uri("pack://application:,,,/"), "./Assets/Fonts/#Instrument Sans"),
        FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);

    /// <summary>
    /// Minutes past midnight for the two ends of the arc, also the basis
    /// for angle math in <c>Angle</c>.
    /// </summary>
    public int DayStart { get; set; } = 540;
    public int DayEnd { get; set; } = 1080;
    public string StartLabel { get; set; } = "9:00";
    public string EndLabel { get; set; } = "18:00";

    /// <summary>Lunch band as (from, to) in minutes past midnight.</summary>
    public (int, int)? Lunch { get; set; }
    public bool LunchFaint { get; set; }

    /// <summary>
    /// Extra spans, drawn after the track and lunch band, under the knob.
    /// </summary>
    public IReadOnlyList<Arc> Arcs { get; set; } = [];

    /// <summary>Draws the whole dial at reduced opacity.</summary>
    public bool Dim { get; set; }

    /// <summary>Minute the knob sits at; null hides it.</summary>
    public int? Knob { get; set; }
    public Brush KnobRing { get; set; } = Brushes.White;
    public Brush KnobFill { get; set; } = new SolidColorBrush(Color.FromRgb(0x0C, 0x0A, 0x14));

    public Dial()
    {
        Width = Height = 440;
    }

    public void Redraw() => InvalidateVisual();

    /// <summary>
    /// Maps a minute onto the ring by its share of DayStart..DayEnd, clamped to the ends. With
    /// 540..1080, minute 810 gives 135 + 270 * 0.5 = 270 degrees, the top. Max(1, ...) keeps an
    /// empty or inverted day from dividing by zero.
    /// </summary>
    double Angle(int minute) =>
        Start + Sweep * Math.Clamp((minute - DayStart) / (double)Math.Max(1, DayEnd - DayStart), 0, 1);

    static Point At(double deg, double r = R)
    {
        // WPF coordinates are y-down, so cos/sin with this offset puts
        // 0° at the right going clockwise, matching the ring's 135→405 range.
        var rad = deg * Math.PI / 180;
        // 220 is the centre of the 440 by 440 element set in the constructor.
        return new(220 + r * Math.Cos(rad), 220 + r * Math.Sin(rad));
    }

    /// <summary>
    /// Spans shorter than 0.3° draw nothing.
    /// </summary>
    static void Stroke(DrawingContext dc, double a1, double a2, Brush brush, bool round)
    {
        // Reversed spans (From after To) also fall below this threshold and draw nothing.
        if (a2 - a1 < 0.3) return;
        var geo = new StreamGeometry();
        using (var c = geo.Open())
        {
            c.BeginFigure(At(a1), false, false);
            // Endpoints are angles, not minutes — callers convert through Angle. Past half a circle
            // the arc goes the long way round.
            c.ArcTo(At(a2), new Size(R, R), 0, a2 - a1 > 180, SweepDirection.Clockwise, true, false);
        }
        geo.Freeze();
        var cap = round ? PenLineCap.Round : PenLineCap.Flat;
        dc.DrawGeometry(null, new Pen(brush, Thick) { StartLineCap = cap, EndLineCap = cap }, geo);
    }

    protected override void OnRender(DrawingContext dc)
    {
        // PushOpacity needs the matching Pop below; both test Dim, so it must not change during a
        // render.
        if (Dim) dc.PushOpacity(0.45);
        // The track always spans the full 135 to 405 degrees, whatever the day bounds.
        Stroke(dc, Start, Start + Sweep, Track, true);
        if (Lunch is (int lf, int lt))
        {
            // The shared frozen Amber cannot take an opacity change, so each render works on its
            // own clone.
            var b = Amber.Clone(); b.Opacity = LunchFaint ? 0.30 : 0.55;
            Stroke(dc, Angle(lf), Angle(lt), b, false);
        }
        foreach (var a in Arcs) Stroke(dc, Angle(a.From), Angle(a.To), a.Brush, a.Round);
        dc.DrawEllipse(null, new Pen(Inner, 1), new Point(220, 220), 150, 150);
        if (Knob is int k) dc.DrawEllipse(KnobFill, new Pen(KnobRing, 4), At(Angle(k)), 13, 13);
        var dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        Text(dc, StartLabel, new(22, 350), Muted, dpi);
        Text(dc, EndLabel, new(384, 350), Muted, dpi);
        // The label sits at the lunch midpoint angle on radius 210, outside the ring, nudged left
        // and up by roughly half its size.
        if (Lunch is (int ls, int le)) Text(dc, "lunch", At((Angle(ls) + Angle(le)) / 2, 210)
                                         - new Vector(14, 8), Amber, dpi);
        if (Dim) dc.Pop();
    }

    static void Text(DrawingContext dc, string s, Point p, Brush b, double dpi) =>
        dc.DrawText(new FormattedText(s, System.Globalization.CultureInfo.InvariantCulture,
            FlowDirection.LeftToRight, Face, 12, b, dpi), p);

    static Brush Frozen(Color c)
    {
        var b = new SolidColorBrush(c);
        b.Freeze();
        return b;
    }
}
