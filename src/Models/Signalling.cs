using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace LocoSim.Models;

/// <summary>
/// Track circuits sensed from the trains on them, and the routes trains ask for.
///
/// Every section is held by one train from the moment its route is granted until that train
/// has been on it and left it again. A train asking for a route at a fork may take any open
/// line ahead, and the one that best serves where it is going is chosen.
/// </summary>
public sealed class Signalling
{
    /// <summary>Two pieces are clear of one another, in feet.</summary>
    public const double Clearance = 30;

    /// <summary>How far ahead of a signal is searched when building a path from a point, in feet.</summary>
    private const double PathReach = 4000;
    /// <summary>A path that has come this many pieces with nothing in its way is cut off there.</summary>
    private const int MaxRoutePieces = 80;
    /// <summary>A section held for one train.</summary>
    private sealed class Hold
    {
        public required Train Train { get; init; }
        public required int Route { get; init; }
        /// <summary>True once the train has been seen occupying the section it is held in.</summary>
        public bool Reached { get; set; }
    }

    private Layout _layout = new();
    private readonly Dictionary<(PlacedTrack piece, int connector), Signal> _signalAt = new();
    private readonly Dictionary<(PlacedTrack piece, int route), List<Train>> _occupied = new();
    private readonly Dictionary<(PlacedTrack piece, int route), Hold> _held = new();
    private readonly Dictionary<Signal, Aspect> _aspects = new();

    public IReadOnlyList<StopPoint> Stops { get; private set; } = Array.Empty<StopPoint>();
    /// <summary>
    /// The stop a platform belongs to: a platform within reach of an earlier one in the list
    /// is the same station as that one.
    /// </summary>
    public static SceneryItem StationOf(IList<SceneryItem> buildings, SceneryItem platform)
    {
        // Walk back through earlier platforms as long as one lies close enough to this one.
        var station = platform;
        // Each step moves to a platform with a lower index, so the walk ends. A chain of
        // platforms, each within PlatformsApart of the one before, all resolve to the first of
        // them.
        while (true)
        {
            int i = buildings.IndexOf(station);
            // IndexOf returns -1 for an item not in the list. Math.Max makes that an empty search.
            var prior = buildings.Take(Math.Max(0, i)).FirstOrDefault(o => (o.Pos - station.Pos).Length < PlatformsApart);
            if (prior == null) return station;
            station = prior;
        }
    }

    private readonly Dictionary<SceneryItem, SceneryItem> _stationOf = new();

    public SceneryItem StationOf(SceneryItem platform)
        => _stationOf.GetValueOrDefault(platform, platform);

    /// <summary>Stops that load goods rather than passengers.</summary>
    public IReadOnlyList<StopPoint> GoodsStops { get; private set; } = Array.Empty<StopPoint>();
    /// <summary>Engine sheds – where a freight train turns round for the next turn.</summary>
    public IReadOnlyList<StopPoint> ShedStops { get; private set; } = Array.Empty<StopPoint>();

    /// <summary>
    /// Distance from each track end to the nearest shed, in feet.
    /// </summary>
    private readonly Dictionary<(PlacedTrack piece, int connector), double> _toShed = new();
    /// <summary>The same, without crossing any turntable.</summary>
    private readonly Dictionary<(PlacedTrack piece, int connector), double> _toShedNoTable = new();
    private const double CalledRecently = 400;

    public int Version { get; private set; }
    /// <summary>A route request has thrown a switch since this was last cleared.</summary>
    public bool SwitchesMoved { get; set; }

    /// <summary>The colour a signal is showing at this moment.</summary>
    public Aspect AspectOf(Signal signal)
        => _aspects.TryGetValue(signal, out var a) ? a : Aspect.Red;

    /// <summary>The signal standing at this end of a piece, if any.</summary>
    public Signal? SignalAt(PlacedTrack piece, int connector)
        => _signalAt.GetValueOrDefault((piece, connector));

    /// <summary>What each held route is held for.</summary>
    public IEnumerable<(PlacedTrack Piece, int Route, Train? Train)> Held
        => _held.Select(h => (h.Key.Item1, h.Value.Route, h.Value.Train));

    /// <summary>Which train a held route is held for, if any.</summary>
    public Train? LockedFor(PlacedTrack piece)
        => _held.FirstOrDefault(h => h.Key.Item1 == piece).Value?.Train;

