using System;
using System.Windows;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace LocoSim.Models;

/// <summary>
/// Everything on the baseboard: the track pieces placed on it, the terrain painted under them, and the
/// scenery on top.
///
/// <para>Connections are recovered from where pieces sit: two connectors that are together, on the same
/// level and facing opposite ways are one joint.</para>
/// </summary>
public sealed class Layout
{
    public bool Edited { get; set; }
    public List<PlacedTrack> Pieces { get; } = [];
    public List<TerrainPatch> Terrain { get; } = [];
    public List<SceneryItem> Scenery { get; } = [];
    public List<Train> Trains { get; } = [];
    public List<Signal> Signals { get; } = [];
    public Freight Freight { get; } = new();
    public Passengers Passengers { get; } = new();
    public Ledger Ledger { get; } = new();
    public Diary Diary { get; } = new();
    public Airports Airports { get; } = new();
    public Heliports Heliports { get; } = new();

    public bool IsEmpty => Pieces.Count == 0 && Scenery.Count == 0 && Terrain.Count == 0 && Trains.Count == 0;

    /// <summary>Could these two track styles join at all?</summary>
    public static bool Compatible(TrackStyle a, TrackStyle b)
        => Family(a) == Family(b);

    /// <summary>
    /// Styles in the same family share a number; everything not listed falls to family 0 and so can
    /// join any other style of that family.
    /// </summary>
    private static int Family(TrackStyle style) => style switch
    {
        TrackStyle.Monorail => 1,
        TrackStyle.Street => 2,
        TrackStyle.Tram => 3,
        _ => 0
    };

    public static bool IsRoad(TrackStyle style) => style is TrackStyle.Street or TrackStyle.Tram;

    private const double JoinDistance = 3;
    private const double JoinAngle = 4;

    /// <summary>
    /// Work out which connectors are together. Called after anything moves or is added.
    /// </summary>
    public void RebuildLinks()
    {
        // Links are recovered from scratch each time, so every joint is cleared first and a piece
        // that has moved away keeps no stale joint.
        foreach (PlacedTrack p in Pieces) p.ClearLinks();
        const int reach = 1; // cells away to look: ends within JoinDistance share a cell or a neighbour
        // Each connector is checked only against those already placed in the grid and then added
        // itself, so every pair is looked at once and no connector is matched with itself.
        var grid = new Dictionary<(int, int), List<(PlacedTrack p, int i)>>();
        foreach (PlacedTrack p in Pieces)
            for (int i = 0; i < p.Def.Connectors.Count; i++)
            {
                (Point pos, double heading, int level) = p.ConnectorAt(i);
                (int cx, int cy) = Cell(pos);
                for (int dx = -reach; dx <= reach; dx++)
                for (int dy = -reach; dy <= reach; dy++)
                {
                    if (!grid.TryGetValue((cx + dx, cy + dy), out List<(PlacedTrack, int)> near)) continue;
                    foreach ((PlacedTrack other, int j) in near)
                    {
                        // A connector takes at most one partner: the first match found wins, and
                        // later candidates are skipped once either end is taken.
                        if (other == p || other.Links[j] != null || p.Links[i] != null) continue;
                        (Point otherPos, double otherHeading, int otherLevel) = other.ConnectorAt(j);
                        if ((otherPos - pos).Length > JoinDistance) continue;
                        // Headings must be opposite within JoinAngle degrees: an end facing 90
                        // joins one facing anywhere from 266 to 274.
                        if (otherLevel != level || Geo.AngleBetween(heading, otherHeading + 180) > JoinAngle) continue;
                        if (!Compatible(p.Style, other.Style)) continue; // a beam can't join a rail
                        p.Links[i] = other; p.LinkConnectors[i] = j;
                        other.Links[j] = p; other.LinkConnectors[j] = i;
                    }
                }
                // The grid is keyed by a 16-unit cell, and JoinDistance is well under one cell, so
                // looking one cell each way finds every end close enough to join.
                if (!grid.TryGetValue((cx, cy), out List<(PlacedTrack, int)> cellList)) grid[(cx, cy)] = cellList = [];
                cellList.Add((p, i));
            }
    }

