using System.Windows;

namespace LocoSim.Models;

/// <summary>
/// Lays a whole railway from a <see cref="RailwayPlan"/> into a part of the table: a main line
/// round an oval of tight curves, with a platform loop at the top and a goods loop at the bottom,
/// and round it whatever else the plan asks for. Every roll comes from the plan's seed, so the same
/// plan and area always give the same railway. Anything that won't fit is named in LeftOut.
/// </summary>
public static class RailwayGenerator
{
    private const double R = TrackCatalog.TightRadius, Unit = TrackCatalog.Unit, Margin = 40;

    /// <summary>Straights between a loop's two turnouts: room for a train to stand clear of both.</summary>
    private const int LoopUnits = 4;

    /// <summary>A piece as laid, and the connector a train running the usual way leaves it by.</summary>
    private readonly record struct Laid(PlacedTrack Piece, int Exit);

    public static GeneratedRailway Create(Rect area, RailwayPlan plan)
    {
        var random = new Random(plan.Seed);
        var layout = new Layout();
        var leftOut = new List<string>();

        // The main line: as many straights as the width takes, up to a loop's worth and the
        // turnouts each side, and one more for the engine yard's lead when there's room beside it.
        int most = (int)((area.Width - 2 * Margin - 2 * R) / Unit);
        if (most < 1 || area.Height < 2 * R + Margin)
            throw new InvalidOperationException($"There isn't room on the table for the main line: it needs a space about {2 * Margin + 2 * R + Unit} wide and {2 * R + Margin} high.");
        bool roomForYard = area.Width >= 2 * Margin + 2 * R + 7 * Unit + 420 && area.Height >= 2 * R + 150;
        int k = Math.Min(most, plan.EngineYard && roomForYard ? LoopUnits + 3 : LoopUnits + 2);
        bool loops = k >= LoopUnits + 2;
        bool topLoop = loops && (plan.Station || plan.GoodsYard), goodsLoop = loops && plan.GoodsYard;
        bool yard = plan.EngineYard && k == LoopUnits + 3;
        if (plan.EngineYard && !yard) leftOut.Add("the engine yard");
        if (plan.GoodsYard && !goodsLoop) leftOut.Add("the goods yard");

        // With room beside it the oval keeps to the left and the rest goes beside; else it's centred.
        bool beside = area.Width >= 2 * Margin + 2 * R + k * Unit + 440;
        double xs = beside ? area.Left + Margin + R : area.Left + (area.Width - k * Unit) / 2;
        double cy = area.Top + area.Height / 2;
        double xe = xs + k * Unit;

        string[] top = Enumerable.Repeat("straight", k).ToArray(), bottom = top.ToArray();
        if (topLoop) { top[0] = "turnout-r"; top[LoopUnits + 1] = "turnout-l@1"; }
        if (goodsLoop) { bottom[0] = "turnout-r"; bottom[LoopUnits + 1] = "turnout-l@1"; }
        if (yard) top[k - 1] = "turnout-l";
        List<Laid> main = Ring(layout, new Point(xs, cy - R), top, bottom, Levels.Ground, TrackStyle.Classic);
        int rightApex = k + 2, rightEnd = k + 5, leftApex = 2 * k + 8, leftEnd = 2 * k + 11;
        foreach (int i in new[] { rightApex, rightEnd, leftApex, leftEnd }) AddSignal(layout, main[i]);

        SceneryItem? station = null, barn = null, factory = null;
        if (topLoop)
        {
            List<Laid> road = Loop(layout, main[0].Piece, main[LoopUnits + 1].Piece);
            // The two ways out of a loop are signalled a piece short of where they meet, so a train
            // waiting on one stands clear of the other, and neither signal's way starts at the meeting.
            AddSignal(layout, road[^2]);
            AddSignal(layout, main[LoopUnits - 1]);
            if (plan.Station)
                station = Beside(layout, SceneryKind.Station, Middle(road.Skip(1).SkipLast(1)), 0, Halts.Back, lamps: true);
            // The farm stands by the main road of the loop, so wagons left there leave the
            // platform road free.
            if (plan.GoodsYard)
                barn = Beside(layout, SceneryKind.Barn, Middle(main.Skip(1).Take(LoopUnits)), 0, -42);
        }
        else
        {
            AddSignal(layout, main[k - 1]);
            if (plan.Station)
                station = Beside(layout, SceneryKind.Station, Middle(main.Take(k)), 0, Halts.Back, lamps: true);
        }
        if (goodsLoop)
        {
            List<Laid> road = Loop(layout, main[k + 6].Piece, main[k + 6 + LoopUnits + 1].Piece);
            AddSignal(layout, road[^2]);
            AddSignal(layout, main[k + 6 + LoopUnits - 1]);
            factory = Beside(layout, SceneryKind.Factory, Middle(road.Skip(1).SkipLast(1)), 0, 52);
        }
        else AddSignal(layout, main[2 * k + 5]);
        // The second station faces the first across the oval, outside the bottom run, so people have
        // somewhere to travel; where that's off the table, as far along the line as it will go.
        bool second = false;
        if (station != null)
        {
            var (at, heading) = Middle(main.Skip(goodsLoop ? k + 7 : k + 6).Take(goodsLoop ? LoopUnits : k));
            var pos = at - Geo.Right(heading) * Halts.Back;
            double size = SceneryItem.RadiusOf(SceneryKind.Station);
            second = area.Contains(new Rect(pos.X - size, pos.Y - size, 2 * size, 2 * size));
            if (second) Beside(layout, SceneryKind.Station, at, heading, -Halts.Back, lamps: true);
        }

        if (plan.Hills) layout.Terrain.Add(new TerrainPatch(TerrainKind.Mountain, new Point(xs - R + 20, cy), 100, 150));
        if (plan.Lake) layout.Terrain.Add(new TerrainPatch(TerrainKind.Lake, new Point(xe + R, cy), 100, 150));

        // Beside the oval, left to right: the engine yard, the airport, the high-speed line.
        double side = xe + R + (plan.Lake ? 130 : Margin);
        if (yard) side = EngineYard(layout, main[k - 1].Piece, side) + Margin;
        if (plan.Airport)
        {
            if (beside && side + 440 <= area.Right && cy - 220 >= area.Top && cy + 180 <= area.Bottom)
            {
                layout.Scenery.Add(new SceneryItem(SceneryKind.Runway, new Point(side + 220, cy - 150), 0, 0));
                layout.Scenery.Add(new SceneryItem(SceneryKind.Terminal, new Point(side + 220, cy + 130), 180, 0));
                layout.Scenery.Add(new SceneryItem(SceneryKind.ControlTower, new Point(side + 400, cy + 60), 0, 0));
                side += 440 + Margin;
            }
            else leftOut.Add("the airport");
        }
        List<Laid>? fast = null, beam = null;
        if (plan.HighSpeed)
        {
            // On a wide table the high-speed line has an oval of its own; else it runs over the main line.
            bool own = side + 2 * R + 2 * Unit + Margin <= area.Right;
            fast = own
                ? Ring(layout, new Point(side + R, cy - R), ["straight", "straight"], ["straight", "straight"], Levels.Ground, TrackStyle.HighSpeed)
                : Ring(layout, new Point(xs, cy - R), Plain(k), Plain(k), Levels.Hill, TrackStyle.HighSpeed);
            int n = own ? 2 : k;
            foreach (int i in new[] { n + 2, n + 5, 2 * n + 8, 2 * n + 11 }) AddSignal(layout, fast[i]);
        }
        if (plan.Monorail)
        {
            beam = Ring(layout, new Point(xs, cy - R), Plain(k), Plain(k), Levels.High, TrackStyle.Monorail);
            foreach (int i in new[] { rightApex, rightEnd, leftApex, leftEnd }) AddSignal(layout, beam[i]);
        }

        // Inside the oval: the streets (with rails for trams), and a subway under them.
        double x0 = xs + 40, x1 = xe - 40;
        var streets = new List<List<Laid>>();
        if (plan.Trams)
            foreach (double y in new[] { cy - 40, cy + 40 })
            {
                List<Laid> line = Line(layout, new Point(x0, y), x1 - x0, Levels.Ground, TrackStyle.Tram);
                streets.Add(line);
                double back = y < cy ? 26 : -26;
                foreach (double x in y < cy ? new[] { x0 + 70, x1 - 70 } : new[] { x0 + 150, x1 - 150 })
                    Beside(layout, SceneryKind.TramStop, new Point(x, y), 0, back);
            }
        else if (plan.Town)
            streets.Add(Line(layout, new Point(x0, cy), x1 - x0, Levels.Ground, TrackStyle.Street, buffers: false));
        List<Laid>? subway = null;
        if (plan.Subway)
        {
            subway = Line(layout, new Point(x0, cy), x1 - x0, Levels.Tunnel, TrackStyle.Classic);
            foreach (double x in new[] { x0 + 90, x1 - 90 })
                layout.Scenery.Add(new SceneryItem(SceneryKind.SubwayStation, new Point(x, cy), 0, random.Next(1000)));
        }
        layout.RebuildLinks();

        // The trains, each standing at a signal of its own (or at the start of its line), driving itself.
        int busy = plan.Busy == Busyness.Quiet ? 1 : plan.Busy == Busyness.Busy ? 2 : 3;
        int others = plan.Busy == Busyness.RushHour ? 2 : 1;
        var kinds = new List<TrainKind>();
        if (plan.Steam) kinds.Add(TrainKind.Steam);
        if (plan.Diesel) kinds.Add(TrainKind.Diesel);
        // The goods train calls only at the farm and the factory, so it takes the roads past them
        // rather than the ones past the platforms. It goes first in the list, so it asks for its way
        // out of a loop before the passenger trains coming round ask for the same track.
        if (goodsLoop && Put(layout, main, rightEnd, plan.Diesel ? TrainKind.Diesel : TrainKind.Steam, plan.Diesel ? 4 : 5, TrainRole.Goods) is { } goods)
            goods.CallsAt = new HashSet<SceneryItem> { factory!, barn! };
        int[] spots = [leftEnd, rightApex, leftApex];
        for (int i = 0; kinds.Count > 0 && i < busy; i++)
            Put(layout, main, spots[i], kinds[i % kinds.Count], 5, TrainRole.Passenger);
        if (fast != null)
            for (int i = 0; i < others; i++) Put(layout, fast, fast.Count - 1 - i * fast.Count / 2, TrainKind.HighSpeed, 4, TrainRole.Passenger);
        if (beam != null)
            for (int i = 0; i < others; i++) Put(layout, beam, spots[i], TrainKind.Monorail, 4, TrainRole.Passenger);
        if (plan.Trams)
        {
            Put(layout, streets[0], 2, TrainKind.Tram, 3, TrainRole.Passenger);
            Put(layout, streets[1], 2, TrainKind.Trolley, 1, TrainRole.Passenger);
        }
        if (subway != null) Put(layout, subway, 2, TrainKind.Subway, 3, TrainRole.Passenger);
        if (yard)
        {
            // The engine stands in the shed, waiting for someone to take it out.
            PlacedTrack road = layout.Scenery.Where(s => s.Kind == SceneryKind.EngineShed)
                .Select(s => layout.NearestTrack(s.Pos, Signalling.Clearance)!.Value.piece).First();
            Put(layout, [new Laid(road, 1)], 0, TrainKind.Steam, 2, TrainRole.Passenger, auto: false);
        }

        // Buildings and scenery on the free ground that's left.
        var ground = layout.Pieces.Where(p => p.Level >= Levels.Ground)
            .SelectMany(p => Enumerable.Range(0, 9).Select(i => p.Sample(0, p.Def.Routes[0].Length * i / 8).At)).ToList();
        bool Free(Point p, double r, bool building = true) =>
            area.Contains(new Rect(p.X - r, p.Y - r, 2 * r, 2 * r))
            && !ground.Any(g => (g - p).Length < r + 14)
            && !layout.Terrain.Any(t => t.Kind == TerrainKind.Lake ? t.Reach(p) < 1.4 : building && t.HeightAt(p) > 0)
            && !layout.Scenery.Any(s => Airports.Covers(s, p, r + 4));
        bool PutScenery(SceneryKind kind, Point p, double rotation, bool building = true)
        {
            if (!Free(p, SceneryItem.RadiusOf(kind), building)) return false;
            layout.Scenery.Add(new SceneryItem(kind, p, rotation, random.Next(1000)));
            return true;
        }
        if (plan.Hospital)
        {
            // The first clear spot, from the right-hand side of the table in.
            bool placed = false;
            for (double x = area.Right - 60; !placed && x > area.Left + 60; x -= 40)
                for (double y = area.Top + 60; !placed && y < area.Bottom - 60; y += 40)
                    placed = PutScenery(SceneryKind.Hospital, new Point(x, y), 0);
            if (!placed) leftOut.Add("the hospital");
        }
        if (plan.Town)
        {
            // Houses and shops along the streets, a church at the end, people, cars, lamps and benches.
            double[] rows = plan.Trams ? [cy - 86, cy + 86, cy] : [cy - 44, cy + 44];
            SceneryKind[] houses = [SceneryKind.House, SceneryKind.Cottage, SceneryKind.Shop, SceneryKind.House];
            PutScenery(SceneryKind.Church, new Point(x1 - 40, rows[0]), 0);
            for (double x = x0 + 30; x < x1 - 30; x += 56)
                foreach (double y in rows)
                    PutScenery(houses[random.Next(houses.Length)], new Point(x + random.Next(-6, 7), y), y < cy ? 0 : 180);
            for (int i = 0; i < 14; i++)
            {
                var p = new Point(x0 + random.NextDouble() * (x1 - x0), cy + random.Next(-110, 111));
                PutScenery(new[] { SceneryKind.Person, SceneryKind.Person, SceneryKind.Car, SceneryKind.Lamp, SceneryKind.Bench }[i % 5], p, random.Next(360));
            }
        }
        SceneryKind[] nature = plan.Setting switch
        {
            RailwaySetting.Winter => [SceneryKind.Pine, SceneryKind.Pine, SceneryKind.Rock],
            RailwaySetting.Desert => [SceneryKind.Rock, SceneryKind.Bush, SceneryKind.Bush],
            _ => [SceneryKind.Oak, SceneryKind.Oak, SceneryKind.Bush],
        };
        // The countryside's farm, well back from the rails when it isn't the goods yard's.
        for (int i = 0; plan.Setting == RailwaySetting.Countryside && !goodsLoop && i < 40; i++)
        {
            var p = new Point(area.Left + random.NextDouble() * area.Width, area.Top + random.NextDouble() * area.Height);
            if (Free(p, 70) && PutScenery(SceneryKind.Barn, p, random.Next(360))) break;
        }
        for (int i = 0; i < (int)(area.Width * area.Height / 12000); i++)
            PutScenery(nature[random.Next(nature.Length)], new Point(area.Left + random.NextDouble() * area.Width, area.Top + random.NextDouble() * area.Height), random.Next(360), building: false);

        if (station != null && !second && !Halts.AddFarthest(layout, area)) leftOut.Add("the second station");

        string backdrop = plan.Setting switch { RailwaySetting.Winter => "Winter", RailwaySetting.Desert => "Desert", _ => "Meadow" };
        return new GeneratedRailway(layout, backdrop, leftOut);
    }

