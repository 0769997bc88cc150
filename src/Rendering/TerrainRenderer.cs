/*
 * Paints a layout's terrain patches onto a WPF DrawingContext: lakes first, then hills and
 * mountains sorted by level so that higher ones overlap lower ones. Each patch is built back to
 * front from translucent ellipses, gradients and stream geometries. A raised patch gets a cast
 * shadow, a fading base, stepped rings, a hill or mountain top and a light overlay. A lake gets
 * shade, shore, pebbles and water, and "Winter" or "Desert" in land.Kind swaps or drops details.
 * Random detail comes from a Random seeded from the patch's size and position, so a patch that
 * doesn't move redraws the same every frame.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using LocoSim.Models;

namespace LocoSim.Rendering;

/// <summary>
/// Green areas (raised ellipses with a stepped climb) and lakes (flat water with a shimmer).
/// With several heights there are also higher ridges and mountains, drawn in order of their level.
/// </summary>
public static class TerrainRenderer
{
    /// <summary>
    /// Rings per level in Rise: a level-2 patch gets 6 rings, and a level-0 patch gets none because
    /// the ring loop never runs.
    /// </summary>
    private const int StepsPerLevel = 3;

    /// <summary>
    /// Painter's order: everything drawn later covers what came before. A null selection callback
    /// marks nothing as selected.
    /// </summary>
    public static void DrawAll(DrawingContext dc, Layout layout, Paint.Land land, Func<TerrainPatch, bool> selected)
    {
        // flat things first (lakes), then the ridges in order of height
        foreach (var t in layout.Terrain.Where(t => t.Kind == TerrainKind.Lake))
            Draw(dc, t, land, selected?.Invoke(t) ?? false);
        // OrderBy is a stable sort, so patches on the same level keep their layout order.
        foreach (var t in layout.Terrain.Where(t => t.Kind != TerrainKind.Lake).OrderBy(t => t.Level))
            Draw(dc, t, land, selected?.Invoke(t) ?? false);
    }

    /// <summary>
    /// Draws one patch, plus a dashed yellow outline 4 px outside both radii when the patch is
    /// selected.
    /// </summary>
    public static void Draw(DrawingContext dc, TerrainPatch t, Paint.Land land, bool selected)
    {
        if (t.Kind == TerrainKind.Lake) Lake(dc, t, land);
        else Rise(dc, t, land);
        // The outline comes after the patch body, so the body's shading never hides it.
        if (selected)
            dc.DrawEllipse(null, Paint.Dashed(Paint.Rgb(0xFFD54A, 255), 2.5, 4, 3), t.Center, t.Rx + 4, t.Ry + 4);
    }

    /// <summary>
    /// A ridge whose stepped rings climb to meet the top; the top is a hill meadow or a mountain face,
    /// and the whole thing is lit from the upper left.
    /// </summary>
    private static void Rise(DrawingContext dc, TerrainPatch t, Paint.Land land)
    {
        // The ridge reaches slope pixels beyond the top ellipse (Rx, Ry). The layers are drawn in
        // order: shadow, base, rings, top, light.
        var c = t.Center;
        bool mountain = t.Kind == TerrainKind.Mountain;
        double slope = t.Slope;
        // The seed depends only on the patch's geometry, so tufts, ridges, boulders and snow stay
        // the same from frame to frame. Reordering any rnd call in the top methods changes every
        // later random draw.
        var rnd = new Random((int)(t.Rx * 31 + t.Ry * 7 + t.Center.X * 3 + t.Center.Y));
        // The shadow offset grows with the height of the patch's level.
        var shadow = TrackRenderer.ShadowOf(Levels.HeightOf(t.Level) * 0.45);

        // soft cast shadow under the ridge, offset by its height
        var sh = new RadialGradientBrush(Color.FromArgb(70, 20, 30, 10), Color.FromArgb(0, 20, 30, 10));
        // Full shadow colour out to 60% of the radius, then a fade to transparent at the rim.
        sh.GradientStops[0].Offset = 0.6; sh.Freeze();
        // The shadow ellipse is a little smaller than the base (0.9 × slope instead of slope), so
        // it only peeks out on the offset side.
        dc.DrawEllipse(sh, null, c + shadow, t.Rx + slope * 0.9, t.Ry + slope * 0.9);

        // ground from the base to the top of the slope, fading out at the outer edge
        var groundDeep = new RadialGradientBrush();
        // The fraction of the base's radius where the top edge sits, taken on the tighter axis.
        // Example: Rx=100, Ry=60, slope=40 gives min(0.714, 0.6) = 0.6.
        double bandOffset = Math.Min(t.Rx / (t.Rx + slope), t.Ry / (t.Ry + slope));
        var groundShade = Paint.Shade(land.Hill, -0.06);
        // Solid ground up to 55% of the way from the top edge to the rim (0.6 + 0.4·0.55 = 0.82 in
        // the example), then a fade to transparent at the rim.
        groundDeep.GradientStops.Add(new GradientStop(groundShade, bandOffset + (1 - bandOffset) * 0.55));
        groundDeep.GradientStops.Add(new GradientStop(Color.FromArgb(0, groundShade.R, groundShade.G, groundShade.B), 1.0));
        groundDeep.Freeze();
        dc.DrawEllipse(groundDeep, null, c, t.Rx + slope, t.Ry + slope);

        // stepped rings that climb up to the top
        int bands = StepsPerLevel * t.Level;
        // A faint line on every ring makes the steps visible.
        var bandLine = Paint.Pen(Color.FromArgb(30, 30, 40, 20), 1.0, PenLineCap.Round);
        // Rings run from largest to smallest, so each smaller one is painted over the bigger one.
        for (int i = 1; i <= bands; i++)
        {
            // f runs from 1/bands up to exactly 1.
            double f = (double)i / bands;
            // The last ring (f=1) gets extra=0 and matches the top ellipse. Example with slope=40
            // and 6 rings: the first ring adds 40·(5/6)·0.62 ≈ 20.7 px.
            double extra = slope * (1 - f) * 0.62;              // radius added to the top
            // Higher rings shift more towards the upper left, up to slope·0.03 at f=1. That equals
            // the top's own offset, so the last ring lines up with the top.
            var lean = c + new Vector(-1, -1.3) * (f * slope * 0.03);
            // Mountain rings blend hill to mountain colour over the lower half and mountain to
            // light rock over the upper half. Hill rings go from slightly darker to slightly
            // lighter hill colour.
            var ring = mountain
                ? (f < 0.5 ? Mix(Paint.Shade(land.Hill, -0.04), land.Mountain, f * 2)
                           : Mix(land.Mountain, Paint.Shade(land.Rock, 0.25), (f - 0.5) * 2))
                : Mix(Paint.Shade(land.Hill, -0.08), Paint.Shade(land.Hill, 0.04), f);
            dc.DrawEllipse(Paint.Brush(ring), bandLine, lean, t.Rx + extra, t.Ry + extra);
        }

        // top, shifted a little towards the upper left — for a hill a meadow, for a mountain a rocky face
        var top = c + new Vector(-1, -1.3) * (slope * 0.03);
        // rnd is passed on so that the top's details continue the patch's seeded sequence.
        if (mountain) MountainTop(dc, t, land, top, rnd);
        else          HillTop(dc, t, land, top, rnd);

        // top light: bright from above and to the left, dark at the end of the slopes
        var light = new LinearGradientBrush { StartPoint = new Point(0.15, 0.1), EndPoint = new Point(0.85, 0.95) };
        // Light in the upper-left part of the box, clear in the middle band, and a darkening
        // towards the lower right.
        light.GradientStops.Add(new GradientStop(Color.FromArgb(55, 255, 250, 225), 0.0));
        light.GradientStops.Add(new GradientStop(Color.FromArgb(0, 255, 250, 225), 0.45));
        light.GradientStops.Add(new GradientStop(Color.FromArgb(0, 10, 20, 30), 0.55));
        light.GradientStops.Add(new GradientStop(Color.FromArgb(60, 10, 20, 30), 1.0));
        light.Freeze();
        // The radius slope·0.62 matches the extra radius that rings approach as f nears 0, so the
        // light covers the whole stepped climb but not the faded base.
        double lr = slope * 0.62;
        dc.DrawEllipse(light, null, c, t.Rx + lr, t.Ry + lr);
    }

    /// <summary>
    /// The meadow top: a radial gradient lit from the upper left, a faint outline, and grass tufts
    /// scattered inside 90% of the radii.
    /// </summary>
    private static void HillTop(DrawingContext dc, TerrainPatch t, Paint.Land land, Point c, Random rnd)
    {
        var top = new RadialGradientBrush(Paint.Shade(land.Hill, 0.1), land.Hill)
                  { GradientOrigin = new Point(0.38, 0.32), Center = new Point(0.45, 0.40) };
        top.Freeze();
        dc.DrawEllipse(top, Paint.Pen(Color.FromArgb(70, 30, 40, 20), 1.1, PenLineCap.Round), c, t.Rx, t.Ry);
        var tuft = Paint.Pen(Paint.Shade(land.Hill, -0.25), 1.0, PenLineCap.Round);
        // Tufts scale with the area: 70×50 gives 3500/700 = 5 tufts, and a small patch may get
        // none.
        int tufts = (int)(t.Rx * t.Ry / 700.0);
        for (int i = 0; i < tufts; i++)
        {
            Point b = Inside(c, t.Rx * 0.9, t.Ry * 0.9, rnd);
            // Each tuft is two short upward strokes, the second one 1.4 px to the right and
            // leaning right.
            dc.DrawLine(tuft, b, b + new Vector(-0.6, -3.2));
            dc.DrawLine(tuft, b + new Vector(1.4, 0), b + new Vector(1.8, -2.6));
        }
    }

    /// <summary>
    /// A rock top with a faded rim, 6–8 ridge lines from an off-centre summit, lit faces between
    /// them, boulders, and a snow cap except in desert land. The ridges, boulders and snow all draw
    /// from the same rnd sequence in that order.
    /// </summary>
    private static void MountainTop(DrawingContext dc, TerrainPatch t, Paint.Land land, Point c, Random rnd)
    {
        // This light rock colour matches the colour of the top ring in Rise.
        var rock = Paint.Shade(land.Rock, 0.25);
        double extra = t.Slope * 0.4;      // a fading rock ring around the top, like on the climb to it
        var fade = new RadialGradientBrush();
        // Solid rock out to the top edge (as a fraction of the enlarged radii), then a fade to
        // transparent.
        fade.GradientStops.Add(new GradientStop(rock, Math.Min(t.Rx / (t.Rx + extra), t.Ry / (t.Ry + extra))));
        fade.GradientStops.Add(new GradientStop(Color.FromArgb(0, rock.R, rock.G, rock.B), 1));
        fade.Freeze();
        dc.DrawEllipse(fade, null, c, t.Rx + extra, t.Ry + extra);

        dc.DrawEllipse(Paint.Brush(rock), null, c, t.Rx, t.Ry);

        // a six-to-eight-point star of ridge lines running out from a summit set a little up and to the left
        var focus = c + new Vector(-t.Rx * 0.08, -t.Ry * 0.10);
        // Next(3) returns 0–2, so n is 6, 7 or 8.
        int n = 6 + rnd.Next(3);
        var ridgeAngles = new List<double>(); var ridges = new List<List<Point>>();
        double phase = rnd.NextDouble() * Math.PI * 2;
        for (int i = 0; i < n; i++)
        {
            // Each angle keeps its even slot i/n of the turn, plus a jitter of at most a quarter
            // slot either way. Neighbours can never swap, so ridge i and ridge i+1 are always
            // adjacent around the summit.
            double ang = phase + (i + (rnd.NextDouble() - 0.5) * 0.5) / n * Math.PI * 2;
            ridgeAngles.Add(ang);
            // reach 1.2 lets the path try to run past the edge, but Wander stops it inside.
            var ridge = Wander(focus, ang, t, 1.2, rnd);
            // Wander always returns at least its start point, so ridge[^1] exists. The len > 0
            // check avoids dividing by zero when the tip sits on the centre.
            var tip = ridge[^1]; double len = t.Reach(tip);                  // extend the ridge a little past the edge
            if (len > 0) ridge.Add(c + (tip - c) / len * 1.15);
            ridges.Add(ridge);
        }

        // faces between neighbouring ridges, shaded by how they face the light
        double sun = Math.Atan2(-1.3, -1);
        // Each face's lighting value is kept so the snow cap can shade the faces that turn away
        // from the sun.
        var faces = new List<(Geometry Geo, double Lit)>();
        var starFade = new RadialGradientBrush();
        starFade.GradientStops.Add(new GradientStop(Colors.Black, 0.72));
        starFade.GradientStops.Add(new GradientStop(Colors.Transparent, 0.98));
        starFade.Freeze();
        // Everything drawn until the Pop, the faces and the ridge lines, fades out between 72% and
        // 98% of the mask's extent.
        dc.PushOpacityMask(starFade);                                   // faces fade out towards the edge
        for (int i = 0; i < n; i++)
        {
            // The modulo wraps the last face back to the first ridge.
            var line = ridges[i]; var next = ridges[(i + 1) % n];
            // The tip angles are measured in radius-scaled coordinates, so on an elliptic top they
            // follow the ellipse and not the pixel angle.
            double a1 = Math.Atan2((line[^1].Y - c.Y) / t.Ry, (line[^1].X - c.X) / t.Rx);
            double a2 = Math.Atan2((next[^1].Y - c.Y) / t.Ry, (next[^1].X - c.X) / t.Rx);
            // Adding 2π makes the arc walk forward from a1 to a2 even when the pair crosses the ±π
            // seam.
            if (a2 < a1) a2 += Math.PI * 2;
            var band = new StreamGeometry();
            using (var ctx = band.Open())
            {
                // The face is a closed outline: out along one ridge, around an arc at 1.15× the
                // radii, then back along the next ridge. The return loop stops at index 1, because
                // both ridges start at the summit, which closes the figure.
                ctx.BeginFigure(line[0], true, true);
                foreach (var p in line.Skip(1)) ctx.LineTo(p, true, true);
                for (double ang = a1; ang < a2; ang += 0.08) ctx.LineTo(new Point(c.X + Math.Cos(ang) * t.Rx * 1.15, c.Y + Math.Sin(ang) * t.Ry * 1.15), true, true);
                for (int j = next.Count - 1; j > 0; j--) ctx.LineTo(next[j], true, true);
            }
            band.Freeze();
            // Faces whose middle angle points towards the sun get lighter (up to +0.22). Faces
            // pointing away get darker (up to −0.30).
            double cos = Math.Cos((a1 + a2) / 2 - sun);
            var shade = Paint.Shade(rock, cos > 0 ? cos * 0.22 : cos * 0.30);
            // Stroking each face in its own colour hides the thin seams between neighbouring
            // faces.
            dc.DrawGeometry(Paint.Brush(shade), Paint.Pen(shade, 0.8, PenLineCap.Round), band);
            faces.Add((band, cos));
        }
        var stroke = Paint.Shade(rock, 0.30);
        var ridgePen = Paint.Pen(Color.FromArgb(150, stroke.R, stroke.G, stroke.B), 1.1, PenLineCap.Round);
        // default is a zero shift, so the ridges are drawn where they were computed, over the
        // faces.
        foreach (var line in ridges) Polyline(dc, ridgePen, line, default);
        dc.Pop();

        // scattered boulders over the whole top
        {
            // At least 6 boulders, plus one per 2500 px² of the top's Rx·Ry.
            int boulders = 6 + (int)(t.Rx * t.Ry / 2500);
            for (int i = 0; i < boulders; i++)
            {
                Point s = Inside(c, t.Rx * 0.85, t.Ry * 0.85, rnd);
                double r = 2.5 + rnd.NextDouble() * 4;
                // Each boulder is three ellipses: a dark shadow offset down-right, a rock body
                // with random brightness, and a small white highlight towards the upper left.
                dc.DrawEllipse(Paint.Brush(0, 55), null, s + new Vector(1.6, 2), r, r * 0.7);
                dc.DrawEllipse(Paint.Brush(Paint.Shade(land.Rock, rnd.NextDouble() * 0.2)), null, s, r, r * 0.7);
                dc.DrawEllipse(Paint.Brush(0xFFFFFF, 50), null, s + new Vector(-r * 0.3, -r * 0.25), r * 0.4, r * 0.3);
            }
        }

        // Desert mountains end here with no snow, and no rnd values are used for it.
        if (land.Kind == "Desert") return;
        var snowLine = new StreamGeometry();
        using (var ctx = snowLine.Open())
        {
            // The cap is centred on the summit point, not on the top's centre, and its base size
            // is 34% of the radii.
            double sx = t.Rx * 0.34, sy = t.Ry * 0.34;     // snow cap around the summit, reaching out along the ridges
            double ph = rnd.NextDouble() * 6, ph2 = rnd.NextDouble() * 6;
            // Each ridge gets a random depth between 0.15 and 0.70 of the cap radius, pushing the
            // snow out along that ridge.
            var depth = ridgeAngles.Select(_ => 0.15 + rnd.NextDouble() * 0.55).ToList();
            const int steps = 72;
            for (int s = 0; s < steps; s++)
            {
                double ang = s / (double)steps * Math.PI * 2;
                // Three sine waves with random phases make the cap's base edge wavy, within about
                // ±31% of the base radius.
                double rFrac = 1.0 + 0.16 * Math.Sin(2 * ang + ph) + 0.1 * Math.Sin(5 * ang + ph2) + 0.05 * Math.Sin(11 * ang + ph * 2);
                for (int i = 0; i < ridgeAngles.Count; i++)
                {
                    // IEEERemainder wraps the difference into [−π, π], so a ridge near angle 0
                    // also pushes the points just below 2π.
                    double d = Math.IEEERemainder(ang - ridgeAngles[i], Math.PI * 2);
                    // A narrow Gaussian bump: 0.17 rad away from a ridge it still adds about 38%
                    // of that ridge's depth.
                    rFrac += depth[i] * Math.Exp(-d * d / 0.03);
                }
                var pt = new Point(focus.X + Math.Cos(ang) * sx * rFrac, focus.Y + Math.Sin(ang) * sy * rFrac);
                // 72 points, closed by the figure's isClosed flag.
                if (s == 0) ctx.BeginFigure(pt, true, true); else ctx.LineTo(pt, true, true);
            }
        }
        snowLine.Freeze();
        var snowBrush = new LinearGradientBrush(Paint.Rgb(0xFFFFFF, 245), Paint.Rgb(0xBFD0E2, 235),
                                                new Point(0.25, 0.15), new Point(0.8, 0.9));
        snowBrush.Freeze();
        dc.DrawGeometry(snowBrush, null, snowLine);
        // Inside the cap only, faces turned away from the sun get a bluish shadow with alpha up to
        // 80 (at cos = −1), so the snow follows the same lighting.
        dc.PushClip(snowLine);
        foreach (var (geo, cos) in faces.Where(f => f.Lit < 0))
            dc.DrawGeometry(Paint.Brush(Color.FromArgb((byte)(-cos * 80), 0x46, 0x5F, 0x82)), null, geo);
        dc.Pop();
        dc.DrawGeometry(null, Paint.Pen(Paint.Rgb(0x9FB0C2, 90), 0.8, PenLineCap.Round), snowLine);
    }

    /// <summary>
    /// Builds a jittered path of up to `steps` segments from `from` along `heading`. The list
    /// always holds at least the start point.
    /// </summary>
    private static List<Point> Wander(Point from, double heading, TerrainPatch t, double reach, Random rnd, int steps = 6)
    {
        var line = new List<Point> { from };
        // The total length is reach·1.05 times the smaller radius. With reach 1.2 and 6 steps,
        // each step is 0.21 of the smaller radius.
        double step = reach * Math.Min(t.Rx, t.Ry) * 1.05 / steps;
        var p = from;
        for (int i = 0; i < steps; i++)
        {
            // The heading drifts by up to ±0.225 rad per step.
            heading += (rnd.NextDouble() - 0.5) * 0.45;
            // Scaling each axis by its radius over the smaller radius makes the path cover the
            // same fraction of the ellipse in every direction.
            p += new Vector(Math.Cos(heading) * step * t.Rx / Math.Min(t.Rx, t.Ry),
                            Math.Sin(heading) * step * t.Ry / Math.Min(t.Rx, t.Ry));
            // The loop stops before adding a point whose Reach exceeds 0.97, so the path ends
            // short of the edge instead of clipping it.
            if (t.Reach(p) > 0.97) break;
            line.Add(p);
        }
        return line;
    }

    /// <summary>
    /// Strokes an open, unfilled polyline with every point moved by shift. line needs at least one
    /// point.
    /// </summary>
    private static void Polyline(DrawingContext dc, Pen pen, List<Point> line, Vector shift)
    {
        var g = new StreamGeometry();
        using (var ctx = g.Open())
        {
            ctx.BeginFigure(line[0] + shift, false, false);
            for (int i = 1; i < line.Count; i++) ctx.LineTo(line[i] + shift, true, true);
        }
        g.Freeze();
        dc.DrawGeometry(null, pen, g);
    }

    /// <summary>
    /// Strokes one quadratic Bézier from a to b, bent towards via. The lake shimmer uses it for
    /// small arcs.
    /// </summary>
    private static void Ridge(DrawingContext dc, Pen pen, Point a, Point via, Point b)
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

    /// <summary>
    /// Layers, back to front: a wide soft shade, the shore ring, pebbles, water, a bank shadow and
    /// an outline. Then, depending on land kind: ice and cracks (Winter), or shimmer, followed by
    /// reeds and lilies unless Desert.
    /// </summary>
    private static void Lake(DrawingContext dc, TerrainPatch t, Paint.Land land)
    {
        var c = t.Center;
        // Different multipliers from Rise, but still seeded only from geometry, so each lake
        // redraws the same.
        var rnd = new Random((int)(t.Rx * 17 + t.Ry * 5 + t.Center.X * 3 + t.Center.Y));
        bool winter = land.Kind == "Winter";
        bool desert = land.Kind == "Desert";

        // a shade (wider, softer: like a shadow)
        var shadowTint = desert ? Paint.Rgb(0x7E9A4A, 255) : Paint.Shade(land.Shore, -0.05);
        var shade = new RadialGradientBrush();
        // The shade starts fading at the water's edge and reaches clear 26 px further out.
        // Example: Rx=80, Ry=40 gives min(80/106, 40/66) ≈ 0.61.
        double inner = Math.Min(t.Rx / (t.Rx + 26), t.Ry / (t.Ry + 26));
        shade.GradientStops.Add(new GradientStop(Color.FromArgb(200, shadowTint.R, shadowTint.G, shadowTint.B), inner));
        shade.GradientStops.Add(new GradientStop(Color.FromArgb(0, shadowTint.R, shadowTint.G, shadowTint.B), 1));
        shade.Freeze();
        // The shore, 8 px wider than the water, is drawn over the inner part of this shade.
        dc.DrawEllipse(shade, null, c, t.Rx + 26, t.Ry + 26);

        // the shore
        dc.DrawEllipse(Paint.Brush(land.Shore), null, c, t.Rx + 8, t.Ry + 8);

        // pebbles along the shore
        for (int i = 0; i < (int)((t.Rx + t.Ry) / 4); i++)
        {
            // Pebble count is (Rx+Ry)/4. Each sits at 102–107% of a radius that is 4 px past the
            // water, so it lies around the outer part of the shore.
            double a = rnd.NextDouble() * Math.PI * 2;
            double f = 1.02 + rnd.NextDouble() * 0.05;
            var p = new Point(c.X + Math.Cos(a) * (t.Rx + 4) * f, c.Y + Math.Sin(a) * (t.Ry + 4) * f);
            dc.DrawEllipse(Paint.Brush(Paint.Shade(land.Shore, -0.15 - rnd.NextDouble() * 0.15)), null, p, 1.3, 1.0);
        }

        // water: deeper in the middle, lighter towards the edge
        var water = new RadialGradientBrush { GradientOrigin = new Point(0.45, 0.42) };
        // Dark in the middle, the plain water colour by 60%, a light teal-tinted band near the
        // edge, and a shore-tinted rim.
        water.GradientStops.Add(new GradientStop(Paint.Shade(land.Water, -0.22), 0.0));
        water.GradientStops.Add(new GradientStop(Paint.Shade(land.Water, -0.02), 0.6));
        water.GradientStops.Add(new GradientStop(
            Paint.Shade(Mix(land.Water, Paint.Rgb(0x6FC3B8, 255), 0.35), 0.3), 0.93));
        water.GradientStops.Add(new GradientStop(
            Paint.Shade(Mix(land.Water, land.Shore, 0.45), 0.15), 1.0));
        water.Freeze();
        dc.DrawEllipse(water, null, c, t.Rx, t.Ry);

        // a shadow from the upper bank plus an outline
        var bankShadow = new LinearGradientBrush { StartPoint = new Point(0.2, 0.1), EndPoint = new Point(0.6, 0.6) };
        // Darkens only the upper-left part of the water, as if the bank there casts a shadow.
        bankShadow.GradientStops.Add(new GradientStop(Color.FromArgb(70, 0, 20, 30), 0.0));
        bankShadow.GradientStops.Add(new GradientStop(Color.FromArgb(0, 0, 20, 30), 0.45));
        bankShadow.Freeze();
        dc.DrawEllipse(bankShadow, null, c, t.Rx, t.Ry);
        dc.DrawEllipse(null, Paint.Pen(Paint.Shade(land.Water, -0.3), 1.2, PenLineCap.Round), c, t.Rx, t.Ry);

        // Ice covers the water, so the shimmer, reeds and lilies below are skipped.
        if (winter)
        {
            // winter: ice. A pale cap from the top plus a few cracks. "Shimmer" makes no sense for ice.
            var ice = new LinearGradientBrush(Color.FromArgb(150, 240, 248, 255), Color.FromArgb(40, 240, 248, 255),
                                              new Point(0.2, 0.1), new Point(0.8, 0.9));
            ice.Freeze();
            dc.DrawEllipse(ice, null, c, t.Rx, t.Ry);
            var crack = Paint.Pen(Paint.Rgb(0xFFFFFF, 170), 1.0, PenLineCap.Round);
            for (int i = 0; i < 5; i++)
            {
                // Five cracks, each a chain of three segments that starts inside 70% of the radii.
                // Each segment moves by less than 30 px across and 22 px down or up.
                var p = Inside(c, t.Rx * 0.7, t.Ry * 0.7, rnd);
                for (int j = 0; j < 3; j++)
                {
                    var q = p + new Vector(Spread(rnd) * 30, Spread(rnd) * 22);
                    dc.DrawLine(crack, p, q);
                    p = q;
                }
            }
            return;
        }

        // shimmer — light arcs on the open water, away from the shore
        var shine = Paint.Pen(Color.FromArgb(110, 255, 255, 255), 1.1, PenLineCap.Round);
        {
            // At least 5 shimmer arcs, plus one per 2500 px² of Rx·Ry, placed inside 75% of the
            // radii and away from the shore.
            int shines = 5 + (int)(t.Rx * t.Ry / 2500);
            for (int i = 0; i < shines; i++)
            {
                Point p = Inside(c, t.Rx * 0.75, t.Ry * 0.75, rnd);
                double hw = 5 + rnd.NextDouble() * 8;
                // Each arc is 10–26 px wide and bows 2 px upward.
                Ridge(dc, shine, p - new Vector(hw, 0), p + new Vector(0, -2), p + new Vector(hw, 0));
            }
        }

        // Desert lakes keep the shimmer but get no reeds or lily pads.
        if (desert) return;

        // reeds along the shore, some with a small head
        var reed = Paint.Pen(Paint.Rgb(0x4F6E2C, 255), 1.1, PenLineCap.Round);
        var reedHead = Paint.Brush(0x6A4A2A, 255);
        {
            // 3 to 5 clumps at random angles. Each clump has 9 strokes rooted at 90–100% of the
            // radii, just inside the water's edge.
            int reedClumps = 3 + rnd.Next(3);
            for (int i = 0; i < reedClumps; i++)
            {
                double a = rnd.NextDouble() * Math.PI * 2;
                for (int strokes = 0; strokes < 9; strokes++)
                {
                    double ea = a + Spread(rnd) * 0.12;
                    double f = 0.9 + rnd.NextDouble() * 0.1;
                    var from = new Point(c.X + Math.Cos(ea) * t.Rx * f, c.Y + Math.Sin(ea) * t.Ry * f);
                    // The horizontal lean runs from −3 to +1 px, so stalks tilt mostly left. Each
                    // stalk is 5–8 px tall.
                    var to = from + new Vector(Spread(rnd) * 2 - 1, -5 - rnd.NextDouble() * 3);
                    dc.DrawLine(reed, from, to);
                    // Strokes 0, 3 and 6 get a head, so there are three heads per clump.
                    if (strokes % 3 == 0) dc.DrawEllipse(reedHead, null, to, 0.9, 1.6);
                }
            }
        }

        // a few clusters of lily pads, some with a pale flower
        var lilyPad = Paint.Brush(0x5E8E3A, 255);
        var lilyFlower = Paint.Brush(0xF4D8E8, 255);
        {
            // 2 to 4 clusters, each centred at 75% of the radii in a random direction, with four
            // pads spread around it.
            int clusters = 2 + rnd.Next(3);
            for (int i = 0; i < clusters; i++)
            {
                double a = rnd.NextDouble() * Math.PI * 2;
                var p = new Point(c.X + Math.Cos(a) * t.Rx * 0.75, c.Y + Math.Sin(a) * t.Ry * 0.75);
                for (int k = 0; k < 4; k++)
                {
                    var q = p + new Vector(Spread(rnd) * 9, Spread(rnd) * 7);
                    double r = 2.4 + rnd.NextDouble() * 2;
                    dc.DrawEllipse(Paint.Brush(0x1E3A40, 60), null, q + new Vector(0.8, 1), r, r * 0.9);
                    dc.DrawEllipse(lilyPad, Paint.Pen(Paint.Rgb(0x3F6A28, 255), 0.6, PenLineCap.Round), q, r, r * 0.9);
                    // Only the first pad of every other cluster (i = 0, 2) gets a flower.
                    if (k == 0 && i % 2 == 0) dc.DrawEllipse(lilyFlower, null, q + new Vector(0.5, -0.5), 1.3, 1.3);
                }
            }
        }
    }

    // --- helpers ----------------------------------------------------------

    private static Color Mix(Color a, Color b, double t)
    {
        // The local function reads t when it is called, which is after the clamp on the next line,
        // so it always uses the clamped value. Example: mixing channel 0 with 200 at t=0.25 gives
        // 50. Alpha is mixed too.
        byte L(byte x, byte y) => (byte)(x + (y - x) * t);
        t = Math.Clamp(t, 0, 1);
        return Color.FromArgb(L(a.A, b.A), L(a.R, b.R), L(a.G, b.G), L(a.B, b.B));
    }

    /// <summary>
    /// Returns a random point inside an ellipse of radii rx, ry around c. It uses exactly two
    /// random draws.
    /// </summary>
    private static Point Inside(Point c, double rx, double ry, Random rnd)
    {
        double a = rnd.NextDouble() * Math.PI * 2;
        // Without the square root, half the points would fall within half the radius, crowding the
        // centre.
        double f = Math.Sqrt(rnd.NextDouble());              // uniformly inside the ellipse
        return new Point(c.X + Math.Cos(a) * f * rx, c.Y + Math.Sin(a) * f * ry);
    }

    /// <summary>
    /// The sum of two uniform values minus 1 lies in (−1, 1) and has a triangular distribution
    /// peaked at 0.
    /// </summary>
    private static double Spread(Random rnd) => rnd.NextDouble() + rnd.NextDouble() - 1; // more toward zero
}
