/*
 * Builds a fixed catalog of track piece definitions, plus flex pieces made on demand to reach a
 * chosen end. Every piece is laid out from the origin. Connector 0 sits there facing 180°, back
 * out of the piece, and track leaves along heading 0. Each piece lists its connectors (position,
 * heading, rise) and routes, which are chains of straight or arc runs between two connectors. Left
 * and right versions name each other through the flip id, and Palette offers only one of each
 * pair.
 */
using System.Windows;

namespace LocoSim.Models;

public static class TrackCatalog
{
    private static readonly Point O = new(0, 0);

    public const double Unit = 120;
    public const double Radius = 360;          // 22.5° curve
    public const double Sweep = 22.5;
    public const double TightRadius = 240;     // 30° curve
    public const double TightSweep = 30;
    public const double RampLength = 360;
    public const double BufferLength = 44;

    /// <summary>
    /// All must be assigned before ById, which reads it; static fields initialise in textual order.
    /// A duplicate id in Build would make ToDictionary throw and fail the whole type. Get throws on
    /// an unknown id, while Find returns null.
    /// </summary>
    public static IReadOnlyList<TrackPieceDef> All { get; } = Build();
    private static readonly Dictionary<string, TrackPieceDef> ById = All.ToDictionary(d => d.Id);
    public static TrackPieceDef Get(string id) => ById[id];
    public static TrackPieceDef? Find(string id) => ById.GetValueOrDefault(id);

    /// <summary>
    /// Hides every id ending in "-l" and ramp-down, the mirrored halves that the flip ids reach.
    /// </summary>
    public static IEnumerable<TrackPieceDef> Palette => All.Where(d => !d.Id.EndsWith("-l") && d.Id != "ramp-down");

    private static List<TrackPieceDef> Build()
    {
        // Opposite sweep signs make the mirror pairs, so curve-r sweeps +22.5° and curve-l −22.5°.
        // The wide curve turns half a sweep, 11.25°, on a radius of 720.
        var defs = new List<TrackPieceDef>
        {
            Straight("straight", "Straight", Unit),
            Straight("straight-half", "Half straight", 60),
            Straight("straight-long", "Long straight", TightRadius),
            Curve("curve-r", "Curve", Radius, Sweep, "curve-l"),
            Curve("curve-l", "Curve", Radius, -Sweep, "curve-r"),
            Curve("curve-tight-r", "Tight curve", TightRadius, TightSweep, "curve-tight-l"),
            Curve("curve-tight-l", "Tight curve", TightRadius, -TightSweep, "curve-tight-r"),
            Curve("curve-wide-r", "Wide curve", 720, Sweep / 2, "curve-wide-l"),
            Curve("curve-wide-l", "Wide curve", 720, -Sweep / 2, "curve-wide-r"),
            Turnout("turnout-r", "Turnout", 1, "turnout-l"),
            Turnout("turnout-l", "Turnout", -1, "turnout-r"),
            Wye(),
            ThreeWay(),
            Crossing("crossing", "Crossing", 90),
            Crossing("crossing-45", "Crossing 45°", 45),
            Ramp("ramp-up", "Ramp", 1, "ramp-down"),
            Ramp("ramp-down", "Ramp down", -1, "ramp-up"),
            Buffer(),
            Turntable(),
        };
        return defs;
    }

    private static TrackPieceDef Straight(string id, string name, double length)
    {
        // A connector's third value is its rise. Plain straights stay level at both ends.
        var connectors = new[] { new Connector(O, 180, 0), new Connector(O + new Vector(length, 0), 0, 0) };
        var seg = new[] { new StraightRun(O, 0, length) };
        return new TrackPieceDef(id, name, "Straight", connectors, [new Route(0, 1, seg, 0, 0)], null);
    }

    private static TrackPieceDef Curve(string id, string name, double radius, double sweep, string flip)
    {
        var arc = new ArcRun(O, 0, radius, sweep);
        var connectors = new[] { new Connector(O, 180, 0), new Connector(arc.End, arc.EndHeading, 0) };
        return new TrackPieceDef(id, name, "Curve", connectors, [new Route(0, 1, [arc], 0, 0)], flip);
    }