    private static string[] Plain(int k) => Enumerable.Repeat("straight", k).ToArray();

    /// <summary>
    /// An oval run clockwise from its top-left corner: the top pieces heading right, six tight
    /// curves, the bottom pieces heading left, six more curves back to the start. An id ending
    /// "@1" is laid by its through end, trailing. Gives back the pieces in running order.
    /// </summary>
    private static List<Laid> Ring(Layout layout, Point start, string[] top, string[] bottom, int level, TrackStyle style)
    {
        var ids = top.Concat(Enumerable.Repeat("curve-tight-r", 6)).Concat(bottom).Concat(Enumerable.Repeat("curve-tight-r", 6)).ToList();
        var laid = new List<Laid>();
        var first = new PlacedTrack(TrackCatalog.Get(ids[0]), start, 0, level, style);
        layout.Pieces.Add(first);
        laid.Add(new Laid(first, 1));
        foreach (string id in ids.Skip(1))
        {
            bool trailing = id.EndsWith("@1");
            PlacedTrack piece = layout.Attach(laid[^1].Piece, laid[^1].Exit, trailing ? id[..^2] : id, trailing ? 1 : 0);
            laid.Add(new Laid(piece, trailing ? 0 : 1));
        }
        return laid;
    }

    /// <summary>
    /// The loop road between a facing turnout and a trailing one: a curve back to parallel from each
    /// branch, straights between, and flex track for the last bit. Gives back its pieces in running order.
    /// </summary>
    private static List<Laid> Loop(Layout layout, PlacedTrack facing, PlacedTrack trailing)
    {
        var road = new List<Laid> { new(layout.Attach(facing, 2, "curve-l"), 1) };
        PlacedTrack end = layout.Attach(trailing, 2, "curve-r");
        while ((end.ConnectorAt(1).Pos - road[^1].Piece.ConnectorAt(1).Pos).Length > Unit + 20)
            road.Add(new Laid(layout.Attach(road[^1].Piece, 1, "straight"), 1));
        if ((end.ConnectorAt(1).Pos - road[^1].Piece.ConnectorAt(1).Pos).Length > 1
            && Layout.FlexBetween(road[^1].Piece, 1, end, 1) is ({ } flex, _))
        {
            layout.Pieces.Add(flex);
            road.Add(new Laid(flex, 1));
        }
        layout.RebuildLinks();
        road.Add(new Laid(end, 0));
        return road;
    }

