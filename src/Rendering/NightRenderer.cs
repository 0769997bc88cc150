/*
 * Draws night lighting as flat 2D shapes on a DrawingContext: translucent pools of light, lit
 * window rectangles and small lamp dots. The pool and glow brushes are built and frozen once as
 * static fields and shared by every call. DrawScenery picks a light pattern for each scenery item
 * by its kind and places every shape through At, so offsets are given in the item's own rotated
 * frame. DrawCar draws in coordinates centred on the origin, with x along the car's length and y
 * across its width.
 */
using LocoSim.Models;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace LocoSim.Rendering;

/// <summary>Looks (almost) like a drawn 2D pass: scenery pools of light, lit trains, all flat.</summary>
public static class NightRenderer
{
    private static Brush Pool(Color color)
    {
        // Alpha drops from 200 at the centre to 90 at 40% of the radius, then to 0 at the rim, so
        // a pool fades out with no hard edge and can overlap others smoothly.
        var stops = new GradientStopCollection();
        stops.Add(new GradientStop(Color.FromArgb(200, color.R, color.G, color.B), 0.0));
        stops.Add(new GradientStop(Color.FromArgb(90, color.R, color.G, color.B), 0.4));
        stops.Add(new GradientStop(Color.FromArgb(0, color.R, color.G, color.B), 1.0));
        var brush = new RadialGradientBrush(stops);
        brush.Freeze();
        return brush;
    }

    private static readonly Brush WarmPool = Pool(Color.FromRgb(255, 205, 130));
    private static readonly Brush WhitePool = Pool(Color.FromRgb(240, 245, 255));
    private static readonly Brush RedPool = Pool(Color.FromRgb(255, 60, 40));
    private static readonly Brush Window = Paint.Brush(Color.FromRgb(255, 214, 140));
    private static readonly Brush PadGlow = Glow(Color.FromRgb(120, 255, 130));

    private static Brush Glow(Color c)
    {
        // With only two stops the fade is linear from alpha 230 to 0, giving a smaller, brighter
        // spot than a Pool.
        var b = new RadialGradientBrush(Color.FromArgb(230, c.R, c.G, c.B), Color.FromArgb(0, c.R, c.G, c.B));
        b.Freeze();
        return b;
    }

    /// <summary>
    /// A warm pool of radius 16 at (x, 0) in the item's frame, ringed by eight markers spaced 45
    /// apart in angle, offset by the item's rotation so the ring turns with the item, and set 11.1
    /// from the pad centre.
    /// </summary>
    private static void PadLights(DrawingContext dc, SceneryItem item, double x)
    {
        Point at = At(item, x, 0);
        dc.DrawEllipse(WarmPool, null, at, 16, 16);
        for (int spoke = 0; spoke < 8; spoke++)
        {
            dc.DrawEllipse(PadGlow, null, at + Geo.Dir(spoke * 45 + item.Rotation) * 11.1, 2.6, 2.6);
        }
    }

    /// <summary>
    /// Kinds without a case draw nothing. Within one item the pools are drawn before the windows so
    /// the windows sit on top, and each later item paints over earlier ones.
    /// </summary>
    public static void DrawScenery(DrawingContext dc, Layout layout)
    {
        foreach (SceneryItem item in layout.Scenery)
        {
            switch (item.Kind)
            {
                case SceneryKind.Lamp:
                    dc.DrawEllipse(WarmPool, null, item.Pos, 44, 44);
                    dc.DrawEllipse(Window, null, item.Pos, 2.5, 2.5);
                    break;
                case SceneryKind.Station:
                    foreach (double x in new[] { -40.0, 0, 40 })
                    {
                        dc.DrawEllipse(WarmPool, null, At(item, x, 18), 34, 26);
                    }
                    Windows(dc, item, 30, 6, -4);
                    break;
                case SceneryKind.SubwayStation:
                    dc.DrawEllipse(WarmPool, null, At(item, -6, 0), 26, 20);
                    foreach (double y in new[] { -7.5, 7.5 })
                    {
                        dc.DrawEllipse(Window, null, At(item, -12.5, y), 2.0, 2.0);
                    }
                    dc.DrawEllipse(RedPool, null, At(item, 13, 0), 6, 6);
                    break;
                case SceneryKind.Hospital:
                    dc.DrawEllipse(WarmPool, null, item.Pos, 56, 48);
                    Windows(dc, item, 32, 7, -22);
                    Windows(dc, item, 32, 7, 22);
                    dc.DrawEllipse(WarmPool, null, At(item, -10, 33), 20, 14);
                    PadLights(dc, item, Heliports.HospitalPadX);
                    break;
                case SceneryKind.Terminal:
                    PadLights(dc, item, Heliports.TerminalPadX);
                    break;
                case SceneryKind.EngineShed:
                {
                    // Pools sit 10 beyond each end of the shed, and the window rows run along both
                    // long sides at y = ±23.
                    const double half = SceneryRenderer.EngineShedLength / 2;
                    double y = 23;
                    foreach (double x in new[] { -half - 10, half + 10 })
                    {
                        dc.DrawEllipse(WarmPool, null, At(item, x, 0), 30, 26);
                    }
                    Windows(dc, item, half - 12, 6, -y);
                    Windows(dc, item, half - 12, 6, y);
                    break;
                }
                case SceneryKind.Skyscraper:
                case SceneryKind.OfficeBlock:
                case SceneryKind.Apartments:
                case SceneryKind.DepartmentStore:
                {
                    double r = item.Radius;
                    dc.DrawEllipse(WarmPool, null, item.Pos, r * 1.5, r * 1.5);
                    // For a non-negative Variant this gives 4, 5 or 6 windows per row, and the
                    // pool's radius is 1.5 times the item's radius.
                    int rows = 4 + item.Variant % 3;
                    Windows(dc, item, r * 0.6, rows, -r * 0.55);
                    Windows(dc, item, r * 0.6, rows, r * 0.55);
                    if (item.Kind == SceneryKind.Skyscraper)
                    {
                        // Skyscrapers also get a centre row with one fewer window and a small red
                        // light near the middle.
                        Windows(dc, item, r * 0.35, rows - 1, 0);
                        dc.DrawEllipse(RedPool, null, At(item, 0, -2), 4, 4);
                    }
                    break;
                }
                case SceneryKind.House:
                case SceneryKind.Cottage:
                case SceneryKind.Shop:
                case SceneryKind.Church:
                case SceneryKind.Factory:
                case SceneryKind.SignalBox:
                case SceneryKind.WaterTower:
                case SceneryKind.Barn:
                {
                    double r = item.Radius;
                    // Water towers and barns are lit only when Variant is odd, so a barn with
                    // Variant 2 stays dark while one with 3 is lit. Every other kind listed here
                    // is always lit. Factories get 5 windows, the rest 2 to 4.
                    if (item.Kind is not (SceneryKind.WaterTower or SceneryKind.Barn) || item.Variant % 2 != 0)
                    {
                        dc.DrawEllipse(WarmPool, null, item.Pos, r * 1.3, r * 1.3);
                        int rows = item.Kind == SceneryKind.Factory ? 5 : 2 + item.Variant % 3;
                        Windows(dc, item, r * 0.55, rows, 0);
                    }
                    break;
                }
            }
        }
    }

