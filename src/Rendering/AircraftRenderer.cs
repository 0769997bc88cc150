using System.Windows;
using System.Windows.Media;
using System.Windows.Shapes;
using LocoSim.Models;

namespace LocoSim.Rendering;

/// <summary>
/// Draws the aircraft top-down in their own frame, nose toward +x: the body, the
/// silhouette used for the shadow, and the navigation and landing lights. Liveries
/// match the 3D models.
/// </summary>
public static class AircraftRenderer
{
    private static readonly (uint Tail, uint Stripe, uint Body)[] Liveries =
    {
        (0x1F5FAF, 0x5FA8E8, 0xF4F5F6),
        (0xE8664F, 0xF2A08A, 0xF7F4F0),
        (0x1E2A4A, 0xC9A14A, 0xDCE0E5),
        (0xF2A71B, 0xD9531E, 0xF5F3EE)
    };

    // One frozen Geometry per kind, reused on every frame
    private static readonly Dictionary<AircraftKind, Geometry> Silhouettes = new();

    public static Geometry Silhouette(AircraftKind kind)
    {
        if (Silhouettes.TryGetValue(kind, out var g)) return g;
        var (l, s) = Airports.SizeOf(kind);
        // Wings, tailplane and fuselage as one group, filled nonzero so overlaps stay solid
        var group = new GeometryGroup { FillRule = FillRule.Nonzero };
        group.Children.Add(Wings(l, s));
        group.Children.Add(Tailplane(l, s));
        group.Children.Add(Fuselage(l, Width(kind, l)));
        // Frozen geometry can be shared across every AircraftVisual and every frame without
        // copying.
        group.Freeze();
        Silhouettes[kind] = group;
        return group;
    }

    /// <summary>
    /// Body width as a fraction of length. A 200 ft Jumbo is 24 ft wide.
    /// </summary>
    private static double Width(AircraftKind kind, double l) => l * (kind == AircraftKind.Turboprop ? 0.10 : kind == AircraftKind.Jumbo ? 0.12 : 0.105);

    private static Geometry Polygon(params Point[] points)
    {
        var g = new StreamGeometry();
        using (var dc = g.Open())
        {
            // Needs at least one point, since points[0] throws on an empty array.
            dc.BeginFigure(points[0], isFilled: true, isClosed: true);
            foreach (var p in points.Skip(1)) dc.LineTo(p, isStroked: true, isSmoothJoin: true);
        }
        g.Freeze();
        return g;
    }

    private static Geometry Wings(double l, double s, bool straight = false)
    {
        // Sweep: the tips sit further toward the tail than the root
        var sweep = straight ? 0.02 : 0.20;
        // Same root and tip fractions as the 3D wing, so the shadow and body match the model from
        // above.
        return Polygon(
            new Point(l * 0.10, 0),          // root leading edge
            new Point(l * (0.10 - sweep), s / 2), // tip leading edge
            new Point(-l * (0.2 + sweep), s / 2), // tip trailing edge
            new Point(-l * 0.2, 0),          // root trailing
            new Point(-l * (0.2 + sweep), -s / 2),
            new Point(l * (0.10 - sweep), -s / 2));
    }

    private static Geometry Tailplane(double l, double s) => Polygon(
        new Point(-l * 0.36, 0),
        new Point(-l * 0.46, s * 0.19), new Point(-l * 0.50, s * 0.19),
        new Point(-l * 0.47, 0),
        new Point(-l * 0.50, -s * 0.19), new Point(-l * 0.46, -s * 0.19));

    // Closed capsule: nose and tail are part of the outline rather than clipped off
    private static Geometry Fuselage(double l, double w) => new RectangleGeometry(new Rect(-l / 2, -w / 2, l, w), w / 2, w / 2);