    /// <summary>A straight line heading right from a point, with buffer stops at both ends unless it's a plain street.</summary>
    private static List<Laid> Line(Layout layout, Point from, double length, int level, TrackStyle style, bool buffers = true)
    {
        int n = Math.Max(1, (int)((length - (buffers ? 2 * TrackCatalog.BufferLength : 0)) / Unit));
        var first = buffers
            ? new PlacedTrack(TrackCatalog.Get("buffer"), from + new Vector(TrackCatalog.BufferLength, 0), 180, level, style)
            : new PlacedTrack(TrackCatalog.Get("straight"), from, 0, level, style);
        layout.Pieces.Add(first);
        var line = new List<Laid> { new(first, buffers ? 0 : 1) };
        for (int i = buffers ? 0 : 1; i < n; i++)
            line.Add(new Laid(layout.Attach(line[^1].Piece, line[^1].Exit, "straight"), 1));
        if (buffers) layout.Attach(line[^1].Piece, 1, "buffer");
        return line;
    }

    /// <summary>
    /// The turntable off the far end of the top: a lead swinging out and back past the oval, the table, three stall
    /// roads of one piece and a buffer each, and the shed over the first. Gives back how far right it reaches.
    /// </summary>
    private static double EngineYard(Layout layout, PlacedTrack turnout, double clear)
    {
        PlacedTrack lead = turnout;
        foreach (string curve in new[] { "curve-r", "curve-r", "curve-l" })
            lead = layout.Attach(lead, lead == turnout ? 2 : 1, curve);
        while (lead.ConnectorAt(1).Pos.X < clear)
            lead = layout.Attach(lead, 1, "straight");
        PlacedTrack table = layout.Attach(lead, 1, TrackCatalog.TurntableId);
        double right = 0;
        foreach (int stall in new[] { 8, 9, 10 })
        {
            PlacedTrack road = layout.Attach(table, stall, "straight");
            PlacedTrack buffer = layout.Attach(road, 1, "buffer");
            right = Math.Max(right, buffer.Sample(0, TrackCatalog.BufferLength).At.X);
            if (stall == 8)
            {
                var (pos, heading, _) = road.Sample(0, Unit / 2);
                layout.Scenery.Add(new SceneryItem(SceneryKind.EngineShed, pos, heading, 0));
            }
        }
        return right;
    }