    /// <summary>Track at or above ground level, and not a turntable.</summary>
    private static bool AboveGround(PlacedTrack piece)
        => piece.Level + piece.Def.MinOffset >= 0 && !piece.Def.IsTurntable;

    /// <summary>Underground track is a subway or a tram tunnel – not the main line's own cutting.</summary>
    internal static bool Underground(PlacedTrack piece)
        => piece.Level + piece.Def.MaxOffset < 0 && !piece.Def.IsTurntable
           && piece.Style is TrackStyle.Classic or TrackStyle.Tram;

    /// <summary>Rail track at or above ground, not road.</summary>
    private static bool OnRail(PlacedTrack piece) => AboveGround(piece) && !Layout.IsRoad(piece.Style);

    /// <summary>When two station platforms are within this, the same train can be calling at both.</summary>
    internal const double PlatformsApart = 300;

    /// <summary>Work out the stops – passenger, goods and shed.</summary>
    public void Rebuild(Layout layout)
    {
        _layout = layout;
        _signalAt.Clear();
        foreach (var s in layout.Signals) _signalAt[(s.Piece, s.Connector)] = s;

        var pieces = layout.Pieces.ToHashSet();
        var trains = layout.Trains.ToHashSet();
        // Holds are dropped for pieces or trains no longer on the layout and for trains that are
        // not under automatic control, so a rebuilt layout never keeps a section locked for
        // something that cannot release it.
        foreach (var k in _held.Where(h => !pieces.Contains(h.Key.Item1) || !trains.Contains(h.Value.Train)
                                                                          || !h.Value.Train.Auto)
                              .Select(h => h.Key).ToList())
            _held.Remove(k);

        var stops = new List<StopPoint>();
        foreach (var s in layout.Scenery.Where(s => SceneryItem.IsStop(s.Kind)))
        {
            bool tram = s.Kind == SceneryKind.TramStop;
            bool subway = s.Kind == SceneryKind.SubwayStation;
            // A stop marker sits beside the line; its track is looked for at the platform
            // edge in front of it. A subway station sits over its own track.
            var mark = subway ? s.Pos
                : s.Pos + (Vector)Geo.Rotate(new Point(0, 18), s.Rotation);
            // Subway stops search 60 feet for underground track, and others search 45 feet for
            // surface track of their own kind.
            var hit = layout.NearestTrack(mark, subway ? 60 : 45,
                p => subway ? Underground(p)
                     : AboveGround(p) && (tram ? p.Style == TrackStyle.Tram
                                               : !Layout.IsRoad(p.Style)));
            if (hit != null && hit.Value.piece != null)
                stops.Add(new StopPoint(hit.Value.piece, hit.Value.route, hit.Value.s, s));
        }
        Stops = stops;

        var goodsStops = new List<StopPoint>();
        foreach (var s in layout.Scenery.Where(s => s.Kind is SceneryKind.Factory or SceneryKind.Barn))
        {
            // The siding serving a factory or barn is the nearest rail track to it.
            var hit = layout.NearestTrack(s.Pos, 60, OnRail);
            if (hit != null && hit.Value.piece != null)
                goodsStops.Add(new StopPoint(hit.Value.piece, hit.Value.route, hit.Value.s, s));
        }
        GoodsStops = goodsStops;

        var sheds = new List<StopPoint>();
        foreach (var s in layout.Scenery.Where(s => s.Kind == SceneryKind.EngineShed))
        {
            var hit = layout.NearestTrack(s.Pos, Clearance, OnRail);
            if (hit != null && hit.Value.piece != null)
                sheds.Add(new StopPoint(hit.Value.piece, hit.Value.route, hit.Value.s, s));
        }
        ShedStops = sheds;

        MeasureToSheds(_toShed, crossTables: true);
        MeasureToSheds(_toShedNoTable, crossTables: false);

        _stationOf.Clear();
        var list = layout.Scenery.Where(s => SceneryItem.IsStop(s.Kind)).ToList();
        foreach (var s in list)
            _stationOf[s] = StationOf(list, s);

        // Aspects are cleared so that every signal is worked out again against the new layout.
        _aspects.Clear();
        Version++;
    }

