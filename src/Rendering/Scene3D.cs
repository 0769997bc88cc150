/*
 * Builds the WPF 3D scene for a Layout. BuildWorld lays textured ground and a far plane, two rings
 * of distant hills, lakes and mounds, every track route as cross-sections sampled along its curve,
 * subway platforms, scenery models with the shade each one casts, taxiways and haze rings, and
 * packs them into a World record. The World holds the same brush objects the models are painted
 * with, so ShowHorizon can recolour them in place for time of day, cloud and snow; it therefore
 * needs a World from BuildWorld first. Each item's shadow comes from pushing that item's points
 * along SunDirection down to its ground and wrapping them in a convex hull. SkyFor paints a
 * matching background from the same horizon colour, and TurntableBridge builds a turntable deck as
 * a separate model.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using LocoSim.Models;

namespace LocoSim.Rendering
{
    /// <summary>Turns the 2D layout into one lit 3D model.</summary>
    public static class Scene3D
    {
        /// <summary>How often the bed, rails and sleepers take another point out of the curve.</summary>
    private const double Step = 10;

        /// <summary>Height, above top of rail, where the overhead wire hangs on a streetcar line.</summary>
        public const double TramWire = 28;

    /// <summary>
    /// Shadows are laid this far above the item's ground height so they do not share a plane with
    /// ground drawn at that height; on flat ground, at 0.18, they still sit under the clear cover
    /// plane at CoverLift (0.25).
    /// </summary>
    private const double ShadowLift = 0.18;

        /// <summary>How far a shadow's soft edge reaches outward from its outline.</summary>
        private const double Penumbra = 3.5;

        private const double UnderLift = 1;

        /// <summary>Height of the clear cover plane above the flat ground.</summary>
        private const double CoverLift = 0.25;

        /// <summary>Lifts a scene-local point up to its own height.</summary>
        public static Point3D P(Point p, double height) => new Point3D(p.X, height, p.Y);

    /// <summary>Lays a 2D direction flat in the model's ground plane.</summary>
    public static Vector3D V(Vector v) => new Vector3D(v.X, 0, v.Y);

        /// <summary>Where the rail crown sits above terrain for each cross-section. Monorails
        /// ride high; trams lie close to the street; everything else uses ballast height.</summary>
        public static double RailTop(TrackStyle style) => style switch
        {
            TrackStyle.Monorail => 12,
            TrackStyle.Tram or TrackStyle.Street => 0.5,
            _ => 2.8,
        };

        /// <summary>
        /// Uses the layout's bounds to size the hills and ground, or a 1000 by 1000 square at the
        /// origin when the layout is empty. Scenery is built one item at a time so that the points
        /// each item adds can be turned into its own shadow. The cover's transparent brush is also
        /// handed back as CoverTint, the same instance, so recolouring that brush changes the
        /// cover. ShowHorizon likewise works through the hill tints, haze rings and shadow brush
        /// returned here.
        /// </summary>
        public static World BuildWorld(Layout layout, string backdrop)
        {
            var land = Paint.LandFor(backdrop);
            // Only the "Winter" land kind turns on snow: white roofs, snow on trees and bushes,
            // and the pale terminal forecourt.
            var snowy = land.Kind == "Winter";

            var mesh = new MeshSet();
            var signal = new MeshSet();
            var surfaces = new MeshBuilder();
            var bounds = layout.Bounds();
            if (bounds.IsEmpty) bounds = new Rect(0, 0, 1000, 1000);

            // The hill model, one tint brush per ring and the base hill colour all go into the
            // World, so ShowHorizon can later fade the hills toward the sky.
            var (horizon, tints, hillColour) = DistantHills(bounds, land);
            Ground(mesh, surfaces, bounds, land, backdrop);

            foreach (var patch in layout.Terrain)
            {
                // Lakes get flat water. Every other patch kind is built as a banked mound, which
                // also adds its own cover surface.
                if (patch.Kind == TerrainKind.Lake) Lake(mesh, patch, land);
                else
                {
                    Mound(mesh, surfaces, patch, land);
                }
            }

            // Each placed piece is drawn route by route; a turntable piece draws only its pit.
            foreach (var piece in layout.Pieces) Track(mesh, piece, layout);

            // A subway entrance marks where the tube platforms sit, beside the track
            // it stands over.
            foreach (var stair in layout.Scenery.Where(s => s.Kind == SceneryKind.SubwayStation))
                SubwayPlatforms(mesh, stair, layout);

            // The down-cast shade of every structure.
            var shadows = new MeshBuilder();

            foreach (var item in layout.Scenery)
            {
                var ground = layout.GroundHeight(item.Pos);
                // The mark is taken before this item is built and handed to Since afterwards, so
                // Shadow is given the points for this one item and not for everything already in
                // the set.
                var mark = mesh.Mark();
                Scenery(mesh, signal, item, ground, snowy);
                // Crowds, runways and terminals are built but cast no shade. Every other kind is
                // projected from its own ground height.
                if (item.Kind is not (SceneryKind.Crowd or SceneryKind.Runway or SceneryKind.Terminal))
                {
                    Shadow(shadows, mesh.Since(mark), ground);
                }
            }

            // Taxiways, from each airport's own plan.
            foreach (var plan in Airports.Find(layout))
            {
                Taxiways(mesh, plan, layout);
            }

            // One transparent brush serves as the cover plane's material and is also returned as
            // CoverTint. The shadow mesh uses the gradient from ShadowBrush, and ShowHorizon sets
            // that brush's Opacity.
            var clear = new SolidColorBrush(Colors.Transparent);
            var surfaceMaterial = new DiffuseMaterial(clear);
            var shadeBrush = ShadowBrush();
            var cast = new GeometryModel3D(shadows.Mesh(), new DiffuseMaterial(shadeBrush));

            // The haze rings' brushes start fully transparent and show nothing until ShowHorizon
            // calls Show on each ring.
            var (sceneryHaze, hazeRings) = Haze();

            return new World(mesh.Build(), signal.Build(), new GeometryModel3D(surfaces.Mesh(), surfaceMaterial),
                clear, horizon, tints, hillColour, cast, shadeBrush, sceneryHaze, hazeRings);
        }

        /// <summary>
        /// Casts each point along SunDirection down to the item's ground height. A point h above
        /// ground moves 0.5·h in X and 0.65·h in Z, because the sun falls 1 unit per step. For
        /// example, (100, 20, 50) over ground 0 lands at (110, 63). Points at or below ground are
        /// not moved. The convex hull of the landed points is then filled as a soft-edged patch
        /// ShadowLift above the ground.
        /// </summary>
        private static void Shadow(MeshBuilder shadows, IEnumerable<Point3D> shape, double ground)
        {
            var cast = shape.Select(p => new Point(
                p.X + SunDirection.X * Math.Max(0, p.Y - ground),
                p.Z + SunDirection.Z * Math.Max(0, p.Y - ground))).ToList();
            ShadowShape(shadows, Hull(cast), ground + ShadowLift);
        }

        /// <summary>The gradient every cast shadow is drawn with; its opacity is set in
        /// <see cref="ShowHorizon"/>.</summary>
        public static LinearGradientBrush ShadowBrush()
        {
            // Black at texture v = 0 fades to transparent at v = 1. ShadowShape gives inner points
            // v = 0 and the outer edge of each band v = 1, so the shade is solid inside and fades
            // across the Penumbra band. The brush is left unfrozen, which lets its Opacity be
            // changed afterwards.
            return new LinearGradientBrush(
                Color.FromArgb(255, 0, 0, 0),
                Color.FromArgb(0, 0, 0, 0),
                new Point(0, 0), new Point(0, 1));
        }

        /// <summary>
        /// Paints a convex ground shape's own softly-fading shade directly into
        /// <paramref name="shadows"/>, as one fan around its own centroid with a
        /// soft band along every edge.
        /// </summary>
        public static void ShadowShape(MeshBuilder shadows, IReadOnlyList<Point> hull, double y)
        {
            // A hull of fewer than three points has no area and adds nothing. Hull returns such a
            // hull when all the points lie on one line.
            if (hull.Count < 3) return;

            // The mean of a convex loop's corners lies inside it, so a fan from that point to each
            // edge covers the shape without folding over.
            var centroid = new Point(
                hull.Average(p => p.X), hull.Average(p => p.Y));

            Point3D At(Point p) => new Point3D(p.X, y, p.Y);
            var sharp = new Point(0, 0);
            var soft = new Point(1, 1);

            // For edge a→b, c is the corner after b. Its outward direction is needed to close the
            // wedge at b between this edge's band and the next. Indices wrap with %, so the last
            // edge runs back to hull[0].
            for (int i = 0; i < hull.Count; i++)
            {
                var a = hull[i];
                var b = hull[(i + 1) % hull.Count];
                var c = hull[(i + 2) % hull.Count];

                // Interior.
                shadows.TexTriUp(At(centroid), At(a), At(b), sharp, sharp, sharp);

                // Each edge's own band, extruded outward along its own face normal.
                var outA = Outward(a, b);
                var outB = Outward(b, c);

                // The band is the quad a, b, b+outA·Penumbra, a+outA·Penumbra, split into two
                // triangles. Inner corners are sharp and outer ones soft, so the gradient fades
                // across the 3.5-unit width.
                shadows.TexTriUp(
                    At(a), At(b), At(b + outA * Penumbra), sharp, sharp, soft);
                shadows.TexTriUp(
                    At(a), At(b + outA * Penumbra), At(a + outA * Penumbra), sharp, soft, soft);

                // Fills the gap at the corner between one edge's band and the next.
                shadows.TexTriUp(
                    At(b), At(b + outA * Penumbra), At(b + outB * Penumbra), sharp, soft, soft);
            }
        }

        /// <summary>Unit direction pointing away from the interior of a
        /// counter-clockwise convex loop edge - its face normal in the XZ plane.</summary>
        private static Vector Outward(Point a, Point b)
        {
            // Turns the unit edge direction a quarter turn to (d.Y, -d.X). For the
            // counter-clockwise order Hull returns, that points away from the inside; an edge
            // along +X, (1, 0), gives (0, -1). A zero-length edge returns a zero vector, so its
            // band collapses to nothing and no zero vector is normalised.
            var d = b - a;
            if (d.Length < 1e-9) return new Vector(0, 0);
            d.Normalize();
            return new Vector(d.Y, -d.X);
        }

        /// <summary>
        /// Convex hull of a point set in XZ (Andrew's monotone chain).
        /// </summary>
        public static List<Point> Hull(List<Point> points)
        {
            // Exact duplicates are dropped and the points sorted by X, then Y, which is the order
            // the chain scan walks.
            var pts = points.Distinct().OrderBy(p => p.X).ThenBy(p => p.Y).ToList();

            // Positive when o→h→i turns left (counter-clockwise), zero when the three points are
            // in line.
            double Cross(Point o, Point h, Point i) =>
                (h.X - o.X) * (i.Y - o.Y) - (h.Y - o.Y) * (i.X - o.X);

            // Fewer than three distinct points come back as they are, sorted.
            if (pts.Count < 3) return pts;

            var hull = new List<Point>();
            // The lower chain is built over the sorted points, then the upper chain over them in
            // reverse. Together they run counter-clockwise from the leftmost point.
            foreach (var chain in new[] { pts, pts.AsEnumerable().Reverse().ToList() })
            {
                var start = hull.Count;
                foreach (var p in chain)
                {
                    // Pops the last kept point while it does not make a strict left turn, so
                    // collinear points are dropped as well. start keeps the upper pass from
                    // popping points of the lower chain. Three points in a line, (0,0), (1,0),
                    // (2,0), end as just [(0,0), (2,0)], which ShadowShape then skips.
                    while (hull.Count >= start + 2 && Cross(hull[^2], hull[^1], p) <= 0)
                        hull.RemoveAt(hull.Count - 1);
                    hull.Add(p);
                }
                // The last point of each half starts the other half.
                hull.RemoveAt(hull.Count - 1);
            }

            // The first point is not repeated at the end; the loop closes from the last point back
            // to hull[0].
            return hull;
        }

        /// <summary>
        /// Builds one open cylinder for each HazeRings entry, centred on the model's origin. Each
        /// runs from y = -40 up to 120 plus 6% of the radius: 138 for radius 300, 246 for 2100.
        /// Texture v is 0 at the bottom and 1 at the top, so the ring's fading brushes are
        /// strongest low down and clear at the top. The material is also the back material, so each
        /// ring shows from inside and out.
        /// </summary>
        private static (Model3DGroup, List<HazeRing>) Haze()
        {
            var group = new Model3DGroup();
            var rings = new List<HazeRing>();
            foreach (var (radius, alpha) in HazeRings)
            {
                Point3D At(int i, double y)
                {
                    // 72 segments of 5 degrees each; i = 72 gives the same point as i = 0, which
                    // closes the ring.
                    var a = Math.PI * 2 * i / 72;
                    return new Point3D(Math.Cos(a) * radius, y, Math.Sin(a) * radius);
                }

                var top = 120 + radius * 0.06;
                var mesh = new MeshBuilder();
                for (int i = 0; i < 72; i++)
                {
                    var u0 = i / 72.0; var u1 = (i + 1) / 72.0;
                    mesh.TexTri(At(i, -40), At(i + 1, -40), At(i + 1, top),
                        new Point(u0, 0), new Point(u1, 0), new Point(u1, 1));
                    mesh.TexTri(At(i, -40), At(i + 1, top), At(i, top),
                        new Point(u0, 0), new Point(u1, 1), new Point(u0, 1));
                }

                // The ring's brushes go into this material and also into the returned HazeRing, so
                // Show recolours what is drawn here.
                var ring = new HazeRing(alpha);
                var material = new MaterialGroup();
                // A dark layer under an emissive one, both fading out toward the top.
                material.Children.Add(new DiffuseMaterial(ring.Dark));
                material.Children.Add(new EmissiveMaterial(ring.Glow));
                group.Children.Add(new GeometryModel3D(mesh.Mesh(), material) { BackMaterial = material });
                rings.Add(ring);
            }
            return (group, rings);
        }

        /// <summary>Textured ground tiles around the layout, with flat ground beyond them
        /// out to the far distance, and the clear cover plane over both.</summary>
        private static void Ground(MeshSet m, MeshBuilder cover, Rect layout, Paint.Land land, string backdrop)
        {
            var area = layout;
            // Tiles reach 800 units past the layout on every side. The edges are snapped outward
            // to whole multiples of GroundRenderer.TextureTile, so every tile starts on that grid.
            area.Inflate(800, 800);
            var left = Math.Floor(area.Left / GroundRenderer.TextureTile) * GroundRenderer.TextureTile;
            var top = Math.Floor(area.Top / GroundRenderer.TextureTile) * GroundRenderer.TextureTile;
            var right = Math.Ceiling(area.Right / GroundRenderer.TextureTile) * GroundRenderer.TextureTile;
            var bottom = Math.Ceiling(area.Bottom / GroundRenderer.TextureTile) * GroundRenderer.TextureTile;

            var textured = m.Textured(GroundRenderer.Texture(backdrop));
            // Each grid cell is cut into a 4 by 4 block of 40-unit quads, each mapped to a quarter
            // by a quarter of the texture, so one copy of the texture spans 160 units. Every quad
            // also gets a matching cover quad at CoverLift.
            for (double x = left; x < right; x += GroundRenderer.TextureTile)
                for (double z = top; z < bottom; z += GroundRenderer.TextureTile)
                    for (int i = 0; i < 4; i++)
                        for (int j = 0; j < 4; j++)
                        {
                            var x0 = x + i * 40;
                            var z0 = z + j * 40;
                            var u = i / 4.0;
                            var v = j / 4.0;
                            const double tile = 0.25;
                            textured.TexQuadUp(new Point3D(x0, 0, z0), new Point3D(x0 + 40, 0, z0),
                                new Point3D(x0 + 40, 0, z0 + 40), new Point3D(x0, 0, z0 + 40),
                                new Point(u, v), new Point(u + tile, v),
                                new Point(u + tile, v + tile), new Point(u, v + tile));
                            cover.QuadUp(new Point3D(x0, CoverLift, z0), new Point3D(x0 + 40, CoverLift, z0),
                                new Point3D(x0 + 40, CoverLift, z0 + 40), new Point3D(x0, CoverLift, z0 + 40));
                        }

            // The far rectangle reaches 6000 units beyond the tiled area on every side.
            var far = new Rect(left - 6000, top - 6000, right - left + 12000, bottom - top + 12000);
            var flat = m[land.Ground, false];
            // A plain ground-colour quad lies one unit below the tiles, under the tiled area only.
            flat.QuadUp(new Point3D(left, -1, top), new Point3D(right, -1, top),
                new Point3D(right, -1, bottom), new Point3D(left, -1, bottom));

            // The same four-strip frame is built twice: as flat ground at y = 0 and as cover at
            // CoverLift. The top and bottom strips span the full far width, while the left and
            // right strips cover only the tiled rows between them. The frame therefore rings the
            // tiled area without overlapping itself or the tiles.
            foreach (var (builder, y) in new[] { (flat, 0.0), (cover, CoverLift) })
            {
                Point3D G(double x, double z) => new Point3D(x, y, z);
                builder.QuadUp(G(far.Left, far.Top), G(far.Right, far.Top), G(far.Right, top), G(far.Left, top));
                builder.QuadUp(G(far.Left, bottom), G(far.Right, bottom), G(far.Right, far.Bottom), G(far.Left, far.Bottom));
                builder.QuadUp(G(far.Left, top), G(left, top), G(left, bottom), G(far.Left, bottom));
                builder.QuadUp(G(right, top), G(far.Right, top), G(far.Right, bottom), G(right, bottom));
            }
        }

        /// <summary>The clear-day sky colour at the horizon for a backdrop.</summary>
        private static uint HorizonOf(string backdrop) => backdrop switch
        {
            "Desert" => 0xF2D9A8u,
            "Winter" => 0xE6ECF0u,
            _ => 0xCFE6F5u,
        };

        /// <summary>
        /// Two rings of distant hills around the layout, each lit only by its own
        /// emissive tint so <see cref="ShowHorizon"/> can fade them into the sky.
        /// </summary>
        private static (Model3DGroup, List<(SolidColorBrush Tint, double Far)>, Color) DistantHills(
            Rect bounds, Paint.Land land)
        {
            // The rings are centred on the layout, and inner is half its larger side, so the two
            // rings clear the layout edge by at least 1700 and 2600 units. Desert hills take the
            // land's mountain colour; other lands use the hill colour passed through Paint.Shade
            // with -0.15.
            var center = new Point(bounds.X + bounds.Width / 2, bounds.Y + bounds.Height / 2);
            var inner = Math.Max(bounds.Width, bounds.Height) / 2;
            var outer = land.Kind == "Desert" ? land.Mountain : Paint.Shade(land.Hill, -0.15);
            var model = new Model3DGroup();
            var tints = new List<(SolidColorBrush, double)>();

            // The far ring, at inner + 2600, is mixed 75% toward the sky and rises up to 380. The
            // near ring, at inner + 1700, is 55% sky and rises up to 220. Fixed seeds give each
            // ring the same skyline on every build.
            foreach (var (radius, far, rise, seed) in new[] {
                (inner + 2600, 0.75, 380.0, 1), (inner + 1700, 0.55, 220.0, 2) })
            {
                // The radius grows by 3 units per unit of height, so each ring's face leans back
                // away from the layout.
                Point3D At(int i, double y)
                {
                    var a = Math.PI * 2 * i / 160;
                    var r = radius + y * 3;
                    return new Point3D(center.X + Math.Cos(a) * r, y, center.Y + Math.Sin(a) * r);
                }
                // A rounded ridge profile per ring, not one flat line.
                var path = new MeshBuilder();
                var rng = new Random(seed);
                var p1 = rng.NextDouble() * 6; var p2 = rng.NextDouble() * 6; var p3 = rng.NextDouble() * 6;
                // Three sine waves, with 3, 7 and 17 bumps around the ring, are added to 0.45.
                // Heights therefore range from -0.10·rise to 1.0·rise, which is -38 to 380 for
                // rise 380.
                double Height(int i)
                {
                    var a = Math.PI * 2 * i / 160;
                    return rise * (0.45
                        + 0.30 * Math.Sin(3 * a + p1) + 0.17 * Math.Sin(7 * a + p2) + 0.08 * Math.Sin(17 * a + p3));
                }
                // 160 segments; i + 1 = 160 lands back on the same angle as i = 0 and closes the
                // ring. Each quad runs from y = -2 up to the ridge at both ends.
                for (int i = 0; i < 160; i++)
                    path.Quad(At(i, -2), At(i + 1, -2), At(i + 1, Height(i + 1)), At(i, Height(i)));

                // The farther the ring, the more of the sky it takes on.
                var tint = new SolidColorBrush(Mix(outer, Paint.Rgb(0xCFE6F5), far));
                // With a black diffuse layer, scene lighting adds nothing, so the ring's colour is
                // only its emissive tint brush, which ShowHorizon resets.
                var group = new MaterialGroup();
                group.Children.Add(new DiffuseMaterial(Brushes.Black));
                group.Children.Add(new EmissiveMaterial(tint));
                model.Children.Add(new GeometryModel3D(path.Mesh(), group) { BackMaterial = group });
                tints.Add((tint, far));
            }

            // The base colour is returned unmixed with the sky so ShowHorizon can redo the mix for
            // each weather.
            return (model, tints, outer);
        }

        /// <summary>
        /// Recolours a World's brushes in place. darkness, warmth, overcast and snow are used as
        /// blend shares, where 0 leaves a colour as it is and 1 replaces it. Haze strength is 1 +
        /// 1.2·overcast. Shadow opacity is 0.45 on a clear day and reaches zero once darkness
        /// passes about 0.71 (1 / 1.4). For example, darkness 0.5 with overcast 0.4 gives 0.45 ·
        /// 0.3 · 0.7 ≈ 0.095.
        /// </summary>
        public static void ShowHorizon(World world, string backdrop, double darkness,
            double warmth, double overcast, double snow)
        {
            // The sky's colour at the horizon.
            var horizon = HorizonColour(backdrop, darkness, warmth, overcast);
            // Snow whitens the hill colour by up to 85% before darkness darkens it. Each ring's
            // tint is then that colour mixed toward the horizon by the ring's far share, 0.75 or
            // 0.55.
            var back = Paint.Shade(
                Mix(world.HorizonHills, Snow, snow * 0.85), -0.82 * darkness);
            foreach (var (brush, far) in world.HorizonTints) brush.Color = Mix(back, horizon, far);

            // Under full cloud the strength is 2.2, so the outer ring's 0.14 becomes 255 · 0.14 ·
            // 2.2 ≈ 78 of 255 alpha.
            foreach (var ring in world.HazeRings)
                ring.Show(horizon, 1 + overcast * 1.2);

            // Cast shade weakens at night and under cloud.
            world.ShadowShade.Opacity = 0.45 * Math.Clamp(1 - darkness * 1.4, 0, 1) * (1 - 0.75 * overcast);
        }

        /// <summary>The sky's colour at the horizon, greyed by cloud, warmed at dusk and
        /// darkened at night.</summary>
        private static Color HorizonColour(string backdrop, double darkness, double warmth, double overcast) =>
            Mix(Mix(Mix(Paint.Rgb(HorizonOf(backdrop)), Paint.Rgb(0x8E959C), overcast * 0.55),
                Paint.Rgb(0xF29A4A), warmth), Paint.Rgb(0x15203F), darkness);

        /// <summary>Straight RGB mix.</summary>
        private static Color Mix(Color a, Color b, double t) => Color.FromRgb(
            (byte)(a.R + (b.R - a.R) * t), (byte)(a.G + (b.G - a.G) * t), (byte)(a.B + (b.B - a.B) * t));

        /// <summary>A lake: open water, a lighter rim and a band of shore.</summary>
        private static void Lake(MeshSet m, TerrainPatch t, Paint.Land land)
        {
            // Points on the patch's ellipse, 40 segments of 9 degrees; i = 40 returns to the start
            // and closes the loop.
            Point3D At(double rx, double ry, int i, double y)
            {
                var a = Math.PI * 2 * i / 40;
                return new Point3D(t.Center.X + Math.Cos(a) * rx, y, t.Center.Y + Math.Sin(a) * ry);
            }

            // Water is the land's water colour shaded darker. The rim is the water mixed 35%
            // toward a fixed colour and shaded by 0.20. A Winter land replaces both with water
            // mixed 50% and 70% toward snow.
            var water = Paint.Shade(land.Water, -0.12);
            var deep = Paint.Shade(Mix(land.Water, Paint.Rgb(0x6FC3B8), 0.35), 0.20);
            if (land.Kind == "Winter") { water = Mix(land.Water, Snow, 0.5); deep = Mix(land.Water, Snow, 0.7); }

            var flat = m[water, false];
            var ring = m[deep, false];
            var shore = m[land.Shore, false];
            var heart = new Point3D(t.Center.X, 0.7, t.Center.Y);

            // Open water is a fan to 82% of each radius, and the rim is the band from 82% to 100%,
            // both at y = 0.7. The shore is a 9-unit band beyond the rim at 0.4, so the water sits
            // above both the shore and the 0.25 cover plane.
            for (int i = 0; i < 40; i++)
            {
                flat.TriUp(heart, At(t.Rx * 0.82, t.Ry * 0.82, i, 0.7), At(t.Rx * 0.82, t.Ry * 0.82, i + 1, 0.7));
                ring.QuadUp(At(t.Rx * 0.82, t.Ry * 0.82, i, 0.7), At(t.Rx, t.Ry, i, 0.7), At(t.Rx, t.Ry, i + 1, 0.7), At(t.Rx * 0.82, t.Ry * 0.82, i + 1, 0.7));
                shore.QuadUp(At(t.Rx, t.Ry, i, 0.4), At(t.Rx + 9, t.Ry + 9, i, 0.4), At(t.Rx + 9, t.Ry + 9, i + 1, 0.4), At(t.Rx, t.Ry, i + 1, 0.4));
            }
        }

        /// <summary>
        /// A hill or mountain as banked rings, each one its own band, with a matching
        /// cover surface just above it. The outermost edge sits a little below the
        /// ground so the two never meet on the same plane.
        /// </summary>
        private static void Mound(MeshSet m, MeshBuilder cover, TerrainPatch t, Paint.Land land)
        {
            // Ring fractions scale the patch radii: 0 is the summit, 1 the patch edge, and outer
            // reaches Slope units beyond that, measured on the shorter radius. With Rx 100, Ry 80
            // and Slope 40, outer is 1.5 and the six added rings step by 1/12, from 1.083 to 1.5.
            // With Slope 0 the added rings all sit at 1, so their bands have no width and every
            // band colour stays on the h <= 1 side.
            var outer = 1 + t.Slope / Math.Min(t.Rx, t.Ry);
            var rings = new List<double> { 0, 0.34, 0.60, 0.80, 1 };
            for (int i = 1; i <= 6; i++) rings.Add(1 + (outer - 1) * i / 6);

            bool mountain = t.Kind == TerrainKind.Mountain;

            var rock = Paint.Shade(land.Rock, 0.25);

            // Picks a band's colour from its midpoint fraction h. A hill is one colour inside the
            // patch and a slightly darker one beyond. A mountain is snow inside 0.34 unless the
            // land is Desert, then bare rock to the patch edge. Across the foot it blends rock
            // into the mountain colour over the first 35%, stays plain mountain to 65%, then turns
            // to a hill shade. With outer 1.5, the band from 1 to 1.083 has h 1.042 and foot
            // 0.083, giving rock mixed 24% toward mountain.
            Color ColourAt(double h)
            {
                if (!mountain) return h <= 1 ? land.Hill : Paint.Shade(land.Hill, -0.05);
                // Snow caps the summit everywhere but the desert.
                if (h < 0.34 && land.Kind != "Desert") return Snow;
                if (h <= 1) return rock;
                var foot = (h - 1) / (outer - 1);
                return foot < 0.35 ? Mix(rock, land.Mountain, foot / 0.35)
                    : (foot < 0.65 ? land.Mountain : Paint.Shade(land.Hill, -0.04));
            }

            Point3D At(double h, int i)
            {
                var a = Math.PI * 2 * i / 40;
                var p = new Point(t.Center.X + Math.Cos(a) * t.Rx * h,
                                  t.Center.Y + Math.Sin(a) * t.Ry * h);
                // Heights come from the patch's own HeightAt. The outermost ring is dropped 0.5 so
                // the mound's edge dips under the ground rather than sharing its plane.
                return P(p, t.HeightAt(p) + (h >= outer - 1e-6 ? -0.5 : 0));
            }

            for (int r = 0; r < rings.Count - 1; r++)
            {
                // One colour per band, fetched once. The same 40 segments are laid for the band
                // and for its cover copy 0.35 higher.
                var group = m[ColourAt((rings[r] + rings[r + 1]) / 2), false];
                for (int i = 0; i < 40; i++)
                {
                    group.QuadUp(At(rings[r], i), At(rings[r + 1], i), At(rings[r + 1], i + 1), At(rings[r], i + 1));
                    var lift = new Vector3D(0, 0.35, 0);
                    cover.QuadUp(At(rings[r], i) + lift, At(rings[r + 1], i) + lift,
                                 At(rings[r + 1], i + 1) + lift, At(rings[r], i + 1) + lift);
                }
            }
        }

        /// <summary>Every sample along a route's own curve.</summary>
        private static List<Sample> Samples(PlacedTrack piece, int route, Layout layout)
        {
            // Spreads samples evenly over the route so no gap exceeds Step. A route of 95 gives
            // ceil(9.5) + 1 = 11 samples, 9.5 apart. A zero-length route still gets two samples,
            // both at its start. Each sample also records the terrain height and whether the
            // layout counts that point, at the track's height, as covered or raised.
            var length = piece.Def.Routes[route].Length;
            var count = Math.Max(2, (int)Math.Ceiling(length / Step) + 1);
            var samples = new List<Sample>(count);
            for (int i = 0; i < count; i++)
            {
                var (p, direction, h) = piece.Sample(route, length * i / (count - 1));
                samples.Add(new Sample
                {
                    P = p, Dir = Geo.Dir(direction), Right = Geo.Right(direction),
                    H = h, Ground = layout.GroundHeight(p), Covered = layout.IsCovered(p, h),
                    Raised = layout.IsRaised(p, h),
                });
            }
            return samples;
        }

        /// <summary>
        /// One cross-section of a route is ballast and rail no matter what it is made of,
        /// so a classic line can take a subway tunnel and keep its own track.
        /// </summary>
        private static void Track(MeshSet m, PlacedTrack piece, Layout layout)
        {
            // A turntable piece is drawn only as its pit; its routes are not sampled.
            if (piece.Def.IsTurntable) { Pit(m, piece); return; }

            for (int route = 0; route < piece.Def.Routes.Count; route++)
            {
                var samples = Samples(piece, route, layout);
                // along is the distance walked so far along the sample chords. It spaces piers,
                // tram poles and gantries.
                var along = 0.0;
                for (int i = 0; i < samples.Count; i++)
                {
                    var s = samples[i];
                    if (i > 0) along += (s.P - samples[i - 1].P).Length;

                    var tf = V(s.Dir); var rf = V(s.Right);
                    // Everything between two samples is built when the second one is reached. That
                    // means the bed and rails, a tunnel lining if either end is covered, and
                    // bridge sides only where both ends are raised, the current end is open, and
                    // the line is not a monorail.
                    if (i > 0)
                    {
                        var prev = samples[i - 1];
                        Ribbon(m, piece, prev, s, i);
                        if (s.Covered || prev.Covered) Tube(m, prev, s);
                        if (s.Raised && prev.Raised && !s.Covered
                            && piece.Style != TrackStyle.Monorail)
                            Bridge(m, piece, prev, s, along);
                    }

                    // Sleepers go at every sample rather than at a fixed pitch, so they sit at
                    // most Step apart. Street, tram and monorail lines get none.
                    if (piece.Style == TrackStyle.Classic)
                        m[0x5B3A22].Box(P(s.P, s.H + 1.2), tf, MeshBuilder.Up, rf, 3.6, 1.6, 20);
                    else if (piece.Style == TrackStyle.HighSpeed)
                        m[0x8E9296].Box(P(s.P, s.H + 1.3), tf, MeshBuilder.Up, rf, 2.4, 1.2, 18);

                    // Piers stand every 80 units on a monorail, 30 on a trestle and 60 otherwise.
                    // The test fires when a sample lands in the first Step units of a span. Since
                    // samples are at most Step apart, it fires at least once on every span the
                    // route fully covers. It can fire twice, for example at along 60 and 69.5 with
                    // spacing 60.
                    var spacing = piece.Style == TrackStyle.Monorail ? 80
                        : piece.Bridge == BridgeStyle.Trestle ? 30 : 60;
                    if (s.Raised && !s.Covered && along % spacing < Step)
                    {
                        var stone = PierColor(piece);
                        // A trestle, unless on a monorail, gets a pair of legs 9 either side of
                        // centre. Any other raised line gets one central pier of size 12 under a
                        // stone arch, 5 on a monorail and 7 otherwise.
                        if (piece.Bridge == BridgeStyle.Trestle && piece.Style != TrackStyle.Monorail)
                        {
                            // A paired frame: two legs either side of the track.
                            m[stone, true].Post(P(s.P + s.Right * 9, s.Ground), s.H, 2.2);
                            m[stone, true].Post(P(s.P - s.Right * 9, s.Ground), s.H, 2.2);
                        }
                        else m[stone, true].Post(P(s.P, s.Ground), s.H - 0.5,
                            piece.Bridge == BridgeStyle.StoneArch ? 12
                            : piece.Style == TrackStyle.Monorail ? 5 : 7);
                    }

                    // The streetcar's overhead wire is carried out to the kerb on a
                    // bracket rather than hung from a pole between the rails.
                    if (piece.Style == TrackStyle.Tram && !s.Covered && along % 80 < Step)
                    {
                        // Every 80 units of open tram line, a pole at the kerb (23 right of
                        // centre) rises 3 above the wire. A beam 1.5 above the wire runs from it
                        // back over the track centre.
                        var kerb = 23.0;
                        m[0x3A3E44].Post(P(s.P + s.Right * kerb, s.H), s.H + TramWire + 3, 1.2);
                        m[0x3A3E44].Beam(P(s.P + s.Right * kerb, s.H + TramWire + 1.5),
                            P(s.P, s.H + TramWire + 1.5), 0.5, 0.5);
                    }
                    // One gantry a block is enough sense of a high speed line going past.
                    if (piece.Style == TrackStyle.HighSpeed && !s.Covered && along % 90 < Step)
                    {
                        // A gantry stands 15 to the right of the line every 90 units, 40 tall,
                        // with its beam at 38 reaching back over the centre.
                        var at = P(s.P + s.Right * 15, s.H);
                        m[0x4A4F55].Post(at, s.H + 40, 1.8);
                        m[0x4A4F55].Beam(P(s.P + s.Right * 15, s.H + 38), P(s.P, s.H + 38), 1.2, 1.2);
                    }

                    // A portal every time the line runs under or out of cover, so the
                    // opening has a frame.
                    if (i > 0 && s.Covered != samples[i - 1].Covered)
                    {
                        // The portal goes on whichever of the two samples is open: the earlier one
                        // when the line goes under cover, the later one when it comes out.
                        var mouth = s.Covered ? samples[i - 1] : s;
                        Portal(m, mouth);
                    }
                }
            }
        }

        /// <summary>A circular turntable pit with a floor, a coping ring, a wall and an
        /// inner ledge.</summary>
        private static void Pit(MeshSet m, PlacedTrack table)
        {
            // The pit is centred on the piece's world centre at its level's height. It is built
            // from 48 segments around the catalog's turntable radius R.
            var c = table.WorldCenter;
            var R = TrackCatalog.TurntableRadius;
            var y = Levels.HeightOf(table.Level);
            const int n = 48;
            Point3D At(double radius, int i, double up)
            {
                var a = Math.PI * 2 * i / n;
                return P(c + new Vector(Math.Cos(a), Math.Sin(a)) * radius, y + up);
            }
            // Each segment gets a floor fan at 0.6, a coping ring from R to R+6 at 1.8, the pit
            // wall from 0.6 up to 1.8 at R, and a 2-unit ledge from R-8 to R-6 at 1.3.
            for (int i = 0; i < n; i++)
            {
                // Floor, coping, wall and the ledge the deck rides on.
                m[0x4D463E].TriUp(P(c, y + 0.6), At(R, i, 0.6), At(R, i + 1, 0.6));
                m[0xB3A994].QuadUp(At(R, i, 1.8), At(R + 6, i, 1.8), At(R + 6, i + 1, 1.8), At(R, i + 1, 1.8));
                m[0x8C8172].Quad(At(R, i, 0.6), At(R, i + 1, 0.6), At(R, i + 1, 1.8), At(R, i, 1.8));
                m[0xA4A9AE].QuadUp(At(R - 8, i, 1.3), At(R - 6, i, 1.3), At(R - 6, i + 1, 1.3), At(R - 8, i + 1, 1.3));
            }
            // The spindle post the deck turns on.
            m[0x6F6A64].Cylinder(P(c, y), P(c, y + 1.6), 7, 12, cap: true);
        }

        /// <summary>
        /// The turntable deck as geometry, so it turns with the model it belongs to
        /// instead of staying put underneath it while only the tracks move.
        /// </summary>
        public static Model3DGroup TurntableBridge()
        {
            // The deck is built around its own origin with its length along X: half is 70, so it
            // is 140 long. It is returned as its own model and not added to the scene's mesh set.
            var m = new MeshSet();
            var half = 70.0;
            var fwd = new Vector3D(1, 0, 0);
            var right = new Vector3D(0, 0, 1);
            var up = MeshBuilder.Up;

            // Two side girders at z = ±11, with a 19-wide plate between them.
            foreach (var side in new[] { -1, 1 })
            {
                m[0x3E4348].Box(new Point3D(0, 1, side * 11), fwd, up, right, half * 2, 5, 4);
            }
            m[0x62676C].Box(new Point3D(0, 0.3, 0), fwd, up, right, half * 2, 1, 19);

            // Sleepers go every 9 units from x = -65 while below 68, fifteen in all, the same size
            // and colour as classic track sleepers.
            for (double along = -half + 5; along < half - 2; along += 9)
                m[0x5B3A22].Box(new Point3D(along, 1.2, 0), fwd, up, right, 3.6, 1.6, 20);

            // Rails at z = ±5, the same gauge Ribbon uses for running rails.
            foreach (var side in new[] { -1, 1 })
                m[0xA4A9AE].Box(new Point3D(0, 2.4, side * 5), fwd, up, right, half * 2, 1.2, 1.4);

            // The operator's cabin at one end of the deck.
            m[0x8C3B2E].Box(new Point3D(half - 17, 6, -20), fwd, up, right, 14, 12, 10);
            m[0x4F5459].Roof(new Point3D(half - 17, 12, -20), fwd, right, 14, 10, 4, 1.5);
            return m.Build();
        }

        /// <summary>
        /// The monorail check comes first; after that the bridge style picks the colour, with one
        /// shared colour for every other case.
        /// </summary>
        private static Color PierColor(PlacedTrack piece) => piece.Style switch
        {
            _ when piece.Style == TrackStyle.Monorail => Paint.Rgb(0xB8B2A6),
            _ when piece.Bridge == BridgeStyle.StoneArch => Paint.Rgb(0x9B8F80),
            _ when piece.Bridge == BridgeStyle.Trestle => Paint.Rgb(0x6E4B2A),
            _ => Paint.Rgb(0x5E6873),
        };

        /// <summary>
        /// Fills the span between two consecutive samples in the piece's style. step is the index
        /// of the later sample; it shifts the bed texture and spaces the street dashes.
        /// </summary>
        private static void Ribbon(MeshSet m, PlacedTrack piece, Sample a, Sample b, int step)
        {
            // A flat strip between the two samples, faced one way only.
            void Strip(MeshBuilder mesh, double half, double up)
            {
                mesh.Quad(P(a.P - a.Right * half, a.H + up), P(b.P - b.Right * half, b.H + up),
                          P(b.P + b.Right * half, b.H + up), P(a.P + a.Right * half, a.H + up));
            }

            // The textured bed, its texture advancing a tile with every section.
            void Bed(System.Windows.Media.Brush texture, double half, double up)
            {
                // Along the track, each section samples a 5/18-wide slice of the bed texture in u,
                // cycling through three slices (0, 5/18, 10/18) from section to section. Across
                // the track, v covers the bed's width as a share of TrackRenderer.TextureTile,
                // capped at 1.
                const double tile = 5.0 / 18;
                var v = Math.Min(1, 2 * half / TrackRenderer.TextureTile);
                var shift = step % 3 * tile;
                m.Textured(texture).TexQuadUp(
                    P(a.P - a.Right * half, a.H + up), P(b.P - b.Right * half, b.H + up),
                    P(b.P + b.Right * half, b.H + up), P(a.P + a.Right * half, a.H + up),
                    new Point(shift, 0), new Point(shift + tile, 0),
                    new Point(shift + tile, v), new Point(shift, v));
            }

            // Sloping panels either side of the bed, down to the ground.
            void Shoulders(uint colour, double half, double up)
            {
                // Each shoulder slopes from the bed edge, at the bed's height, down to the track's
                // base height 3 units further out, on both sides.
                foreach (var side in new[] { -1, 1 })
                    m[colour].Quad(P(a.P + a.Right * (half * side), a.H + up), P(b.P + b.Right * (half * side), b.H + up),
                        P(b.P + b.Right * ((half + 3) * side), b.H), P(a.P + a.Right * ((half + 3) * side), a.H));
            }

            // Rails sit 5 either side of centre: a web beam at 2.0 and a thin head at 3.2 above
            // the sample height.
            void Rails(uint web, uint head)
            {
                foreach (var side in new[] { -1, 1 })
                {
                    m[web].Beam(P(a.P + a.Right * (5 * side), a.H + 2.0), P(b.P + b.Right * (5 * side), b.H + 2.0), 1.4, 1.2);
                    m[head].Beam(P(a.P + a.Right * (5 * side), a.H + 3.2), P(b.P + b.Right * (5 * side), b.H + 3.2), 0.8, 0.25);
                }
            }

            switch (piece.Style)
            {
                case TrackStyle.Classic:
                    Bed(TrackRenderer.BallastTexture, 12, 0.5);
                    // On an open raised span, classic and high-speed lines get a flat underside
                    // strip, slightly wider than the bed and 0.8 below it, in place of shoulders
                    // falling to the ground.
                    if (b.Raised && !b.Covered)
                        Strip(m[PierColor(piece), true], 13, -0.8);
                    else
                        Shoulders(0x7E7466, 12, 0.5);
                    Rails(0x6F6A64, 0xE2E6EA);
                    break;
                case TrackStyle.HighSpeed:
                    // A concrete slab bed.
                    Bed(TrackRenderer.SlabTexture, 11, 0.8);
                    if (b.Raised && !b.Covered)
                        Strip(m[0x9A9EA2], 13, -0.8);
                    else
                        Shoulders(0x9A9EA2, 11, 0.8);
                    Rails(0x50565C, 0xEEF2F5);
                    // The overhead line.
                    if (!b.Covered) m[0x2B2F33].Beam(P(a.P, a.H + 32), P(b.P, b.H + 32), 0.5, 0.5);
                    break;
                case TrackStyle.Street:
                case TrackStyle.Tram:
                {
                    // A road, not ballast: kerbs, pavement and asphalt, with a dashed
                    // centre line on a street and rails and a wire on a tram line.
                    Strip(m[0xB5B0A6], 27, 0.3); // kerbs
                    // Each road layer is narrower and 0.06 higher than the last: kerb, pavement
                    // and asphalt at half-widths 27, 21 and 19, so no layer shares a plane with
                    // the one below.
                    Strip(m[0xD6D2C9], 21, 0.36);
                    Strip(m[0x4E5156], 19, 0.42);
                    if (piece.Style == TrackStyle.Street)
                    {
                        // The centre dash is drawn on even-indexed sections only. With sections at
                        // most Step long, the line breaks into alternating dashes and gaps.
                        if (step % 2 == 0)
                            Strip(m[0xEDE8DA], 0.7, 0.46); // the dashed line in the middle
                    }
                    else
                    {
                        // Tram rails at ±5 sit nearly flush with the asphalt, at 0.42, unlike the
                        // raised rails of the other lines.
                        foreach (var side in new[] { -1, 1 })
                            m[0xB4BAC0].Beam(P(a.P + a.Right * (5 * side), a.H + 0.42),
                                P(b.P + b.Right * (5 * side), b.H + 0.42), 0.8, 0.12);
                        if (!b.Covered)
                            m[0x2B2F33].Beam(P(a.P, a.H + TramWire), P(b.P, b.H + TramWire), 0.35, 0.35);
                    }
                    break;
                }
                // Any style not named above is drawn as a single beam, Step (10) wide and 12 deep,
                // along the sample heights.
                default:
                    // The monorail's single beam.
                    m[0xDAD5CB].Beam(P(a.P, a.H), P(b.P, b.H), Step, 12);
                    break;
            }
        }

        /// <summary>A tunnel's lining, two walls either side of the rails and a roof over
        /// them, so every train on the line is hidden the whole way through.</summary>
        private static void Tube(MeshSet m, Sample a, Sample b)
        {
            // The lining is two walls 17 either side of centre, rising 36 from the track height,
            // and a roof at 36. It has no floor.
            var lining = m[0x2E2924];
            foreach (var side in new[] { -1, 1 })
                lining.Quad(P(a.P + a.Right * (17 * side), a.H), P(b.P + b.Right * (17 * side), b.H),
                    P(b.P + b.Right * (17 * side), b.H + 36), P(a.P + a.Right * (17 * side), a.H + 36));
            lining.Quad(P(a.P - a.Right * 17, a.H + 36), P(b.P - b.Right * 17, b.H + 36),
                P(b.P + b.Right * 17, b.H + 36), P(a.P + a.Right * 17, a.H + 36));
        }

        /// <summary>Two platforms edged in yellow with a wall and a lit band behind them,
        /// drawn along the route under the station.</summary>
        private static void SubwayPlatforms(MeshSet m, SceneryItem entrance, Layout layout)
        {
            // How far either way from the entrance the platforms reach.
            const double Reach = 80;
            // The entrance looks for underground track within 60 units; if none is found, nothing
            // is drawn.
            var found = layout.NearestTrack(entrance.Pos, 60, Signalling.Underground);
            if (found is not { } hit || hit.Item1 is null) return;
            var (piece, start, offset, _) = hit;

            // Begin a little way back down the route so the band extends past the
            // entrance in both directions rather than only under it.
            var cursor = new TrackCursor(piece, start, offset, 1);
            // If Move reports it cannot step back the full Reach, a fresh cursor at the entrance
            // is used instead, so the platforms then begin at the entrance.
            if (!cursor.Move(-Reach)) cursor = new TrackCursor(piece, start, offset, 1);

            var (last, _, lastH) = cursor.Sample();
            const double Section = 10;
            // Walks up to 2·Reach (160) in 10-unit sections and stops at the first section the
            // cursor cannot complete. Each section is drawn between its two end points at their
            // mean height.
            for (double run = Section; run <= Reach * 2; run += Section)
            {
                if (!cursor.Move(Section)) break;
                var (here, heading, hereH) = cursor.Sample();

                var mid = new Point((last.X + here.X) / 2, (last.Y + here.Y) / 2);
                var h = (lastH + hereH) / 2;
                var along = Geo.HeadingOf(here - last);
                var f = V(Geo.Dir(along)); var r = V(Geo.Right(along));

                foreach (var side in new[] { -1, 1 })
                {
                    // at is the sideways offset for this side. The platform box spans about 9.1 to
                    // 16.7 from centre, with its edge strip at 9.5 and the wall just beyond.
                    var at = Geo.Right(along) * side;

                    // The platform and its yellow edge.
                    m[0x8E8A82].Box(P(mid + at * 12.9, h + 2.5), f, MeshBuilder.Up, r, 10.2, 5, 7.6);
                    m[0xE8C547].Box(P(mid + at * 9.5, h + 5.05), f, MeshBuilder.Up, r, 10.2, 0.1, 0.8);

                    // The back wall and a lit band along it.
                    m[0xC9C4B6, emissive: true].Box(P(mid + at * 16.6, h + 18), f, MeshBuilder.Up, r, 10.2, 24, 0.3);
                    m[0xC8202C, emissive: true].Box(P(mid + at * 16.4, h + 21), f, MeshBuilder.Up, r, 10.2, 2.4, 0.3);
                }

                // A lamp over the middle of the track every 30 units.
                if (Math.Abs(run - Reach) % 30 < Section / 2)
                    m[0xFFF6DA, emissive: true].Box(P(mid, h + 35), f, MeshBuilder.Up, r, 8, 0.6, 2);

                // The end of this section becomes the start of the next.
                last = here;
                lastH = hereH;
            }
        }

        /// <summary>The mouth of a bore, so a portal is a thing with a frame and wing
        /// walls instead of a gap cut in the hillside.</summary>
        private static void Portal(MeshSet m, Sample s)
        {
            // Pillars 40 tall stand 20 either side of centre, with a lintel on top at 41. Wing
            // walls stand further out at 36. All are turned to the sample's own direction.
            var frame = m[0x8C8378];
            var f = V(s.Dir);
            var r = V(s.Right);
            frame.Box(P(s.P - s.Right * 20, s.H + 20), f, MeshBuilder.Up, r, 5, 40, 6);
            frame.Box(P(s.P + s.Right * 20, s.H + 20), f, MeshBuilder.Up, r, 5, 40, 6);
            frame.Box(P(s.P, s.H + 41), f, MeshBuilder.Up, r, 5, 6, 46);
            var wing = m[0x6E675C];
            wing.Box(P(s.P - s.Right * 36, s.H + 22), f, MeshBuilder.Up, r, 3, 44, 26);
            wing.Box(P(s.P + s.Right * 36, s.H + 22), f, MeshBuilder.Up, r, 3, 44, 26);
        }

        /// <summary>The sides of a raised span, built to the piece's bridge style.</summary>
        private static void Bridge(MeshSet m, PlacedTrack piece, Sample a, Sample b, double along)
        {
            // Girders are deep beams below the deck; a truss has bottom and top chords 24 apart; a
            // stone arch has deep sides 6 below the deck. Any other style, Trestle included, gets
            // light timber rails 2 above the deck.
            switch (piece.Bridge)
            {
                case BridgeStyle.Girder:
                    foreach (var side in new[] { -1, 1 })
                        m[0x3D4A57].Beam(P(a.P + a.Right * (13 * side), a.H - 1),
                            P(b.P + b.Right * (13 * side), b.H - 1), 1.6, 7);
                    break;
                case BridgeStyle.Truss:
                    foreach (var side in new[] { -1, 1 })
                    {
                        var steel = m[0x34404C];
                        steel.Beam(P(a.P + a.Right * (14 * side), a.H), P(b.P + b.Right * (14 * side), b.H), 1.6, 1.6);
                        steel.Beam(P(a.P + a.Right * (14 * side), a.H + 24), P(b.P + b.Right * (14 * side), b.H + 24), 1.6, 1.6);
                        // An upright and a diagonal every other section.
                        if ((int)(along / Step) % 2 == 0)
                        {
                            // Uprights and diagonals go only on sections whose along distance
                            // falls in an even-numbered Step block. Along 25 (block 2) gets them;
                            // along 35 (block 3) does not.
                            steel.Post(P(b.P + b.Right * (14 * side), b.H), b.H + 24, 1.2);
                            steel.Beam(P(a.P + a.Right * (14 * side), a.H), P(b.P + b.Right * (14 * side), b.H + 24), 1, 1);
                        }
                    }
                    break;
                case BridgeStyle.StoneArch:
                    foreach (var side in new[] { -1, 1 })
                        m[0x8B7F70].Beam(P(a.P + a.Right * (14 * side), a.H - 6),
                            P(b.P + b.Right * (14 * side), b.H - 6), 3, 11);
                    break;
                default:
                    foreach (var side in new[] { -1, 1 })
                        m[0x7A5532].Beam(P(a.P + a.Right * (12 * side), a.H + 2),
                            P(b.P + b.Right * (12 * side), b.H + 2), 1, 3);
                    break;
            }
        }

        /// <summary>Builds one piece of scenery, with its lit windows going into
        /// <paramref name="night"/>.</summary>
        private static void Scenery(MeshSet m, MeshSet night, SceneryItem item, double ground, bool snowy)
        {
            // Builds in the item's local frame. f is its facing and r its right-hand side; At(x,
            // y, z) goes x along f, y along r and z up from the item's ground point.
            var f = V(Geo.Dir(item.Rotation));
            var r = V(Geo.Right(item.Rotation));
            var up = MeshBuilder.Up;
            var o = P(item.Pos, ground);
            // The variant's absolute value picks palette entries and shape choices, so a negative
            // variant still gives valid indexes.
            var variant = Math.Abs(item.Variant);

            var roof = Roofs[variant % Roofs.Length];
            var wall = Walls[variant % Walls.Length];

            Point3D At(double x, double y, double z) => o + f * x + r * y + up * z;

            // Lays a box whose base sits at height z and whose centre is at (x, y) in the local
            // frame; glow selects the emissive material.
            void Row(uint color, double x, double y, double z, double l, double w, double h, bool glow = false)
                => m[color, emissive: glow].Box(At(x, y, z + h / 2), f, up, r, l, h, w);

            // Every roof goes white under snow.
            uint Roof(uint colour) => snowy ? 0xF2F6FAu : colour;

            void Chimney(double x, double y, double z) => Row(0x8A4A34, x, y, z, 4, 4, 9);

            // A row of dark panes on both long walls; some of them light up at night.
            void Windows(double length, double width, double z, double h, int each,
                double x0 = 0, double y0 = 0)
            {
                // Each pane is 45% of its bay, at most 5 wide, set just proud of a long wall. A
                // lit copy goes into night for two of every three panes. lit counts across both
                // sides, so with variant 0 and three panes per side, panes 0 and 3 stay dark.
                var bay = Math.Min(5, length / each * 0.45);
                var lit = 0;
                foreach (var side in new[] { -1, 1 })
                    for (int i = 0; i < each; i++, lit++)
                    {
                        var along = x0 - length / 2 + length * (i + 0.5) / each;
                        m[0x2E3B48].Box(At(along, y0 + side * (width / 2 + 0.05), z + h / 2), f, up, r, bay, h, 0.2);
                        if ((variant + lit) % 3 != 0)
                            night[0xFFD98A, emissive: true].Box(At(along, y0 + side * (width / 2 + 0.2), z + h / 2),
                                f, up, r, bay, h, 0.2);
                    }
            }

            // A band on every floor all the way round, with lit windows on all four walls.
            void NightBand(double length, double width, double bottom, double top,
                double floor, int each, double x0, double y0, uint band, bool ribbon = false)
            {
                var k = 0;
                // Floors start 0.35 of a floor above bottom and step one floor at a time while the
                // floor's middle stays below top. The office block (top 40, floor 6.5) gets six
                // floors, from 2.275 to 34.775.
                for (double z = bottom + floor * 0.35; z + floor * 0.5 < top; z += floor)
                {
                    var h = floor * 0.55;
                    // A ribbon band wraps the whole floor; otherwise a thin 0.5 strip runs just
                    // above the window line.
                    if (ribbon) Row(band, x0, y0, z, length + 0.3, width + 0.3, h);
                    else Row(band, x0, y0, z + h, length + 0.2, width + 0.2, 0.5);
                    // The long sides get each windows. The end walls get each·width/length with
                    // integer division, at least two; for the office block, 8·30/52 gives 4.
                    foreach (var (l, w, n, axis) in new[] {
                        (length, width, each, 0), (width, length, Math.Max(2, each * (int)width / (int)length), 1) })
                    {
                        foreach (var side in new[] { -1, 1 })
                            for (int i = 0; i < n; i++, k++)
                            {
                                // k runs on across floors, sides and walls, and (variant + 7k) % 3
                                // == 0 leaves one pane in three unlit.
                                if ((variant + k * 7) % 3 == 0) continue;
                                var t = -l / 2 + l * (i + 0.5) / n;
                                var pane = Math.Min(4.5, l / n * 0.6);
                                var at = axis == 0 ? At(x0 + t, y0 + side * (w / 2 + 0.3), z + h / 2)
                                                   : At(x0 + side * (w / 2 + 0.3), y0 + t, z + h / 2);
                                if (axis == 0) night[0xFFD98A, emissive: true].Box(at, f, up, r, pane, h * 0.8, 0.2);
                                else night[0xFFD98A, emissive: true].Box(at, f, up, r, 0.2, h * 0.8, pane);
                            }
                    }
                }
            }

            // A rooftop helipad: a deck, a ring of markers, an H (with a cross on a
            // hospital) and edge lights.
            void Helipad(double x, double z, bool medical)
            {
                // The deck height comes from the Heliports constants for a hospital or a terminal,
                // and a column fills from the given base z up to it.
                var deck = (medical ? Heliports.HospitalHeight : Heliports.TerminalHeight) + Heliports.PadDeck;
                const double size = Heliports.PadSize;
                Row(0x464C50, x, 0, z, size, size, deck - z);
                foreach (var i in Enumerable.Range(0, 16))
                {
                    // Sixteen markers every 22.5 degrees, 2.5 inside the pad edge.
                    var mark = Geo.Dir(i * 22.5) * (size / 2 - 2.5);
                    Row(medical ? 0xF4F4F2u : 0xE8C547u, x + mark.X, mark.Y, deck, 1.6, 1.6, 0.05);
                }
                if (medical)
                {
                    Row(0xC8202C, x, 0, deck, 15, 5.2, 0.07);
                    Row(0xC8202C, x, 0, deck, 5.2, 15, 0.07);
                }
                // Two uprights 6 apart and a crossbar make the H.
                Row(0xFFFFFF, x - 3, 0, deck + 0.02, 1.3, 8, 0.08);
                Row(0xFFFFFF, x + 3, 0, deck + 0.02, 1.3, 8, 0.08);
                Row(0xFFFFFF, x, 0, deck + 0.02, 6, 1.3, 0.08);
                // Eight glowing edge lights at 45-degree steps, 0.8 inside the edge.
                foreach (var i in Enumerable.Range(0, 8))
                {
                    var light = Geo.Dir(i * 45) * (size / 2 - 0.8);
                    Row(0x8FD18A, x + light.X, light.Y, deck, 0.8, 0.8, 0.5, glow: true);
                }
            }

            switch (item.Kind)
            {
                case SceneryKind.House:
                {
                    Row(wall, 0, 0, 0, 34, 24, 16);
                    Windows(34, 24, 6, 5, 3);
                    // Even variants get a hipped roof and odd ones a gabled Roof. The chimney goes
                    // to the -9 end when variant is a multiple of 3 and to +9 otherwise.
                    if (variant % 2 == 0) m[Roof(roof)].Hip(At(0, 0, 16), f, r, 34, 24, Step, 1.5);
                    else m[Roof(roof)].Roof(At(0, 0, 16), f, r, 34, 24, 11, 1.5);
                    Chimney(variant % 3 == 0 ? -9 : 9, -6, 18);
                    Row(0x6B4E3D, 17.1, 4, 0, 0.4, 5, 9);
                    break;
                }
                case SceneryKind.Cottage:
                    // Lower and stubbier than a house, with a deep thatch.
                    Row(wall, 0, 0, 0, 24, 18, 11);
                    Windows(24, 18, 3.5, 4, 2);
                    m[Roof(variant % 2 == 0 ? 0xC9A25Eu : 0x9A6A4Au)].Roof(At(0, 0, 11), f, r, 24, 18, 9, 1.5);
                    Chimney(9, 0, 13);
                    break;
                case SceneryKind.Shop:
                    Row(0x9DA3A8, 0, 0, 0, 42, 26, 15);
                    Windows(42, 26, 8, 4, 3);
                    Row(Paints[variant % 4], 0, 15, 8, 40, 5, 1); // shop front fascia
                    Row(0x2E3B48, 0, 13.1, 2, 30, 0.4, 6); // glazing
                    break;
                case SceneryKind.Station:
                    // The platform runs along the right-hand side at y = 18, longer than the
                    // building, under an awning held by five posts 22 apart.
                    Row(0xBDB6A8, 0, 18, 0, 112, 24, 3); // platform
                    Row(wall, 0, -4, 0, 70, 20, 18);
                    Windows(70, 20, 7, 6, 5, 0, -4);
                    m[Roof(0x6B4E3D)].Hip(At(0, -4, 18), f, r, 70, 20, Step, 1.5);
                    Chimney(-22, -9, 22);
                    Chimney(22, -9, 22);
                    Row(Roof(0x4F5D6B), 0, 14, 18, 96, 12, 1.2); // awning
                    for (int i = -2; i <= 2; i++) Row(0x3A3A3A, i * 22, 18, 3, 1.4, 1.4, 15); // posts
                    break;
                case SceneryKind.Church:
                    Row(0xC9C0B0, -4, 0, 0, 44, 22, 20);
                    Windows(44, 22, 7, 9, 3, -4, 0);
                    m[Roof(0x56606B)].Roof(At(-4, 0, 20), f, r, 44, 22, 13, 1.5);
                    Row(0xB3AA9C, 28, 0, 0, 18, 18, 42); // tower at the far end
                    m[Roof(0x3F4A55)].Spire(At(28, 0, 42), 9, 24);
                    break;
                case SceneryKind.Factory:
                    // Wide and flat, with several sawtooth bays on top.
                    Row(0x8A5A44, 0, 0, 0, 66, 44, 22);
                    Windows(66, 44, 8, 7, 5);
                    for (int i = 0; i < 6; i++)
                        m[Roof(0x6F7880)].Roof(At(-27.5 + i * 11, 0, 22), r, f, 44, 10, 5, 0); // saw-tooth
                    m[0x7A3F2E].Cylinder(At(24, 14, 22), At(24, 14, 70), 5, 10, cap: true); // stack
                    break;
                case SceneryKind.SignalBox:
                    // The little booth a signal man worked from, on its own base.
                    Row(0x8B4A2E, 0, 0, 0, 18, 14, Step); // base
                    Row(0xEDE6D6, 0, 0, Step, 18, 14, 8); // walls
                    Windows(18, 14, 11.5, 5, 2);
                    m[Roof(0x55402F)].Hip(At(0, 0, 18), f, r, 18, 14, 6, 1.5);
                    break;
                case SceneryKind.WaterTower:
                {
                    // Four legs at the corners of a 16-unit square carry the tank, which runs from
                    // 24 to 40.
                    foreach (var (x, y) in new[] { (-8.0, -8.0), (8.0, -8.0), (-8.0, 8.0), (8.0, 8.0) })
                        m[0x4A3A2C].Post(At(x, y, 0), ground + 24, 2);
                    m[0x7A5A3C].Cylinder(At(0, 0, 24), At(0, 0, 40), 11, 14, cap: true);
                    m[Roof(0x4A3422)].Cone(At(0, 0, 40), 12, 7, 14);
                    break;
                }
                case SceneryKind.EngineShed:
                {
                    // A long shed, open at both ends.
                    const double L = SceneryRenderer.EngineShedLength, W = SceneryRenderer.EngineShedWidth;
                    foreach (var side in new[] { -1, 1 }) Row(0x8E4A34, 0, side * (W / 2 - 2), 0, L, 4, 40); // side walls
                    foreach (var end in new[] { -1, 1 })
                        foreach (var side in new[] { -1, 1 })
                            Row(0x7A3D2A, end * (L / 2 - 2), side * (W / 2 - 6), 0, 5, 9, 40); // end piers
                    m[Roof(0x4F5459)].Roof(At(0, 0, 40), f, r, L, W, 16, 1.5);
                    Row(0x3A3E42, 0, 0, 54, L - 20, 8, 6); // ridge vent
                    foreach (var end in new[] { -L / 4, L / 4 }) Row(0x24282C, end, 0, 58, 6, 6, Step); // smoke vents
                    break;
                }
                case SceneryKind.Barn:
                    Row(0x9C2F24, 0, 0, 0, 46, 30, 18); // barn red
                    m[Roof(0x9C2F24)].Roof(At(0, 0, 18), f, r, 46, 30, 14, 1.5);
                    Row(0xF0E6D6, 0, 0, 31.5, 46, 1, 1); // cream ridge trim
                    break;
                case SceneryKind.Pine:
                    m[0x5A3A22].Cylinder(At(0, 0, 0), At(0, 0, 8), 1.6, 6, cap: true);
                    // Four tiers narrow upward: reach 11.5, 8.9, 6.3 and 3.7 from bases at 5,
                    // 12.5, 20 and 27.5. In winter each tier gets a smaller snow cone partway up.
                    for (int i = 0; i < 4; i++)
                    {
                        var reach = 11.5 - i * 2.6;
                        var drop = 14 - i * 1.5;
                        var base_ = 5 + i * 7.5;
                        m[i % 2 == 0 ? 0x285530u : 0x33603Au].Cone(At(0, 0, base_), reach, drop, 11);
                        if (snowy) m[0xF2F6FA].Cone(At(0, 0, base_ + drop * 0.45), reach * 0.58, drop * 0.58, 11);
                    }
                    break;
                case SceneryKind.Oak:
                {
                    // A trunk and a crown of lumpy balls.
                    m[0x5A3A22].Cylinder(At(0, 0, 0), At(0, 0, 13), 2.2, 6, cap: true);
                    uint light = variant % 2 == 0 ? 0x4E8B3Au : 0x5F9A40u;
                    uint shade = variant % 2 == 0 ? 0x3F7530u : 0x4E8434u;
                    // Six balls sit 7 out from the trunk, with the ring turned by variant radians
                    // so oaks differ, and a seventh ball crowns them.
                    for (int i = 0; i < 6; i++)
                    {
                        var a = i * Math.PI / 3 + variant;
                        m[i % 2 == 0 ? light : shade].Ball(
                            At(Math.Cos(a) * 7, Math.Sin(a) * 7, 17 + i % 3), 7.5, 6.5, 7);
                    }
                    m[light].Ball(At(0, 0, 22), 9, 8, 8);
                    if (snowy) m[0xF2F6FA].Ball(At(0, 0, 28.5), 6.5, 2, 8);
                    break;
                }
                case SceneryKind.Bush:
                    m[0x3F7A36].Ball(At(-2, 0, 4), 5, 4.5, 7);
                    m[0x4C8A40].Ball(At(2.5, -1, 4.5), 4.5, 4.5, 7);
                    if (snowy) m[0xF2F6FA].Ball(At(0, 0, 8), 4, 1.5, 7);
                    break;
                case SceneryKind.Rock:
                    m[0x7D776E].Ball(At(0, 0, 1), 9, 6, 7);
                    break;
                case SceneryKind.Person:
                    Figure(m, At(0, 0, 0), variant);
                    break;
                case SceneryKind.Crowd:
                    // Six figures in a loose cluster, each with its own variant so clothes and
                    // faces vary.
                    foreach (var (x, y, i) in new[] { (-8.0, -3.0, 0), (-3.0, 2.0, 1), (2.0, -4.0, 2), (7.0, 1.0, 3), (0.0, 6.0, 4), (-7.0, 6.0, 5) })
                        Figure(m, At(x, y, 0), variant + i);
                    break;
                case SceneryKind.Car:
                    Row(Paints[variant % Paints.Length], 0, 0, 1, 17, 8, 4);
                    Row(0x2E3B48, -1, 0, 5, 9, 7, 3.4); // cab
                    break;
                case SceneryKind.Lamp:
                    m[0x2A2A2A].Post(At(0, 0, 0), ground + 20, 0.9);
                    Row(0xFFF2B0, 0, 0, 20, 2.6, 2.6, 2.6, glow: true);
                    break;
                case SceneryKind.Signal:
                    m[0x222222].Post(At(0, 0, 0), ground + 22, 1.2);
                    Row(0x222222, 0, 0, 20, 3, 4, 8); // head case
                    // The lit aspect is chosen only by variant parity.
                    Row(variant % 2 == 0 ? 0x3BE36Bu : 0xE53935u, 1.6, 0, 25, 0.6, 2.4, 2.4, glow: true);
                    break;
                case SceneryKind.Bench:
                    Row(0x8A5A34, 0, 0, 1.6, 13, 4, 1);
                    Row(0x8A5A34, 0, -1.8, 2.6, 13, 0.6, 3);
                    break;
                case SceneryKind.TramStop:
                {
                    // The stop's shelter: four uprights, a glazed back, a flat roof and a
                    // bench, with a sign on a short post alongside it.
                    foreach (var x in new[] { -11.5, 11.5 })
                        foreach (var y in new[] { -5.0, 2.5 })
                            Row(0x5E6873, x, y, 0, 0.8, 0.8, 12);
                    Row(0xA9C4D6, 0, -5, 1, 23, 0.4, Step); // glazed back panel
                    Row(Roof(0x5E6873), 0, -1.2, 12, 26, 9, 0.8); // roof
                    Row(0x8A5A34, 0, -3, 2.6, 16, 2.6, 0.8); // bench
                    Row(0x2A2E32, 15, 5, 0, 0.7, 0.7, 16);
                    Row(0x1F5FAF, 15, 5, 14, 5, 0.6, 5); // sign on the post
                    break;
                }
                case SceneryKind.Hospital:
                {
                    // Size and height come from the Heliports constants. Helipad puts the deck at
                    // HospitalHeight + PadDeck, so the pad sits PadDeck above this roof.
                    const double L = Heliports.HospitalLength, W = Heliports.HospitalDepth, Z = Heliports.HospitalHeight;
                    Row(0xE6E3DC, 0, 0, 0, L, W, Z);
                    NightBand(L, W, 0, Z, 6.5, 10, 0, 0, 0x6E8FA8, true);
                    Row(Roof(0xB9BBB8), 0, 0, Z, L - 2, W - 2, 0.4);
                    // A red cross on a white panel on the roof.
                    Row(0xF4F4F2, -6, 0, Z + 0.4, 18, 22, 0.1);
                    Row(0xC8202C, -6, 0, Z + 0.5, 5, 16, 0.1);
                    Row(0xC8202C, -6, 0, Z + 0.5, 16, 5, 0.1);
                    // Roof plant, and an entrance canopy with bollards out front.
                    Row(0xB0B3B6, -L / 2 + 11, -W / 2 + 9.5, Z, 12, 9, 4);
                    Row(0xD8DADC, 2, W / 2 + 3.5, 8, 12, 9, 1);
                    foreach (var x in new[] { -3.5, 7.5 })
                        Row(0x8A8E92, x, W / 2 + 7.5, 0, 0.6, 0.6, 8);
                    // Casualty entrance.
                    Row(0xF4F4F2, -13, W / 2 + 7, 0, 14, 6.5, 7);
                    Row(0xC8202C, -13, W / 2 + 7, 3, 14.1, 6.6, 1.2);
                    Helipad(Heliports.HospitalPadX, Z, true);
                    break;
                }
                case SceneryKind.SubwayStation:
                    // An above-ground shelter over a stair entrance, with lit globes at
                    // the front and a lit sign at the back.
                    Row(Roof(0xA9A69E), 0, 0, 0, 28, 18, 0.3);
                    Row(0x141416, 0, 0, 0.1, 22, 12, 0.3); // mouth
                    // Steps run every 2.2 from -9 while below Step (10), laid along the forward
                    // axis.
                    for (double y = -9; y < Step; y += 2.2) Row(0x55524C, y, 0, 0.2, 0.4, 11.6, 0.25); // steps
                    foreach (var side in new[] { -6.5, 6.5 })
                    {
                        Row(0x24402E, 0.5, side, 6, 23, 0.5, 0.5); // eave beam
                        for (double y = -11; y <= 12; y += 4.6) Row(0x24402E, y, side, 0, 0.4, 0.4, 6); // posts
                        m[0x24402E].Post(At(-12.5, side * 1.15, 0), ground + 9, 0.4);
                        Row(0x9FE5A8, -12.5, side * 1.15, 9, 2.4, 2.4, 2.4, glow: true);
                    }
                    Row(0x24402E, 12, 0, 6, 0.5, 13, 0.5);
                    m[0x2A2E32].Post(At(13, 0, 0), ground + 15, 0.5);
                    Row(0xC8202C, 13, 0, 13, 0.6, 7, 6, glow: true);
                    Row(0xFFFFFF, 13.4, 0, 14.5, 0.1, 3.6, 3, glow: true);
                    break;
                case SceneryKind.Runway:
                {
                    // Straight along its own axis and dead level.
                    const double L = Airports.RunwayLength, W = Airports.RunwayWidth;
                    // The shoulders and tarmac are thin boxes just above the item's ground point.
                    // The runway is level whatever terrain lies under it, because only that one
                    // ground height is used.
                    Row(0x6E7175, 0, 0, 0.05, L + 6, W + 6, 0.2); // shoulders either side
                    Row(0x3B3E41, 0, 0, 0.1, L, W, 0.25);    // tarmac
                    foreach (var side in new[] { -1, 1 })
                        Row(0xF2F2EE, 0, side * (W / 2 - 2), 0.3, L - 3, 0.9, 0.1); // edge lines
                    // Centreline dashes, then threshold stripes at each end.
                    for (double x = -L / 2 + 52; x < L / 2 - 52; x += 21)
                        Row(0xF2F2EE, x + 6, 0, 0.3, 12, 1, 0.1);
                    // Eight threshold stripes 3.6 apart cross each end, with an extra 1.8 gap
                    // after the fourth, splitting them into two groups of four.
                    foreach (var end in new[] { -1, 1 })
                        for (int i = 0; i < 8; i++)
                            Row(0xF2F2EE, end * (L / 2 - 7.5), -W / 2 + 4 + i * 3.6 + (i >= 4 ? 1.8 : 0), 0.3, 9, 2, 0.1);
                    break;
                }
                case SceneryKind.Terminal:
                {
                    var halfLength = 82.0;
                    var width = Airports.TerminalDepth;
                    // The forecourt depth is the apron depth less half the terminal depth plus 12,
                    // laid on the +r face. The apron edge is a 12-deep strip on the -r side.
                    var forecourt = Airports.ApronDepth - width / 2 + 12;
                    const double Length = Airports.TerminalLength;
                    // The landside forecourt, and the apron edge on the airside.
                    Row(snowy ? 0xD4D8DCu : 0xB4B5B1u, 0, width / 2 + forecourt / 2, 0.05, Length + 24, forecourt, 0.3);
                    Row(0x45484B, 0, -width / 2 - 10, 0.05, Length + 8, 12, 0.25);
                    Row(0xD0D3D6, 0, 0, 0, Length, width, 15);
                    Row(0x6FA0C0, 0, width / 2 + 0.1, 2, Length - 3, 0.3, 11); // glazing
                    m[Roof(0xDADDE0)].Roof(At(0, 0, 15), f, r, Length, width, 4, 1.5); // long, shallow concourse roof
                    // One airbridge and post per Airports.GateX position, set 8 back along the
                    // building.
                    foreach (var gz in Airports.GateX)
                    {
                        // An airbridge out from each gate, on its own post.
                        Row(0xC9CDD1, gz - 8, width / 2 + 7.5, 5, 4.5, 15, 4.5);
                        Row(0x3A3F44, gz - 8, width / 2 + 14, 0, 1.5, 1.5, 5); // post
                    }
                    // Five service vehicles, 14 apart, shifted by variant % 6 so terminals differ.
                    for (int i = 0; i < 5; i++)
                        Row(0xF2C230, -halfLength + 19 + i * 14 + variant % 6, -width / 2 - 5.5, 0.3, 9, 4.5, 3.4); // service vehicles
                    // The terminal pad is given a base of 17, just above the 15-unit building, and
                    // takes its deck height from Heliports.
                    Helipad(Heliports.TerminalPadX, 17, false);
                    break;
                }
                case SceneryKind.ControlTower:
                {
                    const double H = 42;
                    m[0xC9C4BA].Cylinder(At(0, 0, 0), At(0, 0, H), 4, 12, cap: true);
                    m[0x9A958C].Cylinder(At(0, 0, H - 1.5), At(0, 0, H + 1), 9, 8, cap: true);
                    m[0x3E6E8C].Cylinder(At(0, 0, H + 1), At(0, 0, H + 8), 8.5, 8, cap: true);
                    m[Roof(0xD8DBDE)].Cylinder(At(0, 0, H + 8), At(0, 0, H + 9.5), 9.5, 8, cap: true);
                    m[0x55595D].Cylinder(At(-1.5, -1.5, H + 9.5), At(-1.5, -1.5, H + 17), 0.3, 5, cap: true);
                    Row(0xE53935, -1.5, -1.5, H + 17, 1.1, 1.1, 1.1, glow: true);
                    night[0xFFE6B0, emissive: true].Cylinder(At(0, 0, H + 2), At(0, 0, H + 7), 8.7, 8, cap: false);
                    break;
                }
                case SceneryKind.Skyscraper:
                {
                    // Three masses are stacked, each narrower and set further to the left (-1,
                    // then -2 along r). Window counts per wall are w/6: 6, 4 and 2.
                    var glass = CityGlass[variant % CityGlass.Length];
                    (double x, double w, double bottom, double top)[] masses =
                    {
                        (0, 40, 0, 72),           // podium
                        (-1, 28, 72, 102),        // tower
                        (-2, 16, 102, 120),       // set-back crown
                    };
                    foreach (var (x, w, bottom, top) in masses)
                    {
                        Row(glass, 0, x, bottom, w, w, top - bottom);
                        Row(Roof(0x8A9096), 0, x, top, w, w, 0.6); // ledge
                        NightBand(w, w, bottom, top, 6, (int)(w / 6), 0, x, 0x3A4048);
                    }
                    // Even variants get a flat cap; odd ones get a mast to 150 with a glowing tip.
                    if (variant % 2 == 0)
                        Row(0x3A3E42, 0, -2, 120.6, 11, 11, 0.3); // flat cap
                    else
                    {
                        m[0xCFD3D6].Cylinder(At(0, -2, 120), At(0, -2, 150), 0.7, 6, cap: true);
                        Row(0xE53935, 0, -2, 150, 1.4, 1.4, 1.4, glow: true);
                    }
                    break;
                }
                case SceneryKind.OfficeBlock:
                    Row(variant % 2 == 0 ? 0xC2BDB3u : 0xA9B0B5u, 0, 0, 0, 52, 30, 40);
                    NightBand(52, 30, 0, 40, 6.5, 8, 0, 0, 0x34404A, true);
                    Row(Roof(0x7D8288), 0, 0, 40, 52, 30, 0.6); // roof
                    Row(0xB0B3B6, -18.5, -7.5, 40, 9, 7, 6); // roof plant
                    Row(0x8FB4CF, 0, 0, 40, 32, 7, 1.2);
                    break;
                case SceneryKind.Apartments:
                {
                    var brick = CityBricks[variant % CityBricks.Length];
                    Row(brick, 0, 0, 0, 46, 30, 32);
                    // Four floors 7.5 apart. Balconies go on the +r face for every floor above the
                    // ground.
                    for (int i = 0; i < 4; i++)
                    {
                        Windows(46, 30, 2.5 + i * 7.5, 4.5, 5);
                        if (i > 0) // no balconies at ground level, where the door is
                            for (int k = 0; k < 5; k++)
                                Row(0xCFCFCF, -18 + k * 9, 16.5, i * 7.5 - 0.5, 6, 3, 0.8);
                    }
                    Row(Roof(0x6F6A64), 0, 0, 32, 46, 30, 0.6); // parapet
                    Row(brick, -13.5, -3, 32, 7, 8, 6); // rooftop wings
                    Row(brick, 13.5, -3, 32, 7, 8, 6);
                    m[0x8A6A4A].Cylinder(At(0, 4, 32), At(0, 4, 39), 4.2, 10, cap: true); // water tank
                    break;
                }
                case SceneryKind.DepartmentStore:
                {
                    Row(0xD8CDB4, 0, 0, 0, 58, 36, 26);
                    Windows(58, 36, 2, 7, 6);
                    Windows(58, 36, 14, 7, 6);
                    Row(Paints[variant % 4], 0, 20.5, 9.5, 52, 5, 0.8); // sign
                    Row(Roof(0x8A8780), 0, 0, 26, 58, 36, 0.6); // flat roof
                    // The dome takes a pale colour under snow and another otherwise.
                    m[snowy ? 0xE8EEF2u : 0x7FA8C4u].Ball(At(0, -1, 26.5), 9.5, 6, 12); // dome
                    m[0xD0D0D0].Cylinder(At(-25, 14, 26), At(-25, 14, 40), 0.4, 5, cap: true); // flagpole
                    Row(Paints[variant % 4], -22, 14, 36, 6, 0.3, 3.6); // flag
                    break;
                }
            }
        }

        /// <summary>Taxiways from an airport's own plan, each a paved strip with a
        /// yellow centre line.</summary>
        private static void Taxiways(MeshSet m, AirportPlan plan, Layout layout)
        {
            // Four straight runs are built per airport. The first runs at TaxiOffset between
            // points plan.R gives 15 inside each runway end. The others go from plan.R(70, 13) to
            // ExitOn, from Hold to the start end at offset 13, and from Link to ApronFront. The
            // paved box extends 8 past each end, while the centre line is exactly the run length.
            const double half = Airports.RunwayLength / 2;
            foreach (var (from, to) in new[] {
                (plan.R(-half + 15, Airports.TaxiOffset), plan.R(half - 15, Airports.TaxiOffset)),
                (plan.R(70, 13), plan.ExitOn),
                (plan.Hold, plan.R(-half + 15, 13)),
                (plan.Link, plan.ApronFront) })
            {
                var run = to - from;
                // Runs shorter than 1 unit are skipped, which also keeps the division by
                // run.Length away from near-zero lengths.
                if (run.Length < 1) continue;
                var mid = from + run / 2;
                // Height is taken only at the midpoint, so each strip is flat.
                var ground = layout.GroundHeight(mid);
                var along = V(run / run.Length);
                var across = V(Geo.Right(Geo.HeadingOf(run)));
                m[0x4A4D50].Box(P(mid, ground + 0.12), along, MeshBuilder.Up, across, run.Length + 16, 0.2, 16);
                m[0xE8C547].Box(P(mid, ground + 0.25), along, MeshBuilder.Up, across, run.Length, 0.05, 1.1);
            }
        }

        /// <summary>A body and a head.</summary>
        private static void Figure(MeshSet m, Point3D at, int variant)
        {
            // Clothes are picked by the variant's absolute value. The face colour uses variant % 3
            // directly, which gives three tones for the non-negative variants Scenery passes in.
            m[Clothes[Math.Abs(variant) % Clothes.Length]].Cylinder(at, at + new Vector3D(0, 7, 0), 1.8, 6, cap: true);
            m[variant % 3 == 0 ? 0x3B2A20u : variant % 3 == 1 ? 0xE0B080u : 0x8A5A3Au]
                .Ball(at + new Vector3D(0, 8.6, 0), 1.6, 1.6, 6);
        }

        /// <summary>The sky behind the scene: a gradient from the zenith down to the
        /// horizon colour, with stars scattered over it once night has fallen.</summary>
        public static Brush SkyFor(string backdrop, double darkness = 0, double warmth = 0, double overcast = 0)
        {
            // The zenith colour depends on the backdrop. It is greyed by 70% of overcast, pulled
            // toward a dusk colour by warmth, then toward a night colour by darkness. The horizon
            // uses HorizonColour, the same one ShowHorizon applies.
            var zenith = backdrop switch
            {
                "Desert" => 0x5C9BD6u,
                "Winter" => 0x8EA6BCu,
                _ => 0x4A8BD0u,
            };
            var grey = Paint.Rgb(0x8E959C);
            var top = Mix(Mix(Mix(Paint.Rgb(zenith), grey, overcast * 0.7), Paint.Rgb(0x3A2A5A), warmth),
                Paint.Rgb(0x050A1C), darkness);
            var horizon = HorizonColour(backdrop, darkness, warmth, overcast);
            // An angle of 90 degrees runs the gradient from top to bottom; the brush is frozen and
            // never changed afterwards.
            var sky = new LinearGradientBrush(top, horizon, 90);
            sky.Freeze();

            // Stars start at darkness 0.55, reach full strength at 0.9, and are scaled down by
            // cloud. Darkness 0.725 with overcast 0.2 gives 0.5 · 0.8 = 0.4. With no stars, the
            // plain gradient is returned.
            var stars = Math.Clamp((darkness - 0.55) / 0.35, 0, 1) * (1 - overcast);
            if (stars <= 0) return sky;

            var drawing = new DrawingGroup();
            using (var dc = drawing.Open())
            {
                // Stars are drawn over the gradient on a 1000 by 500 canvas, which the
                // DrawingBrush stretches to fill its target.
                dc.DrawRectangle(sky, null, new Rect(0, 0, 1000, 500));
                // A fixed seed places the same 260 stars on every call, so repeated calls give the
                // same star field.
                var rng = new Random(3);
                for (int i = 0; i < 260; i++)
                {
                    var x = rng.NextDouble() * 1000;
                    // Raising to 1.6 crowds the stars toward the top. They stop at 430 of 500 and
                    // dim toward the horizon by 1 - y/500.
                    var y = Math.Pow(rng.NextDouble(), 1.6) * 430;
                    var alpha = (0.35 + rng.NextDouble() * 0.65) * stars * (1 - y / 500);
                    // About one star in twelve is drawn larger.
                    var size = rng.Next(12) == 0 ? 1.4 : 0.8;
                    dc.DrawEllipse(Paint.Brush(Color.FromArgb((byte)(alpha * 255), 244, 242, 230)), null,
                        new Point(x, y), size, size);
                }
            }
            drawing.Freeze();
            var brush = new DrawingBrush(drawing) { Stretch = System.Windows.Media.Stretch.Fill };
            brush.Freeze();
            return brush;
        }

        /// <summary>
        /// Shadow reads only X and Z, treating each unit of fall as a shift of 0.5 in X and 0.65 in
        /// Z.
        /// </summary>
        public static readonly Vector3D SunDirection = new Vector3D(0.5, -1.0, 0.65);

        /// <summary>How far out each of the haze's concentric rings sits, matched with
        /// its own opacity.</summary>
        private static readonly (double Radius, double Alpha)[] HazeRings = {
            (300, 0.08), (550, 0.10), (900, 0.12), (1400, 0.13), (2100, 0.14),
        };

        private static readonly Color Snow = Paint.Rgb(0xF2F6FA);

        /// <summary>
        /// Roofs and Walls are chosen by variant modulo their five entries. Paints are chosen
        /// modulo 4 for fascias, signs and flags, so only the first four colours appear there, and
        /// modulo the full length for cars.
        /// </summary>
        private static readonly uint[] Roofs = { 0xB5523B, 0x6B4E3D, 0x4F5D6B, 0x8E3B2A, 0x5C6B4A };
        private static readonly uint[] Walls = { 0xE8DCC4, 0xD9C9A8, 0xC9B9A0, 0xEDE6D6, 0xBFAE94 };
        private static readonly uint[] Paints = { 0xD94A3A, 0x3A6FD9, 0xE8C547, 0x3FA66B, 0xEDEDED, 0x2F2F35 };
        private static readonly uint[] Clothes = { 0xC0392B, 0x2E86C1, 0xF1C40F, 0x27AE60, 0x8E44AD, 0xE67E22, 0x34495E };

        private static readonly uint[] CityGlass = { 0x5B8DB8, 0x4F9C9A, 0x8C7A5B, 0x6E7D8C };
        private static readonly uint[] CityBricks = { 0x9A5A44, 0xB07A5A, 0x8A6A58, 0xC49A74 }; // brick tones

        /// <summary>Everything <see cref="BuildWorld"/> produces for one layout.</summary>
        public sealed record World(
            Model3DGroup Model,
            Model3DGroup Lights,
            GeometryModel3D Cover,
            SolidColorBrush CoverTint,
            Model3DGroup Horizon,
            IReadOnlyList<(SolidColorBrush, double)> HorizonTints,
            Color HorizonHills,
            GeometryModel3D Shadows,
            Brush ShadowShade,
            Model3DGroup Haze,
            IReadOnlyList<HazeRing> HazeRings);

        /// <summary>A dark layer and a glow layer for one haze ring, both fading from
        /// the ring's own opacity at the bottom to nothing at the top.</summary>
        public sealed class HazeRing
        {
            /// <summary>
            /// Dark and Glow start as fully transparent gradients; nothing shows until Show sets
            /// their stops.
            /// </summary>
            public HazeRing(double alpha)
            {
                Alpha = alpha;
                Dark = Fading();
                Glow = Fading();
            }

            public double Alpha { get; }

            public LinearGradientBrush Dark { get; }

            public LinearGradientBrush Glow { get; }

            /// <summary>
            /// Three stops: the ones at 0 and 0.35 are given the ring's alpha by Show, and the one
            /// at 1 stays clear, so the lower 35% is solid and then fades to the top. Each call
            /// makes a new brush, so Dark and Glow are recoloured separately.
            /// </summary>
            private static LinearGradientBrush Fading()
            {
                var brush = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(0, 1) };
                brush.GradientStops.Add(new GradientStop(Colors.Transparent, 0));
                brush.GradientStops.Add(new GradientStop(Colors.Transparent, 0.35));
                brush.GradientStops.Add(new GradientStop(Colors.Transparent, 1));
                return brush;
            }

            /// <summary>
            /// Sets both brushes' stops: Dark in black and Glow in the given colour. Alpha is
            /// 255·Alpha·strength, clamped to 0–255. The radius-300 ring's 0.08 at strength 1 gives
            /// 20.
            /// </summary>
            public void Show(Color colour, double strength)
            {
                var alpha = (byte)Math.Clamp(255 * Alpha * strength, 0, 255);
                foreach (var (brush, tint) in new[] { (Dark, Colors.Black), (Glow, colour) })
                {
                    brush.GradientStops[0].Color = Color.FromArgb(alpha, tint.R, tint.G, tint.B);
                    brush.GradientStops[1].Color = Color.FromArgb(alpha, tint.R, tint.G, tint.B);
                    brush.GradientStops[2].Color = Color.FromArgb(0, tint.R, tint.G, tint.B);
                }
            }
        }

        /// <summary>
        /// One cross-section along a route. P is its ground-plane point, Dir and Right its forward
        /// and right directions from Geo, H the track height and Ground the terrain height under
        /// it. Covered and Raised are the layout's answers for that point at that height.
        /// </summary>
        private struct Sample
        {
            public Point P;
            public Vector Dir;
            public Vector Right;
            public double H;
            public double Ground;
            public bool Covered;
            public bool Raised;
        }
    }
}
