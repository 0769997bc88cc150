using System.Windows;

namespace LocoSim.Models;

/// <summary>
/// One stretch of continuous geometry. Position and heading are functions of arc
/// length, so a cursor never suffers the drift of integrating small advances.
/// </summary>
public abstract class Segment
{
    protected Segment(Point start, double heading)
    {
        Start = start;
        StartHeading = heading;
    }

    public Point Start { get; }

    /// <summary>Heading in degrees.</summary>
    public double StartHeading { get; }

    public Point End => PointAt(Length);
    public double EndHeading => HeadingAt(Length);

    public abstract double Length { get; }
    public abstract Point PointAt(double s);
    public abstract double HeadingAt(double s);
}

/// <summary>A straight run.</summary>
public sealed class StraightRun : Segment
{
    private readonly double _length;

    public StraightRun(Point start, double heading, double length)
        : base(start, heading) => _length = length;

    public override double Length => _length;

    /// <summary>
    /// Exact in s, so any distance can be evaluated directly with no accumulated error.
    /// </summary>
    public override Point PointAt(double s) => Start + Geo.Dir(StartHeading) * s;

    public override double HeadingAt(double s) => StartHeading;
}

/// <summary>
/// An arc turning through the given sweep in degrees. A negative sweep
/// curves the other way.
/// </summary>
public sealed class ArcRun : Segment
{
    private readonly double _radius;
    private readonly double _sweep;     // signed degrees turned overall
    private readonly int _side;        // +1 left bend, -1 right bend
    private readonly Point _center;    // centre of the bend

    public ArcRun(Point start, double heading, double radius, double sweep) : base(start, heading)
    {
        _radius = radius;
        _sweep = sweep;
        _side = sweep >= 0 ? 1 : -1;
        // The centre sits one radius to the right for a positive sweep and to the left for a
        // negative one.
        _center = start + Geo.Right(heading) * (_side * radius);
    }

    /// <summary>
    /// Length is always positive; e.g. radius 100 turning through 90 degrees gives about 157.
    /// </summary>
    public override double Length => _radius * Geo.Rad(Math.Abs(_sweep));

    /// <summary>
    /// s is converted to the angle turned in radians, then back to degrees for the heading.
    /// </summary>
    public override double HeadingAt(double s) => StartHeading + _side * Geo.Deg(s / _radius);

    /// <summary>
    /// At s = 0 this lands back on Start, because the centre was placed by the same offset.
    /// </summary>
    public override Point PointAt(double s) => _center - Geo.Right(HeadingAt(s)) * (_side * _radius);
}