    /// <summary>
    /// Which section each train's end is on, and the aspect of every signal.
    /// </summary>
    public void Update(Layout layout)
    {
        _layout = layout;
        _occupied.Clear();
        foreach (var t in layout.Trains)
            foreach (var car in t.Cars)
                foreach (var cur in new[] { car.Front, car.Rear })
                {
                    var key = Node(cur.Piece, cur.Route);
                    if (!_occupied.TryGetValue(key, out var list))
                        _occupied[key] = list = new List<Train>();
                    // Both ends of every car are recorded, and a train is listed once per section
                    // however many of its cars are there.
                    if (!list.Contains(t)) list.Add(t);
                }

        var released = false;
        foreach (var (key, h) in _held.ToList())
        {
            // A held section is released only once its train has been seen on it and has left it.
            if (_occupied.TryGetValue(key, out var onIt) && onIt.Contains(h.Train))
                h.Reached = true;
            else if (h.Reached) { _held.Remove(key); released = true; }
        }
        if (released) Version++;

        WorkAspects();
    }

    /// <summary>
    /// What each signal must now show: green when the run ahead of it is clear and so is the
    /// run beyond the next signal, yellow when only the first is clear, red otherwise.
    /// </summary>
    private void WorkAspects()
    {
        var changed = false;
        foreach (var signal in _layout.Signals)
        {
            var a = Work(signal);
            // A signal with no recorded aspect counts as changed. After Rebuild clears the
            // aspects, the first pass always bumps Version.
            if (!_aspects.TryGetValue(signal, out var was) || was != a) changed = true;
            _aspects[signal] = a;
        }
        if (changed) Version++;
    }

    private Aspect Work(Signal signal)
    {
        var path = PathAsSet(signal, out var next);
        if (!Clear(path, signal)) return Aspect.Red;
        // Yellow when the next signal along is at red.
        if (next != null && !Clear(PathAsSet(next, out _), next)) return Aspect.Yellow;
        return Aspect.Green;
    }

    private bool Clear(List<(PlacedTrack piece, int route)> path, Signal from, bool overlookWagons = false)
    {
        // A signal with no track ahead always shows red.
        if (path.Count == 0) return false;
        // The path is judged for whichever train holds its first section. Held sections belonging
        // to any other train make the signal red.
        Train? forTrain = _held.GetValueOrDefault(Node(path[0].piece, path[0].route))?.Train;
        foreach (var (piece, route) in path)
        {
            var key = Node(piece, route);
            if (_occupied.TryGetValue(key, out var onIt)
                && onIt.Any(t => t.Powered || !overlookWagons)) return false;
            if (_held.TryGetValue(key, out var h) && h.Train != forTrain) return false;
            // Another train close enough alongside fouls the path too.
            if (Fouled(piece, route, forTrain, from.Piece, overlookWagons)) return false;
        }
        return true;
    }

    /// <summary>
    /// Whether a train holding the route past a signal may go on up to stock standing ahead:
    /// the path is clear once unpowered wagons are left out of account.
    /// </summary>
    public bool IsCallOn(Train train, Signal signal)
        => HasRoute(train, signal) && Clear(PathAsSet(signal, out _), signal, overlookWagons: true);

    /// <summary>
    /// The way ahead of a signal as a set of nodes, and the next signal met on it.
    /// </summary>
    private List<(PlacedTrack piece, int route)> PathAsSet(Signal signal, out Signal? next)
    {
        next = null;
        var path = new List<(PlacedTrack, int)>();
        // The first stretch is the signal's own piece, which is skipped.
        foreach (var s in Beyond(signal, PathReach).Skip(1))
        {
            path.Add((s.Piece, s.Route));
            if (s.End) break;
            // The path stops at the next signal, which is kept so that it can decide between
            // yellow and green.
            if (SignalAt(s.Piece, s.Exit) is { } n) { next = n; break; }
        }
        return path;
    }

    /// <summary>
    /// The track ahead of a signal, starting from the end of the piece carrying it.
    /// </summary>
    private static IEnumerable<Stretch> Beyond(Signal signal, double reach)
    {
        var p = signal.Piece;
        int r = p.Def.RoutesAt[signal.Connector][0];
        var route = p.Def.Routes[r];
        // The cursor starts at whichever end of the route the signal stands at and heads away from
        // the piece.
        var cur = route.To == signal.Connector
            ? new TrackCursor(p, r, route.Length, 1)
            : new TrackCursor(p, r, 0, -1);
        return cur.Ahead(reach);
    }

