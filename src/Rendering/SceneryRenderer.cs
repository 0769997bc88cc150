using System.Globalization;
using System.Windows;
using System.Windows.Media;
using LocoSim.Models;

namespace LocoSim.Rendering;

/// <summary>
/// Draws the amenities around the benchwork: houses, stations, factories, trees,
/// streetlamps, signals and so on - the scenery that makes a layout read as a *place*.
///
/// Every shape is drawn around its own origin and then turned by the item's Rotation,
/// so an item can be rotated afterwards without any part standing askew.
/// </summary>
public static class SceneryRenderer
{
    /// <summary>All shapes are drawn as one light falls on them. Faces, roofs, trees and
    /// shoulders are lit relative to this and to their own facing, so rotating a building
    /// turns its lit side with it.</summary>
    public const double LightFrom = 225 + 8;

    /// <summary>Length of the engine shed, x width.</summary>
    public const double EngineShedLength = 140;
    public const double EngineShedWidth = 46;

    /// <summary>At most this many people are drawn around the platform; the badge shows the count.</summary>
    public const int MostDrawn = 36;

    /// <summary>The little people are drawn larger than the rest of the shapes so they
    /// stay visible next to a house or a signal.</summary>
    private const double CrowdScale = 1.5;

    private static readonly uint[] Roofs = [0xB5523B, 0x6B4E3D, 0x4F5D6B, 0x8E3B2A, 0x5C6B4A];
    private static readonly uint[] Paints = [0xD94A3A, 0x3A6FD9, 0xE8C547, 0x3FA66B, 0xEDEDED, 0x2F2F35];

    /// <summary>Clothes the little figures wear.</summary>
    private static readonly uint[] Clothes =
        [0xC0392B, 0x2E86C1, 0xF1C40F, 0x27AE60, 0x8E44AD, 0xE67E22, 0x34495E];
    private static readonly uint[] Hair = [0x3B2A20, 0x6A4A2A, 0x1E1A18, 0xC9A060, 0x8A5A3A, 0x9A9A9A];

    /// <summary>The station names are hand-lettering; everything else keeps to the plain UI face.</summary>
    private static readonly Typeface NameFace = new(new FontFamily("Georgia"), FontStyles.Normal, FontWeights.Bold, FontStretches.Normal);

    private static readonly SolidColorBrush ShadowBrush = Paint.Brush(0x0A1408, 62);
    private static readonly Typeface BadgeFace = new(new FontFamily("Segoe UI"), FontStyles.Normal, FontWeights.Bold, FontStretches.Normal);

    /// <summary>
    /// Cache of shoulder brushes keyed by shirt index and light sector. Keys are limited to
    /// Clothes.Length × 8 = 56, so it stops growing once every combination has been drawn. The
    /// brushes are frozen before they are stored.
    /// </summary>
    private static readonly Dictionary<(int Shirt, int Octant), Brush> ShoulderBrushes = [];

    /// <summary>Everything but the roofs, flat things first, then by depth; the airports'
    /// taxiways beneath and the station nameboards on top. Roofs are drawn separately by
    /// <see cref="DrawRoofs"/>.</summary>
    public static void DrawAll(DrawingContext dc, Layout layout,
        Func<SceneryItem, bool>? selected, double pixelsPerDip = 1,
        string backdrop = "Meadow")
    {
        // The season is matched by exact string, so any backdrop other than "Winter" draws without
        // snow.
        var snowy = backdrop == "Winter";
        // Taxiways are drawn before any scenery, so runways, terminals and everything else sit on
        // top of them.
        foreach (var plan in Airports.Find(layout, null))
            DrawTaxiways(dc, plan);

        // Flat ground pieces are drawn first. Standing items follow in order of Y, so an item
        // lower on screen overlaps one behind it. Roofs are left out here and drawn later by
        // DrawRoofs.
        foreach (var item in layout.Scenery.Where(s => !IsRoof(s.Kind)).OrderBy(s => IsFlat(s.Kind) ? 0 : 1).ThenBy(s => s.Pos.Y))
            Draw(dc, item, selected?.Invoke(item) ?? false, snowy);

        // Nameboards after everything, so nothing covers them.
        foreach (var station in layout.Scenery.Where(s => SceneryItem.IsStop(s.Kind)))
            DrawNameboard(dc, station, Ledger.NameOf(layout, station), pixelsPerDip);
    }

    /// <summary>Flat things that lie on the ground: runways and the terminal's apron. They go
    /// first, so nothing standing is hidden under them.</summary>
    private static bool IsFlat(SceneryKind kind) =>
        kind is SceneryKind.Runway or SceneryKind.Terminal;

    /// <summary>The taxiways of one airport: a wide grey band with a darker middle and a
    /// yellow centre line, plus the hold-short bars across the main taxiway.</summary>
    private static void DrawTaxiways(DrawingContext dc, AirportPlan plan)
    {
        const double half = Airports.RunwayLength / 2;
        IReadOnlyList<(Point A, Point B)> bands = [
            (plan.R(-half + 15, Airports.TaxiOffset), plan.R(half - 15, Airports.TaxiOffset)),
            (plan.R(70, 13), plan.ExitOn),
            (plan.Hold, plan.R(-half + 15, 13)),
            (plan.Link, plan.ApronFront),            // the line out to the world
        ];

        // The paving is narrower than the band drawn under it, so each band keeps a one-unit rim of
        // the lighter grey along both edges. The loop order below must stay as it is.
        var paving = Paint.Pen(Paint.Rgb(0x4A4D50), 16, PenLineCap.Round);
        var rim = Paint.Pen(Paint.Rgb(0x6E7175), 18, PenLineCap.Round);
        // The wide light band goes down first and the darker narrow band over it. Swapping the two
        // loops would hide the rim.
        foreach (var (a, b) in bands) dc.DrawLine(rim, a, b);
        foreach (var (a, b) in bands) dc.DrawLine(paving, a, b);

        // The yellow centre line along each taxiway.
        var centreLine = Paint.Pen(0xE8C547, 1.1);
        // The centre line goes last so that it lies on top of both grey bands.
        foreach (var (a, b) in bands) dc.DrawLine(centreLine, a, b);

        // The hold-short bars across the main taxiway: two solid, two dashed.
        var across = Geo.Dir(plan.Runway.Rotation);
        // Offsets are measured from the runway centre line along the item's local y. The two solid
        // bars come before the two dashed ones, in order of increasing offset.
        foreach (var (offset, dash) in new[] { (24.0, false), (25.8, false), (27.9, true), (29.7, true) })
        {
            var bar = plan.R(-half + 15, offset);
            var stroke = dash ? Paint.Dashed(Paint.Rgb(0xE8C547), 0.9, 2.5, 2) : Paint.Pen(0xE8C547, 0.9);
            // Each bar is 14 long and centred on the taxiway. It runs along the runway direction,
            // across the taxiway that meets it.
            dc.DrawLine(stroke, bar - across * 7, bar + across * 7);
        }
    }

    /// <summary>The board with the station's name above a stop.</summary>
    private static void DrawNameboard(DrawingContext dc, SceneryItem station, string name,
        double pixelsPerDip)
    {
        // The subway entrance leaves less room above it than a platform does.
        var at = station.Pos + (Vector)Geo.Rotate(new Point(0, station.Kind == SceneryKind.SubwayStation ? -19 : -31), station.Rotation);
        // The invariant culture keeps the name's shaping independent of the user's locale.
        // pixelsPerDip comes from the caller so that the text is laid out at the display's scale.
        var content = new FormattedText(name, CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
            NameFace, 9, Paint.Brush(0xF4F1E6), pixelsPerDip);
        // The board is 10 wider than the text and 14 high, centred on `at`. It grows with the
        // length of the name.
        var board = new Rect(at.X - content.Width / 2 - 5, at.Y - 7, content.Width + 10, 14);

        // The two legs hang 3 below the board, 4 in from each end, and are drawn before the board
        // so that the board covers their tops.
        foreach (var leg in new[] { board.Left + 4, board.Right - 4 })
            dc.DrawLine(Paint.Pen(0x3A3026, 1.6), new Point(leg, board.Bottom), new Point(leg, board.Bottom + 3));
        // The board's drop shadow is offset by (1.5, 2) and drawn before the board itself.
        dc.DrawRoundedRectangle(Paint.Brush(0x000000, 60), null,
            new Rect(board.X + 1.5, board.Y + 2, board.Width, board.Height), 2, 2);
        dc.DrawRoundedRectangle(Paint.Brush(0x1F4A33), Paint.Pen(0xE8E2CC, 1),
            board, 2, 2);
        // The text is centred on the same point as the board, using its measured width and height.
        dc.DrawText(content, new Point(at.X - content.Width / 2, at.Y - content.Height / 2));
    }

    /// <summary>Roofs only: drawn over the scene, so a train can run under them.</summary>
    public static bool IsRoof(SceneryKind kind) => kind is SceneryKind.EngineShed;

    public static void DrawRoofs(DrawingContext dc, Layout layout,
        Func<SceneryItem, bool>? selected, string backdrop = "Meadow")
    {
        var snowy = backdrop == "Winter";
        // Roofs are drawn in a separate pass so that the caller can draw trains between the two
        // passes. Within that pass they are sorted by Y, the same way as DrawAll.
        foreach (var item in layout.Scenery.Where(s => IsRoof(s.Kind)).OrderBy(s => s.Pos.Y))
            Draw(dc, item, selected?.Invoke(item) ?? false, snowy);
    }

    public static void Draw(DrawingContext dc, SceneryItem item, bool selected,
        bool snowy = false) =>
        Draw(dc, item.Kind, item.Pos, item.Rotation, item.Variant, selected, snowy);

    /// <summary>One shape at a point and a facing, with its shadow and, if selected, a dashed ring.</summary>
    public static void Draw(DrawingContext dc, SceneryKind kind, Point pos, double rotation,
        int variant, bool selected, bool snowy = false)
    {
        // The translation comes first and the shadow is drawn before the rotation is pushed. This
        // keeps the shadow offset in scene axes, so the shadow always falls away from the one
        // fixed light whatever the item's rotation. DrawShadow rotates the footprint itself
        // instead.
        dc.PushTransform(new TranslateTransform(pos.X, pos.Y));

        DrawShadow(dc, kind, rotation);
        // Everything inside Shape is drawn in the item's own frame. Any lighting inside it must
        // therefore subtract the rotation again, which is why Lit, LitSide and the small shadow
        // offsets all use the rotation value.
        dc.PushTransform(new RotateTransform(rotation));
        new Shape(dc, rotation, variant, snowy).Draw(kind);
        dc.Pop();

        // The ring is drawn after the rotation has been popped but while the translation still
        // applies. It is a circle, so rotation would not change it anyway.
        if (selected)
            dc.DrawEllipse(null, Paint.Dashed(Paint.Rgb(0xFFD54A), 2, 4, 3),
                new Point(0, 0), SceneryItem.RadiusOf(kind) + 4, SceneryItem.RadiusOf(kind) + 4);

        // This pops the translation pushed at the start. There must be exactly one Pop per Push on
        // the DrawingContext, or later items would inherit this item's offset.
        dc.Pop();
    }

    /// <summary>How far something rises off the benchboard; the length of its shadow.</summary>
    private static double Height(SceneryKind kind) => kind switch
    {
        SceneryKind.Church => 12,
        SceneryKind.Factory => 9,
        SceneryKind.WaterTower => 9,
        SceneryKind.EngineShed => 9,
        SceneryKind.Pine => 9,
        SceneryKind.Oak => 7,
        SceneryKind.Bush => 2.5,
        SceneryKind.Rock => 2.5,
        SceneryKind.Person or SceneryKind.Crowd or SceneryKind.Car or SceneryKind.Signal
            or SceneryKind.Bench => 2.5,
        SceneryKind.Lamp => 6,
        SceneryKind.Station => 6,
        SceneryKind.Skyscraper => 40,
        SceneryKind.OfficeBlock => 18,
        SceneryKind.Apartments => 15,
        SceneryKind.DepartmentStore => 12,
        SceneryKind.Terminal => 7,
        SceneryKind.ControlTower => 27,
        SceneryKind.Runway => 0,
        SceneryKind.SubwayStation => 2,
        SceneryKind.Hospital => 14,
        _ => 6
    };

