using System.Windows;

namespace LocoSim.Models;

public sealed record Connector(Point Pos, double Heading, int LevelOffset);

/// <summary>
/// A travel line through a piece between two of its connectors: the curve itself, and how the line's
/// own height runs from its mouth to its far end (equal offsets = the line stays level).
/// </summary>
public sealed class Route
{
    public Route(int from, int to, IReadOnlyList<Segment> segments, int fromOffset, int toOffset)
    {
        From = from;
        To = to;
        Segments = segments;
        FromOffset = fromOffset;
        ToOffset = toOffset;
        // Length is fixed at construction from the segments given; the route has no way to change
        // them later.
        Length = segments.Sum(s => s.Length);
    }

    public int From { get; }
    public int To { get; }
    public IReadOnlyList<Segment> Segments { get; }
    public int FromOffset { get; }
    public int ToOffset { get; }
    public double Length { get; }

    public (Point Pos, double Heading) At(double s)
    {
        // Out-of-range mileage is held to the route's ends rather than running past them.
        s = Math.Clamp(s, 0, Length);
        foreach (var seg in Segments)
        {
            // Using <= means a point exactly on a joint is taken from the earlier segment, at its
            // end.
            if (s <= seg.Length) return (seg.PointAt(s), seg.HeadingAt(s));
            s -= seg.Length;
        }
        // Reached only when rounding leaves s just past the summed lengths; the final end of the
        // last segment is returned.
        var last = Segments[^1];
        return (last.End, last.EndHeading);
    }

    /// <summary>Height above the piece's base level this far along the route — a ramp's slope, not a step.</summary>
    public double LevelAt(double s) => FromOffset + (ToOffset - FromOffset) * Geo.Smooth(Length <= 0 ? 0 : s / Length);
}

/// <summary>
/// A piece of track or road as a blueprint: where its ends are and which way they face, and the
/// travel lines between them.
/// </summary>
public sealed class TrackPieceDef
{
    public TrackPieceDef(string id, string name, string group,
        IReadOnlyList<Connector> connectors, IReadOnlyList<Route> routes, string? flipId = null)
    {
        Id = id;
        Name = name;
        Group = group;
        Connectors = connectors;
        Routes = routes;
        FlipId = flipId;
        // For each connector, the indexes of every route that starts or ends there; a connector
        // with more than one entry is a switch end.
        RoutesAt = Enumerable.Range(0, connectors.Count).Select(c => (IReadOnlyList<int>)Enumerable.Range(0, routes.Count)
            .Where(r => routes[r].From == c || routes[r].To == c).ToArray()).ToArray();
        // The centre is the mean of the routes' midpoints, so a piece with no routes yields NaN
        // here.
        var mids = routes.Select(r => r.At(r.Length / 2).Pos).ToList();
        Center = new Point(mids.Average(p => p.X), mids.Average(p => p.Y));
    }

    public string Id { get; }
    public string Name { get; }
    public string Group { get; }
    public IReadOnlyList<Connector> Connectors { get; }
    public IReadOnlyList<Route> Routes { get; }
    public string? FlipId { get; }
    public IReadOnlyList<IReadOnlyList<int>> RoutesAt { get; }

    /// <summary>The connector where more than one route leaves — a point's switch end — or -1 for plain track and turntable.</summary>
    public int SwitchConnector => !IsTurntable
        ? Enumerable.Range(0, Connectors.Count).FirstOrDefault(c => RoutesAt[c].Count > 1, -1) : -1;

    public bool IsTurntable => Id == "turntable";
    public bool IsSwitch => SwitchConnector >= 0;

    public Point Center { get; }
    public int MinOffset => Connectors.Min(c => c.LevelOffset);
    public int MaxOffset => Connectors.Max(c => c.LevelOffset);
}

/// <summary>
/// A piece placed at a position/rotation/level with a style — what's saved and used in-game.
/// </summary>
public sealed class PlacedTrack
{
    double _rotation;

    internal double BridgeSpin;

    /// <summary>The train lined up at this point, if any.</summary>
    internal Train? LinedUpFor;
    internal bool LinedUpBoarded;
    internal double LinedUpWait;

