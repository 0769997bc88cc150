/*
 * Paints procedural ground for a backdrop, as meadow, snow or sand, chosen by the land kind that
 * Paint.LandFor returns. Draw covers the bounding rectangle of the given areas with one frozen
 * drawing and keeps only the last build, rebuilding when the backdrop or the rounded areas change.
 * Texture renders a seamless 160-unit tile into a 320-pixel bitmap brush and caches it per
 * backdrop. Both run the same Snow, Sand or Meadow painter with a Random seeded 7, so equal input
 * repeats the same picture. Painters scatter broad soft shapes straight from that generator and
 * hand small repeated detail to Fine, which draws it into two tiles with their own seeds.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace LocoSim.Rendering;

public static class GroundRenderer
{
    /// <summary>
    /// Side of a texture tile in drawing units; Texture draws it at double scale, which is why its
    /// bitmap is 320 pixels square.
    /// </summary>
    public const double TextureTile = 160;

    /// <summary>
    /// Returning early on an empty list also keeps Make's Rect.Union aggregate from running on no
    /// areas.
    /// </summary>
    public static void Draw(DrawingContext dc, string backdrop, IReadOnlyList<Rect> areas)
    {
        if (backdrop == "Desktop" || areas.Count == 0) return;

        // Coordinates are rounded to whole units, so an area moving from X 10.2 to 10.4 (both
        // "10") keeps the cached drawing; the same areas listed in a different order give a
        // different key and rebuild.
        var key = string.Join(";", areas.Select(a => $"{a.X:0},{a.Y:0},{a.Width:0},{a.Height:0}"));
        if (_made is not { } made || made.backdrop != backdrop || made.key != key)
            _made = made = (backdrop, key, Make(Paint.LandFor(backdrop), areas));

        dc.DrawDrawing(made.drawing);
    }

    /// <summary>
    /// Holds only the most recent build, so alternating between two backdrops rebuilds on every
    /// switch.
    /// </summary>
    private static (string backdrop, string key, Drawing drawing)? _made;

    public static ImageBrush Texture(string backdrop)
    {
        if (Textures.TryGetValue(backdrop, out var cached)) return cached;

        var land = Paint.LandFor(backdrop);
        var tile = new Rect(0, 0, TextureTile, TextureTile);
        var visual = new DrawingVisual();
        using (var dc = visual.RenderOpen())
        {
            // Scale 2 makes the 160-unit tile fill the 320-pixel bitmap; the ground colour is laid
            // first, then the clip keeps all detail inside the tile.
            dc.PushTransform(new ScaleTransform(2, 2));
            dc.DrawRectangle(Paint.Brush(land.Ground), null, tile);
            dc.PushClip(new RectangleGeometry(tile));

            // the tile and its eight neighbours, so whatever runs over an edge
            // comes back in on the opposite side and the texture repeats seamlessly
            for (int x = -1; x <= 1; x++)
            {
                for (int y = -1; y <= 1; y++)
                {
                    dc.PushTransform(new TranslateTransform(x * TextureTile, y * TextureTile));
                    // A fresh generator with the same seed for every copy makes all nine draw
                    // identical scatter, which is what lets the overhanging parts match across the
                    // edges.
                    var rnd = new Random(7);
                    switch (land.Kind)
                    {
                        case "Winter":
                            Snow(dc, land, tile, rnd);
                            break;
                        case "Desert":
                            Sand(dc, land, tile, rnd);
                            break;
                        default:
                            Meadow(dc, land, tile, rnd);
                            break;
                    }
                    dc.Pop();
                }
            }

            // Removes the clip, then the scale, in reverse order of the pushes above.
            dc.Pop();
            dc.Pop();
        }

        var bitmap = new RenderTargetBitmap(320, 320, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(visual);
        // Freezing makes the cached bitmap and brush unchangeable and usable from other threads.
        bitmap.Freeze();

        var brush = new ImageBrush(bitmap);
        RenderOptions.SetBitmapScalingMode(brush, BitmapScalingMode.HighQuality);
        brush.Freeze();
        return Textures[backdrop] = brush;
    }

    private static Drawing Make(Paint.Land land, IReadOnlyList<Rect> areas)
    {
        var group = new DrawingGroup();
        using (var dc = group.Open())
        {
            // Painters work over the bounding rectangle of all areas, so gaps between separate
            // areas are painted as well.
            var all = areas.Aggregate(Rect.Union);
            var rnd = new Random(7);
            switch (land.Kind)
            {
                case "Winter":
                    Snow(dc, land, all, rnd);
                    break;
                case "Desert":
                    Sand(dc, land, all, rnd);
                    break;
                default:
                    Meadow(dc, land, all, rnd);
                    break;
            }
        }

        group.Freeze();
        return group;
    }

    /// <summary>
    /// Painters consume rnd in a fixed order, so moving or adding a step shifts the position of
    /// everything drawn after it.
    /// </summary>
    private static void Meadow(DrawingContext dc, Paint.Land land, Rect all, Random rnd)
    {
        // broad patches of lighter and darker grass, then a few small bare spots
        Patches(dc, all, rnd, 70000, 90, 230, new[]
        {
            Paint.Rgb(0xA8C766, 70), Paint.Rgb(0x5E8C3E, 70), Paint.Rgb(0x8FB65A, 60), Paint.Rgb(0xB5BE6A, 50)
        });
        // Worked count for a 1000 by 700 area: 700000 / 400000 = 1.75 truncates to 1 bare spot,
        // and the call above gives 10 grass patches; Patches never draws fewer than one.
        Patches(dc, all, rnd, 400000, 30, 60, new[] { Paint.Rgb(0xA89A6A, 70) });

        var grass = new[]
        {
            Paint.Pen(Paint.Rgb(0x4F7E34, 160), 1.1),
            Paint.Pen(Paint.Rgb(0x5C8C3C, 150), 1.0),
            Paint.Pen(Paint.Rgb(0xA6C873, 140), 0.9)
        };
        // On the 230 tile 52900 / 1800 gives 29 tufts, on the 370 tile 76, each of 2 to 6 blades.
        Fine(dc, all, (t, r, rr) => Tufts(t, r, rr, 1800, grass, 5, 4.5));

        // clumps of flowers, each with a small shadow
        var flowers = new[]
        {
            Paint.Rgb(0xFFFFFF), Paint.Rgb(0xF6E05A), Paint.Rgb(0xE9A6D9), Paint.Rgb(0xB9A6F0), Paint.Rgb(0xF29A4A)
        };
        // No minimum here: 700000 square units give 43 clumps, an area under 16000 gives none.
        int clumps = (int)(all.Width * all.Height / 16000);
        for (int i = 0; i < clumps; i++)
        {
            var at = At(all, rnd);
            var colour = flowers[rnd.Next(flowers.Length)];
            int count = 4 + rnd.Next(8);
            for (int j = 0; j < count; j++)
            {
                // Spread peaks at zero, so flowers crowd toward the clump centre, at most 14 units
                // sideways and 10 vertically, 4 to 11 per clump.
                var p = at + new Vector(Spread(rnd) * 14, Spread(rnd) * 10);
                // The darker dot goes first and down-right, so the flower covers most of it.
                dc.DrawEllipse(Paint.Brush(0x3F6A2A, 90), null, p + new Vector(0.5, 0.6), 1.4, 1.4);
                dc.DrawEllipse(Paint.Brush(colour), null, p, 1.2, 1.2);
            }
        }
    }

    private static void Snow(DrawingContext dc, Paint.Land land, Rect all, Random rnd)
    {
        Drifts(dc, all, rnd, 60000, Paint.Rgb(0xB7C9D8, 80), 120, 280);
        Drifts(dc, all, rnd, 90000, Paint.Rgb(0xFFFFFF, 140), 80, 200);

        // small wind-blown ridges, shaded below and lit on top
        var shade = Paint.Pen(Paint.Rgb(0xA9BCCB, 110), 1.2);
        var light = Paint.Pen(Paint.Rgb(0xFFFFFF, 200), 1.2);
        // One ridge per 5000 square units; 700000 gives 140.
        int ridges = (int)(all.Width * all.Height / 5000);
        for (int i = 0; i < ridges; i++)
        {
            var from = At(all, rnd);
            double length = 14 + rnd.NextDouble() * 30;
            double rise = 2 + rnd.NextDouble() * 4;
            // With length 20 the end drops 3.6 units while the control point rises above the
            // midpoint, since negative y is up, so each ridge humps upward.
            var to = from + new Vector(length, length * 0.18);
            var via = from + new Vector(length / 2, -rise);
            Curve(dc, shade, from, via, to);
            var up = new Vector(0, -1.3);
            // The lit copy is the same curve raised 1.3 units and drawn after the shade so it lies
            // on top.
            Curve(dc, light, from + up, via + up, to + up);
        }

        var stalks = new[]
        {
            Paint.Pen(Paint.Rgb(0x8E8A62, 170), 1.0),
            Paint.Pen(Paint.Rgb(0x6E7454, 150), 1.0)
        };
        Fine(dc, all, (t, r, rr) => Tufts(t, r, rr, 18000, stalks, 4, 4));

        // glints on the snow
        Fine(dc, all, (t, r, rr) =>
        {
            // Counted per tile: 22 glints on the 230 tile, 57 on the 370 tile.
            int glints = (int)(r.Width * r.Height / 2400);
            for (int k = 0; k < glints; k++)
                t.DrawEllipse(Paint.Brush(0xFFFFFF, 230), null, At(r, rr), 0.8, 0.8);
        });
    }

    private static void Sand(DrawingContext dc, Paint.Land land, Rect all, Random rnd)
    {
        Patches(dc, all, rnd, 60000, 100, 260, new[]
        {
            Paint.Rgb(0xE8C88E, 90), Paint.Rgb(0xC09058, 70), Paint.Rgb(0xD4A66A, 70)
        });

        // rippled dunes: stacked wavy lines, widest in the middle
        var ripple = Paint.Pen(Paint.Rgb(0xB88A52, 120), 1.1);
        var crest = Paint.Pen(Paint.Rgb(0xF2DAA8, 150), 1.0);
        // One dune per 45000 square units; 700000 gives 15, each of 4 to 9 lines stacked downward
        // 6.5 units apart.
        int dunes = (int)(all.Width * all.Height / 45000);
        for (int i = 0; i < dunes; i++)
        {
            var at = At(all, rnd);
            double width = 60 + rnd.NextDouble() * 110;
            double lines = 4 + rnd.Next(6);
            double phase = rnd.NextDouble() * 6;
            for (int k = 0; k < lines; k++)
            {
                double y = at.Y + k * 6.5;
                // Half a sine across the lines: with 4 lines the factors are 0.38, 0.92, 0.92,
                // 0.38, so middle lines are widest and the ends taper.
                double bulge = Math.Sin((k + 0.5) / lines * Math.PI);
                double left = at.X - width / 2 * bulge;
                double right = at.X + width / 2 * bulge;

                var wave = new StreamGeometry();
                using (var ctx = wave.Open())
                {
                    ctx.BeginFigure(new Point(left, y), false, false);
                    // Segments every 8 units while x stays within right; the narrowest possible
                    // line is about 10 units, so each has at least one segment.
                    for (double x = left + 8; x <= right; x += 8)
                    {
                        // The control point sits 4 units back and 1.6 above the wave height at x,
                        // giving each segment a small crest.
                        ctx.QuadraticBezierTo(
                            new Point(x - 4, y + Math.Sin(x * 0.05 + phase) * 2.6 - 1.6),
                            new Point(x, y + Math.Sin(x * 0.05 + phase) * 2.6),
                            true, true);
                    }
                }
                wave.Freeze();

                dc.DrawGeometry(null, ripple, wave);
                // The crest pen draws the same wave 1.4 units higher, lighting the top of each
                // ripple.
                dc.PushTransform(new TranslateTransform(0, -1.4));
                dc.DrawGeometry(null, crest, wave);
                dc.Pop();
            }
        }

        // beds of pebbles, each with a small shadow
        int beds = (int)(all.Width * all.Height / 30000);
        for (int i = 0; i < beds; i++)
        {
            var at = At(all, rnd);
            int count = 6 + rnd.Next(14);
            for (int j = 0; j < count; j++)
            {
                var p = at + new Vector(Spread(rnd) * 22, Spread(rnd) * 16);
                // Radius 0.8 to 2.6, flattened to 80% height; about one pebble in three gets the
                // lighter colour.
                double size = 0.8 + rnd.NextDouble() * 1.8;
                dc.DrawEllipse(Paint.Brush(0x7A5A38, 70), null, p + new Vector(0.6, 0.7), size, size * 0.8);
                dc.DrawEllipse(Paint.Brush(rnd.Next(3) == 0 ? 0xA89070u : 0x9A7A56u), null, p, size, size * 0.8);
            }
        }

        var scrub = new[]
        {
            Paint.Pen(Paint.Rgb(0x8A7A4A, 170), 1.0),
            Paint.Pen(Paint.Rgb(0x7C8250, 150), 1.0)
        };
        // 2 to 7 short blades per tuft, one tuft per 14000 square units of tile.
        Fine(dc, all, (t, r, rr) => Tufts(t, r, rr, 14000, scrub, 6, 3.5));
    }

    /// <summary>
    /// per is the square units per shape; small and big bound the horizontal radius, and the
    /// vertical radius is 55% to 95% of it.
    /// </summary>
    private static void Patches(DrawingContext dc, Rect all, Random rnd, double per, double small, double big, Color[] colours)
    {
        var brushes = colours.Select(Soft).ToArray();
        int count = (int)Math.Max(1, all.Width * all.Height / per);
        for (int i = 0; i < count; i++)
        {
            double size = small + rnd.NextDouble() * (big - small);
            dc.DrawEllipse(brushes[rnd.Next(brushes.Length)], null, At(all, rnd), size, size * (0.55 + rnd.NextDouble() * 0.4));
        }
    }

    /// <summary>
    /// Like Patches but one colour, flatter ellipses (22% to 42% as tall as wide), each turned 10
    /// to 20 degrees about its own centre.
    /// </summary>
    private static void Drifts(DrawingContext dc, Rect all, Random rnd, double per, Color colour, double small, double big)
    {
        var brush = Soft(colour);
        int count = (int)Math.Max(1, all.Width * all.Height / per);
        for (int i = 0; i < count; i++)
        {
            double size = small + rnd.NextDouble() * (big - small);
            var at = At(all, rnd);
            dc.PushTransform(new RotateTransform(10 + rnd.NextDouble() * 10, at.X, at.Y));
            dc.DrawEllipse(brush, null, at, size, size * (0.22 + rnd.NextDouble() * 0.2));
            dc.Pop();
        }
    }

    // fine detail is drawn once into two tiles of sizes that don't line up,
    // which are then repeated over the whole area
    private static void Fine(DrawingContext dc, Rect all, Action<DrawingContext, Rect, Random> fill)
    {
        // Tiles of 230 and 370 coincide only every 8510 units, their least common multiple; their
        // own seeds make the two tiles differ and keep them independent of the caller's rnd.
        foreach (var (size, seed) in new[] { (230.0, 1), (370.0, 2) })
        {
            var tile = new Rect(0, 0, size, size);
            var group = new DrawingGroup();
            using (var t = group.Open())
            {
                // The transparent rectangle makes the drawing's bounds span the whole tile even
                // where detail does not reach its edges.
                t.DrawRectangle(Brushes.Transparent, null, tile);
                // Cuts off detail that would spill past the tile edge into the next repeat.
                t.PushClip(new RectangleGeometry(tile));
                fill(t, tile, new Random(seed));
                t.Pop();
            }
            group.Freeze();

            var brush = new DrawingBrush(group)
            {
                TileMode = TileMode.Tile,
                Viewbox = tile,
                ViewboxUnits = BrushMappingMode.Absolute,
                Viewport = new Rect(seed * 61, seed * 37, size, size),
                ViewportUnits = BrushMappingMode.Absolute,
                Stretch = Stretch.None
            };
            brush.Freeze();

            dc.DrawRectangle(brush, null, all);
        }
    }

    private static void Tufts(DrawingContext dc, Rect all, Random rnd, double per, Pen[] pens, int blades, double height)
    {
        // No minimum, so a rectangle smaller than per gets no tufts.
        int count = (int)(all.Width * all.Height / per);
        for (int i = 0; i < count; i++)
        {
            var at = At(all, rnd);
            var pen = pens[rnd.Next(pens.Length)];
            int n = 2 + rnd.Next(blades);
            for (int j = 0; j < n; j++)
            {
                // Blades sit 1.3 apart around the base: with n = 4, x is -2.6, -1.3, 0, 1.3; lean
                // grows with x so the tuft fans out, plus a random tilt.
                double x = (j - n / 2.0) * 1.3;
                double lean = x * 0.5 + Spread(rnd);
                // 60% to 120% of height, drawn upward since y decreases.
                double tall = height * (0.6 + rnd.NextDouble() * 0.6);
                dc.DrawLine(pen, at + new Vector(x, 0), at + new Vector(x + lean, -tall));
            }
        }
    }

    private static Brush Soft(Color c)
    {
        // Fades to the same colour fully transparent; the first stop at 0.15 keeps a solid core
        // before the fade.
        var b = new RadialGradientBrush(c, Color.FromArgb(0, c.R, c.G, c.B));
        b.GradientStops[0].Offset = 0.15;
        b.Freeze();
        return b;
    }

    private static void Curve(DrawingContext dc, Pen pen, Point a, Point via, Point b)
    {
        var g = new StreamGeometry();
        using (var ctx = g.Open())
        {
            ctx.BeginFigure(a, false, false);
            ctx.QuadraticBezierTo(via, b, true, true);
        }
        g.Freeze();
        dc.DrawGeometry(null, pen, g);
    }

    private static Point At(Rect r, Random rnd) =>
        new(r.X + rnd.NextDouble() * r.Width, r.Y + rnd.NextDouble() * r.Height);

    /// <summary>
    /// Sum of two uniform values minus one: lies in [-1, 1) and falls most often near 0.
    /// </summary>
    private static double Spread(Random rnd) => rnd.NextDouble() + rnd.NextDouble() - 1;

    /// <summary>
    /// One brush per backdrop string; nothing shown removes entries.
    /// </summary>
    private static readonly Dictionary<string, ImageBrush> Textures = new();
}