    /// <summary>Whether a train already holds a route containing the signal's section.</summary>
    public bool HasRoute(Train train, Signal signal)
    {
        var ahead = signal.Piece.Links[signal.Connector];
        if (ahead == null) return false;
        int c = signal.Piece.LinkConnectors[signal.Connector];
        return ahead.Def.RoutesAt[c].Any(r =>
            _held.TryGetValue(Node(ahead, r), out var h) && h.Train == train);
    }

    /// <summary>
    /// Ask for a route. The train may take any open line ahead, not only the one its
    /// switches are set for; the free one that serves it best is chosen, its switches
    /// are thrown and it is held for the train.
    /// </summary>
    public bool TryRoute(Train train, Signal signal)
    {
        if (HasRoute(train, signal)) return true;

        // A signal with no track beyond it has no route to give.
        var ahead = signal.Piece.Links[signal.Connector];
        if (ahead == null) return false;

        var found = new List<Candidate>();
        Explore(ahead, signal.Piece.LinkConnectors[signal.Connector], new(), found, train);

        // Where some ways lead on to another signal, only those count – bar a way to a shed
        // or turntable for a train bound for a shed.
        var candidates = found.Any(c => c.GoesOn)
            ? found.Where(c => c.GoesOn || (train.ShedBound && (c.Shed || c.Table)))
            : found;

        // Lines the train keeps off are used only when there is nothing else.
        var notKeptOff = candidates.Where(c => c.Pieces.All(p => !train.KeepsOff(p.Piece))).ToList();
        if (notKeptOff.Count > 0) candidates = notKeptOff;

        // A goods train not bound for a shed takes a way past somewhere it calls at, if any.
        if (train.Role == TrainRole.Goods && !train.ShedBound && candidates.Any(c => c.Goods))
            candidates = candidates.Where(c => c.Goods);

        // A goods train heading for a goods yard looks past wagons standing on the way.
        bool collecting = train.Role == TrainRole.Goods;
        var pick = candidates
            .Where(c => Free(c.Pieces, train, signal.Piece, overlookWagons: collecting && c.Goods))
            .OrderByDescending(c => Score(c, train)).FirstOrDefault();
        if (pick == null) return false;

        // Switches set along what is being asked for, and the whole of it brought
        // into the lock at once.
        foreach (var (piece, route) in pick.Pieces)
        {
            if (piece.Def.IsSwitch)
            {
                // A switch's state is the position of the chosen route among those leaving its
                // switch connector. Routes not found there leave the switch as it is.
                var order = piece.Def.RoutesAt[piece.Def.SwitchConnector].ToList();
                int position = order.IndexOf(route);
                if (position >= 0 && piece.SwitchState != position)
                {
                    piece.SwitchState = position;
                    SwitchesMoved = true;
                }
            }
            // Every section of the chosen way is held at once, so no other request can take part
            // of it in between.
            _held[Node(piece, route)] = new Hold { Train = train, Route = route };
        }
        Version++;
        WorkAspects();
        return true;
    }

    /// <summary>
    /// Higher is better. A passenger train wants a station it has to call at; a goods train
    /// wants a goods yard.
    /// </summary>
    private static double Score(Candidate c, Train train)
    {
        // Bound for a shed: a way through one, else the shortest way towards one.
        if (train.ShedBound)
            return (c.Shed ? 1_000_000 : 0) - Math.Min(c.ToShed, 100_000) + (c.AsSet ? 1 : 0);

        // A goods train: a yard it serves adds 100 and a yard other than the one it left adds 50.
        // Passing a passenger stop it calls at costs 100. A passenger train loses 200 for a way
        // past a goods yard or a shed, so it takes one only when nothing else is free. Switches
        // already set only break ties of up to 10.
        return train.Role == TrainRole.Goods
            ? (c.Goods ? 100 : 0) + (c.OtherYard ? 50 : 0) - (c.Calls ? 100 : 0) + (c.AsSet ? 10 : 0)
            : (c.Calls ? 100 : 0) + (c.Elsewhere ? 20 : 0) + (c.AsSet ? 10 : 0)
                       - (c.Goods ? 200 : 0) - (c.Shed ? 200 : 0);
    }

