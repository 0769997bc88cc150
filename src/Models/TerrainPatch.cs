using System.Windows;

namespace LocoSim.Models;

/// <summary>
/// One piece of contoured or water ground.
/// </summary>
public sealed class TerrainPatch
{
    public TerrainPatch(TerrainKind kind, Point center, double rx, double ry)
    {
        Kind = kind;
        Center = center;
        Rx = rx;
        Ry = ry;
    }

    public TerrainKind Kind { get; }
    public Point Center { get; set; }
    public double Rx { get; set; }
    public double Ry { get; set; }

    public int Level => Kind switch
    {
        TerrainKind.Hill => 1,
        TerrainKind.Mountain => 2,
        _ => 0
    };

    /// <summary>Slope width per level.</summary>
    public const double SlopePerLevel = 70;

    /// <summary>
    /// A lake's shore is a fixed 14 wide; a hill's slope is 70 and a mountain's 140.
    /// </summary>
    public double Slope => Kind == TerrainKind.Lake ? 14 : SlopePerLevel * Level;

    public double Reach(Point p)
    {
        // Reach is 1 on the ellipse edge and grows outward, e.g. a point 2·Rx to the side gives 2.
        double x = (p.X - Center.X) / Rx, y = (p.Y - Center.Y) / Ry;
        return Math.Sqrt(x * x + y * y);
    }

    /// <summary>Height at <paramref name="p"/>: the top inside, easing down over the slope.</summary>
    public double HeightAt(Point p)
    {
        double r = Reach(p);
        double top = Kind == TerrainKind.Lake ? -10 : Levels.HeightOf(Level);
        if (r <= 1) return top;
        // Distance beyond the edge is measured in units of the smaller radius, so thin patches get
        // steeper slopes.
        double feet = (r - 1) * Math.Min(Rx, Ry);
        double t = 1 - feet / Slope;
        // t falls from 1 at the edge to 0 at the slope's foot, where the height is back to 0.
        return t <= 0 ? 0 : top * Geo.Smooth(t);
    }

    /// <summary>True on, or on the slope of, this patch.</summary>
    public bool Contains(Point p) => Reach(p) <= 1 + Slope / Math.Min(Rx, Ry) * 0.5;

    /// <summary>
    /// The box scales both radii out to the slope's foot, so it encloses every point where HeightAt is
    /// nonzero.
    /// </summary>
    public Rect Bounds
    {
        get
        {
            double k = 1 + Slope / Math.Min(Rx, Ry);
            return new(Center.X - Rx * k, Center.Y - Ry * k, Rx * k * 2, Ry * k * 2);
        }
    }
}