    public static void Draw(DrawingContext dc, AircraftKind kind, int livery)
    {
        // Same reduction as the 3D models so a given livery number looks alike in both.
        var (tail, stripe, body) = Liveries[Math.Abs(livery) % Liveries.Length];
        var (length, span) = Airports.SizeOf(kind);
        var width = Width(kind, length);
        var turboprop = kind == AircraftKind.Turboprop;

        // Wings, then an engine under each wing at every station
        var wings = Wings(length, span, turboprop);
        var wing = Paint.Rgb(0xC5CBD1);
        dc.DrawGeometry(Across(wing, span, 0.12), Paint.Pen(0x7D858D, 0.5), wings);
        double[] stations = kind switch
        {
            AircraftKind.Jumbo => [0.20, 0.36],
            AircraftKind.Turboprop => [0.20],
            _ => [0.22],
        };
        foreach (var station in stations)
            foreach (var sgn in new[] { -1, 1 })
            {
                var y = sgn * span * station;
                // Matches the 3D engine station, with span on y here because the view is top-down.
                var x = length * (0.04 - station * (turboprop ? 0.02 : 0.4));
                var nacelle = new Rect(x - length * 0.1, y - width * 0.22, length * 0.14, width * 0.44);
                dc.DrawRoundedRectangle(Across(Paint.Rgb(turboprop ? body : 0xB8BEC4), width * 0.44, 0.2), Paint.Pen(0x5E6670, 0.4), nacelle, width * 0.2, width * 0.2);
                // Turboprops get a blurred propeller disc and a spinner, jets an exhaust
                if (turboprop)
                {
                    // Semi-transparent, very thin ellipse spanning the propeller radius so it
                    // reads as a spinning blur.
                    dc.DrawEllipse(Paint.Brush(Color.FromArgb(70, 40, 40, 40)), null, new Point(nacelle.Right + 1, y), 1.4, length * 0.11);
                    dc.DrawEllipse(Paint.Brush(0x2A2E32), null, new Point(nacelle.Right + 0.6, y), 1.2, 1.2);
                }
                else
                {
                    dc.DrawEllipse(Paint.Brush(0x2A2E32), null, new Point(nacelle.Right - 0.5, y), 0.9, width * 0.17);
                }
            }

        // Tailplane
        dc.DrawGeometry(Across(wing, span * 0.4, 0.12), Paint.Pen(0x7D858D, 0.5), Tailplane(length, span));

        // Fuselage, shaded across its width
        dc.DrawGeometry(Across(Paint.Rgb(body), width, 0.3), Paint.Pen(0x8A9097, 0.5), Fuselage(length, width));
        // Livery stripe along the cabin
        dc.DrawRectangle(Paint.Brush(stripe), null, new Rect(-length * 0.30, -width * 0.08, length * 0.60, width * 0.16));

        // Painted after the stripe so the upper deck covers part of it.
        if (kind == AircraftKind.Jumbo)
            // Raised upper deck: a slab just above the fuselage, short of the tip
            dc.DrawRoundedRectangle(Across(Paint.Shade(Paint.Rgb(body), 0.04), width * 0.7, 0.25),
                Paint.Pen(Color.FromArgb(60, 0, 0, 0), 0.4, PenLineCap.Round),
                new Rect(length * 0.12, -width * 0.35, length * 0.3, width * 0.7), width * 0.35, width * 0.35);

        // Vertical stabiliser reads from above as a flat blade
        dc.DrawRoundedRectangle(Paint.Brush(tail), Paint.Pen(Paint.Shade(Paint.Rgb(tail), -0.35), 0.4, PenLineCap.Round),
            new Rect(-length / 2 + 1, -width * 0.12, length * 0.24, width * 0.24), width * 0.10, width * 0.10);

        // Cockpit glass at the nose
        dc.DrawGeometry(Paint.Brush(0x1E2A36), null, Polygon(
            new Point(length / 2 - width * 0.35, -width * 0.30),
            new Point(length / 2 - width * 0.05, -width * 0.12),
            new Point(length / 2 - width * 0.05, width * 0.12),
            new Point(length / 2 - width * 0.35, width * 0.30)));
    }