    /// <summary>Every way on from what is being asked for, with the stops along each.</summary>
    private void Explore(PlacedTrack piece, int entry, List<(PlacedTrack, int)> path,
                         List<Candidate> found, Train train)
    {
        IReadOnlyList<int> exits;
        if (piece.Def.IsTurntable)
        {
            // A turntable leads on only along the road it is set to from this entry.
            int own = piece.RouteFrom(entry);
            exits = own >= 0 ? new[] { own } : Array.Empty<int>();
        }
        else exits = piece.Def.RoutesAt[entry];
        if (exits.Count == 0) { found.Add(Way(path, goesOn: false, piece, entry, train)); return; }

        foreach (int r in exits)
        {
            var route = piece.Def.Routes[r];
            int to = route.From == entry ? route.To : route.From;
            path.Add((piece, r));

            var next = to >= 0 ? piece.Links[to] : null;
            bool hasSignal = to >= 0 && _signalAt.ContainsKey((piece, to));
            // A way ends at the next signal, at a dead end, after MaxRoutePieces pieces, or where
            // the next piece is already on the path, so a loop cannot recurse forever. Only the
            // first of these counts as going on.
            if (hasSignal || next == null || path.Count >= MaxRoutePieces
                || path.Any(p => p.Item1 == next))
                found.Add(Way(path, goesOn: hasSignal, piece, to >= 0 ? to : entry, train));
            else
                Explore(next, piece.LinkConnectors[to], path, found, train);

            // The one path list is shared down the recursion. Each branch removes its own entry
            // before the next is tried.
            path.RemoveAt(path.Count - 1);
        }
    }

    private Candidate Way(List<(PlacedTrack, int)> path, bool goesOn,
                          PlacedTrack endPiece, int endConnector, Train train)
    {
        bool calls = CallsOn(path, train);
        bool elsewhere = CallsElsewhere(path, train);
        bool goods = GoodsStops.Any(g => path.Any(p => p.Item1 == g.Piece)
            && (train.Role != TrainRole.Goods || train.Calls(g.Station)));
        bool otherYard = GoodsStops.Any(g => path.Any(p => p.Item1 == g.Piece)
            && train.Calls(g.Station) && g.Station != train.LastStation);
        bool table = endPiece.Def.IsTurntable
            || path.Any(p => p.Item1.Def.IsTurntable);
        // A way through a shed is there already; any other is measured from where it ends.
        bool shed = ShedStops.Any(s => path.Any(p => p.Item1 == s.Piece));
        double toShed = shed ? 0 : ToShed(endPiece, endConnector, CanTurn(train));
        // The path is copied because Explore keeps changing the list after this returns.
        return new Candidate(path.ToList(), goesOn, calls, elsewhere, goods, otherYard, IsAsSet(path),
                             shed, table, toShed);
    }

    private sealed record Candidate(List<(PlacedTrack Piece, int Route)> Pieces, bool GoesOn, bool Calls,
                                    bool Elsewhere, bool Goods, bool OtherYard, bool AsSet, bool Shed,
                                    bool Table, double ToShed);

    /// <summary>
    /// Measure outward along the track from every shed stop, marking each track end with its
    /// distance to the nearest one, so any end can later be read off without looking again.
    /// </summary>
    private void MeasureToSheds(Dictionary<(PlacedTrack piece, int connector), double> toShed,
                                bool crossTables)
    {
        toShed.Clear();
        var queue = new PriorityQueue<(PlacedTrack piece, int connector), double>();

        void Reach(PlacedTrack piece, int connector, double d)
        {
            // Ends with a negative connector lead nowhere and are not measured.
            if (connector < 0) return;
            var key = (piece, connector);
            if (toShed.TryGetValue(key, out var was) && was <= d) return;
            toShed[key] = d;
            queue.Enqueue(key, d);
        }

        // A shed stop lies part way along its piece, so each end of that piece is measured from it.
        foreach (var stop in ShedStops)
        {
            var route = stop.Piece.Def.Routes[stop.Route];
            // A shed 120 feet along a 200-foot route puts its From end at 120 and its To end at
            // 80.
            Reach(stop.Piece, route.From, stop.S);
            Reach(stop.Piece, route.To, route.Length - stop.S);
        }

        // This is Dijkstra's search from every shed at once. The first time an end is taken off
        // the queue, its distance is the shortest one.
        while (queue.TryDequeue(out var key, out var d))
        {
            // An end can be queued more than once as shorter distances are found. Entries older
            // than the stored distance are skipped.
            if (toShed[key] < d) continue;
            var (piece, connector) = key;
            var linked = piece.Links[connector];
            if (linked != null)
                Reach(linked, piece.LinkConnectors[connector], d);

            if (piece.Def.IsTurntable)
            {
                // Across a turntable every road leads to every other, unless tables are left out.
                if (crossTables)
                    for (int to = 0; to < piece.Def.Connectors.Count; to++)
                        Reach(piece, to, d + piece.Def.Routes[0].Length);
            }
            else
            {
                foreach (int r in piece.Def.RoutesAt[connector])
                {
                    var route = piece.Def.Routes[r];
                    Reach(piece, route.From == connector ? route.To : route.From, d + route.Length);
                }
            }
        }
    }