    /// <summary>The middle of a run of pieces, and its heading there.</summary>
    private static (Point At, double Heading) Middle(IEnumerable<Laid> run)
    {
        var pieces = run.Select(l => l.Piece).ToList();
        Point a = pieces[0].Sample(0, 0).At, b = pieces[^1].Sample(0, pieces[^1].Def.Routes[0].Length).At;
        return (a + (b - a) / 2, pieces[pieces.Count / 2].Sample(0, 0).Heading);
    }

    private static SceneryItem Beside(Layout layout, SceneryKind kind, (Point At, double Heading) mid, double turn, double back, bool lamps = false)
        => Beside(layout, kind, mid.At, mid.Heading + turn, back, lamps);

    /// <summary>
    /// A building beside the track at a point, <paramref name="back"/> to its right (left if
    /// negative), turned so its front faces the track, as <see cref="Halts.Find"/> places a platform.
    /// </summary>
    private static SceneryItem Beside(Layout layout, SceneryKind kind, Point at, double heading, double back, bool lamps = false)
    {
        var pos = at + Geo.Right(heading) * back;
        double rotation = Geo.Norm(back < 0 ? heading : heading + 180);
        var item = new SceneryItem(kind, pos, rotation, 0);
        layout.Scenery.Add(item);
        if (lamps)
            foreach (double o in new double[] { -52, 52 })
                layout.Scenery.Add(new SceneryItem(SceneryKind.Lamp, pos + (Vector)Geo.Rotate(new Point(o, 22), rotation), 0, 0));
        return item;
    }