    private static void DrawShadow(DrawingContext dc, SceneryKind kind, double rotation)
    {
        var lift = Height(kind);
        // The shadow offset is 0.8 × height across and 1 × height down, so it falls down and to
        // the right, away from a light at LightFrom. For example, a skyscraper of height 40 casts
        // an offset of (32, 40), while a bench of height 2.5 casts (2, 2.5).
        var offset = new Vector(lift * 0.8, lift);

        switch (kind)
        {
            case SceneryKind.Crowd:
            // Crowd draws a shadow for each figure inside PersonAt, so no shared footprint shadow
            // is drawn for it.
            case SceneryKind.Runway:   // the concrete lies on the ground; a shadow would only darken it
                return;
            case SceneryKind.Pine or SceneryKind.Oak or SceneryKind.Bush or SceneryKind.Rock or SceneryKind.Person:
                // Ground cover: a soft pool rather than a hard silhouette.
                var radius = SceneryItem.RadiusOf(kind) * (kind == SceneryKind.Person ? 0.8 : 0.92);
                // The gradient stays solid out to 60% of the radius and then fades to transparent,
                // so the edge is soft. A new brush is built and frozen on every call.
                var pool = new RadialGradientBrush(Color.FromArgb(78, 10, 20, 8), Color.FromArgb(0, 10, 20, 8));
                pool.GradientStops[0].Offset = 0.6;
                pool.Freeze();
                dc.DrawEllipse(pool, null, (Point)offset, radius * 1.12, radius * 1.08);
                return;
            case SceneryKind.WaterTower or SceneryKind.Lamp or SceneryKind.ControlTower:
                var post = SceneryItem.RadiusOf(kind) * 0.9;
                dc.DrawEllipse(ShadowBrush, null, (Point)offset, post, post);
                // Upright posts cast a line from their base to the pool at the shadow offset. Lamp
                // height 6, for example, gives a line to (4.8, 6).
                dc.DrawLine(Paint.Pen(Color.FromArgb(62, 10, 20, 8), 2, PenLineCap.Round),
                    new Point(0, 0), (Point)offset);
                return;
        }

        // The footprint is given as (across, along) in the item frame and is centred on the
        // origin. The default of (10, 10) applies to any kind that is not listed.
        var (x, y) = Footprint(kind);
        var rotated = new[]
        {
            new Point(-x / 2, -y / 2), new Point(x / 2, -y / 2),
            new Point(x / 2, y / 2), new Point(-x / 2, y / 2)
        }.Select(p => Geo.Rotate(p, rotation)).ToList();

        // The footprint and its shifted copy, wrapped in one outline so they read as one.
        var outline = Hull([.. rotated, .. rotated.Select(p => p + offset)]);
        var geometry = new StreamGeometry();
        using (var context = geometry.Open())
        {
            // outline[0] requires a non-empty hull. Every kind that reaches this point has a
            // footprint larger than zero and a positive height, because Runway returns earlier.
            context.BeginFigure(outline[0], true, true);
            foreach (var corner in outline.Skip(1)) context.LineTo(corner, true, true);
        }
        geometry.Freeze();

        dc.DrawGeometry(ShadowBrush, null, geometry);
    }

    /// <summary>The convex hull of a set of points (monotone chain).</summary>
    private static List<Point> Hull(List<Point> points)
    {
        // Points are sorted by X and then by Y, as the monotone chain requires.
        var pts = points.OrderBy(p => p.X).ThenBy(p => p.Y).ToList();

        double Cross(Point o, Point a, Point b) =>
            (a.X - o.X) * (b.Y - o.Y) - (a.Y - o.Y) * (b.X - o.X);

        var hull = new List<Point>();
        // The forward pass builds the lower chain and the reversed pass builds the upper one.
        // `start` keeps the second pass from popping points that belong to the first.
        foreach (var chain in new[] { pts, pts.AsEnumerable().Reverse().ToList() })
        {
            var start = hull.Count;
            foreach (var p in chain)
            {
                // Cross ≤ 0 pops a point that makes a right turn or lies in a straight line. This
                // means collinear and duplicate points never stay on the hull.
                while (hull.Count >= start + 2 && Cross(hull[^2], hull[^1], p) <= 0)
                    hull.RemoveAt(hull.Count - 1);
                hull.Add(p);
            }
            // The last point of each chain is removed because it is the first point of the next
            // chain. Without this, the two end points would appear twice.
            hull.RemoveAt(hull.Count - 1);
        }

        return hull;
    }

    private static (double Across, double Along) Footprint(SceneryKind kind) => kind switch
    {
        SceneryKind.House => (36, 26),
        SceneryKind.Cottage => (26, 20),
        SceneryKind.Shop => (42, 26),
        SceneryKind.Station => (96, 30),
        SceneryKind.Church => (56, 26),
        SceneryKind.Factory => (66, 44),
        SceneryKind.SignalBox => (18, 14),
        SceneryKind.Barn => (48, 32),
        SceneryKind.EngineShed => (EngineShedLength, EngineShedWidth),
        SceneryKind.Car => (17, 8),
        SceneryKind.Signal => (5, 5),
        SceneryKind.Bench => (13, 4),
        SceneryKind.TramStop => (26, 10),
        SceneryKind.SubwayStation => (24, 14),
        SceneryKind.Hospital => (Heliports.HospitalLength, Heliports.HospitalDepth),
        SceneryKind.Skyscraper => (40, 40),
        SceneryKind.OfficeBlock => (52, 30),
        SceneryKind.Apartments => (46, 30),
        SceneryKind.DepartmentStore => (58, 36),
        SceneryKind.Terminal => (Airports.TerminalLength, Airports.TerminalDepth),
        SceneryKind.ControlTower => (17, 17),
        _ => (10, 10)
    };

    /// <summary>Standing spot <paramref name="i"/> on a platform, waiting to board.
    /// Shuffled across the width rather than two flat lines, and a little uneven in
    /// depth, so a full platform reads as people rather than a picket line.</summary>
    public static Point WaitingSpot(int i) =>
        new((-50 + (i * 37) % 100) + (i * 7) % 5 - 2, 21.5 + (i % 2) * 4.5);

    /// <summary>The people waiting at one platform: its share of the station's count,
    /// divided between the station's platforms rather than repeated on each.</summary>
    public static int WaitingOn(Layout layout, Signalling signalling, SceneryItem platform)
    {
        var station = signalling.StationOf(platform);
        // Platforms are matched to the station by reference identity, and their order follows
        // layout.Scenery. That order decides which platforms receive the remainder in WaitingOn.
        var platforms = layout.Scenery.Where(s => SceneryItem.IsStop(s.Kind) &&
            ReferenceEquals(signalling.StationOf(s), station)).ToList();
        var waiting = layout.Passengers.WaitingAt(station);
        var index = platforms.IndexOf(platform);

        // The remainder goes one each to the first platforms.
        return waiting / platforms.Count + (index >= 0 && index < waiting % platforms.Count ? 1 : 0);
    }

    /// <summary>Drawn after the main scene: the order rings, the people waiting on each
    /// platform with a count badge, and the walkers moving between platforms.</summary>
    public static void DrawWaiting(DrawingContext dc, Layout layout, Signalling signalling,
        double pixelsPerDip, IEnumerable<Walker> walkers,
        IEnumerable<(SceneryItem Stop, bool Calls)>? orders = null)
    {
        // Order rings are drawn before the crowds and badges so that these stay on top of the
        // rings.
        if (orders is not null) DrawOrders(dc, layout, orders);

        foreach (var platform in layout.Scenery.Where(s => SceneryItem.IsStop(s.Kind)))
        {
            var waiting = WaitingOn(layout, signalling, platform);
            // Platforms with nobody waiting get neither figures nor a badge.
            if (waiting == 0) continue;

            // Passengers at a subway entrance are underground: only the badge shows.
            var underground = platform.Kind == SceneryKind.SubwayStation;

            dc.PushTransform(new TranslateTransform(platform.Pos.X, platform.Pos.Y));
            dc.PushTransform(new RotateTransform(platform.Rotation));
            // The loop bound is zero for a subway entrance. Otherwise at most MostDrawn figures
            // are drawn, while the badge still shows the full count.
            for (var i = 0; i < (underground ? 0 : Math.Min(MostDrawn, waiting)); i++)
                DrawPerson(dc, WaitingSpot(i), platform.Variant + i, CrowdScale, 90 + (i * 53) % 70 - 35, platform.Rotation);
            // These two Pops undo the rotation and the translation pushed above, so the badge
            // below is placed in scene coordinates.
            dc.Pop();
            dc.Pop();

            // The badge position is rotated by hand because it is drawn outside the platform's
            // transforms. This keeps the badge text upright.
            var badgeAt = platform.Pos + (Vector)Geo.Rotate(underground ? new Point(-24, 0) : new Point(-68, 16), platform.Rotation);
            var content = new FormattedText(waiting.ToString(), CultureInfo.InvariantCulture,
                FlowDirection.LeftToRight, BadgeFace, 9, Paint.Brush(0xFFE7A0), pixelsPerDip);
            var badge = new Rect(badgeAt.X - content.Width / 2 - 4, badgeAt.Y - 6.5,
                content.Width + 8, 13);
            dc.DrawRoundedRectangle(Paint.Brush(0x1A2430, 225), Paint.Pen(0xD9B65C, 1),
                badge, 6.5, 6.5);
            dc.DrawText(content, new Point(badgeAt.X - content.Width / 2, badgeAt.Y - content.Height / 2));
        }

        // Walkers fade in and out on their platform.
        foreach (var walker in walkers)
        {
            dc.PushTransform(new TranslateTransform(walker.Platform.Pos.X, walker.Platform.Pos.Y));
            dc.PushTransform(new RotateTransform(walker.Platform.Rotation));
            // Opacity is pushed innermost so that it applies only to this one walker. There are
            // three Pushes and three Pops per walker.
            dc.PushOpacity(walker.Opacity);
            DrawPerson(dc, walker.At, walker.Variant, CrowdScale, 90, walker.Platform.Rotation);
            dc.Pop();
            dc.Pop();
            dc.Pop();
        }
    }

    /// <summary>A ring around each stop with an open order: solid green when the order's
    /// flag is set, dashed grey otherwise. A station's order rings all its platforms.</summary>
    private static void DrawOrders(DrawingContext dc, Layout layout,
        IEnumerable<(SceneryItem Stop, bool Calls)> orders)
    {
        var platforms = layout.Scenery.Where(s => SceneryItem.IsStop(s.Kind)).ToList();
        var callsAt = Paint.Pen(0x6FCF7F, 3);
        var passes = Paint.Dashed(Paint.Rgb(0x9AA3AD), 2, 6, 4);

        foreach (var (stop, calls) in orders)
        {
            // A stop that is not a platform kind is ringed by itself. Otherwise the ring goes on
            // every platform whose resolved station is this same object, by reference.
            var stops = !SceneryItem.IsStop(stop.Kind)
                ? new[] { stop }
                : platforms.Where(b => ReferenceEquals(Signalling.StationOf(platforms, b), stop));
            // A Station gets a fixed radius of 68, wide enough to enclose its 112-long platform.
            // Other kinds use their pick radius plus 14.
            var radius = stop.Kind == SceneryKind.Station ? 68 : SceneryItem.RadiusOf(stop.Kind) + 14;
            foreach (var place in stops)
                dc.DrawEllipse(null, calls ? callsAt : passes, place.Pos, radius, radius);
        }
    }

    /// <summary>A little person seen from above, scaled about its own spot.</summary>
    private static void DrawPerson(DrawingContext dc, Point at, int variant, double scale,
        double facing, double rotation)
    {
        // The scale is centred on the figure's own spot, so enlarging it does not move it away
        // from its place on the platform.
        dc.PushTransform(new ScaleTransform(scale, scale, at.X, at.Y));

        PersonAt(dc, at, variant, facing, rotation);

        dc.Pop();
    }