    /// <summary>
    /// How far it is from this track end to the nearest shed, in feet; infinity when none
    /// can be reached.
    /// </summary>
    public double ToShed(PlacedTrack piece, int connector, bool crossTables = true)
        => (crossTables ? _toShed : _toShedNoTable)
            .GetValueOrDefault((piece, connector), double.PositiveInfinity);

    /// <summary>
    /// Whether there is a turntable on the layout big enough to turn this train about on.
    /// </summary>
    public bool CanTurn(Train train)
        => _layout.Pieces.Any(p => p.Def.IsTurntable && Turntables.Fits(train, p));

    /// <summary>
    /// Whether either end of the train has a way to a shed ahead of it – across turntables
    /// only if there is one that can turn it.
    /// </summary>
    public bool CanReachShed(Train train)
    {
        bool table = CanTurn(train);
        foreach (int dir in new[] { 1, -1 })
        {
            var end = train.End(dir);
            var route = end.Piece.Def.Routes[end.Route];
            // The exit is the connector the end is moving towards. A negative exit leads nowhere.
            int exit = end.Dir > 0 ? route.To : route.From;
            if (exit >= 0 && ToShed(end.Piece, exit, table) < double.PositiveInfinity)
                return true;
        }
        return false;
    }

    /// <summary>
    /// The road off a turntable whose way leads nearest to a shed, or -1 when none does.
    /// </summary>
    public int ShedStall(PlacedTrack table)
    {
        int best = -1;
        var bestD = double.PositiveInfinity;
        // When two roads lead equally near a shed, the lower-numbered one is kept. Roads with
        // nothing linked are passed over.
        for (int to = 0; to < table.Def.Connectors.Count; to++)
        {
            var lead = table.Links[to];
            if (lead == null) continue;
            double d = ToShed(lead, table.LinkConnectors[to]);
            if (d < bestD) { bestD = d; best = to; }
        }
        return best;
    }

    private bool CallsOn(List<(PlacedTrack, int)> path, Train train)
        => Stops.Any(s => path.Any(p => p.Item1 == s.Piece)
                          && train.Calls(StationOf(s.Station))
                          && (s.Station != train.LastStation || train.SinceStation >= CalledRecently));

    /// <summary>
    /// Any stop on the way at a station the train calls at, other than the platform it
    /// last used at that station.
    /// </summary>
    private bool CallsElsewhere(List<(PlacedTrack, int)> path, Train train)
        => Stops.Any(s => path.Any(p => p.Item1 == s.Piece)
                          && train.Calls(StationOf(s.Station))
                          && s.Station != train.LastPlatform.GetValueOrDefault(StationOf(s.Station)));

    /// <summary>Every switch on it set the way the train is going.</summary>
    private static bool IsAsSet(List<(PlacedTrack, int)> path)
        => path.All(p => !p.Item1.Def.IsSwitch || p.Item1.IsRouteSet(p.Item2));

    /// <summary>
    /// Nothing else inside the clearance of a train on this path, and no other train holding it.
    /// A switch set off the way is only in the way while a train stands on it.
    ///
    /// With overlookWagons, unpowered stock standing on the path is left out of account.
    /// </summary>
    private bool Free(List<(PlacedTrack piece, int route)> path, Train train, PlacedTrack approach,
                      bool overlookWagons = false)
    {
        foreach (var (piece, route) in path)
        {
            var key = Node(piece, route);
            if (_occupied.TryGetValue(key, out var onIt)
                && onIt.Any(t => t != train && (t.Powered || !overlookWagons))) return false;
            if (_held.TryGetValue(key, out var h) && h.Train != train) return false;
            if (Fouled(piece, route, train, approach, overlookWagons)) return false;
            // A switch set against this way is in the way only while some train, including this
            // one, occupies it, because throwing it would move track under that train.
            if (piece.Def.IsSwitch && !piece.IsRouteSet(route)
                && _layout.Trains.Any(t => t.Occupies(piece))) return false;
        }
        return true;
    }