    /// <summary>A thin row of lit windows along one facade.</summary>
    private static void Windows(DrawingContext dc, SceneryItem item, double halfWidth, int count, double y)
    {
        for (int i = 0; i < count; i++)
        {
            // Spreads the windows evenly from -halfWidth to +halfWidth. For halfWidth 30 and count
            // 6, x is -30, -18, -6, 6, 18, 30. A count of 1 is centred to avoid dividing by zero,
            // and a count of 0 draws nothing.
            double x = count == 1 ? 0 : -halfWidth + 2 * halfWidth * i / (count - 1);
            // Alternate windows shift 2 up or down so a row looks staggered rather than ruled.
            Point w = At(item, x, y + (i % 2 == 0 ? -2 : 2));
            dc.DrawRectangle(Window, null, new Rect(w.X - 1.6, w.Y - 1.2, 3.2, 2.4));
        }
    }

    /// <summary>
    /// Turns the local offset by the item's rotation and adds it to the item's position.
    /// </summary>
    private static Point At(SceneryItem item, double x, double y) =>
        item.Pos + (Vector)Geo.Rotate(new Point(x, y), item.Rotation);

    /// <summary>A lit carriage / wagon: headlights, taillights, a row of windows.</summary>
    public static void DrawCar(DrawingContext dc, CarKind kind, bool headFront, bool headBack,
                               bool tailFront, bool tailBack)
    {
        double len = Car.LengthOf(kind), width = Car.WidthOf(kind);
        if (kind is CarKind.Coach or CarKind.HsCoach or CarKind.MonoCar
                 or CarKind.TramMiddle or CarKind.SubwayCar)
        {
            // One window per 9 units of length, rounded down, spread from 6 inside one end to 6
            // inside the other. For a length of 60 that is 6 windows at x = -24, -14.4, -4.8, 4.8,
            // 14.4, 24. Max guards the single-window case, which lands 6 from the rear end. Cars
            // shorter than 9 get no windows.
            int windows = (int)(len / 9);
            for (int k = 0; k < windows; k++)
            {
                double x = -len / 2 + 6 + (len - 12) * k / Math.Max(1, windows - 1);
                // The two strips sit just inside the two long edges of the car.
                dc.DrawRectangle(Window, null, new Rect(x - 1.8, -width / 2 - 0.4, 3.6, 1.6));
                dc.DrawRectangle(Window, null, new Rect(x - 1.8, width / 2 - 1.2, 3.6, 1.6));
            }
        }
        // The four flags are independent. A way of +1 points the light forward and -1 points it
        // backward.
        if (headFront)
        {
            Beam(dc, len / 2, +1);
        }
        if (headBack)
        {
            Beam(dc, -len / 2, -1);
        }
        if (tailFront)
        {
            Tail(dc, len / 2, width);
        }
        if (tailBack)
        {
            Tail(dc, -len / 2, width);
        }
    }

    private static void Beam(DrawingContext dc, double x, int way)
    {
        // The pool's centre is 46 past the car end with a half-length of 52, so the beam spans
        // from 6 behind the end to 98 ahead of it. The two headlamp dots sit at the end, 3 either
        // side of the centre line.
        dc.DrawEllipse(WhitePool, null, new Point(x + way * 46, 0), 52, 24);
        dc.DrawEllipse(Brushes.White, null, new Point(x, -3), 1.6, 1.6);
        dc.DrawEllipse(Brushes.White, null, new Point(x, 3), 1.6, 1.6);
    }

    private static void Tail(DrawingContext dc, double x, double w)
    {
        // A small red pool at the end, plus two lamp dots set 2 in from each side edge.
        dc.DrawEllipse(RedPool, null, new Point(x, 0), 12, 10);
        dc.DrawEllipse(Paint.Brush(16724000), null, new Point(x, -w / 2 + 2), 1.5, 1.5);
        dc.DrawEllipse(Paint.Brush(16724000), null, new Point(x, w / 2 - 2), 1.5, 1.5);
    }

}