    public PlacedTrack(TrackPieceDef def, Point pos, double rotation, int level, TrackStyle style)
    {
        Def = def;
        Pos = pos;
        Rotation = rotation;
        Level = level;
        Style = style;
        Links = new PlacedTrack?[def.Connectors.Count];
        // -1 marks a connector not joined to any neighbour; it is kept index-for-index with Links.
        LinkConnectors = Enumerable.Repeat(-1, def.Connectors.Count).ToArray();
    }

    public TrackPieceDef Def { get; }
    public Point Pos { get; set; }
    public double Rotation
    {
        get => _rotation;
        // Every assigned rotation is normalised, so the stored value never depends on how many
        // turns were given.
        set => _rotation = Geo.Norm(value);
    }
    public int Level { get; set; }
    public TrackStyle Style { get; set; }
    public BridgeStyle Bridge { get; set; }

    public bool Closed { get; set; }

    public PlacedTrack?[] Links { get; private set; }
    public int[] LinkConnectors { get; private set; }

    public void ClearLinks()
    {
        // Fresh arrays replace the old ones, so anything still holding the previous arrays no
        // longer sees this piece's links.
        Links = new PlacedTrack?[Def.Connectors.Count];
        LinkConnectors = Enumerable.Repeat(-1, Def.Connectors.Count).ToArray();
    }

    public Point ToWorld(Point local) => Pos + (Vector)Geo.Rotate(local, Rotation);

    public Point WorldCenter => ToWorld(Def.Center);

    /// <summary>World position, heading and level of a connector.</summary>
    public (Point Pos, double Heading, int Level) ConnectorAt(int i)
    {
        var c = Def.Connectors[i];
        return (ToWorld(c.Pos), Geo.Norm(c.Heading + Rotation), Level + c.LevelOffset);
    }

    public int SwitchState { get; set; } = 0;

    /// <summary>A turning bridge's swing about the piece's centre, in degrees; zero when it isn't swung.</summary>
    public double BridgeLag { get; set; }

    /// <summary>Whether <see cref="BridgeLag"/> is non-zero — a turntable then offers no route.</summary>
    public bool Turning => BridgeLag != 0;

    /// <summary>World point and heading of a route at mileage s, swung into play and raised to its level.</summary>
    public (Point At, double Heading, double Level) Sample(int route, double s)
    {
        var r = Def.Routes[route];
        var (pos, heading) = r.At(s);
        if (BridgeLag != 0)
        {
            // A swung bridge turns the route point about the piece's own centre before the piece's
            // placement rotation is applied.
            pos = Def.Center + (Vector)Geo.Rotate((Point)(pos - Def.Center), BridgeLag);
            // The heading turns by the same swing so it stays tangent to the swung curve.
            heading += BridgeLag;
        }
        return (ToWorld(pos), Geo.Norm(heading + Rotation), Levels.HeightOf(Level + r.LevelAt(s)));
    }

    /// <summary>Route to follow when entering at this connector; on a turntable -1 unless the deck is lined up with it and still.</summary>
    public int RouteFrom(int connector)
    {
        if (Def.IsTurntable)
        {
            // With set = 2 on a 6-way table, the deck serves connectors 2 and 5, its two opposite
            // ends.
            int ways = Def.Connectors.Count, set = SwitchState % ways;
            // The route index is the deck setting itself, which relies on route i of a turntable
            // belonging to connector i.
            return Turning || (connector != set && connector != (set + ways / 2) % ways) ? -1 : set;
        }
        var routes = Def.RoutesAt[connector];
        // The modulo wraps SwitchState onto however many routes leave this connector, so 3 on a
        // two-way point picks route 1.
        return routes.Count == 1 ? routes[0] : routes[SwitchState % routes.Count];
    }

    /// <summary>How many ways out this piece offers at its switch end — 1 on plain track and turntables.</summary>
    public int SwitchWays => !Def.IsSwitch ? 1 : Def.RoutesAt[Def.SwitchConnector].Count;

    public bool IsRouteSet(int route)
    {
        if (Def.IsTurntable) return route == SwitchState % Def.Connectors.Count;
        if (!Def.IsSwitch) return true;
        var routes = Def.RoutesAt[Def.SwitchConnector];
        // Routes that don't leave the switch end are always set; only those sharing it compete.
        return !routes.Contains(route) || routes[SwitchState % routes.Count] == route;
    }

    /// <summary>Highest level this placement occupies.</summary>
    public double TopLevel => Level + Def.MaxOffset;
}