    /// <summary>One person from above: a soft shadow, the shoulders in the shirt colour lit
    /// from the scene's light, and on top a hat (every fifth) or the hair.</summary>
    private static void PersonAt(DrawingContext dc, Point at, int variant, double facing,
        double rotation)
    {
        // This keeps the modulo indexes below non-negative. int.MinValue would make Math.Abs throw
        // an OverflowException.
        variant = Math.Abs(variant);
        var shirt = Paint.Rgb(Clothes[variant % Clothes.Length]);
        // The light is turned into the frame the figure is drawn in by undoing the enclosing
        // rotation. Highlights therefore still point at the fixed scene light.
        var light = Geo.Rotate(new Point(Math.Cos(Geo.Rad(LightFrom)), Math.Sin(Geo.Rad(LightFrom))), -rotation);

        // A touch of shadow under the figure.
        dc.DrawEllipse(Paint.Brush(0x0A1408, 70), null,
            at + (Vector)Geo.Rotate(new Point(1.6, 2), -rotation), 3.0, 2.4);

        // The shoulders, turned to the person's facing.
        dc.PushTransform(new RotateTransform(facing, at.X, at.Y));
        // The shoulders are drawn under a further rotation by facing, so the light vector is
        // turned back by that much as well.
        var shoulderBrush = Shoulders(variant % Clothes.Length, Rotated(light, -facing));
        dc.DrawEllipse(shoulderBrush, Paint.Pen(Paint.Shade(shirt, -0.45), 0.5, PenLineCap.Round), at, 2.2, 3.2);
        dc.Pop();

        // Indices that are multiples of 5 wear a hat. Among those, even ones get the dark hat and
        // odd ones the tan hat.
        if (variant % 5 == 0)
        {
            // A hat: the brim and, towards the light, the crown.
            var hat = Paint.Rgb(variant % 2 == 0 ? 0x3A3A3Au : 0xB89A62u);
            dc.DrawEllipse(Paint.Brush(Paint.Shade(hat, -0.15)), null, at, 2.3, 2.3);
            // The crown is offset 0.3 units toward the light and the hair highlight below it 0.6
            // units. Both use the light vector already in the figure's frame.
            dc.DrawEllipse(Paint.Brush(hat), null, at + (Vector)light * 0.3, 1.4, 1.4);
            return;
        }

        // The head of hair with a highlight towards the light.
        var hair = Paint.Rgb(Hair[variant % Hair.Length]);
        dc.DrawEllipse(Paint.Brush(hair), null, at, 1.6, 1.6);
        dc.DrawEllipse(Paint.Brush(Paint.Shade(hair, 0.3)), null, at + (Vector)light * 0.6, 0.6, 0.6);
    }

    private static Color Blend(Color a, Color b, double t) =>
        Color.FromRgb((byte)(a.R + (b.R - a.R) * t), (byte)(a.G + (b.G - a.G) * t), (byte)(a.B + (b.B - a.B) * t));

    private static Brush Shoulders(int shirt, Point light)
    {
        // Turns the light direction into one of eight 45-degree sectors so that at most eight
        // brushes exist per shirt colour. Adding 8 before the modulo keeps negative angles from
        // Atan2 non-negative. For example, light at (-1, 0) gives π/(π/4) = 4, plus 8 is 12, and
        // 12 % 8 = 4. Light at (0, -1) gives -2 + 8 = 6.
        var sector = (int)Math.Round(Math.Atan2(light.Y, light.X) / (Math.PI / 4) + 8) % 8;

        if (ShoulderBrushes.TryGetValue((shirt, sector), out var cached)) return cached;

        var colour = Paint.Rgb(Clothes[shirt]);
        // Uses the sector's own centre angle, not the exact light angle, so every figure that
        // shares a key gets the same highlight.
        var facing = sector * Math.PI / 4;
        var brush = new RadialGradientBrush(Paint.Shade(colour, 0.25), Paint.Shade(colour, -0.2))
        {
            GradientOrigin = new Point(0.5 + Math.Cos(facing) * 0.3, 0.5 + Math.Sin(facing) * 0.3)
        };
        brush.Freeze();
        return ShoulderBrushes[(shirt, sector)] = brush;
    }

    private static Point Rotated(Point p, double degrees) => Geo.Rotate(p, degrees);

    private static Geometry Polygon(params Point[] corners)
    {
        var geometry = new StreamGeometry();
        using (var context = geometry.Open())
        {
            // corners[0] is read without a check, so at least one corner is required. The figure
            // is filled and closed.
            context.BeginFigure(corners[0], true, true);
            for (var i = 1; i < corners.Length; i++) context.LineTo(corners[i], true, true);
        }
        geometry.Freeze();
        return geometry;
    }