    private static TrackPieceDef Turnout(string id, string name, int side, string flip)
    {
        var through = new StraightRun(O, 0, Unit);
        // The branch starts at the same point and heading as the through road, and side picks the
        // sign of its sweep, as with the curves.
        var branch = new ArcRun(O, 0, Radius, side * Sweep);
        var connectors = new[]
        {
            new Connector(O, 180, 0),
            new Connector(through.End, 0, 0),
            new Connector(branch.End, branch.EndHeading, 0),
        };
        return new TrackPieceDef(id, name, "Switch", connectors,
            [new Route(0, 1, [through], 0, 0), new Route(0, 2, [branch], 0, 0)], flip);
    }

    private static TrackPieceDef Wye()
    {
        var a = new ArcRun(O, 0, Radius, Sweep);
        var b = new ArcRun(O, 0, Radius, -Sweep);
        var connectors = new[] { new Connector(O, 180, 0), new Connector(a.End, a.EndHeading, 0), new Connector(b.End, b.EndHeading, 0) };
        // Unlike a turnout, a wye has no straight road, only two arcs bending opposite ways.
        return new TrackPieceDef("wye", "Wye", "Switch", connectors,
            [new Route(0, 1, [a], 0, 0), new Route(0, 2, [b], 0, 0)], null);
    }

    private static TrackPieceDef ThreeWay()
    {
        var straight = new StraightRun(O, 0, Unit);
        var a = new ArcRun(O, 0, Radius, Sweep);
        var b = new ArcRun(O, 0, Radius, -Sweep);
        var connectors = new[]
        {
            new Connector(O, 180, 0),
            new Connector(straight.End, 0, 0),
            new Connector(a.End, a.EndHeading, 0),
            new Connector(b.End, b.EndHeading, 0),
        };
        return new TrackPieceDef("threeway", "Three-way", "Switch", connectors,
            [new Route(0, 1, [straight], 0, 0), new Route(0, 2, [a], 0, 0), new Route(0, 3, [b], 0, 0)], null);
    }

    private static TrackPieceDef Crossing(string id, string name, double angle)
    {
        var main = new StraightRun(O, 0, Unit);
        var apexX = 60.0;
        // The second road is centred on (60, 0), the middle of the main road, so both cross there.
        // Its routes 2→3 and 0→1 never join, so a train cannot change roads at a crossing.
        var otherEnd = new Point(apexX, 0) - Geo.Dir(angle) * (Unit / 2);
        var other = new StraightRun(otherEnd, angle, Unit);
        var connectors = new[]
        {
            new Connector(O, 180, 0),
            new Connector(main.End, 0, 0),
            new Connector(otherEnd, angle + 180, 0),
            new Connector(other.End, angle, 0),
        };
        return new TrackPieceDef(id, name, "Switch", connectors,
            [new Route(0, 1, [main], 0, 0), new Route(2, 3, [other], 0, 0)], null);
    }

    private static TrackPieceDef Ramp(string id, string name, int climb, string flip)
    {
        var seg = new StraightRun(O, 0, RampLength);
        // Only the far connector and the route carry the climb, +1 for ramp-up and −1 for
        // ramp-down.
        var connectors = new[] { new Connector(O, 180, 0), new Connector(seg.End, 0, climb) };
        return new TrackPieceDef(id, name, "Straight", connectors, [new Route(0, 1, [seg], 0, climb)], flip);
    }

    public const string FlexId = "flex";
    public const double FlexMinRadius = 200;

