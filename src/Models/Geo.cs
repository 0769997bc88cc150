using System.Windows;

namespace LocoSim.Models;

/// Plain planar geometry in WPF coordinates (x right, y DOWN, angles
/// clockwise), so track poses convert to and from WPF Points and Vectors
/// without sign juggling.
public static class Geo
{
    public static double Rad(double deg) => deg * Math.PI / 180;
    public static double Deg(double rad) => rad * 180 / Math.PI;

    /// Unit vector for a heading (degrees, 0 = east, 90 = south/down).
    public static Vector Dir(double heading) => new(Math.Cos(Rad(heading)), Math.Sin(Rad(heading)));

    /// Unit vector 90 degrees clockwise from the heading.
    public static Vector Right(double heading) =>
        new(-Math.Sin(Rad(heading)), Math.Cos(Rad(heading)));

    /// p rotated about the origin by deg, clockwise on screen.
    public static Point Rotate(Point p, double deg)
    {
        // With y down, this standard rotation turns clockwise on screen.
        double c = Math.Cos(Rad(deg)), s = Math.Sin(Rad(deg));
        return new Point(p.X * c - p.Y * s, p.X * s + p.Y * c);
    }

    public static double Norm(double deg)
    {
        // C# % keeps the sign of the dividend, so negatives are shifted up. -30 gives 330.
        deg %= 360;
        return deg < 0 ? deg + 360 : deg;
    }

    /// Smallest unsigned difference between two headings, 0..180.
    public static double AngleBetween(double a, double b)
    {
        double d = Norm(a - b);
        // Folds to the short way round: 350 becomes 10.
        return d > 180 ? 360 - d : d;
    }

    /// Heading (degrees, 0..360) of a direction vector.
    public static double HeadingOf(Vector v) => Norm(Deg(Math.Atan2(v.Y, v.X)));

    public static double Clamp01(double t) => t < 0 ? 0 : t > 1 ? 1 : t;

    /// Smoothstep 0..1, for easing a change instead of cutting it.
    public static double Smooth(double t)
    {
        t = Clamp01(t);
        // Clamped first so values outside 0..1 ease to the end values rather than overshoot.
        return t * t * (3 - 2 * t);
    }
}