    private static void AddSignal(Layout layout, Laid at) => layout.Signals.Add(new Signal(at.Piece, at.Exit));

    /// <summary>
    /// A train of its own name standing with its nose near the far end of a piece, running the usual
    /// way; tried further back along the line while it won't fit or stands too near another train.
    /// </summary>
    private static Train? Put(Layout layout, List<Laid> line, int at, TrainKind kind, int cars, TrainRole role, bool auto = true)
    {
        string name = $"{Train.KindName(kind)} {layout.Trains.Count(t => t.Kind == kind) + 1}";
        for (int tries = 0; tries < line.Count; tries++)
        {
            Laid spot = line[((at - tries) % line.Count + line.Count) % line.Count];
            int route = spot.Piece.Def.RoutesAt[spot.Exit][0];
            var r = spot.Piece.Def.Routes[route];
            bool ahead = r.To == spot.Exit;
            var nose = new TrackCursor(spot.Piece, route, ahead ? r.Length - 16 : 16, ahead ? 1 : -1);
            if (Train.Place(name, kind, cars, nose, role) is not { } train) continue;
            if (layout.Trains.Any(o => o.BogiePoints().Any(a => train.BogiePoints().Any(b =>
                    Math.Abs(a.Level - b.Level) < 14 && (a.At - b.At).Length < Signalling.Clearance * 2))))
                continue;
            train.Auto = auto;
            layout.Trains.Add(train);
            return train;
        }
        return null;
    }
}