    /// Flex track from the origin, heading along the x axis, to a free end with its own heading:
    /// two arcs meeting at a shared tip. Null when the ends are too close together or an arc
    /// would turn more than half a circle; otherwise the piece and the tightest radius it uses.
    public static (TrackPieceDef Def, double Radius)? Flex(Point end, double endHeading, int rise)
    {
        var e1 = Geo.Dir(0);
        var e2 = Geo.Dir(endHeading);
        var w = end - O;
        if (w.Length < 1) return null;
        // This solves for dz, the equal tangent length of a biarc. With control points d·e1 out
        // from the start and d·e2 back from the end, their gap must be 2d: den·d² + 2·wd·d − dd =
        // 0, and dz is the positive root.
        var wd = w * (e1 + e2);
        var dd = w * w;
        var den = 2 * (1 - e1 * e2);
        double dz;
        if (den < 1e-9)
        {
            // With parallel ends the square term vanishes and dz = dd / (2·wd) = dd / (4·wn). For
            // an end at (100, 0) heading 0, dz = 10000 / 400 = 25. Here wn ≤ 0 means the end is
            // not ahead of the start.
            var wn = w * e2;                                   // parallel ends
            if (wn <= 1e-9) return null;
            dz = dd / (4 * wn);
        }
        else dz = (-wd + Math.Sqrt(wd * wd + den * dd)) / den;
        if (dz <= 0) return null;
        // The shared tip is the midpoint of the two control points. In the example above it is
        // (50, 0), and both runs come out straight.
        var h = O + (e1 * dz + (w - e2 * dz)) / 2;

        var segments = new List<Segment>();
        var limit = double.PositiveInfinity;
        if (Arc(O, 0, h) is var (first, firstRadius))
        {
            segments.Add(first);
            limit = Math.Min(limit, firstRadius);
        }
        // The second arc starts on the first arc's end heading, so the two meet without a kink.
        // limit stays infinite when both runs are straight.
        var tip = segments.Count > 0 ? segments[0].EndHeading : 0.0;
        if (Arc(h, tip, end) is var (second, secondRadius))
        {
            segments.Add(second);
            limit = Math.Min(limit, secondRadius);
        }
        if (segments.Count == 0 || segments.Any(s => Math.Abs(s.EndHeading - s.StartHeading) > 180)) return null;
        var connectors = new[]
        {
            new Connector(O, 180, 0),
            new Connector(end, Geo.Norm(segments[^1].EndHeading), rise),
        };
        return (new TrackPieceDef(FlexId, "Flex track", "Flex", connectors,
            [new Route(0, 1, segments, 0, rise)], null), limit);
    }

    /// The arc leaving `from` along `heading` and ending at `to`, with its radius (infinite for a
    /// straight run); null when the two points coincide.
    private static (Segment Segment, double Radius)? Arc(Point from, double heading, Point to)
    {
        var chord = to - from;
        if (chord.Length < 0.01) return null;
        var tangent = Geo.Dir(heading);
        // turn is the signed angle from the tangent to the chord. An arc's sweep is twice that
        // angle. A chord of 100 at turn 30° gives radius 100 / (2 · 0.5) = 100 and sweep 60°.
        var turn = Math.Atan2(Vector.CrossProduct(tangent, chord), tangent * chord);
        if (Math.Abs(turn) < 1e-6) return (new StraightRun(from, heading, chord.Length), double.PositiveInfinity);
        var radius = chord.Length / (2 * Math.Abs(Math.Sin(turn)));
        return (new ArcRun(from, heading, radius, Geo.Deg(2 * turn)), radius);
    }

    /// A turntable's stalls round its rim, and the rim's radius.
    public const int TurntableStalls = 16;
    public const double TurntableRadius = 72;
    public const string TurntableId = "turntable";

    private static TrackPieceDef Turntable()
    {
        var n = TurntableStalls;
        var middle = new Point(TurntableRadius, 0);
        // Stall k sits on a rim of radius 72 around (72, 0), at 180° + 22.5°·k, facing outward.
        var connectors = Enumerable.Range(0, n).Select(k => 180.0 + 360.0 * k / n)
            .Select(a => new Connector(middle + Geo.Dir(a) * TurntableRadius, Geo.Norm(a), 0))
            .ToArray();
        // This pins stall 0 exactly at the origin facing 180°, like every other piece's entry
        // connector.
        connectors[0] = new Connector(O, 180, 0);
        // Each stall's road runs across the middle to the stall opposite.
        var routes = Enumerable.Range(0, n).Select(k => new Route(k, (k + n / 2) % n,
            [new StraightRun(connectors[k].Pos, Geo.Norm(connectors[k].Heading + 180), 2 * TurntableRadius)], 0, 0)).ToArray();
        return new TrackPieceDef(TurntableId, "Turntable", "Switch", connectors, routes, null);
    }

    private static TrackPieceDef Buffer()
    {
        var seg = new StraightRun(O, 0, BufferLength);
        // The single route's far end is −1: there is no connector to leave by, so the track ends
        // 44 units in.
        return new TrackPieceDef("buffer", "Buffer stop", "Straight", [new Connector(O, 180, 0)],
            [new Route(0, -1, [seg], 0, 0)], null);
    }
}