    /// <summary>
    /// Whether any other train comes within the clearance along this route of a piece,
    /// including from track beside it rather than only where the route runs.
    ///
    /// Cars standing on the piece the route is approached from are not counted.
    /// </summary>
    private bool Fouled(PlacedTrack piece, int route, Train? except, PlacedTrack approach,
                        bool overlookWagons = false)
    {
        // Only pieces with more than one route, and no turntable, are checked.
        if (piece.Def.Routes.Count < 2 || piece.Def.IsTurntable) return false;

        double len = piece.Def.Routes[route].Length;
        var sampled = new List<(Point at, double level)>();
        // The route is sampled every 8 feet. A 20-foot route gives points at 0, 8 and 16, and the
        // far end is sampled only when the length is a multiple of 8.
        for (double s = 0; s <= len; s += 8) sampled.Add((piece.Sample(route, s).Item1, piece.Sample(route, s).Item3));

        foreach (var other in _layout.Trains)
        {
            if (other == except) continue;
            if (overlookWagons && !other.Powered) continue;
            foreach (var car in other.Cars)
                foreach (var cur in new[] { car.Front, car.Rear })
                {
                    // Cars on the approach piece are ignored. Otherwise the train waiting at the
                    // signal, or stock behind it, would foul its own route.
                    if (cur.Piece == approach) continue;
                    var (at, _, level) = cur.Sample();
                    foreach (var (want, wantLevel) in sampled)
                        if (Math.Abs(level - wantLevel) < 14 && (at - want).Length < Clearance) return true;
                }
        }
        return false;
    }

    /// <summary>
    /// Release any route held by this train.
    /// </summary>
    public void Release(Train train)
    {
        // The keys are copied to a list first, because removing entries while enumerating the
        // dictionary is not allowed.
        foreach (var (key, _) in _held.Where(h => h.Value.Train == train).ToList()) _held.Remove(key);
        Version++;
        WorkAspects();
    }

    /// <summary>The first signal ahead of a cursor within reach, where it is, and the colour it is showing.</summary>
    public (Signal signal, double at, Aspect aspect)? SignalAhead(TrackCursor from, double reach)
    {
        foreach (var s in from.Ahead(reach))
        {
            // A stretch that starts beyond reach ends the search, even though Ahead may yield
            // further.
            if (s.From > reach) break;
            if (!s.End && SignalAt(s.Piece, s.Exit) is { } sig)
                return (sig, s.To, AspectOf(sig));
            if (s.End) break;   // the buffers
        }
        return null;
    }

    /// <summary>Routes of a piece that share an end are one section.</summary>
    private static (PlacedTrack piece, int route) Node(PlacedTrack piece, int route)
        => (piece, RoadOf(piece, route));

    /// <summary>
    /// The lowest-numbered route that touches this one directly or through another –
    /// which, for a switch, names its main route rather than whichever branch.
    /// </summary>
    private static int RoadOf(PlacedTrack piece, int route)
    {
        // Every road of a turntable is one section, so a train on any road holds or occupies the
        // whole table.
        if (piece.Def.IsTurntable) return 0;
        var routes = piece.Def.Routes;
        int low = route;
        bool grew = true;
        var line = new HashSet<int> { route };
        // Routes are gathered while any of them shares a connector with one already in the set,
        // and the lowest index among them names the section. On a switch with route 0 from
        // connector 0 to 1 and route 1 from 0 to 2, both share connector 0, so route 1 maps to 0.
        // Two routes of a crossing that share no end stay separate sections.
        while (grew)
        {
            grew = false;
            for (int i = 0; i < routes.Count; i++)
            {
                if (line.Contains(i) || !line.Any(j => Shares(routes[j], routes[i]))) continue;
                line.Add(i);
                low = Math.Min(low, i);
                grew = true;
            }
        }
        return low;
    }

    private static bool Shares(Route a, Route b)
        => a.From == b.From || a.From == b.To || (a.To >= 0 && (a.To == b.From || a.To == b.To));
}
