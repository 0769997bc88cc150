/*
 * Draws a track layout, or a single piece, onto a WPF DrawingContext. Each route of a piece is
 * sampled into Sample points, each holding a position, a right-hand normal, a height and
 * covered/raised flags. Runs then splits these lists into stretches that pass a test. Line, Across
 * and Every turn a stretch into offset polylines, cross strokes or evenly spaced points.
 * DrawLayout samples every piece once and draws in passes: highlights and hidden-stretch dashes,
 * then one merged ground shadow and one merged road bed, then each piece's bodywork in height
 * order, then the portals. DrawPiece runs the same passes for one piece. Ballast and slab tiles
 * are rendered once and cached in frozen pens and brushes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using LocoSim.Models;

namespace LocoSim.Rendering;

/// <summary>
/// Draws the layout.  Every piece is a sequence of routes, and every route is sampled into
/// points with a position, a normal and a height, so the renderer never asks a piece
/// whether it is straight or curved.
///
/// The bodywork is drawn in height order, and the tunnel portals once, after everything
/// else has been drawn.
/// </summary>
public static class TrackRenderer
{
    /// <summary>A sample every four units of track.</summary>
    private const double Step = 4;

    /// <summary>
    /// Ballast and slab are drawn as textures; this is the size of one tile in world units.
    /// </summary>
    public const double TextureTile = 36;

    /// <summary>
    /// One point along a route. N is the unit normal to the right of the route's direction, so a
    /// positive offset along N moves to the right of travel. Covered and Raised pick which pass
    /// draws the point.
    /// </summary>
    private struct Sample
    {
        public Point P;
        public Vector N;
        public double H;
        public bool Covered;
        public bool Raised;
    }

    /// <summary>
    /// Samples one route from distance 0 to its full length inclusive, so both ends are always
    /// present and consecutive samples are at most Step apart.
    /// </summary>
    private static List<Sample> Samples(PlacedTrack piece, int route, Layout? layout)
    {
        var def = piece.Def.Routes[route];
        // Example: a length of 10 gives ceil(2.5) + 1 = 4 samples, at 0, 3.33, 6.67 and 10. A zero
        // length still gives 2 samples, both at 0, so every list has at least two points.
        var n = Math.Max(2, (int)Math.Ceiling(def.Length / Step) + 1);
        var list = new List<Sample>(n);
        for (int i = 0; i < n; i++)
        {
            double d = def.Length * i / (n - 1);
            var (p, a, h) = piece.Sample(route, d);
            // With no layout, the covered and raised flags fall back to fixed height thresholds
            // instead of asking the layout.
            list.Add(new Sample
            {
                P = p,
                N = Geo.Right(a),
                H = h,
                Covered = layout?.IsCovered(p, h) ?? h < -15.3,
                Raised = layout?.IsRaised(p, h) ?? h > 4,
            });
        }
        return list;
    }

    /// <summary>The runs of consecutive samples that pass the test, each with its neighbouring samples at both ends.</summary>
    private static IEnumerable<List<Sample>> Runs(List<Sample> all, Func<Sample, bool> test)
    {
        List<Sample>? run = null;
        for (int i = 0; i < all.Count; i++)
        {
            if (test(all[i]))
            {
                // When a run starts after the first sample, the preceding failing sample is put in
                // front of it. The drawn stretch then reaches the boundary instead of stopping one
                // sample short.
                if (run == null) { run = []; if (i > 0) run.Add(all[i - 1]); }
                run.Add(all[i]);
            }
            else if (run != null)
            {
                // The first failing sample also closes the run, so neighbouring runs share their
                // boundary samples. Example: tests F,T,T,F,F give one run of samples 0 to 3. A run
                // that lasts to the end of the list has no trailing neighbour.
                run.Add(all[i]);
                yield return run;
                run = null;
            }
        }
        if (run != null) yield return run;
    }

    /// <summary>
    /// Builds an open, unfilled polyline through every sample. Each point is pushed sideways by
    /// offset along its normal, then by a constant shift. Callers stroke it with a pen; it is
    /// frozen so it can be shared.
    /// </summary>
    private static StreamGeometry Line(IReadOnlyList<Sample> run, double offset, Vector shift = default)
    {
        var g = new StreamGeometry();
        using (var c = g.Open())
        {
            c.BeginFigure(run[0].P + run[0].N * offset + shift, false, false);
            for (int i = 1; i < run.Count; i++) c.LineTo(run[i].P + run[i].N * offset + shift, true, true);
        }
        g.Freeze();
        return g;
    }

    /// <summary>
    /// Builds short strokes across the route, 2 × halfWidth long, such as sleepers. A stroke goes
    /// at the first sample whose accumulated chord length reaches from, then every spacing after
    /// that. Because only existing samples are used, strokes snap to sample positions.
    /// </summary>
    private static StreamGeometry Across(IReadOnlyList<Sample> run, double spacing, double halfWidth, double from = 0, Vector shift = default, double litEdge = 0)
    {
        var g = new StreamGeometry();
        using (var c = g.Open())
        {
            // Example: spacing 10, from 3, samples at 0, 4, 8, 12 and 16. Strokes land at 4 and
            // 16, since the threshold moves from 3 to 13. The threshold advances by spacing, not
            // from the chosen sample, so the average spacing is kept.
            double at = 0, next = from;
            for (int i = 0; i < run.Count; i++)
            {
                if (i > 0) at += (run[i].P - run[i - 1].P).Length;
                // The small tolerance lets a sample that falls exactly on the threshold count
                // despite rounding.
                if (at + 1e-6 < next) continue;
                next += spacing;
                var along = new Vector(run[i].N.Y, -run[i].N.X);
                // along is the route direction, the normal turned back. When litEdge is set, the
                // stroke moves along the track by litEdge toward whichever way faces Lit, decided
                // by the sign of the dot product, and shift is ignored.
                var edge = litEdge == 0 ? shift : along * (Vector.Multiply(along, Lit) > 0 ? litEdge : -litEdge);
                c.BeginFigure(run[i].P - run[i].N * halfWidth + edge, false, false);
                c.LineTo(run[i].P + run[i].N * halfWidth + edge, true, false);
            }
        }
        g.Freeze();
        return g;
    }

    /// <summary>
    /// Yields samples using the same spacing and threshold rule as Across, for placing masts, poles
    /// and piers.
    /// </summary>
    private static IEnumerable<Sample> Every(IReadOnlyList<Sample> run, double spacing, double from)
    {
        double at = 0, next = from;
        for (int i = 0; i < run.Count; i++)
        {
            if (i > 0) at += (run[i].P - run[i - 1].P).Length;
            if (at + 1e-6 < next) continue;
            next += spacing;
            yield return run[i];
        }
    }

    /// <summary>
    /// The shadow offset grows linearly with height. Example: a height of 10 gives (3.2, 4.2).
    /// Because it is linear, ShadowOf(2) * 7 equals ShadowOf(14).
    /// </summary>
    public static Vector ShadowOf(double height) => new(height * 0.32, height * 0.42);

    /// <summary>
    /// The whole layout, in height order.  <paramref name="selected"/>, when given, picks
    /// the pieces that get a highlight behind them.
    /// </summary>
    public static void DrawLayout(DrawingContext dc, Layout layout, Func<PlacedTrack, bool>? selected)
    {
        // Pieces are sorted by TopLevel, then by Level, so higher pieces are drawn later and cover
        // lower ones.
        var ordered = layout.Pieces.OrderBy(p => p.TopLevel).ThenBy(p => p.Level).ToList();
        // Each piece is sampled once, giving one list per route, and the result is reused by every
        // pass below.
        var samples = ordered.ToDictionary(p => p,
            p => Enumerable.Range(0, p.Def.Routes.Count).Select(r => Samples(p, r, layout)).ToList());

        foreach (var p in ordered)
        {
            // Highlights are drawn in this first pass, so they sit beneath all shadows, beds and
            // bodywork. Turntables get a highlight but no hidden-stretch dashes.
            if (selected != null && selected(p)) DrawHighlight(dc, p, samples[p]);
            if (p.Def.IsTurntable) continue;
            foreach (var rt in samples[p])
                foreach (var run in Runs(rt, s => s.Covered)) DrawCovered(dc, run, p.Style);
        }

        // Shadows and road beds are built across all pieces at once, so overlapping stretches
        // share one stroke and don't darken or seam where they meet.
        GroundShadow(dc, ordered.Select(p => (p, samples[p])));
        RoadBeds(dc, ordered.Select(p => (p, samples[p])));

        // the bodywork, in height order
        foreach (var p in ordered) DrawBody(dc, p, samples[p]);

        // and every portal, once, on top
        foreach (var p in ordered)
            if (!p.Def.IsTurntable)
                foreach (var rt in samples[p]) DrawPortals(dc, rt);
    }

    /// <summary>A points lamp beside every switch that is not a street piece.</summary>
    public static void DrawSwitchLamps(DrawingContext dc, Layout layout)
    {
        // Lamps are drawn separately from DrawLayout, so the caller chooses when they go on top.
        foreach (var p in layout.Pieces)
            if (p.Def.IsSwitch && p.Style != TrackStyle.Street) DrawSwitchLamp(dc, p);
    }

    /// <summary>
    /// Draws one piece on its own with the same passes as DrawLayout. A tint adds a halo and
    /// connector dots. If layout is null, Samples falls back to height thresholds.
    /// </summary>
    public static void DrawPiece(DrawingContext dc, PlacedTrack piece, Layout? layout = null, Color? tint = null)
    {
        if (piece.Def.IsTurntable)
        {
            if (tint is { } tinted)
                dc.DrawEllipse(null, Paint.Pen(Color.FromArgb(90, tinted.R, tinted.G, tinted.B), 14, PenLineCap.Round),
                    piece.WorldCenter, 77, 77);
            DrawPit(dc, piece);
            // The bridge's route index is SwitchState wrapped to the connector count, sampled at
            // TurntableRadius to get its position and angle.
            var (pos, angle, _) = piece.Sample(piece.SwitchState % piece.Def.Connectors.Count, TrackCatalog.TurntableRadius);
            // The translation is pushed before the rotation, so the bridge turns about its own
            // origin and is then moved into place. The two Pops below balance both pushes.
            dc.PushTransform(new TranslateTransform(pos.X, pos.Y));
            dc.PushTransform(new RotateTransform(angle));
            DrawBridge(dc);
            dc.Pop(); dc.Pop();
            if (tint is { } t2)
                for (int i = 0; i < piece.Def.Connectors.Count; i++)
                    dc.DrawEllipse(Paint.Brush(t2), Paint.Pen(0xFFFFFF, 1), piece.ConnectorAt(i).Pos, 2.5, 2.5);
            return;
        }
        // Samples are taken here rather than read from a shared cache, because this method handles
        // one piece.
        var routes = Enumerable.Range(0, piece.Def.Routes.Count).Select(r => Samples(piece, r, layout)).ToList();

        // a pale halo in the tint, along every route of the piece at once
        if (tint is { } warm)
            foreach (var span in routes)
                dc.DrawGeometry(null,
                    Paint.Pen(Color.FromArgb(90, warm.R, warm.G, warm.B), 30, PenLineCap.Round),
                    Line(span, 0));

        // hidden stretches, shadow and road bed first, then the bodywork, then the portals
        foreach (var span in routes)
            foreach (var run in Runs(span, s => s.Covered)) DrawCovered(dc, run, piece.Style);
        // A one-element sequence lets the merged shadow and bed routines serve a single piece.
        GroundShadow(dc, new[] { (piece, routes) });
        RoadBeds(dc, new[] { (piece, routes) });
        DrawBody(dc, piece, routes);
        foreach (var rt in routes) DrawPortals(dc, rt);

        // Unlike DrawLayout, this draws the piece's own points lamp.
        if (piece.Def.IsSwitch && piece.Style != TrackStyle.Street) DrawSwitchLamp(dc, piece);

        if (tint is { } s)
            for (int i = 0; i < piece.Def.Connectors.Count; i++)
            {
                var p = piece.ConnectorAt(i).Pos;
                dc.DrawEllipse(Paint.Brush(s), Paint.Pen(0xFFFFFF, 1.5), p, 4, 4);
            }
    }

    /// <summary>
    /// Draws a wide stroke along every route: 64 units for road styles and TextureTile (36) for
    /// others. A turntable gets a ring of radius 76 instead.
    /// </summary>
    private static void DrawHighlight(DrawingContext dc, PlacedTrack piece, List<List<Sample>> routes)
    {
        var glow = Paint.Pen(0xFFD54A, Layout.IsRoad(piece.Style) ? 64 : TextureTile, 120);
        if (piece.Def.IsTurntable)
        {
            dc.DrawEllipse(null, Paint.Pen(0xFFD54A, 16, 120), piece.WorldCenter, 76, 76);
            return;
        }
        foreach (var span in routes)
            dc.DrawGeometry(null, glow, Line(span, 0));
    }

    /// <summary>Faint dashes showing where the line is hidden under terrain.</summary>
    private static void DrawCovered(DrawingContext dc, List<Sample> run, TrackStyle style)
    {
        // The dashed band is as wide as the style's body: 10 for monorail, RoadWidth for roads, 18
        // otherwise. Street then stops. Monorail gets one centre dash line. Every other style,
        // including Tram, gets dashed lines at the rail offsets of ±5.
        dc.DrawGeometry(null,
            Paint.Dashed(Color.FromArgb(70, 20, 16, 12), style == TrackStyle.Monorail ? 10 : Layout.IsRoad(style) ? RoadWidth : 18, 1.2, 0.6),
            Line(run, 0));
        var c = Color.FromArgb(110, 235, 235, 235);
        if (style == TrackStyle.Street) return;
        if (style == TrackStyle.Monorail) { dc.DrawGeometry(null, Paint.Dashed(c, 1.2, 4, 3), Line(run, 0)); return; }
        dc.DrawGeometry(null, Paint.Dashed(c, 1.2, 4, 3), Line(run, -5));
        dc.DrawGeometry(null, Paint.Dashed(c, 1.2, 4, 3), Line(run, 5));
    }

    /// <summary>
    /// One soft shadow: ground-level bodywork is drawn as a single geometry and faded,
    /// so the curve meets itself rather than producing a seam.
    /// </summary>
    private static void GroundShadow(DrawingContext dc, IEnumerable<(PlacedTrack, List<List<Sample>>)> pieces)
    {
        // Adds the open, ground-level stretches of every rail piece to one group, each shifted by
        // Shade, and strokes the group once. Turntables, monorail and road pieces are skipped.
        var shadow = new GeometryGroup { FillRule = FillRule.Nonzero };
        foreach (var (piece, routes) in pieces)
        {
            if (piece.Def.IsTurntable || piece.Style == TrackStyle.Monorail || Layout.IsRoad(piece.Style)) continue;
            foreach (var rt in routes)
                // raised stretches cast their shadow in DrawSupports
                foreach (var run in Runs(rt, s => !s.Covered && !s.Raised))
                    shadow.Children.Add(Line(run, 0, Shade));
        }
        // With nothing to shade, nothing is drawn.
        if (shadow.Children.Count == 0) return;
        shadow.Freeze();
        dc.DrawGeometry(null, Paint.Pen(0x1E1A12, 27, 40), shadow);
    }

    /// <summary>
    /// Draws each route's open stretches. On raised parts, supports go under the track and bridge
    /// sides go over it.
    /// </summary>
    private static void DrawBody(DrawingContext dc, PlacedTrack piece, List<List<Sample>> routes)
    {
        if (piece.Def.IsTurntable) { DrawPit(dc, piece); return; }

        // the set route last, so it lies on top where routes cross
        var order = Enumerable.Range(0, routes.Count).OrderBy(r => piece.IsRouteSet(r) ? 1 : 0).ToList();
        foreach (var r in order)
        {
            var route = routes[r];
            var set = piece.IsRouteSet(r);
            foreach (var span in Runs(route, s => !s.Covered))
            {
                foreach (var bridged in Runs(span, s => s.Raised)) DrawSupports(dc, bridged, piece);
                // Routes that are not set are dimmed to 0.55 opacity. Only the track itself is
                // dimmed, not its supports or bridge sides, and the Pop must match the push.
                if (!set) dc.PushOpacity(0.55);
                DrawTrack(dc, span, piece.Style);
                if (!set) dc.Pop();
                foreach (var deck in Runs(span, s => s.Raised)) DrawBridgeSides(dc, deck, piece);
            }
        }
    }

    /// <summary>The hole a turntable drops into: a stone ring, an iron lining and a pit floor.</summary>
    private static void DrawPit(DrawingContext dc, PlacedTrack table)
    {
        // Concentric discs and rings are sized from TurntableRadius and drawn from outside in, so
        // each covers the one before.
        const double r = TrackCatalog.TurntableRadius;
        var c = table.WorldCenter;
        dc.DrawEllipse(Paint.Brush(0x8C8172), Paint.Pen(0x6F675C, 1.5), c, r + 6, r + 6);
        dc.DrawEllipse(Paint.Brush(0xB3A994), null, c, r + 2, r + 2);
        dc.DrawEllipse(Paint.Brush(0x4D463E), null, c, r - 0.5, r - 0.5);
        dc.DrawEllipse(null, Paint.Pen(0x3B352F, 5), c, r - 3, r - 3);
        dc.DrawEllipse(Paint.Brush(0x57504A), null, c, r * 0.55, r * 0.55);
        dc.DrawEllipse(null, Paint.Pen(0x6F6A64, 2.4), c, r - 7, r - 7);
        dc.DrawEllipse(null, Paint.Pen(0xD9DDE1, 1), c, r - 7, r - 7);
        dc.DrawEllipse(Paint.Brush(0x6F6A64), Paint.Pen(0x3A3530, 1.5), c, 7, 7);
        // At each connector, a sleeper 18 wide is drawn across, plus two short stubs at ±5 running
        // along the reverse of the connector's direction.
        for (int i = 0; i < table.Def.Connectors.Count; i++)
        {
            var (pos, ang, _) = table.ConnectorAt(i);
            var d = -Geo.Dir(ang);
            var n = Geo.Right(ang);
            dc.DrawLine(Paint.Pen(0x5B3A22, 3), pos + d * 2.5 - n * 9, pos + d * 2.5 + n * 9);
            foreach (int side in new[] { -1, 1 })
                dc.DrawLine(Paint.Pen(0x6F6A64, 2.2), pos + n * 5 * side, pos + n * 5 * side + d * 5);
        }
    }

    /// <summary>
    /// The turntable's bridge, centred on the origin and lying along the x axis.
    /// Push the world position and rotation first.
    /// </summary>
    public static void DrawBridge(DrawingContext dc)
    {
        // s is the half-length, so the deck spans x from -70 to 70. The first rectangle is a dark,
        // offset shadow drawn beneath the rest.
        const double s = 70;
        dc.DrawRectangle(Paint.Brush(0, 55), null, new Rect(-s + 4, -9, 2 * s - 8, 26));
        dc.DrawRectangle(Paint.Brush(0x3E4348), Paint.Pen(0x24282C, 1), new Rect(-s, -13, 2 * s, 26));
        dc.DrawRectangle(Paint.Brush(0x62676C), null, new Rect(-s, -9.5, 2 * s, 19));
        for (double x = -s + 5; x < s - 2; x += 9)
            dc.DrawRectangle(Paint.Brush(0x5B3A22), null, new Rect(x - 2, -10, 4, 20));
        // The rails sit at y = ±5, the same offset Rails and the pit stubs use, so they line up
        // with the track.
        foreach (double y in new[] { -5.0, 5.0 })
        {
            dc.DrawLine(Paint.Pen(0x6F6A64, 2.4), new Point(-s, y), new Point(s, y));
            dc.DrawLine(Paint.Pen(0xD9DDE1, 1.2), new Point(-s, y), new Point(s, y));
        }
        foreach (double x in new[] { -s + 1, s - 5 })
            dc.DrawRectangle(Paint.Brush(0x24282C), null, new Rect(x, -15, 4, 30));
        dc.DrawRectangle(Paint.Brush(0x8C3B2E), Paint.Pen(0x4A1F18, 1), new Rect(s - 24, -25, 14, 10));
        dc.DrawLine(Paint.Pen(0x5E2419, 1), new Point(s - 24, -20), new Point(s - 10, -20));
    }

    // ---------------- deck textures ----------------

    private static ImageBrush? _ballastTexture, _slabTexture;
    /// <summary>
    /// Built lazily on first use, then reused. AsTexture makes a new ImageBrush with default tiling
    /// settings, so whoever paints with it sets its own tile mode and viewport.
    /// </summary>
    public static ImageBrush BallastTexture => _ballastTexture ??= AsTexture(Ballast);
    public static ImageBrush SlabTexture => _slabTexture ??= AsTexture(Slab);

    private static ImageBrush AsTexture(Pen pen)
    {
        // The cast holds for Ballast and Slab, whose brushes Textured builds as ImageBrushes.
        var brush = new ImageBrush(((ImageBrush)pen.Brush).ImageSource);
        RenderOptions.SetBitmapScalingMode(brush, BitmapScalingMode.HighQuality);
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// Lazy caches filled on first read, each holding one frozen pen.
    /// </summary>
    private static Pen? _ballast, _slab;

    /// <summary>
    /// Stone ballast - gravel in several greys - seen directly from above, tiling a
    /// <see cref="TextureTile"/> square.
    /// </summary>
    private static Pen Ballast => _ballast ??= Textured(18, 0x9C9282, [0x7E7466, 0xB5AB9A, 0x8A7F70, 0xC4BBAA, 0x6E6558]);

    /// <summary>Concrete slab for high-speed track.</summary>
    private static Pen Slab => _slab ??= Textured(20, 0xC4C7CA, [0xB4B8BC, 0xD2D5D8, 0xBABEC2]);

    /// <summary>A bed pen whose brush is a freshly rendered, deterministic stone tile.</summary>
    private static Pen Textured(double width, uint ground, uint[] specks)
    {
        // The fixed seed makes the speckle pattern the same on every run.
        var rnd = new Random(11);
        var art = new DrawingGroup();
        using (var dc = art.Open())
        {
            dc.DrawRectangle(Paint.Brush(ground), null, new Rect(0, 0, TextureTile, TextureTile));
            // Draws 150 specks with radii from 0.5 to 1.4, each squashed to 0.8 of its width
            // vertically.
            for (int k = 0; k < 150; k++)
            {
                var p = new Point(rnd.NextDouble() * TextureTile, rnd.NextDouble() * TextureTile);
                var r = 0.5 + rnd.NextDouble() * 0.9;
                dc.DrawEllipse(Paint.Brush(specks[rnd.Next(specks.Length)]), null, p, r, r * 0.8);
            }
        }
        art.Freeze();
        var visual = new DrawingVisual();
        using (var dc = visual.RenderOpen())
        {
            // The 36-unit tile scaled by 4 fills the 144-pixel bitmap at 96 dpi exactly, so the
            // detail is four pixels per world unit.
            dc.PushTransform(new ScaleTransform(4, 4));   // a sharper tile, same world size
            dc.DrawDrawing(art);
        }
        var bitmap = new RenderTargetBitmap(144, 144, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(visual);
        bitmap.Freeze();
        // An absolute viewport of TextureTile maps the 144-pixel image back onto 36 world units
        // and repeats it.
        var brush = new ImageBrush(bitmap) { TileMode = TileMode.Tile, Viewport = new Rect(0, 0, TextureTile, TextureTile), ViewportUnits = BrushMappingMode.Absolute };
        brush.Freeze();
        var pen = new Pen(brush, width) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round, LineJoin = PenLineJoin.Round };
        pen.Freeze();
        return pen;
    }

    /// <summary>
    /// A small fixed drop, ShadowOf(2) = (0.64, 0.84), used for ground-level detail.
    /// </summary>
    private static readonly Vector Shade = ShadowOf(2);

    /// <summary>Highlights ride on the sunlit side.</summary>
    private static readonly Vector Lit = Geo.Dir(233) * 0.9;

    /// <summary>
    /// For each rail at ±5: first a shadow stroke offset by Shade, then the foot, then a thinner
    /// head moved a quarter of Lit toward the light. This order keeps the head on top.
    /// </summary>
    private static void Rails(DrawingContext dc, List<Sample> run, uint foot, double footWidth,
        uint head, double headWidth)
    {
        foreach (var side in new[] { -5.0, 5.0 })
        {
            dc.DrawGeometry(null, Paint.Pen(0x000000, footWidth, 70), Line(run, side, Shade));
            dc.DrawGeometry(null, Paint.Pen(foot, footWidth), Line(run, side));
            dc.DrawGeometry(null, Paint.Pen(head, headWidth), Line(run, side, Lit * 0.25));
        }
    }

    /// <summary>
    /// Classic: a base band 24 wide, then the ballast pen 18 wide, then sleepers every 10 starting
    /// at 3 with a half-width of 10. These are drawn as shadow, wood, then a lit edge, followed by
    /// the rails.
    /// </summary>
    private static void DrawTrack(DrawingContext dc, List<Sample> run, TrackStyle style)
    {
        switch (style)
        {
            case TrackStyle.Classic:
                dc.DrawGeometry(null, Paint.Pen(0x857A6A, 24), Line(run, 0));
                dc.DrawGeometry(null, Ballast, Line(run, 0));
                dc.DrawGeometry(null, Paint.Pen(Paint.Rgb(0x000000, 70), 4, PenLineCap.Flat),
                    Across(run, 10, 10, 3, Shade * 0.8));
                dc.DrawGeometry(null, Paint.Pen(Paint.Rgb(0x5B3A22), 4, PenLineCap.Flat),
                    Across(run, 10, 10, 3));
                dc.DrawGeometry(null, Paint.Pen(Paint.Rgb(0x7E5636), 1.2, PenLineCap.Flat),
                    Across(run, 10, 9.5, 3, litEdge: 1.2));
                Rails(dc, run, 0x5E5953, 2.4, 0xE2E6EA, 1);
                break;

            case TrackStyle.HighSpeed:
                dc.DrawGeometry(null, Paint.Pen(0x8E9296, 24), Line(run, 0));
                dc.DrawGeometry(null, Slab, Line(run, 0));
                // a light edge on the sunlit side, a darker one opposite
                double bx = Vector.Multiply(run[run.Count / 2].N, Lit) > 0 ? 9.6 : -9.6;
                dc.DrawGeometry(null, Paint.Pen(0xE2E5E8, 0.8), Line(run, bx));
                dc.DrawGeometry(null, Paint.Pen(0x7E8286, 0.8), Line(run, -bx));
                // the sleepers
                dc.DrawGeometry(null, Paint.Pen(Paint.Rgb(0x000000, 40), 2.4, PenLineCap.Flat),
                    Across(run, 7, 8, 2, Shade * 0.6));
                dc.DrawGeometry(null, Paint.Pen(Paint.Rgb(0x9A9EA2), 2.4, PenLineCap.Flat),
                    Across(run, 7, 8, 2));
                Rails(dc, run, 0x3E444A, 2.0, 0xEEF2F5, 0.8);
                // the overhead wire and its shadow
                dc.DrawGeometry(null, Paint.Pen(0x000000, 0.8, 50), Line(run, 0, Shade * 7));
                dc.DrawGeometry(null, Paint.Pen(0x2B2F33, 0.8, 170), Line(run, 0));
                // masts at a fixed spacing
                foreach (var s in Every(run, 90, 20))
                {
                    var pole = s.P + s.N * 15;
                    dc.DrawLine(Paint.Pen(0x000000, 1.6, 60), pole + Shade * 7, s.P + Shade * 7);
                    dc.DrawLine(Paint.Pen(0x4A4F55, 1.6), pole, s.P);
                    dc.DrawRectangle(Paint.Brush(0x4A4F55), Paint.Pen(0x2A2E32, 0.5),
                        new Rect(pole - new Vector(2.2, 2.2), new Size(4.4, 4.4)));
                }
                break;

            case TrackStyle.Street:
            case TrackStyle.Tram:
                Road(dc, run, style == TrackStyle.Tram);
                break;

            // Any style not named above, Monorail included, gets a single beam with two lit
            // strokes and crossings every 30.
            default:
                dc.DrawGeometry(null, Paint.Pen(0x7E796F, 14), Line(run, 0));
                dc.DrawGeometry(null, Paint.Pen(0xC9C4BA, 11.5), Line(run, 0));
                dc.DrawGeometry(null, Paint.Pen(0xE4DFD5, 6), Line(run, 0, Lit * 0.8));
                dc.DrawGeometry(null, Paint.Pen(0xF2EEE6, 1.6), Line(run, 0, Lit));
                dc.DrawGeometry(null, Paint.Pen(Paint.Rgb(0x8E897F), 1.4, PenLineCap.Flat),
                    Across(run, 30, 5.6, 15));
                break;
        }
    }

    // ---------------- rubber-tyre ways ----------------

    /// <summary>The width of a road's carriageway.</summary>
    public const double RoadWidth = 38;

    /// <summary>The street itself plus its pavement.</summary>
    public const double PavedWidth = 54;

    /// <summary>
    /// The pavement, kerb and carriageway under every open stretch of road, drawn as one
    /// geometry so junctions merge without seams.
    /// </summary>
    private static void RoadBeds(DrawingContext dc, IEnumerable<(PlacedTrack, List<List<Sample>>)> pieces)
    {
        // Strokes one geometry three times, at widths 54, 42 and 38. This leaves a 2-unit band on
        // each side between carriageway and pavement, and a further 6 units of pavement beyond it.
        var bed = new GeometryGroup { FillRule = FillRule.Nonzero };
        foreach (var (piece, routes) in pieces)
        {
            if (!Layout.IsRoad(piece.Style)) continue;
            foreach (var rt in routes)
                foreach (var run in Runs(rt, s => !s.Covered))
                    bed.Children.Add(Line(run, 0));
        }
        if (bed.Children.Count == 0) return;
        bed.Freeze();
        dc.DrawGeometry(null, Paint.Pen(0xB5B0A6, PavedWidth), bed);
        dc.DrawGeometry(null, Paint.Pen(0xD6D2C9, 42), bed);
        dc.DrawGeometry(null, Paint.Pen(0x4E5156, RoadWidth), bed);
    }

    /// <summary>
    /// The markings on a road route: a dashed centre line on a street; rails, an overhead
    /// wire and its poles on a tramway.
    /// </summary>
    private static void Road(DrawingContext dc, List<Sample> run, bool tram)
    {
        // A street gets only a dashed centre line. A tramway gets rails at ±5, a wire with its
        // shadow at Shade * 6, and poles every 80 starting at 30, placed 23 units to the right.
        if (!tram)
        {
            dc.DrawGeometry(null, Paint.Dashed(Color.FromArgb(220, 0xF0, 0xEC, 0xDE), 1.4, 4, 3.5), Line(run, 0));
            return;
        }
        foreach (var side in new[] { -5.0, 5.0 })
        {
            dc.DrawGeometry(null, Paint.Pen(0x2A2C30, 2.2), Line(run, side));
            dc.DrawGeometry(null, Paint.Pen(0xB4BAC0, 0.8), Line(run, side, Lit * 0.2));
        }
        dc.DrawGeometry(null, Paint.Pen(0x000000, 0.7, 50), Line(run, 0, Shade * 6));
        dc.DrawGeometry(null, Paint.Pen(0x2B2F33, 0.7, 190), Line(run, 0));
        foreach (var s in Every(run, 80, 30))
        {
            var pole = s.P + s.N * 23;
            dc.DrawLine(Paint.Pen(0x000000, 0.6, 50), pole + Shade * 6, s.P + Shade * 6);
            dc.DrawLine(Paint.Pen(0x3A3E44, 0.6), pole, s.P);
            dc.DrawEllipse(Paint.Brush(0x3A3E44), Paint.Pen(0x1E2024, 0.4), pole, 1.8, 1.8);
        }
    }

    /// <summary>A bridge's pier, in this structure's material - so a deck always reads as itself.</summary>
    private static Color PierColor(PlacedTrack piece) => piece.Style == TrackStyle.Monorail
        ? Paint.Rgb(0xB8B2A6)
        : piece.Bridge switch
        {
            BridgeStyle.StoneArch => Paint.Rgb(0x9B8F80),
            BridgeStyle.Trestle => Paint.Rgb(0x6E4B2A),
            _ => Paint.Rgb(0x5E6873),
        };

    /// <summary>The shadow and piers under a raised run.</summary>
    private static void DrawSupports(DrawingContext dc, List<Sample> run, PlacedTrack piece)
    {
        // The shadow width matches the deck: 12 for monorail, PavedWidth for roads, 26 otherwise.
        double width = piece.Style == TrackStyle.Monorail ? 12 : Layout.IsRoad(piece.Style) ? PavedWidth : 26;
        // a soft shadow under the whole deck
        var shadow = new StreamGeometry();
        using (var c = shadow.Open())
        {
            // Each sample is shifted by the shadow of its own height, so the shadow follows a ramp
            // as it rises and falls.
            c.BeginFigure(run[0].P + ShadowOf(run[0].H), false, false);
            for (int i = 1; i < run.Count; i++) c.LineTo(run[i].P + ShadowOf(run[i].H), true, true);
        }
        shadow.Freeze();
        dc.DrawGeometry(null, Paint.Pen(0x000000, width, 60), shadow);

        // pier pads
        var pillar = Paint.Pen(PierColor(piece), piece.Bridge == BridgeStyle.StoneArch ? 10 : 6, PenLineCap.Round);
        // The first pier comes at half the spacing, so piers sit evenly away from the ends of the
        // run.
        double spacing = piece.Style == TrackStyle.Monorail ? 80 : piece.Bridge == BridgeStyle.Trestle ? 30 : 64;
        foreach (var s in Every(run, spacing, spacing / 2))
        {
            // Each pier is drawn as a line from the deck point to its shadow point. Samples below
            // height 6 get none.
            if (s.H < 6) continue;   // too low for a pier
            if (piece.Bridge == BridgeStyle.Trestle && piece.Style != TrackStyle.Monorail)
            {
                dc.DrawLine(pillar, s.P - s.N * 10, s.P - s.N * 10 + ShadowOf(s.H));
                dc.DrawLine(pillar, s.P + s.N * 10, s.P + s.N * 10 + ShadowOf(s.H));
            }
            else dc.DrawLine(pillar, s.P, s.P + ShadowOf(s.H));
        }
    }

    /// <summary>The structural detail beside a raised bridge's deck.</summary>
    private static void DrawBridgeSides(DrawingContext dc, List<Sample> run, PlacedTrack piece)
    {
        if (piece.Style == TrackStyle.Monorail) return;
        // Road decks are wider, so the side offsets are scaled by 2.3. Example: a girder at 13 ×
        // 2.3 = 29.9 sits just outside the 27-unit half-width of the pavement.
        double w = Layout.IsRoad(piece.Style) ? 2.3 : 1.0;   // the parapets stand at the piece's edge, not its centreline
        switch (piece.Bridge)
        {
            case BridgeStyle.Girder:
                dc.DrawGeometry(null, Paint.Pen(0x3D4A57, 3.5), Line(run, -13 * w));
                dc.DrawGeometry(null, Paint.Pen(0x3D4A57, 3.5), Line(run, 13 * w));
                break;
            case BridgeStyle.Truss:
                var braces = Paint.Pen(0x34404C, 1.6);
                foreach (int side in new[] { -1, 1 })
                {
                    dc.DrawGeometry(null, Paint.Pen(0x34404C, 2.6), Line(run, side * 14 * w));
                    // The truss zigzag alternates between 11w and 17w from the centre at samples
                    // about 9 apart. Its first point sits at the inner line.
                    var steps = Every(run, 9, 0).ToList();
                    if (steps.Count > 1)
                    {
                        var zig = new StreamGeometry();
                        using (var c = zig.Open())
                        {
                            bool top = false;
                            c.BeginFigure(steps[0].P + steps[0].N * (side * 11 * w), false, false);
                            foreach (var s in steps.Skip(1))
                            {
                                top = !top;
                                c.LineTo(s.P + s.N * (side * (top ? 17 : 11) * w), true, true);
                            }
                        }
                        zig.Freeze();
                        dc.DrawGeometry(null, braces, zig);
                    }
                }
                // Cross braces go every 18 starting at 9, spanning ±15.
                dc.DrawGeometry(null, Paint.Pen(Paint.Rgb(0x34404C, 150), 1, PenLineCap.Flat),
                    Across(run, 18, 15, 9));
                break;
            case BridgeStyle.StoneArch:
                dc.DrawGeometry(null, Paint.Pen(0x8B7F70, 5), Line(run, -14 * w));
                dc.DrawGeometry(null, Paint.Pen(0x8B7F70, 5), Line(run, 14 * w));
                dc.DrawGeometry(null, Paint.Dashed(Paint.Rgb(0xB9AE9E), 3, 2.2, 1.4), Line(run, -14 * w));
                dc.DrawGeometry(null, Paint.Dashed(Paint.Rgb(0xB9AE9E), 3, 2.2, 1.4), Line(run, 14 * w));
                break;
            default:
                dc.DrawGeometry(null, Paint.Pen(0x7A5532, 2.4), Line(run, -13 * w));
                dc.DrawGeometry(null, Paint.Pen(0x7A5532, 2.4), Line(run, 13 * w));
                break;
        }
    }

    /// <summary>A portal wherever a route goes under cover or comes out of it.</summary>
    private static void DrawPortals(DrawingContext dc, List<Sample> route)
    {
        // A portal goes wherever two adjacent samples differ in Covered, so a route that dips
        // under cover and comes out gets two portals.
        for (int k = 1; k < route.Count; k++)
        {
            if (route[k].Covered == route[k - 1].Covered) continue;
            // the portal stands on the open sample, facing away from the covered one
            var portal = route[k].Covered ? route[k - 1] : route[k];
            var inside = route[k].Covered ? route[k] : route[k - 1];
            // pointer runs from the covered sample to the open one. The dark mouth is set 4 units
            // back toward cover, and the lighter edge 1.5 units outward.
            var pointer = portal.P - inside.P;
            // Skips coincident samples, since a near-zero vector can't be turned into a direction.
            if (pointer.Length < 0.01) continue;
            pointer.Normalize();
            var n = portal.N;
            dc.DrawLine(Paint.Pen(0x1E1B18, 9, 230), portal.P - n * 13 - pointer * 4, portal.P + n * 13 - pointer * 4);
            dc.DrawLine(Paint.Pen(0x8C8378, 6), portal.P - n * 19, portal.P + n * 19);
            dc.DrawLine(Paint.Pen(0xB3AA9C, 2), portal.P - n * 19 + pointer * 1.5, portal.P + n * 19 + pointer * 1.5);
        }
    }

    /// <summary>A tiny points lamp beside any switch - green for straight through, amber thrown.</summary>
    private static void DrawSwitchLamp(DrawingContext dc, PlacedTrack piece)
    {
        // The lamp sits 14 units back from the switch connector's direction and 18 to the right,
        // with a post reaching in to 11. SwitchState 0 shows green; any other state shows amber.
        var (pos, ang, _) = piece.ConnectorAt(piece.Def.SwitchConnector);
        var c = pos - Geo.Dir(ang) * 14 + Geo.Right(ang) * 18;
        var lit = piece.SwitchState == 0 ? Paint.Rgb(0x3BE36B) : Paint.Rgb(0xFFB020);
        dc.DrawLine(Paint.Pen(0x2A2A2A, 2), c, pos - Geo.Dir(ang) * 14 + Geo.Right(ang) * 11);
        dc.DrawEllipse(Paint.Brush(0x1A1A1A), null, c, 5.5, 5.5);
        dc.DrawEllipse(Paint.Brush(lit), null, c, 3.6, 3.6);
    }

}