    /// <summary>
    /// The ends of track that nothing is joined to yet.
    /// </summary>
    public IEnumerable<(PlacedTrack Piece, int Connector, Point At, double Angle, int Level)> OpenConnectors()
    {
        foreach (PlacedTrack p in Pieces)
            for (int i = 0; i < p.Def.Connectors.Count; i++)
                if (p.Links[i] == null)
                {
                    (Point pos, double heading, int level) = p.ConnectorAt(i);
                    yield return (p, i, pos, heading, level);
                }
    }

    /// <summary>The ground's height at a point: the one or more patches overlapping there.</summary>
    public double GroundHeight(Point p)
    {
        // Hills win over lakes: a lake is only consulted where no raised patch gives a height
        // above zero, and then the deepest lake counts.
        double height = 0;
        foreach (TerrainPatch t in Terrain.Where(t => t.Kind != TerrainKind.Lake))
            if (t.Bounds.Contains(p)) height = Math.Max(height, t.HeightAt(p));
        // Ground height starts at zero, so a raised patch whose height is zero or below at this
        // point makes no difference here.
        if (height > 0) return height;
        foreach (TerrainPatch t in Terrain.Where(t => t.Kind == TerrainKind.Lake))
            if (t.Bounds.Contains(p)) height = Math.Min(height, t.HeightAt(p));
        return height;
    }

    /// <summary>True where a lake is.</summary>
    public bool IsWater(Point p) => Terrain.Any(t => t.Kind == TerrainKind.Lake && t.Reach(p) <= 1);

    /// <summary>
    /// A covered track sits well below ground level or well under the ground above it.
    /// </summary>
    public bool IsCovered(Point p, double height) => height < -15.3 || GroundHeight(p) > height + 20.4;

    public bool IsRaised(Point p, double height) => height > GroundHeight(p) + 4;

    /// <summary>The nearest stretch of track within reach of a point.</summary>
    public (PlacedTrack piece, int route, double s, double distance)? NearestTrack(
        Point p, double within, Func<PlacedTrack, bool>? filter = null, bool setOnly = false)
    {
        (PlacedTrack, int, double, double)? best = null;
        // Starting the best distance at within means anything at or beyond it is never returned;
        // null means nothing was close enough.
        double bestD = within;
        foreach (PlacedTrack piece in Pieces)
        {
            if (filter != null && !filter(piece)) continue;
            // Skips pieces whose centre is too far for any of their track to be in reach; this
            // takes any route to lie within 260 of its piece's centre.
            if ((piece.WorldCenter - p).Length > 260 + within) continue;
            for (int r = 0; r < piece.Def.Routes.Count; r++)
            {
                // With setOnly, a turntable's routes that are not set are left out, so only track
                // a train could run on is found.
                if (setOnly && piece.Def.IsTurntable && !piece.IsRouteSet(r)) continue;
                double len = piece.Def.Routes[r].Length;
                // Routes are sampled every 3 units, so the offset given back is a multiple of 3
                // and the distance may be up to 1.5 over the true nearest.
                for (double o = 0; o <= len; o += 3)
                {
                    double d = (piece.Sample(r, o).At - p).Length;
                    if (d < bestD) { bestD = d; best = (piece, r, o, d); }
                }
            }
        }
        return best;
    }

    /// <summary>The scenery under a point, the topmost.</summary>
    public SceneryItem? SceneryAt(Point p) => Scenery.LastOrDefault(s => (s.Pos - p).Length <= s.Radius);

    /// <summary>
    /// The pieces a line has been laid through: start at one, walk along the joints to every piece of the
    /// same style it reaches.
    /// </summary>
    public HashSet<PlacedTrack> LineOf(PlacedTrack start)
    {
        // Only joints between pieces of the same style are followed, so a road meeting a rail ends
        // the line there.
        var seen = new HashSet<PlacedTrack> { start };
        var stack = new Stack<PlacedTrack>(seen);
        while (stack.Count > 0)
        {
            PlacedTrack p = stack.Pop();
            foreach (PlacedTrack n in p.Links)
                if (n != null && n.Style == p.Style && seen.Add(n)) stack.Push(n);
        }
        return seen;
    }

    /// <summary>The terrain patch under a point, top layers first.</summary>
    public TerrainPatch? TerrainAt(Point p)
        => Terrain.OrderByDescending(t => t.Level).FirstOrDefault(t => t.Reach(p) <= 1);