    private static Brush Across(Color c, double width, double depth)
    {
        // Dark edges, lighter band through the middle
        var big = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(0, 1) };
        big.GradientStops.Add(new GradientStop(Paint.Shade(c, -depth), 0));
        big.GradientStops.Add(new GradientStop(Paint.Shade(c, depth * 0.5), 0.45));
        big.GradientStops.Add(new GradientStop(Paint.Shade(c, depth * 0.5), 0.55));
        big.GradientStops.Add(new GradientStop(Paint.Shade(c, -depth), 1));
        // Frozen because a new brush is made per call inside OnRender.
        big.Freeze();
        return big;
    }

    public static void DrawLights(DrawingContext dc, AircraftKind kind, bool ahead)
    {
        var (length, span) = Airports.SizeOf(kind);
        // Nav lights sit on the wingtips at the tip trailing edge's x: 0.21 for the straight
        // turboprop wing and 0.38 for the swept wing, rounded from 0.22 and 0.40.
        var nav = -length * (kind == AircraftKind.Turboprop ? 0.21 : 0.38);
        // Red on the -y side and green on the +y side.
        Glow(dc, new Point(nav, -span / 2), Color.FromRgb(0xFF, 0x32, 0x28), 7);
        Glow(dc, new Point(nav, span / 2), Color.FromRgb(0x3C, 0xFF, 0x6E), 7);
        Glow(dc, new Point(-length / 2, 0), Color.FromRgb(0xFF, 0xFF, 0xF0), 5);   // tail light
        Glow(dc, new Point(0, 0), Color.FromRgb(0xFF, 0x3C, 0x28), 5);             // beacon

        // Without the ahead flag, only the nav, tail and beacon lights are drawn.
        if (!ahead) return;

        // Landing lights: a cone of light out in front of the nose
        var cone = new RadialGradientBrush(Color.FromArgb(120, 255, 248, 220), Color.FromArgb(0, 255, 248, 220))
        { Center = new Point(0.15, 0.5), GradientOrigin = new Point(0, 0.5) };
        cone.Freeze();
        dc.DrawGeometry(cone, null, Polygon(
            new Point(length / 2, -2), new Point(length / 2 + 70, -26), new Point(length / 2 + 80, 0),
            new Point(length / 2 + 70, 26), new Point(length / 2, 2)));
    }

    private static void Glow(DrawingContext dc, Point at, Color c, double r)
    {
        var b = new RadialGradientBrush(Color.FromArgb(230, c.R, c.G, c.B), Color.FromArgb(0, c.R, c.G, c.B)); b.Freeze();
        dc.DrawEllipse(b, null, at, r, r);
    }
}

/// <summary>One aircraft as a framework element: shadow, body and lights as three
/// independent layers. The caller chooses which to attach.</summary>
public sealed class AircraftVisual : FrameworkElement
{
    public enum Part { Body, Shadow, Lights }
    private readonly AircraftKind _kind;
    private readonly int _livery;
    private readonly Part _part;
    private readonly RotateTransform _turn = new();
    private readonly ScaleTransform _scale = new();
    private readonly TranslateTransform _move = new();
    private bool _ahead;

    public AircraftVisual(AircraftKind kind, int livery, Part part)
    {
        _kind = kind; _livery = livery; _part = part;
        // Scenery, not UI: clicks pass through to what is underneath
        IsHitTestVisible = false;
        // Scale -> turn -> move, in that order
        var g = new TransformGroup();
        g.Children.Add(_scale); g.Children.Add(_turn); g.Children.Add(_move);
        RenderTransform = g;
    }

    public void Place(Point center, double heading, double scale)
    {
        // Heading in degrees, clockwise on screen since y points down.
        _turn.Angle = heading;
        _scale.ScaleX = _scale.ScaleY = scale;
        _move.X = center.X; _move.Y = center.Y;
    }

    public void Ahead(bool on)
    {
        // Only redraws on a change, because lights are the only part that depends on this flag.
        if (on == _ahead) return;
        _ahead = on;
        InvalidateVisual();
    }

    protected override void OnRender(DrawingContext dc)
    {
        if (_part == Part.Shadow)
            dc.DrawGeometry(Paint.Brush(0x000000, 70), null, AircraftRenderer.Silhouette(_kind));
        else if (_part == Part.Lights)
            AircraftRenderer.DrawLights(dc, _kind, _ahead);
        else
            AircraftRenderer.Draw(dc, _kind, _livery);
    }
}
