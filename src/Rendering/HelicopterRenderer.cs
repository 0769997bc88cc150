using LocoSim.Models;
using System.Windows;
using System.Windows.Media;

namespace LocoSim.Rendering;

public static class HelicopterRenderer
{
    /// <summary>
    /// Air ambulances are yellow with green trim; every other kind is dark blue with light
    /// trim.
    /// </summary>
    private static (Color body, Color trim) Colours(HeliKind kind) => kind switch
    {
        HeliKind.AirAmbulance => (Paint.Rgb(0xF2D21B), Paint.Rgb(0x2E8B3E)),
        _ => (Paint.Rgb(0x1E2E4A), Paint.Rgb(0xEEF0F2))
    };

    /// <summary>
    /// Cabin, boom and fin as one frozen shape, used for the shadow; the fin rectangle matches the
    /// one drawn in Draw.
    /// </summary>
    private static Geometry MakeSilhouette()
    {
        var g = new GeometryGroup { FillRule = FillRule.Nonzero };
        g.Children.Add(Cabin);
        g.Children.Add(Boom);
        // Same rectangle as the fin drawn in Draw, which must stay in step.
        g.Children.Add(new RectangleGeometry(new Rect(-9, -2.6, 1.4, 5.2)));
        g.Freeze();

        return g;
    }

    // ---------------------------------------------------------------- body

    private static readonly Geometry Cabin = new EllipseGeometry(new Point(2.6, 0), 5.6, 3.1);
    private static readonly Geometry Boom = new RectangleGeometry(new Rect(-9.5, -0.75, 9.0, 1.5), 0.7, 0.7);

    public static Geometry Silhouette { get; } = MakeSilhouette();

    /// <summary>
    /// Drawn in local units with the nose toward +X, centred on the rotor hub; order matters, since
    /// later parts cover earlier ones.
    /// </summary>
    public static void Draw(DrawingContext dc, HeliKind kind)
    {
        var (body, trim) = Colours(kind);

        // skids, running underneath
        foreach (var side in new[] { -1.0, 1.0 })
        {
            dc.DrawLine(Paint.Pen(0x2A2E32, 0.7), new Point(-3, side * 3.7), new Point(7, side * 3.7));
            dc.DrawLine(Paint.Pen(0x2A2E32, 0.4), new Point(0, side * 2.6), new Point(0, side * 3.7));
            dc.DrawLine(Paint.Pen(0x2A2E32, 0.4), new Point(5, side * 2.6), new Point(5, side * 3.7));
        }

        // tail boom and fin
        dc.DrawGeometry(Across(body, 0.2), Paint.Pen(Paint.Shade(body, -0.4), 0.4), Boom);
        // Same rectangle as the fin in the silhouette; changing one means changing the other so
        // the shadow still fits.
        dc.DrawRectangle(Across(body, 0.2), Paint.Pen(Paint.Shade(body, -0.4), 0.3), new Rect(-9, -2.6, 1.4, 5.2));

        // a shadow at the foot of the fin
        dc.DrawEllipse(Paint.Brush(Color.FromArgb(90, 40, 40, 40)), null, new Point(-8.8, 1.6), 1.8, 0.5);

        // cabin, lit along its middle
        dc.DrawGeometry(Across(body, 0.3), Paint.Pen(Paint.Shade(body, -0.45), 0.5), Cabin);

        // a stripe in the trim colour
        dc.DrawRectangle(Paint.Brush(trim), null, new Rect(-2.4, -0.7, 8.4, 1.4));

        // windscreen
        var glass = new LinearGradientBrush(Paint.Rgb(0x3A5068), Paint.Rgb(0x141C26), new Point(0, 0), new Point(1, 1));
        glass.Freeze();
        dc.DrawGeometry(glass, null, new EllipseGeometry(new Point(6.2, 0), 2.1, 2.5));

        // a panel
        dc.DrawRoundedRectangle(Across(Paint.Shade(body, -0.1), 0.25), null, new Rect(-2.5, -1.5, 4.5, 3), 1.2, 1.2);
    }

        // the rotor turns, so it is a separate picture
    public static void DrawBlades(DrawingContext dc)
    {
        var pen = Paint.Pen(0x24282C, 0.9);

        // four blades from the hub
        double l = 7.5;
        // Headings 90 degrees apart; Geo.Dir(h) scaled by l gives each blade tip.
        foreach (var h in new[] { 0.0, 90, 180, 270 })
            dc.DrawLine(pen, new Point(0, 0), (Point)(Geo.Dir(h) * l));

        dc.DrawEllipse(Paint.Brush(0x3A3E42), null, new Point(0, 0), 1.1, 1.1);
    }

    // the blur of the turning blades
    public static void DrawDisc(DrawingContext dc)
    {
        // The same 7.5 radius as the blades and the shadow disc, so blur, blades and shadow line
        // up.
        double r = 7.5;
        var fill = new RadialGradientBrush(
            Color.FromArgb(40, 0x1E, 0x20, 0x24),
            Color.FromArgb(85, 0x1E, 0x20, 0x24))
        { GradientOrigin = new Point(0.5, 0.5) };
        fill.Freeze();

        dc.DrawEllipse(fill, Paint.Pen(Color.FromArgb(70, 0x1E, 0x20, 0x24), 0.4), new Point(0, 0), r, r);
    }

    public static void DrawLights(DrawingContext dc, bool landing)
    {
        void Glow(Point at, Color c, double r)
        {
            var b = new RadialGradientBrush(Color.FromArgb(230, c.R, c.G, c.B), Color.FromArgb(0, c.R, c.G, c.B));
            b.Freeze();
            dc.DrawEllipse(b, null, at, r, r);
        }

        // navigation lights on either side, one on the tail and a beacon on top
        Glow(new Point(1, -3.4), Color.FromRgb(0xFF, 0x32, 0x28), 4);
        Glow(new Point(1, 3.4), Color.FromRgb(0x3C, 0xFF, 0x6E), 4);
        Glow(new Point(-9.6, 0), Color.FromRgb(0xFF, 0xFF, 0xF0), 3);
        Glow(new Point(-1, 0), Color.FromRgb(0xFF, 0x3C, 0x28), 4.5);

        // a landing light ahead of the nose, only while landing
        if (!landing) return;

        var beam = new RadialGradientBrush(
            Color.FromArgb(130, 0xFF, 0xFA, 0xE1),
            Color.FromArgb(0, 0xFF, 0xFA, 0xE1));
        beam.Freeze();
        dc.DrawEllipse(beam, null, new Point(10, 0), 14, 12);
    }

    // darker at both edges, lighter along the middle
    private static Brush Across(Color c, double depth)
    {
        // Runs top to bottom in the brush's own bounds, so it shades across the width of each
        // part.
        var b = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(0, 1) };
        b.GradientStops.Add(new GradientStop(Paint.Shade(c, -depth), 0));
        b.GradientStops.Add(new GradientStop(Paint.Shade(c, depth * 0.5), 0.45));
        b.GradientStops.Add(new GradientStop(Paint.Shade(c, depth * 0.5), 0.55));
        b.GradientStops.Add(new GradientStop(Paint.Shade(c, -depth), 1));
        b.Freeze();
        return b;
    }
}