    public Train? TrainOn(PlacedTrack piece) => Trains.FirstOrDefault(t => t.Occupies(piece));

    public Rect Bounds()
    {
        Rect r = Rect.Empty;
        // Pieces count only by their centre point, so track reaching past the centre may lie
        // outside these bounds.
        foreach (PlacedTrack p in Pieces) r.Union(p.WorldCenter);
        foreach (TerrainPatch t in Terrain) r.Union(t.Bounds);
        foreach (SceneryItem s in Scenery) r.Union(s.Pos);
        return r;
    }

    internal static (int, int) Cell(Point p) => ((int)Math.Floor(p.X / 16.0), (int)Math.Floor(p.Y / 16.0));

    /// <summary>
    /// Place a piece so that its chosen connector sits on an open end, already joined to it.
    /// </summary>
    public PlacedTrack Attach(PlacedTrack to, int toConnector, string defId, int viaConnector = 0, TrackStyle? style = null)
    {
        TrackPieceDef def = TrackCatalog.Get(defId);
        (Point openPos, double openHeading, int openLevel) = to.ConnectorAt(toConnector);
        (Point pos, double heading, int level) = SnapPose(def, viaConnector, openPos, openHeading, openLevel);
        var piece = new PlacedTrack(def, pos, heading, level, style ?? to.Style);
        // RebuildLinks joins the new piece to its open end and to any other end it now meets by
        // chance.
        Pieces.Add(piece);
        RebuildLinks();
        return piece;
    }

    /// <summary>
    /// Join two open ends with a flexible curve. Gives back the new piece, not yet placed, or the reason
    /// the two ends can't be joined.
    /// </summary>
    public static (PlacedTrack? piece, string? reason) FlexBetween(
        PlacedTrack fromPiece, int fromIndex, PlacedTrack toPiece, int toIndex)
    {
        (Point a, double fromHeading, int fromLevel) = fromPiece.ConnectorAt(fromIndex);
        (Point b, double toHeading, int toLevel) = toPiece.ConnectorAt(toIndex);
        // Joining an end to itself is refused before anything else is checked.
        if (fromPiece == toPiece && fromIndex == toIndex) return (null, "Click another open end to join it to.");
        if (!Compatible(fromPiece.Style, toPiece.Style)) return (null, "Monorail beam can't join rail track.");
        // Positive rise means the far end is a level higher; flex can climb or fall one level at
        // most.
        int rise = toLevel - fromLevel; // which way it has to climb
        if (Math.Abs(rise) > 1) return (null, "Those ends are more than a level apart.");
        double heading = fromHeading;

        (TrackPieceDef def, double radius)? arc = TrackCatalog.Flex(
            Geo.Rotate((Point)(b - a), -heading), Geo.Norm(toHeading + 180 - heading), rise);
        // Flex is asked for in the from end's own frame: the target is rotated by minus the
        // heading, so the result is placed at a with that heading.
        if (arc is not ({ } def, var radius)) return (null, "Flex track can't bend round to that end.");
        // The bend radius: a curve of radius 150 is refused, one of 200 or more goes on.
        if (radius < TrackCatalog.FlexMinRadius)
            return (null, $"Too sharp a bend (radius {radius:0}, at least 200 needed). Take up a piece or two to give it room.");
        if (rise != 0 && def.Routes[0].Length < 216) return (null, "Too short to climb a level. Take up a piece or two to give it room.");

        // The new piece copies the from end's style and bridge, so flex laid from a bridge stays
        // on one.
        return (new PlacedTrack(def, a, heading, fromLevel, fromPiece.Style) { Bridge = fromPiece.Bridge }, null);
    }

    /// <summary>The pose that puts <paramref name="def"/>'s connector <paramref name="via"/> on the open end.</summary>
    public static (Point pos, double heading, int level) SnapPose(
        TrackPieceDef def, int via, Point openPos, double openHeading, int openLevel)
    {
        Connector c = def.Connectors[via];
        // Turns the piece so its connector faces against the open end: an open end at 90 and a
        // connector at 0 give a heading of 270.
        double theta = Geo.Norm(openHeading + 180 - c.Heading);
        // The level offset is taken off so the connector itself lands on the open end's level.
        return (openPos - (Vector)Geo.Rotate(c.Pos, theta), theta, openLevel - c.LevelOffset);
    }
}