    /// <summary>Draws one kind of scenery in its own frame. A flat face is lit or shadowed
    /// by how square it points at the light, given the item's rotation.</summary>
    private readonly struct Shape(DrawingContext dc, double rotation, int variant, bool snowy)
    {
        /// <summary>
        /// This shadows the constructor parameter so that every `% Length` index in Shape gets a
        /// non-negative variant.
        /// </summary>
        private readonly int variant = Math.Abs(variant);

        /// <summary>The red of the signs: the subway disc and the hospital cross.</summary>
        private const uint SignRed = 0xC8202C;

        private static readonly Color Snow = Paint.Rgb(0xF4F8FB);
        private static readonly Typeface RunwayFace = new(new FontFamily("Bahnschrift, Segoe UI"), FontStyles.Normal, FontWeights.SemiBold, FontStretches.Normal);
        private static readonly uint[] Glass = [0x5B8DB8, 0x4F9C9A, 0x8C7A5B, 0x6E7D8C];
        private static readonly uint[] Bricks = [0x9A5A44, 0xB07A5A, 0x8A6A58, 0xC49A74];

        private Color Lit(Color c, double facing, double strength = 0.24)
        {
            // The face's outward direction in scene terms is its local facing plus the item
            // rotation. Its cosine against LightFrom then gives a shade between -strength and
            // +strength. For example, with rotation 0 a face at -90 gives cos(-323°) ≈ 0.80, which
            // at 0.24 strength brightens it by about 0.19.
            var dot = Math.Cos(Geo.Rad(facing + rotation - LightFrom));
            return Paint.Shade(c, dot * strength);
        }

        /// <summary>Roofs, tanks and foliage are round: their lit side is toward the light.</summary>
        private Point LitSide(double reach = 0.28)
        {
            // Shape draws inside the item's rotation, so the light direction is taken back by that
            // rotation to find the lit side in the unit box of the brush. With rotation 0 and
            // reach 0.28, this gives a gradient origin of about (0.33, 0.28).
            var direction = Geo.Rad(LightFrom - rotation);
            return new Point(0.5 + Math.Cos(direction) * reach, 0.5 + Math.Sin(direction) * reach);
        }

        private Brush Round(Color c, double light = 0.25, double dark = -0.22)
        {
            var brush = new RadialGradientBrush(Paint.Shade(c, light), Paint.Shade(c, dark))
            {
                GradientOrigin = LitSide(), Center = LitSide(0.12),
                RadiusX = 0.62, RadiusY = 0.62
            };
            brush.Freeze();
            return brush;
        }

        /// <summary>A plain slab of snow.</summary>
        private static Brush SnowOf(byte alpha) => Paint.Brush(Color.FromArgb(alpha, Snow.R, Snow.G, Snow.B));

        private void Face(Color c, double facing, params Point[] corners)
        {
            var outline = Polygon(corners);
            var tone = Lit(c, facing);
            dc.DrawGeometry(Paint.Brush(tone), Paint.Pen(tone, 0.5, PenLineCap.Round), outline);

            // In snow the face is mostly white, edged in its own colour.
            if (!snowy) return;
            // The face is drawn a second time over its first fill, this time mostly snow-white and
            // with a thick translucent edge in its own colour. The first fill is kept so that its
            // tone shows through the edge.
            var washed = Lit(Blend(tone, Snow, 0.8), facing, 0.08);
            dc.DrawGeometry(Paint.Brush(washed), Paint.Pen(Color.FromArgb(150, tone.R, tone.G, tone.B), 1.6, PenLineCap.Round), outline);
        }

        /// <summary>A pitched roof: two slopes either side of a ridge along the middle.</summary>
        private void Gable(Rect r, Color roof, bool tiles = true)
        {
            var ridge = r.Top + r.Height / 2;
            // The two slopes face -90 and 90, so one is lit and the other shaded as the building
            // turns.
            Face(roof, -90, r.TopLeft, r.TopRight, new Point(r.Right, ridge), new Point(r.Left, ridge));
            Face(roof, 90, new Point(r.Left, ridge), new Point(r.Right, ridge), r.BottomRight, r.BottomLeft);
            if (tiles && !snowy)
            {
                // Courses of tile, so a roof is not two flat slopes.
                var course = Paint.Pen(Color.FromArgb(34, 0, 0, 0), 0.7, PenLineCap.Round);
                // Tile courses are spaced 2.8 apart, and any that fall within 1.2 of the ridge are
                // skipped so they do not crowd the ridge lines.
                for (var y = r.Top + 2.6; y < r.Bottom - 1.0; y += 2.8)
                    if (Math.Abs(y - ridge) > 1.2)
                        dc.DrawLine(course, new Point(r.Left + 0.8, y), new Point(r.Right - 0.8, y));
            }

            // The ridge gets its own tone: a highlight along the top and a shadow line under it.
            var spine = Paint.Shade(roof, -0.45);
            dc.DrawLine(Paint.Pen(Lit(roof, -90, 0.5), 1.1, PenLineCap.Round), new Point(r.Left + 0.5, ridge - 0.5), new Point(r.Right - 0.5, ridge - 0.5));
            dc.DrawLine(Paint.Pen(Paint.Shade(roof, -0.35), 0.8, PenLineCap.Round), new Point(r.Left + 0.5, ridge + 0.4), new Point(r.Right - 0.5, ridge + 0.4));
            dc.DrawRectangle(null, Paint.Pen(spine, 0.9, PenLineCap.Round), r);
        }

        /// <summary>A hip roof: the ridge runs inboard from each end, so the end walls are
        /// hidden under sloping tiles.</summary>
        private void Hip(Rect r, Color roof)
        {
            // Ridge as long as the building allows, shortened so each end slope keeps its pitch.
            var middle = r.Top + r.Height / 2;
            // The ridge is brought in by half the depth, but never by more than half the width
            // minus 1, so a ridge at least 2 long always remains. For example, a 36 × 26 house
            // gets an inset of 13 and apexes at -5 and 5. The 10 × 8 cupola gets an inset of 4 and
            // apexes at -1 and 1.
            var inset = Math.Min(r.Height / 2, r.Width / 2 - 1);
            var apexL = new Point(r.Left + inset, middle);
            var apexR = new Point(r.Right - inset, middle);

            Face(roof, -90, r.TopLeft, r.TopRight, apexR, apexL);
            Face(roof, 90, apexL, apexR, r.BottomRight, r.BottomLeft);
            // The end slopes are triangles facing 180 and 0, so they take their light from the
            // sides rather than from the long faces.
            Face(roof, 180, r.TopLeft, apexL, r.BottomLeft);
            Face(roof, 0, r.TopRight, r.BottomRight, apexR);

            // The hip lines from each corner to the ridge.
            var course = Paint.Pen(Color.FromArgb(90, 0, 0, 0), 0.7, PenLineCap.Round);
            foreach (var corner in new[] { r.TopLeft, r.BottomLeft })
                dc.DrawLine(course, corner, apexL);
            foreach (var corner in new[] { r.TopRight, r.BottomRight })
                dc.DrawLine(course, corner, apexR);

            dc.DrawLine(Paint.Pen(Lit(roof, -90, 0.5), 1.0, PenLineCap.Round), apexL, apexR);
            dc.DrawRectangle(null, Paint.Pen(Paint.Shade(roof, -0.45), 0.9, PenLineCap.Round), r);
        }

        /// <summary>A brick stack on the roof: its shadow, the box, the flue and a snow cap.</summary>
        private void Chimney(Point at, double size = 4.5)
        {
            // The chimney's shadow offset of (2.4, 3) is given in scene axes and turned into the
            // item frame, so it always points away from the light.
            var shadow = Geo.Rotate(new Point(2.4, 3), -rotation);
            dc.DrawRectangle(Paint.Brush(0x000000, 60), null, new Rect(at.X - size / 2 + shadow.X, at.Y - size / 2 + shadow.Y, size, size));

            var box = new Rect(at.X - size / 2, at.Y - size / 2, size, size);
            dc.DrawRectangle(Paint.Brush(Lit(Paint.Rgb(0x8A4A34), -90, 0.15)), Paint.Pen(0x4A2418, 0.7), box);
            dc.DrawEllipse(Paint.Brush(0x2A1A14), null, at, size * 0.22, size * 0.22);   // the flue
            if (snowy)
                dc.DrawRectangle(Paint.Brush(Snow), null, new Rect(box.X, box.Y, size, size * 0.3));
        }

        public void Draw(SceneryKind kind)
        {
            // Each building picks its roof colour from its own Variant,
            // so a town is not a gallery of identical boxes.
            var roof = Paint.Rgb(Roofs[variant % Roofs.Length]);

            switch (kind)
            {
                case SceneryKind.House:
                    var body = new Rect(-18, -13, 36, 26);
                    // Even variants get a hip roof and odd ones a gable. The chimney sits on the
                    // left only when the variant is a multiple of 3.
                    if (variant % 2 == 0) Hip(body, roof);
                    else                  Gable(body, roof);
                    Chimney(new Point(variant % 3 == 0 ? -9 : 9, -7));
                    break;

                case SceneryKind.Cottage:
                    var small = new Rect(-13, -10, 26, 20);
                    if (variant % 2 == 0) Thatch(small);
                    else                  Gable(small, Paint.Rgb(0x9A6A4A));   // brick
                    Chimney(new Point(9, 0), 3.6);
                    break;

                case SceneryKind.Shop:
                    Shop();
                    break;

                case SceneryKind.Station:
                    Station();
                    break;

                case SceneryKind.Church:
                    Church();
                    break;

                case SceneryKind.Factory:
                    Factory();
                    break;

                case SceneryKind.SignalBox:
                    Hip(new Rect(-9, -7, 18, 14), Paint.Rgb(0x55402F));
                    Chimney(new Point(-5, -3), 3);
                    break;

                case SceneryKind.WaterTower:
                    WaterTower();
                    break;

                case SceneryKind.EngineShed:
                    EngineShed();
                    break;

                case SceneryKind.Barn:
                    Barn();
                    break;

                case SceneryKind.Pine:
                    Pine();
                    break;

                case SceneryKind.Oak:
                    Canopy(variant % 2 == 0 ? 0x4E8B3Au : 0x5F9A40u, 15, 8);
                    break;

                case SceneryKind.Bush:
                    Canopy(variant % 2 == 0 ? 0x3F7A36u : 0x4C8A40u, 7, 4);
                    break;

                case SceneryKind.Rock:
                    Rock();
                    break;

                case SceneryKind.Person:
                    Person(new Point(0, 0), variant, 0);
                    break;

                case SceneryKind.Crowd:
                    foreach (var (offsetX, offsetY, v) in new[]
                    {
                        (-8, -3, 0), (-3, 2, 1), (2, -4, 2), (7, 1, 3), (0, 6, 4), (-7, 6, 5), (4, 7, 6)
                    })
                    {
                        // Each figure in a crowd gets its own variant offset, and a facing of (v ×
                        // 47) % 360, so no two figures match.
                        Person(new Point(offsetX, offsetY), variant + v, (v * 47) % 360);
                    }
                    break;

                case SceneryKind.Car:
                    Car();
                    break;

                case SceneryKind.Lamp:
                    dc.DrawEllipse(Paint.Brush(0xFFF2B0, 55), null, new Point(0, 0), 7, 7);
                    dc.DrawRoundedRectangle(Paint.Brush(0x2A2A2A), null,
                        new Rect(-3, -2.2, 6, 4.4), 1.2, 1.2);
                    dc.DrawRectangle(Paint.Brush(0xFFF2B0), null, new Rect(-2, -1.2, 4, 2.4));
                    break;

                case SceneryKind.Signal:
                    dc.DrawRectangle(Paint.Brush(0x222222), null, new Rect(-2.5, -2.5, 5, 5));
                    dc.DrawLine(Paint.Pen(0x222222, 1.6), new Point(0, 0), new Point(9, 0));
                    // Even variants show green and odd ones red.
                    dc.DrawEllipse(Paint.Brush(variant % 2 == 0 ? 0x3BE36Bu : 0xE53935u), Paint.Pen(0x111111, 0.6),
                        new Point(9, 0), 2.2, 2.2);
                    break;

                case SceneryKind.TramStop:
                    // The glass canopy edge, then the shelter roof and its glazing.
                    dc.DrawRectangle(Paint.Brush(Color.FromArgb(120, 170, 200, 220)), Paint.Pen(0x5E6873, 0.5),
                        new Rect(-12, -5.5, 24, 1.4));
                    var hut = new Rect(-13, -6, 26, 9);
                    Face(Paint.Rgb(0x5E6873), -90, hut.TopLeft, hut.TopRight,
                        new Point(hut.Right, hut.Top + 4.5), new Point(hut.Left, hut.Top + 4.5));
                    Face(Paint.Rgb(0x5E6873), 90, new Point(hut.Left, hut.Top + 4.5),
                        new Point(hut.Right, hut.Top + 4.5), hut.BottomRight, hut.BottomLeft);
                    dc.DrawRectangle(Paint.Brush(Color.FromArgb(90, 190, 220, 240)), null, new Rect(-11, -4, 22, 5));
                    // The stop sign on its post.
                    dc.DrawLine(Paint.Pen(0x2A2E32, 1), new Point(15, 6), new Point(15, 2));
                    dc.DrawEllipse(Round(Paint.Rgb(0x1F5FAF), 0.25, -0.22), Paint.Pen(0xEEF0F2, 0.8),
                        new Point(15, 2), 3, 3);
                    break;

                case SceneryKind.SubwayStation:
                    SubwayEntrance();
                    break;

                case SceneryKind.Hospital:
                    Hospital();
                    break;

                case SceneryKind.Runway:
                    Runway();
                    break;

                case SceneryKind.Terminal:
                    Terminal();
                    break;

                case SceneryKind.ControlTower:
                    ControlTower();
                    break;

                case SceneryKind.Skyscraper:
                    Skyscraper();
                    break;

                case SceneryKind.OfficeBlock:
                    OfficeBlock();
                    break;

                case SceneryKind.Apartments:
                    Apartments();
                    break;

                case SceneryKind.DepartmentStore:
                    DepartmentStore();
                    break;

                case SceneryKind.Bench:
                    // The three slats are lit a little less each time (0.1, 0, -0.1), so the seat
                    // appears to slope.
                    for (var i = 0; i < 3; i++)
                        dc.DrawRectangle(Paint.Brush(Lit(Paint.Rgb(0x9A6A3E), -90, 0.1 * (1 - i))), null,
                            new Rect(-6.5, -2 + i * 1.4, 13, 1.1));
                    dc.DrawRectangle(Paint.Brush(0x2A2A2A), null, new Rect(-6, -2.2, 1.2, 4.4));
                    dc.DrawRectangle(Paint.Brush(0x2A2A2A), null, new Rect(4.8, -2.2, 1.2, 4.4));
                    break;
            }
        }

        /// <summary>Thatch: two rounded slopes meeting at the ridge, with the straw
        /// bundles running up each slope.</summary>
        private void Thatch(Rect r)
        {
            // In snow the straw colour itself becomes white, and the lines drawn over it are made
            // fainter further down.
            var straw = Paint.Rgb(snowy ? 0xF0F4F8u : 0xC9A25Eu);
            var ridge = r.Top + r.Height / 2;
            var topR = new Rect(r.Left, r.Top, r.Width, r.Height / 2 + 2);
            var bottomR = new Rect(r.Left, ridge - 2, r.Width, r.Height / 2 + 2);
            // The two halves overlap by 4 across the ridge. The lower slope goes first so that the
            // upper one covers the join.
            dc.DrawRoundedRectangle(Paint.Brush(Lit(straw, 90, 0.24)), null, bottomR, 5, 5);
            dc.DrawRoundedRectangle(Paint.Brush(Lit(straw, -90, 0.24)), null, topR, 5, 5);

            // The bundled straw, running up the slope.
            var rick = Paint.Pen(Color.FromArgb(snowy ? (byte)25 : (byte)60, 90, 60, 20), 0.6, PenLineCap.Round);
            for (var x = r.Left + 2.5; x < r.Right - 2; x += 1.8)
            {
                dc.DrawLine(rick, new Point(x, r.Top + 1.5), new Point(x + 0.3, ridge - 1));
                dc.DrawLine(rick, new Point(x, ridge + 1), new Point(x + 0.3, r.Bottom - 1.5));
            }

            // The ridge roll and the outline.
            dc.DrawLine(Paint.Pen(Paint.Shade(straw, -0.25), 2.2, PenLineCap.Round), new Point(r.Left + 3, ridge), new Point(r.Right - 3, ridge));
            dc.DrawRoundedRectangle(null, Paint.Pen(Paint.Shade(straw, -0.4), 0.8, PenLineCap.Round), r, 5, 5);
        }

        /// <summary>A subway entrance from above: the stairwell behind its railings, two
        /// globe lamps, and the red sign with its white "M".</summary>
        private void SubwayEntrance()
        {
            dc.DrawRoundedRectangle(Paint.Brush(snowy ? 0xE8ECF0u : 0xA9A69Eu), Paint.Pen(0x7E7B74, 0.5),
                new Rect(-14, -9, 28, 18), 1.5, 1.5);

            // The stairwell darkens from left to right, giving the look of steps descending toward
            // the sign end.
            var well = new LinearGradientBrush(Paint.Rgb(0x55524C), Paint.Rgb(0x0C0C0E), new Point(0, 0.5), new Point(1, 0.5));
            well.Freeze();
            dc.DrawRectangle(well, null, new Rect(-11, -6, 22, 12));

            // The steps going down.
            var step = Paint.Pen(Color.FromArgb(110, 150, 146, 138), 0.5, PenLineCap.Round);
            for (var x = -10.0; x < 9; x += 2.2) dc.DrawLine(step, new Point(x, -5.6), new Point(x, 5.6));

            var railing = Paint.Pen(0x24402E, 1.1);
            dc.DrawLine(railing, new Point(-11, -6.5), new Point(12, -6.5));
            dc.DrawLine(railing, new Point(-11, 6.5), new Point(12, 6.5));
            dc.DrawLine(railing, new Point(12, -6.5), new Point(12, 6.5));
            foreach (var side in new[] { -6.5, 6.5 })
            {
                dc.DrawEllipse(Paint.Brush(0x24402E), null, new Point(-11, side), 1.4, 1.4);   // the railings' ends
                dc.DrawEllipse(Round(Paint.Rgb(0x6FCB7A), 0.25, -0.22), Paint.Pen(0x24402E, 0.4),
                    new Point(-12.5, side * 1.15), 2.1, 2.1);                                  // the globe lamp
            }
            dc.DrawRectangle(Paint.Brush(0x2A2E32), null, new Rect(12.2, -1.2, 1.6, 2.4));  // the sign post

            // The red sign with its white "M".
            dc.DrawRoundedRectangle(Round(Paint.Rgb(SignRed), 0.25, -0.22), Paint.Pen(0xEEF0F2, 0.5),
                new Rect(9.6, -4, 7, 8), 1, 1);
            var letterM = new StreamGeometry();
            using (var context = letterM.Open())
            {
                // The "M" is drawn as an open polyline stroke, neither filled nor closed.
                context.BeginFigure(new Point(11.2, 2.4), false, false);
                context.LineTo(new Point(11.2, -2.4), true, false);
                context.LineTo(new Point(13.1, 0.6), true, false);
                context.LineTo(new Point(15, -2.4), true, false);
                context.LineTo(new Point(15, 2.4), true, false);
            }
            letterM.Freeze();
            dc.DrawGeometry(null, Paint.Pen(0xFFFFFF, 0.9), letterM);
        }

        /// <summary>A hospital: the ambulance bay and gatehouse at the entrance, a canopy,
        /// the main flat-roofed block with a red cross, roof plant and a medical helipad.</summary>
        private void Hospital()
        {
            const double halfWidth = Heliports.HospitalLength / 2;
            const double halfDepth = Heliports.HospitalDepth / 2;

            // The ambulance bay at the entrance, with an ambulance and the gatehouse.
            dc.DrawRectangle(Paint.Brush(0x55595D), null, new Rect(-24, halfDepth, 30, 14));
            dc.DrawRoundedRectangle(Paint.Brush(0xF4F4F2), Paint.Pen(0x8A8E92, 0.4),
                new Rect(-20, halfDepth + 4, 14, 6.5), 1.2, 1.2);
            dc.DrawRectangle(Paint.Brush(SignRed), null, new Rect(-20, halfDepth + 6.6, 14, 1.3));
            dc.DrawRectangle(Paint.Brush(0x2E3B48), null, new Rect(-9.5, halfDepth + 4.8, 3, 5));

            // The canopy over the entrance.
            var canopy = new Rect(-4, halfDepth - 1, 12, 9);
            // The canopy's shadow goes down before the canopy so that it falls on the ground
            // behind.
            RoofShadow(canopy, 3);
            FlatRoof(canopy, Paint.Rgb(0xD8DADC), Paint.Rgb(0xB8BCC0), 1);

            // The main block with the red cross on its roof.
            var block = new Rect(-halfWidth, -halfDepth, 2 * halfWidth, 2 * halfDepth);
            // The main block is drawn after the ambulance bay and canopy, so it covers whatever
            // part of them overlaps it.
            FlatRoof(block, Paint.Rgb(snowy ? 0xF2F6FAu : 0xE6E3DCu), Paint.Rgb(snowy ? 0xE8ECF0u : 0xB9BBB8u), 2.6);
            dc.DrawRectangle(Paint.Brush(0xF4F4F2), null, new Rect(-15, -11, 18, 22));
            dc.DrawRectangle(Paint.Brush(SignRed), null, new Rect(-8.5, -8, 5, 16));
            dc.DrawRectangle(Paint.Brush(SignRed), null, new Rect(-14, -2.5, 16, 5));

            // Roof plant.
            RoofBox(new Rect(-halfWidth + 5, -halfDepth + 5, 12, 9), Paint.Rgb(0xB0B3B6), 4);
            RoofBox(new Rect(-halfWidth + 5, halfDepth - 13, 9, 8), Paint.Rgb(0x9DA2A6), 3);

            Helipad(new Point(Heliports.HospitalPadX, 0), true);
        }

        /// <summary>A square pad with its ring, its H, a red cross if medical, and
        /// marker lights around the edge.</summary>
        private void Helipad(Point c, bool medical)
        {
            const double r = Heliports.PadSize / 2;
            var pad = new Rect(c.X - r, c.Y - r, r * 2, r * 2);
            // The pad's shadow lies under the pad. A lift of 1.5 keeps it small.
            RoofShadow(pad, 1.5);
            dc.DrawRectangle(Paint.Brush(0x464C50), Paint.Pen(0x2A2E32, 0.6), pad);
            dc.DrawEllipse(null, Paint.Pen(medical ? 0xF4F4F2u : 0xE8C547u, 1.2),
                c, r - 2.5, r - 2.5);
            if (medical)
            {
                dc.DrawRectangle(Paint.Brush(SignRed), null, new Rect(c.X - 2.6, c.Y - 7.5, 5.2, 15));
                dc.DrawRectangle(Paint.Brush(SignRed), null, new Rect(c.X - 7.5, c.Y - 2.6, 15, 5.2));
            }

            // The H itself, white.
            var h = Paint.Pen(0xFFFFFF, 1.3);
            dc.DrawLine(h, new Point(c.X - 3, c.Y - 4), new Point(c.X - 3, c.Y + 4));
            dc.DrawLine(h, new Point(c.X + 3, c.Y - 4), new Point(c.X + 3, c.Y + 4));
            dc.DrawLine(h, new Point(c.X - 3, c.Y), new Point(c.X + 3, c.Y));

            // The marker lights around the ring.
            foreach (var bearing in Enumerable.Range(0, 8).Select(i => i * 45.0))
                dc.DrawEllipse(Paint.Brush(0x8FD18A), null,
                    c + Geo.Dir(bearing) * (r - 0.9), 0.6, 0.6);
        }

        /// <summary>A runway: shoulder, asphalt, edge lines, centre line, tyre marks, and at
        /// each end the threshold bars, aiming and touchdown markings and the runway number.
        /// The number is worked out from the runway's heading, read along its direction.</summary>
        private void Runway()
        {
            const double half = Airports.RunwayLength / 2;
            const double width = Airports.RunwayWidth;
            var ink = Paint.Brush(snowy ? 0xFFFFFFu : 0xF2F2EEu);

            // The shoulder under the asphalt.
            dc.DrawRectangle(Paint.Brush(0x6E7175), null,
                new Rect(-half - 3, -width / 2 - 3, 2 * half + 6, width + 6));
            dc.DrawRectangle(Paint.Brush(0x3B3E41), null,
                new Rect(-half, -width / 2, 2 * half, width));

            // The edge lines.
            foreach (var side in new[] { -1, 1 })
                dc.DrawRectangle(ink, null, new Rect(-half + 1.5, side * (width / 2 - 2) - 0.45, 2 * half - 3, 0.9));

            // The dashed centre line.
            for (var x = -half + 52; x < half - 52; x += 21)
                dc.DrawRectangle(ink, null, new Rect(x, -0.5, 12, 1.0));

            // Tyre marks near the touchdown end.
            var tyreMark = Paint.Brush(0x1A1A1A, 70);
            for (var i = 0; i < 9; i++)
                dc.DrawRectangle(tyreMark, null,
                    new Rect(-half + 37 + i * 7 + variant % 4, (i % 3 - 1) * 3.8 - 1.1, 20, 2.2));

            foreach (var end in new[] { -1, 1 })
            {
                // The threshold bars start 3 in from the low end, while at the high end they start
                // 12 in. Each bar is 9 long, so both sets end inside the runway.
                var threshold = end < 0 ? -half + 3 : half - 12;

                // The threshold bars, split down the middle.
                for (var k = 0; k < 8; k++)
                {
                    // A gap of 1.8 is added after the fourth bar, splitting the bars into two
                    // groups of four on either side of the centre line.
                    var across = -width / 2 + 3.0 + k * 3.6 + (k >= 4 ? 1.8 : 0);
                    dc.DrawRectangle(ink, null, new Rect(threshold, across, 9, 2.0));
                }

                // The aiming point and the touchdown zone marks.
                var nearAt = end * (half - 60);
                foreach (var across in new[] { -1, 1 })
                {
                    dc.DrawRectangle(ink, null,
                        new Rect(nearAt - 8, across * 6.8 - 1.9, 16, 3.8));
                    foreach (var zone in new[] { half - 86, half - 101 })
                        dc.DrawRectangle(ink, null,
                            new Rect(end * zone - 4, across * 6.8 - 0.9, 8, 1.8));
                }

                // The runway number: the heading in tens of degrees, 36 rather than 0.
                var travel = Geo.Norm((end < 0 ? rotation : rotation + 180) + 90);
                // The heading is taken in tens of degrees and wrapped so that 0 shows as "36". For
                // example, with rotation 0 the low end travels at 90° and shows "09", and the
                // other end travels at 270° and shows "27". A heading of 355° gives
                // Math.Round(35.5) = 36, and 36 % 36 = 0, which prints as "36".
                var number = (int)Math.Round(travel / 10) % 36;
                var face = new FormattedText((number == 0 ? 36 : number).ToString("00"),
                    CultureInfo.InvariantCulture, FlowDirection.LeftToRight, RunwayFace,
                    10.5, ink, 1);
                var at = new Point(end * (half - 27), 0);
                // The number is turned so that it reads along the direction of landing from each
                // end. That is why the two ends get opposite rotations.
                dc.PushTransform(new RotateTransform(end < 0 ? 90 : -90, at.X, at.Y));
                dc.DrawText(face, new Point(at.X - face.Width / 2, at.Y - face.Height / 2));
                dc.Pop();
            }
        }

        /// <summary>An airport terminal: the concrete apron with gate lead-in lines and jet
        /// bridges, the kerbside road with waiting taxis, the hall itself and a helipad.</summary>
        private void Terminal()
        {
            const double half = Airports.TerminalLength / 2;
            const double depth = Airports.TerminalDepth;

            // The apron behind the hall, in concrete slabs.
            var apron = new Rect(-Airports.ApronHalf, depth / 2, 2 * Airports.ApronHalf, Airports.ApronDepth - depth / 2 + 12);
            dc.DrawRectangle(Paint.Brush(snowy ? 0xD4D8DCu : 0xB4B5B1u), Paint.Pen(0x8A8B88, 1), apron);
            var joint = Paint.Pen(Color.FromArgb(40, 0, 0, 0), 0.5, PenLineCap.Round);
            for (var x = apron.Left + 18; x < apron.Right; x += 18)
                dc.DrawLine(joint, new Point(x, apron.Top), new Point(x, apron.Bottom));
            for (var y = apron.Top + 18; y < apron.Bottom; y += 18)
                dc.DrawLine(joint, new Point(apron.Left, y), new Point(apron.Right, y));

            // The taxi line along the apron, and at each gate a lead-in line, a stop bar and a jet bridge.
            var taxi = Paint.Pen(0xE8C547, 1.1);
            dc.DrawLine(taxi, new Point(-86, Airports.LaneY), new Point(86, Airports.LaneY));
            // The gates come from Airports.GateX, so the lead-in lines line up with the gate
            // positions the airport model uses.
            foreach (var gate in Airports.GateX)
            {
                dc.DrawLine(taxi, new Point(gate, Airports.LaneY), new Point(gate, depth / 2 + 9));
                dc.DrawLine(Paint.Pen(0xE8C547, 1.6), new Point(gate - 4.5, depth / 2 + 10.5), new Point(gate + 4.5, depth / 2 + 10.5));
                var bridge = new Rect(gate - 10.5, depth / 2 - 1.5, 4.5, 15);
                dc.DrawRectangle(Paint.Brush(0x000000, 50), null, new Rect(bridge.X + 2, bridge.Y + 2.3, bridge.Width, bridge.Height));
                dc.DrawRectangle(Paint.Brush(Lit(Paint.Rgb(0xC9CDD1), 0, 0.12)), Paint.Pen(0x6E7378, 0.5), bridge);
                dc.DrawRectangle(Paint.Brush(0x3A3F44), null, new Rect(bridge.X - 0.4, bridge.Bottom - 2, 5.3, 2.3));
            }

            // The kerbside road in front, with its lane line and a rank of taxis.
            dc.DrawRectangle(Paint.Brush(0x45484B), null, new Rect(-half - 4, -depth / 2 - 16, 172, 12));
            dc.DrawLine(Paint.Pen(0xF2F2EE, 0.8), new Point(-half, -depth / 2 - 10), new Point(half, -depth / 2 - 10));
            for (var n = 0; n < 5; n++)
            {
                // The taxi rank is shifted by variant % 6, so terminals look different from each
                // other.
                var x = -half + 15 + n * 14 + variant % 6;
                dc.DrawRoundedRectangle(Paint.Brush(0xF2C230), Paint.Pen(0x7A5A10, 0.4),
                    new Rect(x, -depth / 2 - 7.8, 9, 4.5), 1.1, 1.1);
                dc.DrawRectangle(Paint.Brush(0x2E3B48), null, new Rect(x + 2.2, -depth / 2 - 7.3, 3, 3.5));
            }

            // The hall: a pitched stone roof with glazing bars, a ridge highlight and a band of glass.
            var hall = new Rect(-half, -depth / 2, 2 * half, depth);
            var stone = Paint.Rgb(0xDADDE0);
            // The hall's ridge runs along y = 0, splitting its depth evenly between a lit slope
            // and a shaded one.
            Face(stone, -90, hall.TopLeft, hall.TopRight, new Point(hall.Right, 0), new Point(hall.Left, 0));
            Face(stone, 90, new Point(hall.Left, 0), new Point(hall.Right, 0), hall.BottomRight, hall.BottomLeft);

            var mullion = Paint.Pen(Color.FromArgb(60, 60, 70, 80), 0.6, PenLineCap.Round);
            for (var x = hall.Left + 6; x < hall.Right; x += 6)
                dc.DrawLine(mullion, new Point(x, hall.Top + 1), new Point(x, hall.Bottom - 1));
            dc.DrawLine(Paint.Pen(Lit(Paint.Rgb(0xEEF0F2), -90, 0.4), 1.2, PenLineCap.Round),
                new Point(hall.Left + 2, -0.5), new Point(hall.Right - 2, -0.5));

            dc.DrawRectangle(Paint.Brush(Color.FromArgb(220, 120, 170, 205)), null,
                new Rect(hall.Left, hall.Bottom - 2.3, hall.Width, 2.3));
            dc.DrawRectangle(null, Paint.Pen(0x7A7F84, 0.8), hall);   // parapet

            Helipad(new Point(Heliports.TerminalPadX, 0), false);
        }

        /// <summary>A control tower from above: an octagonal glazed cab around a flat roof,
        /// with an antenna and two beacons.</summary>
        private void ControlTower()
        {
            var glass = Paint.Rgb(0x3E6E8C);
            // The glass ring's corners sit at 22.5° + k × 45°. Each pane's facing of i × 45 + 45
            // is the midpoint of its two corners, so Lit treats it as facing straight out.
            var outer = Enumerable.Range(0, 8).Select(i => (Point)(Geo.Dir(i * 45 + 22.5) * 8.5)).ToArray();
            var inner = Enumerable.Range(0, 8).Select(i => (Point)(Geo.Dir(i * 45 + 22.5) * 5.8)).ToArray();
            for (var i = 0; i < 8; i++)
                Face(glass, i * 45 + 45, outer[i], outer[(i + 1) % 8], inner[(i + 1) % 8], inner[i]);

            dc.DrawGeometry(Paint.Brush(snowy ? 0xF2F6FAu : 0xD8DBDEu), Paint.Pen(0x6E7378, 0.6), Polygon(inner));
            dc.DrawLine(Paint.Pen(0x55595D, 0.8), new Point(-1.5, -1.5), new Point(2.3, 2.3));
            dc.DrawEllipse(Paint.Brush(0xE53935), Paint.Pen(0x7A1010, 0.4), new Point(-1.5, -1.5), 1, 1);
            dc.DrawEllipse(Paint.Brush(0x9AA0A6), Paint.Pen(0x55595D, 0.4), new Point(2.3, 2.3), 1.4, 1.4);
        }

        /// <summary>A flat roof: four parapet faces around the roof deck.</summary>
        private void FlatRoof(Rect r, Color parapet, Color roof, double rim = 2.2)
        {
            // A negative inflate shrinks the rect to the deck inside the parapet. The rim must
            // stay below half the smaller side, or the deck collapses.
            var deck = Rect.Inflate(r, -rim, -rim);
            Face(parapet, -90, r.TopLeft, r.TopRight, deck.TopRight, deck.TopLeft);
            Face(parapet, 90, deck.BottomLeft, deck.BottomRight, r.BottomRight, r.BottomLeft);
            Face(parapet, 180, r.TopLeft, deck.TopLeft, deck.BottomLeft, r.BottomLeft);
            Face(parapet, 0, deck.TopRight, r.TopRight, r.BottomRight, deck.BottomRight);
            // In snow the deck is blended 85% toward the snow colour rather than replaced by it.
            dc.DrawRectangle(Paint.Brush(snowy ? Blend(roof, Snow, 0.85) : roof), null, deck);
            dc.DrawRectangle(null, Paint.Pen(Paint.Shade(parapet, -0.45), 0.7, PenLineCap.Round), r);
        }

        /// <summary>The shadow a raised box casts onto the roof below it.</summary>
        private void RoofShadow(Rect r, double lift)
        {
            // Same 0.8 : 1 slant as DrawShadow, but turned into the item frame by undoing the
            // rotation, so it matches the ground shadows.
            var off = (Vector)Geo.Rotate(new Point(lift * 0.8, lift), -rotation);
            Point[] corners = [r.TopLeft, r.TopRight, r.BottomRight, r.BottomLeft];
            // The shadow is the hull of the rect and its shifted copy, the same method DrawShadow
            // uses for footprints.
            dc.DrawGeometry(Paint.Brush(0x000000, 70), null,
                Polygon(Hull([.. corners, .. corners.Select(p => p + off)]).ToArray()));
        }

        /// <summary>A plant room or stair housing on a flat roof, with its shadow.</summary>
        private void RoofBox(Rect r, Color c, double lift = 3)
        {
            RoofShadow(r, lift);
            // Capping the rim at a quarter of the width keeps the deck inside a small box.
            FlatRoof(r, Paint.Shade(c, 0.05), Paint.Shade(c, -0.08), Math.Min(1.2, r.Width / 4));
        }

        /// <summary>A glass tower in three setbacks, topped by a helipad or an antenna mast.</summary>
        private void Skyscraper()
        {
            var glass = Paint.Rgb(Glass[variant % Glass.Length]);
            var steel = Paint.Rgb(0xA9AFB5);
            var sizes = new[] { new Rect(-20, -20, 40, 40), new Rect(-14, -15, 28, 28), new Rect(-8, -10, 16, 16) };
            for (var i = 0; i < sizes.Length; i++)
            {
                // Each upper setback casts a shadow of lift 12 onto the roof below it. The base
                // has no shadow here because DrawShadow already gives it one.
                if (i > 0) RoofShadow(sizes[i], 12);
                var roof = sizes[i];
                // Higher setbacks get slightly darker glass and a lighter roof deck, so the tiers
                // stand apart.
                FlatRoof(roof, Paint.Shade(glass, 0.1 - i * 0.04), Paint.Shade(steel, -0.12 + i * 0.05), i == 0 ? 3.0 : 2.4);

                // Glazing bars on the parapets, so the tower reads as glass rather than a mirror.
                var glazingBar = Paint.Pen(Color.FromArgb(70, 255, 255, 255), 0.5, PenLineCap.Round);
                for (var x = roof.Left + 4.0; x < roof.Right - 2; x += 4)
                {
                    dc.DrawLine(glazingBar, new Point(x, roof.Top), new Point(x, roof.Top + 2));
                    dc.DrawLine(glazingBar, new Point(x, roof.Bottom - 2), new Point(x, roof.Bottom));
                }
            }

            // Even variants get the helipad and odd ones the plant room with a mast.
            if (variant % 2 == 0)
            {
                // A rooftop helipad: a dark disc with its H.
                var pad = new Point(0, -2);
                dc.DrawEllipse(Paint.Brush(0x3A3E42), Paint.Pen(0xE8C547, 0.8), pad, 5.6, 5.6);
                var letterH = Paint.Pen(0xF2F2F2, 1.0);
                dc.DrawLine(letterH, new Point(-2, -4.6), new Point(-2, 0.6));
                dc.DrawLine(letterH, new Point(2, -4.6), new Point(2, 0.6));
                dc.DrawLine(letterH, new Point(-2, -2), new Point(2, -2));
            }
            else
            {
                // A plant room and an antenna mast with its shadow and red warning light.
                RoofBox(new Rect(-4, -6, 8, 8), Paint.Rgb(0x8A9096), 3);
                // The mast's shadow runs along (10, 13) in scene axes, turned into the item frame.
                var mastShadow = (Vector)Geo.Rotate(new Point(10, 13), -rotation);
                dc.DrawLine(Paint.Pen(Color.FromArgb(60, 0, 0, 0), 1.0, PenLineCap.Round), new Point(0, -2), new Point(0, -2) + mastShadow);
                dc.DrawEllipse(Paint.Brush(0xCFD3D6), Paint.Pen(0x55595D, 0.5),
                    new Point(0, -2), 1.4, 1.4);
                dc.DrawEllipse(Paint.Brush(0xE53935), null, new Point(0, -2), 0.7, 0.7);
            }
        }

        /// <summary>A slab of office floors with a glazed rooflight and flat roof kit.</summary>
        private void OfficeBlock()
        {
            var slab = new Rect(-26, -15, 52, 30);
            FlatRoof(slab, Paint.Rgb(variant % 2 == 0 ? 0xC2BDB3u : 0xA9B0B5u), Paint.Rgb(0x7D8288), 2.6);

            // The rooflight along the middle.
            var glass = new Rect(-16, -3.5, 32, 7);
            dc.DrawRectangle(Paint.Brush(Lit(Paint.Rgb(0x8FB4CF), -90, 0.15)), Paint.Pen(0x4E5A64, 0.6), glass);
            for (var x = glass.Left + 4.0; x < glass.Right; x += 4)
                dc.DrawLine(Paint.Pen(0x4E5A64, 0.4), new Point(x, glass.Top), new Point(x, glass.Bottom));
            dc.DrawLine(Paint.Pen(Color.FromArgb(110, 255, 255, 255), 0.6, PenLineCap.Round), new Point(glass.Left, glass.Top + 3.5), new Point(glass.Right, glass.Top + 3.5));

            // Plant rooms and a fan on the flat roof.
            RoofBox(new Rect(-23, -11, 9, 7), Paint.Rgb(0xB0B3B6), 4);
            RoofBox(new Rect(15, 5, 8, 6), Paint.Rgb(0x9DA2A6), 3);
            dc.DrawEllipse(Paint.Brush(0x4A4E52), Paint.Pen(0x2E3134, 0.5), new Point(19, -8), 2.8, 2.8);
            dc.DrawLine(Paint.Pen(0x8A8E92, 0.5), new Point(16.6, -8), new Point(21.4, -8));
        }

        /// <summary>Apartments: balconies along the front of a brick block, stair housings and
        /// a round stair tower.</summary>
        private void Apartments()
        {
            var brick = Paint.Rgb(Bricks[variant % Bricks.Length]);

            // Balcony slabs projecting from the long face.
            for (var i = 0; i < 5; i++)
            {
                var balcony = new Rect(-20 + i * 9, 15, 6, 3);
                dc.DrawRectangle(Paint.Brush(Lit(Paint.Rgb(0xCFCFCF), 90, 0.15)), Paint.Pen(0x6A6A6A, 0.5), balcony);
                dc.DrawLine(Paint.Pen(0x3A3A3A, 0.5), balcony.BottomLeft, balcony.BottomRight);
            }

            FlatRoof(new Rect(-23, -15, 46, 30), brick, Paint.Rgb(0x6F6A64), 2.0);
            RoofBox(new Rect(-17, -7, 7, 8), Paint.Shade(brick, -0.05), 4);
            RoofBox(new Rect(10, -7, 7, 8), Paint.Shade(brick, -0.05), 4);

            // Central stair tower.
            var tower = new Point(0, 4);
            // The stair tower's shadow disc is offset by (4, 5) in scene axes, turned into the
            // item frame, and drawn before the tower.
            var towerOff = (Vector)Geo.Rotate(new Point(4, 5), -rotation);
            dc.DrawEllipse(Paint.Brush(0x000000, 70), null, tower + towerOff, 4.4, 4.4);
            dc.DrawEllipse(Round(Paint.Rgb(0x8A6A4A), 0.25, -0.22), Paint.Pen(0x4A3422, 0.5), tower, 4.2, 4.2);
            if (snowy)
                dc.DrawEllipse(SnowOf(220), null, tower, 3, 3);
        }

        /// <summary>A department store: flat deck, awning along the street front, a big round
        /// air-handling unit on top and a trolley rack.</summary>
        private void DepartmentStore()
        {
            var cladding = Paint.Rgb(0xD8CDB4);
            FlatRoof(new Rect(-29, -18, 58, 36), cladding, Paint.Rgb(0x8A8780), 3);

            // The awning along the street front.
            var awning = Paint.Rgb(Paints[variant % 4]);
            dc.DrawRectangle(Paint.Brush(Lit(awning, 90, 0.15)), Paint.Pen(Paint.Shade(awning, -0.4), 0.6, PenLineCap.Round), new Rect(-26, 18, 52, 5));
            dc.DrawLine(Paint.Pen(Color.FromArgb(90, 255, 255, 255), 0.6, PenLineCap.Round), new Point(-26, 18.6), new Point(26, 18.6));

            // The round air-handling unit with its shadow and grille.
            var unit = new Point(0, -1);
            var sun = (Vector)Geo.Rotate(new Point(5, 6), -rotation);
            dc.DrawEllipse(Paint.Brush(0x000000, 60), null, unit + sun, 9.5, 9.5);
            dc.DrawEllipse(Round(Paint.Rgb(snowy ? 0xE8EEF2u : 0x7FA8C4u), 0.35, -0.25), Paint.Pen(0x4E5A64, 0.7), unit, 9.5, 9.5);
            for (var k = 0; k < 4; k++)
            {
                var heading = Geo.Rad(k * 45);
                dc.DrawLine(Paint.Pen(Color.FromArgb(120, 60, 70, 80), 0.5, PenLineCap.Round),
                    unit + new Vector(Math.Cos(heading), Math.Sin(heading)) * 9.5,
                    unit - new Vector(Math.Cos(heading), Math.Sin(heading)) * 9.5);
            }
            dc.DrawEllipse(null, Paint.Pen(Color.FromArgb(120, 60, 70, 80), 0.5, PenLineCap.Round), unit, 5, 5);
            // Placed at (17..25, -14..-6), clear of the unit's 9.5-unit radius around (0, -1).
            RoofBox(new Rect(17, -14, 8, 8), Paint.Rgb(0xB8B2A4), 3);   // the air plant, clear of the unit

            // Trolley rack at one end, with the pole's shadow.
            var rack = new Point(-25, 14);
            dc.DrawLine(Paint.Pen(Color.FromArgb(60, 0, 0, 0), 0.8, PenLineCap.Round), rack, rack + (Vector)Geo.Rotate(new Point(8, 10), -rotation));
            dc.DrawEllipse(Paint.Brush(0xD0D0D0), null, rack, 1.0, 1.0);
            dc.DrawRectangle(Paint.Brush(awning), null, new Rect(rack.X, rack.Y - 1, 6, 3.6));
        }

        /// <summary>A high street shop: flat roof with a rooflight and fan, and a striped
        /// awning with a scalloped edge over the shopfront.</summary>
        private void Shop()
        {
            var body = new Rect(-21, -13, 42, 26);
            dc.DrawRectangle(Paint.Brush(0xB9B4AA), null, body);

            // The roof deck inside the parapet.
            dc.DrawRectangle(Paint.Brush(Lit(Paint.Rgb(0x6E7378), 0, 0.05)), null,
                Rect.Inflate(body, -2.2, -2.2));

            dc.DrawRectangle(null, Paint.Pen(0x55585C, 0.8), body);
            dc.DrawRectangle(null, Paint.Pen(Color.FromArgb(70, 255, 255, 255), 0.6, PenLineCap.Round),
                Rect.Inflate(body, -2.2, -2.2));

            // A rooflight and a small fan on the flat roof.
            dc.DrawRectangle(Paint.Brush(Lit(Paint.Rgb(0xA8ADB2), -90, 0.15)), Paint.Pen(0x5A5E62, 0.6),
                new Rect(-15, -8, 9, 7));
            dc.DrawEllipse(Paint.Brush(0x4A4E52), Paint.Pen(0x2E3134, 0.5), new Point(9, -4), 3.2, 3.2);
            dc.DrawLine(Paint.Pen(0x8A8E92, 0.6), new Point(6.2, -4), new Point(11.8, -4));
            dc.DrawLine(Paint.Pen(0x8A8E92, 0.6), new Point(9, -6.8), new Point(9, -1.2));

            // The snow slab covers the roof and its fittings, but not the awning drawn after it.
            if (snowy)
                dc.DrawRectangle(SnowOf(230), null, Rect.Inflate(body, -2.5, -2.5));

            // The striped awning over the shopfront.
            var awning = Paint.Rgb(Paints[variant % 4]);
            // Seven 6-wide stripes span the 42-wide front, starting at its left edge.
            for (var i = 0; i < 7; i++)
            {
                var stripe = i % 2 == 0 ? awning : Paint.Rgb(0xF5F5F5);
                dc.DrawRectangle(Paint.Brush(Lit(stripe, 90, 0.12)), null, new Rect(-21 + i * 6, 13, 6, 5));
            }
            dc.DrawLine(Paint.Pen(Color.FromArgb(80, 0, 0, 0), 0.8, PenLineCap.Round), new Point(-21, 13.4), new Point(21, 13.4));

            // Its scalloped edge.
            for (var i = 0; i < 7; i++)
                dc.DrawEllipse(Paint.Brush(i % 2 == 0 ? awning : Paint.Rgb(0xF5F5F5)), null,
                    new Point(-18 + i * 6, 18), 3, 1);
        }

        /// <summary>A station: the platform with its warning strip, a hip-roofed building with
        /// two chimneys, the canopy along the platform, a clock, lamps and luggage trolleys.</summary>
        private void Station()
        {
            // The platform.
            dc.DrawRectangle(Paint.Brush(0xC4BDAE), Paint.Pen(0x8D8678, 1), new Rect(-56, 6, 112, 24));
            var joint = Paint.Pen(Color.FromArgb(40, 0, 0, 0), 0.5, PenLineCap.Round);
            // Lines across the platform's outer 10 units, every 8 units, mark the paving joints.
            for (var x = -50.0; x < 56; x += 8)
                dc.DrawLine(joint, new Point(x, 20), new Point(x, 30));
            dc.DrawLine(joint, new Point(-56, 25), new Point(56, 25));
            dc.DrawRectangle(Paint.Brush(0xE8D44A), null, new Rect(-55, 27.4, 110, 1.4));   // the yellow warning strip
            dc.DrawLine(Paint.Pen(0xEDE6D4, 1), new Point(-56, 29.6), new Point(56, 29.6));   // edge of the platform

            // The station building under a hip roof.
            Hip(new Rect(-36, -15, 72, 22), Paint.Rgb(0x6B4E3D));
            Chimney(new Point(-22, -9));
            Chimney(new Point(22, -9));

            // The canopy along the platform, ribbed.
            var canopy = Paint.Rgb(0x4F5D6B);
            // The canopy faces 90, so it takes its light together with the lower roof slopes.
            Face(canopy, 90, new Point(-48, 7), new Point(48, 7), new Point(48, 20), new Point(-48, 20));
            var batten = Paint.Pen(Color.FromArgb(snowy ? (byte)50 : (byte)90, 20, 28, 36), 0.7, PenLineCap.Round);
            for (var x = -44.0; x <= 44; x += 8)
                dc.DrawLine(batten, new Point(x, 7.5), new Point(x, 19.5));
            dc.DrawRectangle(null, Paint.Pen(0x2F3A45, 0.9), new Rect(-48, 7, 96, 13));
            dc.DrawLine(Paint.Pen(0x8A6A3A, 1.1), new Point(-48, 20), new Point(48, 20));

            // The clock on the front of the building.
            dc.DrawEllipse(Paint.Brush(0xF2F2F2), Paint.Pen(0x333333, 1), new Point(0, -15), 4, 4);
            dc.DrawLine(Paint.Pen(0x222222, 0.6), new Point(0, -15), new Point(0, -17.5));
            dc.DrawLine(Paint.Pen(0x222222, 0.6), new Point(0, -15), new Point(1.8, -15));

            // Platform lamps at both ends.
            foreach (var x in new[] { -52.0, 52.0 })
            {
                dc.DrawEllipse(Paint.Brush(0x2A2A2A), null, new Point(x, 12), 1.4, 1.4);
                dc.DrawEllipse(Paint.Brush(0xFFF2B0, 200), null, new Point(x, 12), 0.7, 0.7);
            }

            // Luggage trolleys.
            dc.DrawRectangle(Paint.Brush(0x8A5A34), null, new Rect(-54, 15, 4, 8));
            dc.DrawRectangle(Paint.Brush(0x8A5A34), null, new Rect(50, 15, 4, 8));
        }

        /// <summary>Church: the nave's pitched roof with buttresses along both walls, the
        /// tower with its pyramid spire and finial, and a cross on the far end.</summary>
        private void Church()
        {
            // The nave.
            Gable(new Rect(-26, -12, 46, 24), Paint.Rgb(0x56606B));
            // Buttresses along each wall.
            for (var x = -20.0; x < 18; x += 9)
            {
                dc.DrawRectangle(Paint.Brush(0xA79E90), null, new Rect(x, -14, 2.5, 2));
                dc.DrawRectangle(Paint.Brush(0x8E8576), null, new Rect(x, 12, 2.5, 2));
            }

            // The tower.
            dc.DrawRectangle(Paint.Brush(Lit(Paint.Rgb(0xB3AA9C), -90, 0.10)), Paint.Pen(0x7D7466, 1),
                new Rect(18, -10, 20, 20));

            // The spire: four faces meeting at the apex, and its finial.
            var spire = snowy ? Paint.Rgb(0xDDE6EE) : Paint.Rgb(0x3F4A55);
            var apex = new Point(28, 0);
            // Each spire face is a triangle from two base corners to the apex, turned toward its
            // own side so that the four faces shade differently.
            Face(spire, -90, new Point(20, -8), new Point(36, -8), apex);
            Face(spire, 0, new Point(36, -8), new Point(36, 8), apex);
            Face(spire, 90, new Point(36, 8), new Point(20, 8), apex);
            Face(spire, 180, new Point(20, 8), new Point(20, -8), apex);
            dc.DrawEllipse(Paint.Brush(0xE0C060), Paint.Pen(0x8A6A20, 0.5), apex, 1.6, 1.6);
            dc.DrawLine(Paint.Pen(0xE0C060, 1.0), new Point(-29, -3), new Point(-29, 3));   // the cross on the far end
            dc.DrawLine(Paint.Pen(0xE0C060, 1.0), new Point(-31, -1), new Point(-27, -1));
        }

        /// <summary>A factory with a sawtooth roof of slopes and glazed north lights, and a
        /// round brick chimney.</summary>
        private void Factory()
        {
            var body = new Rect(-33, -22, 66, 44);

            dc.DrawRectangle(Paint.Brush(0x8A5A44), Paint.Pen(0x5A3A2C, 1), body);
            // Each 11-wide bay is made of a 7.5-wide slope and a 3.5-wide glazed strip. The slope
            // faces 180 and the glazing faces 0, so they always take opposite shading.
            for (var x = body.Left; x < body.Right; x += 11)
            {
                // Each bay: a roof slope and its glazed north light.
                var slope = snowy ? Snow : Paint.Rgb(0x6F7880);
                dc.DrawRectangle(Paint.Brush(Lit(slope, 180, 0.30)), null, new Rect(x, body.Top + 0.5, 7.5, body.Height - 1));
                dc.DrawRectangle(Paint.Brush(Lit(Paint.Rgb(0x9ABCD2), 0, 0.30)), null, new Rect(x + 7.5, body.Top + 0.5, 3.5, body.Height - 1));

                // The line where slope meets glazing.
                dc.DrawLine(Paint.Pen(Color.FromArgb(90, 20, 30, 40), 0.6, PenLineCap.Round), new Point(x + 7.5, body.Top + 0.5), new Point(x + 7.5, body.Bottom - 0.5));

                // Glazing bars across the north light.
                for (var y = -18.0; y < 21; y += 6)
                    dc.DrawLine(Paint.Pen(Color.FromArgb(70, 40, 60, 80), 0.5, PenLineCap.Round), new Point(x + 7.6, y), new Point(x + 10.9, y));
            }
            // The outline is drawn again after the bays so that it covers the ends of the bays.
            dc.DrawRectangle(null, Paint.Pen(0x5A3A2C, 1), body);

            // The chimney stack and its shadow.
            var stack = new Point(24, 14);
            // The chimney's shadow of (6, 7.5) uses the same 0.8 : 1 slant as the ground shadows,
            // turned into the item frame.
            var shadow = Geo.Rotate(new Point(6, 7.5), -rotation);
            dc.DrawEllipse(Paint.Brush(0x000000, 55), null, stack + (Vector)shadow, 6, 6);
            dc.DrawEllipse(Round(Paint.Rgb(0x8A4A34), 0.25, -0.22), Paint.Pen(0x3A1F16, 1.2), stack, 6, 6);
            dc.DrawEllipse(null, Paint.Pen(0x5A2E20, 0.8), stack, 4.8, 4.8);
            dc.DrawEllipse(Paint.Brush(0x161616), null, stack, 3.4, 3.4);
        }

        private void WaterTower()
        {
            // Four legs and the tank above them.
            foreach (var (x, y) in new[] { (-9.0, -9.0), (9.0, -9.0), (-9.0, 9.0), (9.0, 9.0) })
                dc.DrawEllipse(Paint.Brush(0x4A3A2C), null, new Point(x, y), 1.8, 1.8);

            // The darker disc, 0.6 wider, forms the tank's rim below the lit lid.
            dc.DrawEllipse(Paint.Brush(0x5A4028), null, new Point(0, 0), 11.6, 11.6);
            dc.DrawEllipse(Round(snowy ? Snow : Paint.Rgb(0x7A5A3C), 0.3, -0.3), Paint.Pen(0x4A3422, 1.2), new Point(0, 0), 11.0, 11.0);

            // Staves radiating from the centre of the lid.
            for (var k = 0; k < 8; k++)
            {
                var heading = Geo.Rad(k * 45);
                dc.DrawLine(Paint.Pen(Color.FromArgb(60, 40, 25, 10), 0.6, PenLineCap.Round),
                    new Point(Math.Cos(heading) * 2.5, Math.Sin(heading) * 2.5),
                    new Point(Math.Cos(heading) * 10.5, Math.Sin(heading) * 10.5));
            }

            // The filler hatch at the crown.
            dc.DrawEllipse(Paint.Brush(0x4A3422), null, new Point(0, 0), 2.2, 2.2);

            // The filling spout.
            dc.DrawLine(Paint.Pen(0x2E2A26, 2.0), new Point(0, 8), new Point(0, 17));
        }

        private void EngineShed()
        {
            var wall = Paint.Rgb(0x8E4A34);
            // Derived from the public shed constants, so the drawing matches the footprint used
            // for its shadow.
            var half = EngineShedLength / 2;
            var halfWide = EngineShedWidth / 2;

            dc.DrawRectangle(Paint.Brush(wall), Paint.Pen(0x5A2E20, 1), new Rect(-half, -halfWide, EngineShedLength, EngineShedWidth));

            Gable(new Rect(-half + 2, -halfWide + 2, EngineShedLength - 4, EngineShedWidth - 4),
                Paint.Rgb(0x4F5459));

            // Rooflights down each slope.
            for (var x = -half + 10.0; x < half - 14; x += 20)
                foreach (var y in new[] { -halfWide + 6.0, 5.0 })
                    dc.DrawRectangle(Paint.Brush(Color.FromArgb(snowy ? (byte)90 : (byte)190, 0xA9, 0xC4, 0xD6)), Paint.Pen(0x6F7880, 0.6), new Rect(x, y, 12, 9));

            // The smoke vent along the ridge, with two stacks.
            dc.DrawRectangle(Paint.Brush(Lit(Paint.Rgb(0x3A3E42), -90, 0.15)), Paint.Pen(0x24282C, 0.8), new Rect(-half + 8, -3.5, half * 2 - 16, 7));
            foreach (var stack in new[] { -half / 2, half / 2 })
            {
                dc.DrawRectangle(Paint.Brush(0x24282C), null, new Rect(stack - 3, -3, 6, 6));
                dc.DrawEllipse(Paint.Brush(0x0E0E0E), null, new Point(stack, 0), 1.6, 1.6);
            }

            // The door frames at both ends.
            foreach (var end in new[] { -half, half - 3.0 })
                dc.DrawRectangle(Paint.Brush(0x1E1A17), null,
                    new Rect(end, -14, 3, 28));
        }

        private void Barn()
        {
            var r = new Rect(-24, -16, 48, 32);

            // Tiles are switched off here because the barn draws its own vertical boards instead.
            Gable(r, Paint.Rgb(0x9C2F24), false);

            // Vertical boards along the roof.
            if (!snowy)
            {
                var batten = Paint.Pen(Color.FromArgb(40, 0, 0, 0), 0.6, PenLineCap.Round);
                for (var x = r.Left + 3.0; x < r.Right; x += 3)
                    dc.DrawLine(batten, new Point(x, r.Top + 1), new Point(x, r.Bottom - 1));
            }
            var line = Paint.Pen(0xF0E6D6, 1.3);
            dc.DrawLine(line, new Point(-24, 0), new Point(24, 0));   // white trim along the ridge
            dc.DrawRectangle(null, line, Rect.Inflate(r, -0.6, -0.6));   // and around the eaves
            Hip(new Rect(-5, -4, 10, 8), Paint.Rgb(0x7A2018));         // the cupola
        }

        private void Pine()
        {
            // Tiers of needles, each shifted a little toward the light, with snow on the lit side.
            var rnd = new Random((variant * 7) + 3);
            var plume = Paint.Rgb(variant % 3 == 0 ? 0x2E5E34u : variant % 3 == 1 ? 0x285530u : 0x33603Au);
            // The light vector is turned into the item frame. Each higher tier moves 0.7 further
            // toward it and gets a little brighter.
            var light = Geo.Rotate(new Point(Math.Cos(Geo.Rad(LightFrom)), Math.Sin(Geo.Rad(LightFrom))), -rotation);
            for (var tier = 0; tier < 4; tier++)
            {
                // Tier radii shrink by 2.7: 11.5, 8.8, 6.1, 3.4.
                var outer = 11.5 - tier * 2.7;
                var shelf = (Vector)light * (tier * 0.7);
                var colour = Paint.Shade(plume, -0.12 + tier * 0.10);
                var whorl = Whorl(outer, outer * 0.74, 13 + tier * 2, rnd.NextDouble() * 40, rnd, shelf);
                dc.DrawGeometry(Paint.Brush(colour), Paint.Pen(Paint.Shade(plume, -0.35), 0.6, PenLineCap.Round), whorl);
                if (snowy)
                {
                    // Snow on the lit side of each tier.
                    dc.PushClip(whorl);
                    dc.DrawEllipse(SnowOf(220), null,
                        new Point(shelf.X, shelf.Y) + (Vector)light * (outer * 0.5), outer * 0.75, outer * 0.75);
                    dc.Pop();
                }
            }
            dc.DrawEllipse(Paint.Brush(snowy ? Snow : Paint.Rgb(0x5D8D50)), null, (Point)((Vector)light * 2.6), 1.5, 1.5);
        }

        private Geometry Whorl(double outer, double inner, int points, double turn, Random rnd, Vector shift)
        {
            var geometry = new StreamGeometry();
            using (var context = geometry.Open())
            {
                // There are 2 × points vertices, 180/points degrees apart. Even indices are tips
                // near the outer radius and odd indices notches near the inner one, which gives
                // the star-shaped whorl.
                for (var i = 0; i < points * 2; i++)
                {
                    var angle = Geo.Rad(turn + i * 180.0 / points);
                    var reach = i % 2 == 0 ? outer * (0.8 + rnd.NextDouble() * 0.25) : inner * (0.92 + rnd.NextDouble() * 0.12);
                    var p = new Point(Math.Cos(angle) * reach + shift.X, Math.Sin(angle) * reach + shift.Y);
                    if (i == 0) context.BeginFigure(p, true, true);
                    else context.LineTo(p, true, true);
                }
            }
            geometry.Freeze();
            return geometry;
        }

        private void Canopy(uint leafColour, double radius, int clumps)
        {
            // Overlapping round clumps around a centre for a bushy broadleaf look:
            // a dark underside first, then the clumps lit from the one light,
            // then a few bright leaves on the lit rims.
            var rnd = new Random((variant * 13) + clumps);
            var leaf = Paint.Rgb(leafColour);

            var whorls = new List<(Point Centre, double Radius)>();
            for (var i = 0; i < clumps; i++)
            {
                // The clumps are spread evenly around the circle, with up to 0.5 rad of jitter.
                var angle = i * Math.PI * 2 / clumps + rnd.NextDouble() * 0.5;
                var spread = radius * (0.32 + rnd.NextDouble() * 0.18);
                var reach = radius * (0.42 + rnd.NextDouble() * 0.14);
                whorls.Add((new Point(Math.Cos(angle) * spread, Math.Sin(angle) * spread), reach));
            }
            // A centre clump fills the gap so the canopy reads as one dense mass.
            whorls.Add((new Point(0, 0), radius * 0.5));

            // The shaded underside.
            foreach (var (centre, reach) in whorls)
                dc.DrawEllipse(Paint.Brush(Paint.Shade(leaf, -0.30)), null, centre, reach + 0.8, reach + 0.8);

            // The clumps, those toward the light last.
            var tone = Round(leaf, 0.28, -0.20);
            var toward = (Vector)LitSide(1) - new Vector(0.5, 0.5);
            // The clumps are sorted by descending projection onto the vector toward the light.
            // Because the order follows the dot product, every clump keeps the same drawing
            // position in the order as the item rotates.
            foreach (var (centre, reach) in whorls.OrderBy(s => -Vector.Multiply(s.Centre - default(Point), toward)))
            {
                dc.DrawEllipse(tone, null, centre, reach, reach);
                if (snowy)
                {
                    var sunlit = (Vector)LitSide(1) - new Vector(0.5, 0.5);
                    dc.DrawEllipse(SnowOf(200), null,
                        centre + sunlit * reach * 0.7, reach * 0.55, reach * 0.45);
                }
            }

            var lit = Paint.Brush(Paint.Shade(leaf, 0.40));
            for (var i = 0; i < clumps; i++)
            {
                // Picks for the highlights draw from the same seeded Random after the layout, so
                // they too stay the same from frame to frame.
                var whorl = whorls[rnd.Next(whorls.Count)];
                var spot = (Vector)LitSide(1) - new Vector(0.5, 0.5);   // the rim toward the light
                dc.DrawEllipse(lit, null, whorl.Centre + spot * whorl.Radius * (0.6 + rnd.NextDouble() * 0.5) +
                    new Vector(rnd.NextDouble() - 0.5, rnd.NextDouble() - 0.5) * whorl.Radius * 0.5, 0.9, 0.9);
            }
        }

        private void Rock()
        {
            var stone = Paint.Rgb(0x8A847A);
            // Seeded from the variant, so a rock keeps its outline on every redraw.
            var rnd = new Random((variant * 5) + 1);
            var facets = Enumerable.Range(0, 7)
                .Select(i => {
                    var angle = i * Math.PI * 2 / 7 + rnd.NextDouble() * 0.3;
                    var reach = 1 + (rnd.NextDouble() - 0.5) * 0.25;
                    // The outline is an oval of 9 × 6.5, with each corner's reach varied by up to
                    // ±12.5%.
                    return new Point(Math.Cos(angle) * 9 * reach, Math.Sin(angle) * 6.5 * reach);
                })
                .ToList();

            // Each facet is a wedge from a point off-centre, lit by the direction it faces.
            var apex = new Point(-1.5, -1.0);
            for (var i = 0; i < facets.Count; i++)
            {
                var a = facets[i];
                var b = facets[(i + 1) % facets.Count];
                var mid = new Point((a.X + b.X) / 2, (a.Y + b.Y) / 2);
                // Each facet is lit by the direction of its outer edge's midpoint from the origin.
                // Lit adds the rotation, so the lit facets move as the rock turns.
                Face(stone, Geo.Deg(Math.Atan2(mid.Y, mid.X)), apex, a, b);
            }

            // The outline is drawn over all facets, so the joins along the rim are hidden.
            dc.DrawGeometry(null, Paint.Pen(0x56514A, 0.8), Polygon([.. facets]));
        }

        private void Car()
        {
            // From above: the body, the dark glass, the lit roof panel, and the lamps.
            var coachwork = Paint.Rgb(Paints[variant % Paints.Length]);
            dc.DrawRoundedRectangle(Paint.Brush(Lit(coachwork, 0, 0.05)), Paint.Pen(Paint.Shade(coachwork, -0.45), 0.7, PenLineCap.Round),
                new Rect(-8.5, -4, 17, 8), 2.6, 2.6);

            var roofPanel = new LinearGradientBrush(Paint.Shade(coachwork, 0.25), Paint.Shade(coachwork, -0.05), new Point(0, 0), new Point(1, 1));
            roofPanel.Freeze();
            dc.DrawRoundedRectangle(Paint.Brush(0x24303C), null, new Rect(-5.4, -3.2, 9.6, 6.4), 1.4, 1.4);
            dc.DrawRoundedRectangle(roofPanel, null, new Rect(-3.6, -3, 5.6, 6), 1, 1);
            if (snowy) dc.DrawRoundedRectangle(SnowOf(230), null, new Rect(-3.4, -2.8, 5.2, 5.6), 1, 1);
            dc.DrawLine(Paint.Pen(Color.FromArgb(120, 255, 255, 255), 0.5, PenLineCap.Round), new Point(2.8, -2.6), new Point(3.6, 2.6));   // windscreen glint
            foreach (var y in new[] { -2.9, 2.9 })
            {
                dc.DrawEllipse(Paint.Brush(0xFFF6D0), null, new Point(8.1, y), 0.8, 0.7);       // front lamps
                dc.DrawEllipse(Paint.Brush(0xC0281E), null, new Point(-8.1, y), 0.7, 0.6);      // rear lamps
            }
        }

        /// <summary>
        /// The variant parameter here shadows the field, so a crowd can pass offset variants for
        /// each of its figures.
        /// </summary>
        public void Person(Point at, int variant, double facing) =>
            PersonAt(dc, at, variant, facing, rotation);
    }

    /// <summary>A passenger walking on a platform, drawn at a point in the platform's frame.</summary>
    public readonly record struct Walker(SceneryItem Platform, Point At, double Opacity, int Variant);
}
