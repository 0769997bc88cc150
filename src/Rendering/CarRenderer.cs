/*
 * Draws top-down rolling-stock illustrations into a WPF DrawingContext, each centred on the origin
 * with the car's length along X and its width along Y. Draw is the only public entry point. It
 * looks up a frozen DrawingGroup for a car kind and cargo in a static cache. On a miss it records
 * one through Make, which reads the car's length and width from Car and hands off to a per-kind
 * body method. The body methods build on shared helpers: Across for banded bodies, Dome for round
 * caps, Rounded, Windows, Buffers, and Nose for tapered ends. Variants facing the other way push a
 * horizontal mirror, draw the forward shape and then pop the mirror, so every shape is written
 * facing +X.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using LocoSim.Models;

namespace LocoSim.Rendering;

/// <summary>
/// Every rolling-stock illustration, drawn top-down: a car is centred on the origin with its
/// length along X and its width along Y.  Pieces that differ with the way they face (a leading
/// nose) are drawn facing +X and mirrored for the rear variants.
/// </summary>
public static class CarRenderer
{
    /// <summary>
    /// Cache of recorded drawings keyed by kind and cargo. Entries are added on first use and never
    /// removed. Cargo is part of the key even for kinds that ignore it, so a coach requested with
    /// two different loads is recorded twice.
    /// </summary>
    private static readonly Dictionary<(CarKind, Cargo), Drawing> Made = new();

    /// <summary>
    /// Shared by TramEnd and TramMiddle so that the end and middle sections of a tram match.
    /// </summary>
    private static readonly Color TramWhite = Paint.Rgb(0xEEF0F2);
    private static readonly Color TramBlue = Paint.Rgb(0x1F5FAF);
    /// <summary>
    /// Shared by every SubwayCar variant. SubwayRed paints both the side stripes and the cab end.
    /// </summary>
    private static readonly Color SubwaySteel = Paint.Rgb(0xC4CACF);
    private static readonly Color SubwayRed = Paint.Rgb(0xC8202C);

    /// <summary>
    /// Draws in car-local units centred on the origin, so the caller places and turns the car by
    /// transforming dc before this call.
    /// </summary>
    public static void Draw(DrawingContext dc, CarKind kind, Cargo load = Cargo.None)
    {
        // Each drawing is built once per kind and load and reused on every repaint.
        if (!Made.TryGetValue((kind, load), out Drawing? cached))
        {
            var g = new DrawingGroup();
            // Make records into the group while the context is open. Disposing the context at the
            // end of the using completes the content before the group is frozen.
            using (DrawingContext c = g.Open())
                Make(c, kind, load);
            // Freezing makes the group read-only, so the instance kept in the cache cannot be
            // changed by later code.
            g.Freeze();
            cached = Made[(kind, load)] = g;
        }
        dc.DrawDrawing(cached);
    }

    private static void Make(DrawingContext dc, CarKind kind, Cargo load)
    {
        // Both dimensions come from Car, so each body method scales to its kind's size. The body
        // rectangle is that footprint, starting at (-L/2, -W/2).
        double L = Car.LengthOf(kind), W = Car.WidthOf(kind);
        var body = new Rect(-L / 2, -W / 2, L, W);

        // A kind with no case records nothing, and that empty group is still cached and drawn.
        switch (kind)
        {
            case CarKind.SteamLoco:  SteamLoco(dc, L, W);        break;
            case CarKind.Tender:     Tender(dc, L, W);            break;
            // Buffers go down before the body so the body covers the inner edge of each buffer
            // head, which reaches 0.2 inside the end.
            case CarKind.Coach:      Buffers(dc, L, W); Coach(dc, body); break;
            case CarKind.Boxcar:     Buffers(dc, L, W); Boxcar(dc, body, load); break;
            case CarKind.Caboose:    Buffers(dc, L, W); Caboose(dc, body); break;
            // Each mirrored variant shares its method with the forward one and passes a flag that
            // switches the mirror on.
            case CarKind.PowerCarRear:
            case CarKind.PowerCar:   PowerCar(dc, L, W, kind == CarKind.PowerCarRear); break;
            case CarKind.HsCoach:    HsCoach(dc, body);           break;
            case CarKind.MonoCab:
            case CarKind.MonoCabRear: MonoCab(dc, L, W, kind == CarKind.MonoCabRear); break;
            case CarKind.DieselLoco: DieselLoco(dc, L, W);        break;
            case CarKind.TramEnd:
            case CarKind.TramEndRear: TramEnd(dc, L, W, kind == CarKind.TramEndRear); break;
            case CarKind.TramMiddle: TramMiddle(dc, body);         break;
            case CarKind.TrolleyCar: TrolleyCar(dc, L, W);         break;
            case CarKind.SubwayCab:
            // SubwayCar takes a side rather than a flag: 1 for a cab at +X, -1 for a cab mirrored
            // to -X, and 0 for no cab.
            case CarKind.SubwayCabRear: SubwayCar(dc, L, W, kind == CarKind.SubwayCabRear ? -1 : 1); break;
            case CarKind.SubwayCar:  SubwayCar(dc, L, W, 0);       break;
            // MonoCar reuses MonoCab's paint, roof band and window spacing on a plain rounded
            // body. The band and windows are kept 3 and 6 in from each end, so both ends match.
            case CarKind.MonoCar:    Rounded(dc, body, Paint.Rgb(0x1FA2A6), 5);
                dc.DrawRectangle(Across(Paint.Rgb(0xF2F2F2), 0.12, -0.15), null,
                    new Rect(-L / 2 + 3, -2.6, L - 6, 5.2));
                Windows(dc, -L / 2 + 6, L / 2 - 6, W / 2 - 1.6, 7, 4.2); break;
        }
    }

    // ------------------------------------------------------------------ materials

    private static Brush Across(Color c, double light = 0.22, double dark = -0.32)
    {
        // A band across the width, brighter along the middle: the look of a rounded body.
        var b = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(0, 1) };
        // With the default bounding-box mapping, the stops run across the width of any shape. They
        // are dark at both edges, full highlight at 0.45, and reduced amounts at 0.22 and 0.7, so
        // the bright band sits slightly towards -Y. With the defaults the shade amounts are -0.32,
        // 0.088, 0.22, 0.044 and -0.32.
        b.GradientStops.Add(new GradientStop(Paint.Shade(c, dark), 0.0));
        b.GradientStops.Add(new GradientStop(Paint.Shade(c, light * 0.4), 0.22));
        b.GradientStops.Add(new GradientStop(Paint.Shade(c, light), 0.45));
        b.GradientStops.Add(new GradientStop(Paint.Shade(c, light * 0.2), 0.7));
        b.GradientStops.Add(new GradientStop(Paint.Shade(c, dark), 1.0));
        b.Freeze();
        return b;
    }

    /// <summary>
    /// The gradient origin sits at 0.45 rather than 0.5, which moves the highlight slightly towards
    /// -Y, matching the band in Across.
    /// </summary>
    private static Brush Dome(Color c, double light = 0.35, double dark = -0.3)
    {
        // A low dome: lit at its centre, shaded at its rim.  Used for every raised cap.
        var b = new RadialGradientBrush(Paint.Shade(c, light), Paint.Shade(c, dark))
            { GradientOrigin = new Point(0.5, 0.45) };
        b.Freeze();
        return b;
    }

    /// <summary>
    /// Fills r with the banded material of c at default strengths and outlines it in a -0.5 shade
    /// of the same colour, so body and edge stay related for any colour passed in.
    /// </summary>
    private static void Rounded(DrawingContext dc, Rect r, Color c, double corner)
    {
        dc.DrawRoundedRectangle(Across(c), Paint.Pen(Paint.Shade(c, -0.5), 0.8, PenLineCap.Round),
            r, corner, corner);
    }

    /// <summary>
    /// Draws a row of paired panes, one near each long side at -y and +y. A pane is placed every
    /// spacing units from 'from' while it still ends by 'to'. Spacing must be positive, or the loop
    /// never ends.
    /// </summary>
    private static void Windows(DrawingContext dc, double from, double to, double y, double spacing,
        double size)
    {
        var glass = Paint.Brush(0x24303C, 200);
        // The 0.01 slack keeps a pane that ends exactly at 'to' from being dropped by rounding.
        // For from 0, to 20, spacing 6 and size 3.6, panes start at 0, 6 and 12. The next pane, at
        // 18, would end at 21.6, so the row stops at three pairs.
        for (double x = from; x + size <= to + 0.01; x += spacing)
        {
            // The offsets of -0.6 and -0.5 make the two panes exact mirror images across the
            // centre line.
            dc.DrawRectangle(glass, null, new Rect(x, -y - 0.6, size, 1.1));
            dc.DrawRectangle(glass, null, new Rect(x, y - 0.5, size, 1.1));
        }
    }

    /// <summary>
    /// Draws two buffer heads at each end, 3.5 in from each side and 1.2 beyond the body. A coupler
    /// bar sits on the centre line at each end.
    /// </summary>
    private static void Buffers(DrawingContext dc, double L, double W)
    {
        foreach (double x in new[] { -L / 2 - 1.2, L / 2 + 1.2 })
        {
            foreach (double y in new[] { -W / 2 + 3.5, W / 2 - 3.5 })
                dc.DrawEllipse(Dome(Paint.Rgb(0x6A6E72), 0.3, -0.3), Paint.Pen(0x1A1A1A, 0.5), new Point(x, y), 1.4, 1.4);
            dc.DrawRectangle(Paint.Brush(0x1A1A1A), null, new Rect(x - 1, -0.7, 2, 1.4));
        }
    }

    // ------------------------------------------------------------------ bodies

    private static void SteamLoco(DrawingContext dc, double L, double W)
    {
        // Frame and the buffer beam at the front end.
        dc.DrawRectangle(Paint.Brush(0x232325), Paint.Pen(0x0E0E0E, 0.6), new Rect(-L / 2, -W / 2 + 0.8, L, W - 1.6));
        // The buffer beam covers the last 2.6 of the frame at +X, the end the engine faces. Buffer
        // heads are drawn only at that end; the -X end next to the tender gets none.
        dc.DrawRectangle(Paint.Brush(0xB0281E), Paint.Pen(0x5A140E, 0.5), new Rect(L / 2 - 2.6, -W / 2 + 0.8, 2.6, W - 1.6));
        foreach (double y in new[] { -W / 2 + 3.5, W / 2 - 3.5 })
            dc.DrawEllipse(Dome(Paint.Rgb(0x6A6E72)), Paint.Pen(0x1A1A1A, 0.5), new Point(L / 2 + 1, y), 1.4, 1.4);

        // Boiler and smokebox.
        var boiler = new Rect(-L / 2 + 16, -5.4, L - 19, 10.8);
        // The boiler runs from 16 in from the rear, where the cab ends, to 3 short of the front.
        // The smokebox covers the boiler's front 10.
        dc.DrawRoundedRectangle(Across(Paint.Rgb(0x2A2B2E), 0.32, -0.45), null, boiler, 2, 2);
        dc.DrawRectangle(Across(Paint.Rgb(0x3A3B3E), 0.25, -0.45), null, new Rect(L / 2 - 13, -5.4, 10, 10.8));

        // Boiler bands and the handrails along both sides.
        var band = Paint.Pen(0xC9A14A, 0.9);
        // Bands start 22 from the rear and stop before L/2 - 14, so none falls on the smokebox,
        // which starts at L/2 - 13.
        for (double x = -L / 2 + 22; x < L / 2 - 14; x += 8)
            dc.DrawLine(band, new Point(x, -5.1), new Point(x, 5.1));
        var rail = Paint.Pen(0xB9BCC0, 0.45);
        dc.DrawLine(rail, new Point(-L / 2 + 17, -4.6), new Point(L / 2 - 5, -4.6));
        dc.DrawLine(rail, new Point(-L / 2 + 17, 4.6), new Point(L / 2 - 5, 4.6));

        // Stack, then a second dome further back.
        dc.DrawEllipse(Dome(Paint.Rgb(0x2E2F32), 0.3, -0.3), Paint.Pen(0x0A0A0A, 0.6), new Point(L / 2 - 8, 0), 3.4, 3.4);
        // A dark disc inside the stack cap shows its open top.
        dc.DrawEllipse(Paint.Brush(0x0A0A0A), null, new Point(L / 2 - 8, 0), 2.2, 2.2);
        dc.DrawEllipse(Dome(Paint.Rgb(0x2E2F32)), null, new Point(L / 2 - 20, 0), 2.2, 2.2);

        // Brass domes on the boiler.
        dc.DrawEllipse(Dome(Paint.Rgb(0xC9A14A), 0.4, -0.25), Paint.Pen(0x7A5A1E, 0.5),
            new Point(2, 0), 3.2, 3.2);
        dc.DrawEllipse(Dome(Paint.Rgb(0xC9A14A), 0.4, -0.25), null, new Point(-8, 0), 1.6, 1.6);

        // Whistle, then the cab at the rear end.
        dc.DrawLine(Paint.Pen(0xD9B65C, 0.8), new Point(-5, -1.4), new Point(-5, 1.4));
        // The cab at -X, 16 long. It is drawn after the boiler so that
        // it covers the boiler's rear.
        var cab = new Rect(-L / 2, -W / 2, 16, W);
        dc.DrawRoundedRectangle(Across(Paint.Rgb(0x2F3034), 0.25, -0.45), Paint.Pen(0x0E0E0E, 0.7),
            cab, 1.5, 1.5);
        // Roof vent and the cab's rear opening.
        dc.DrawRectangle(Paint.Brush(0x46474B), null, new Rect(-L / 2 + 6, -1.6, 4, 3.2));
        // A dark strip 1.4 deep on the rear face, inset 2.5 from each side, marks the cab opening
        // towards the tender.
        dc.DrawRectangle(Paint.Brush(0x111111), null, new Rect(-L / 2, -W / 2 + 2.5, 1.4, W - 5));
    }

    private static void Tender(DrawingContext dc, double L, double W)
    {
        // Buffers go first so the tender body covers their inner edges.
        Buffers(dc, L, W);
        dc.DrawRoundedRectangle(Across(Paint.Rgb(0x26272A), 0.2, -0.4), Paint.Pen(0x0E0E0E, 0.7),
            new Rect(-L / 2, -W / 2, L, W), 1.5, 1.5);
        // Coal bed strewn with lumps; the fixed seed keeps it the same every time.
        var bed = new Rect(-L / 2 + 2, -W / 2 + 2, L - 11, W - 4);
        // The bed is inset 2 on three sides but ends 9 short of the +X end. That leaves room for
        // the round cap drawn last at L/2 - 5.
        dc.DrawRectangle(Paint.Brush(0x121214), null, bed);
        var rnd = new Random(3);
        for (int i = 0; i < 46; i++)
        {
            // Each lump centre stays 1 unit inside the bed edge. The radius runs from 0.7 to just
            // under 1.8, and each ellipse is 0.8 times as high as it is wide.
            var p = new Point(bed.Left + 1 + rnd.NextDouble() * (bed.Width - 2),
                              bed.Top + 1 + rnd.NextDouble() * (bed.Height - 2));
            double r = 0.7 + rnd.NextDouble() * 1.1;
            // rnd.Next(40) returns 0 to 39, so grey stays within 30 to 69 and the blue channel
            // reaches at most 73, well inside a byte.
            byte grey = (byte)(30 + rnd.Next(40));
            dc.DrawEllipse(Paint.Brush(Color.FromRgb(grey, grey, (byte)(grey + 4))), null, p, r, r * 0.8);
            // A faint small highlight, offset up and to the left of each lump, gives it a lit
            // side.
            dc.DrawEllipse(Paint.Brush(0x9A9EA6, 120), null, p + new Vector(-0.3, -0.3), r * 0.35, r * 0.3);
        }
        dc.DrawEllipse(Dome(Paint.Rgb(0x3A3B3E), 0.35, -0.3), Paint.Pen(0x0E0E0E, 0.5),
            new Point(L / 2 - 5, 0), 2.6, 2.6);
    }

    private static void Coach(DrawingContext dc, Rect body)
    {
        var paint = Paint.Rgb(0x7A1F24);
        dc.DrawRoundedRectangle(Paint.Brush(paint), Paint.Pen(Paint.Shade(paint, -0.45), 0.8,
            PenLineCap.Round), body, 2.5, 2.5);
        // The panes sit 0.4 inside each long side, outside the roof drawn next, so the roof does
        // not hide them.
        Windows(dc, body.Left + 4, body.Right - 4, body.Height / 2 - 0.4, 6, 3.6);

        // Roof.
        var roof = new Rect(body.Left + 1.5, body.Top + 2, body.Width - 3, body.Height - 4);
        // The roof is inset 1.5 at each end and 2 at each side. Vents start 8 from the left and
        // repeat every 10 while they stay more than 6 from the right.
        dc.DrawRoundedRectangle(Across(Paint.Rgb(0x9A9690), 0.3, -0.25), null, roof, 2, 2);
        // Roof vents along the centre line.
        for (double x = body.Left + 8; x < body.Right - 6; x += 10)
            dc.DrawRoundedRectangle(Paint.Brush(0x5A5650), null,
                new Rect(x - 1.2, -0.7, 2.4, 1.4), 0.7, 0.7);
        // Gangways at both ends.
        foreach (double x in new[] { body.Left - 0.6, body.Right - 1.4 })
            dc.DrawRectangle(Paint.Brush(0x2A2826), null, new Rect(x, -3, 2, 6));
    }

    private static void Boxcar(DrawingContext dc, Rect body, Cargo load)
    {
        var paint = Paint.Rgb(0x8E3A22);
        // Bare car first, then whatever it carries.
        dc.DrawRectangle(Across(paint, 0.2, -0.35), Paint.Pen(0x4A1E10, 0.8), body);
        // The slats use a translucent dark pen, so the body colour shows through them. They start
        // 4 in from the left and repeat every 4.
        var slat = Paint.Pen(Color.FromArgb(70, 0x28, 0x0C, 0x04), 0.6, PenLineCap.Round);
        for (double x = body.Left + 4; x < body.Right; x += 4)
            dc.DrawLine(slat, new Point(x, body.Top + 0.5), new Point(x, body.Bottom - 0.5));

        // Any cargo without its own case, including None, falls to the default and shows the
        // empty-roof walkway.
        switch (load)
        {
            case Cargo.Grain:
                // The two hatches are centred a quarter of the body length either side of the
                // middle. Each is 16 long and inset 3 from the sides, with a dark surround 0.8
                // wider all round.
                foreach (double x in new[] { -body.Width / 4, body.Width / 4 })
                {
                    var hatch = new Rect(x - 8, body.Top + 3, 16, body.Height - 6);
                    dc.DrawRoundedRectangle(Paint.Brush(0x3A220E), null,
                        Rect.Inflate(hatch, 0.8, 0.8), 2, 2);
                    dc.DrawRoundedRectangle(Dome(Paint.Rgb(0xE2BE5A), 0.3, -0.2), null,
                        hatch, 2, 2);
                    var kernel = Paint.Pen(Color.FromArgb(120, 160, 120, 40), 0.5, PenLineCap.Round);
                    // Kernel strokes lean 1 unit along X from top to bottom and repeat every 2.4
                    // inside the hatch.
                    for (double k = hatch.Left + 2; k < hatch.Right - 1; k += 2.4)
                        dc.DrawLine(kernel, new Point(k, hatch.Top + 1.5), new Point(k + 1, hatch.Bottom - 1.5));
                }
                break;
            case Cargo.Supplies:
                // Crates with a shadow and cross bracing, tied down along the middle.
                foreach (double x in new[] { -19.0, -6, 7 })
                {
                    // Crate positions are fixed at -19, -6 and 7 with width 12, so the load spans
                    // -19 to 19 whatever the body length. Each shadow is offset 0.8 along X and 1
                    // along Y.
                    var crate = new Rect(x, body.Top + 3, 12, body.Height - 6);
                    dc.DrawRectangle(Paint.Brush(0x000000, 60), null,
                        new Rect(crate.X + 0.8, crate.Y + 1, crate.Width, crate.Height));
                    dc.DrawRectangle(Across(Paint.Rgb(0x7E97AC), 0.25, -0.2),
                        Paint.Pen(0x34495A, 0.8), crate);
                    dc.DrawLine(Paint.Pen(0x34495A, 0.6), crate.TopLeft, crate.BottomRight);
                    dc.DrawLine(Paint.Pen(0x34495A, 0.6), crate.TopRight, crate.BottomLeft);
                }
                // The tie-down runs along the centre line over all three crates, 3 in from each
                // end.
                dc.DrawLine(Paint.Pen(0xD9C9A0, 0.6), new Point(body.Left + 3, 0), new Point(body.Right - 3, 0));
                break;
            default:
                // Empty: a plank walkway along the roof.
                dc.DrawRectangle(Paint.Brush(0x6A4428), Paint.Pen(0x3A2010, 0.4),
                    new Rect(body.Left + 1, -1.4, body.Width - 2, 2.8));
                // Plank joints are drawn every 1.6 across the walkway.
                for (double x = body.Left + 2; x < body.Right - 1; x += 1.6)
                    dc.DrawLine(Paint.Pen(0x3A2010, 0.3), new Point(x, -1.4), new Point(x, 1.4));
                break;
        }
        // Brake wheel at the right end.
        dc.DrawEllipse(null, Paint.Pen(0x1A1A1A, 0.7), new Point(body.Right - 2.5, 0), 2, 2);
    }

    private static void Caboose(DrawingContext dc, Rect body)
    {
        var paint = Paint.Rgb(0xB22A1E);
        // The main body is 4 shorter at each end. The dark base drawn over the full footprint
        // shows through there as the end platforms.
        var main = new Rect(body.Left + 4, body.Top, body.Width - 8, body.Height);
        dc.DrawRectangle(Paint.Brush(0x3A3A3A), null, body);
        // Railings on the end platforms.
        foreach (double x in new[] { body.Left + 0.6, body.Right - 0.6 })
            dc.DrawLine(Paint.Pen(0xC9C9C9, 0.5), new Point(x, body.Top + 1), new Point(x, body.Bottom - 1));
        dc.DrawRoundedRectangle(Across(paint, 0.22, -0.35), Paint.Pen(0x5A140E, 0.8), main, 1.5, 1.5);
        // The cupola.
        var cupola = new Rect(-6, body.Top + 1.5, 12, body.Height - 3);
        // The cupola's shadow is offset 1 along X and 1.2 along Y, and the cupola is drawn over
        // it.
        dc.DrawRectangle(Paint.Brush(0x000000, 70), null,
            new Rect(cupola.X + 1, cupola.Y + 1.2, cupola.Width, cupola.Height));
        dc.DrawRoundedRectangle(Across(Paint.Shade(paint, -0.15), 0.25, -0.35),
            Paint.Pen(0x5A140E, 0.7), cupola, 1, 1);
        // Yellow window strips on the cupola.
        dc.DrawRectangle(Paint.Brush(0xF2D66B), null, new Rect(-4.5, body.Top + 1.8, 3, 1));
        // The two strips sit near opposite sides and on opposite sides of the centre, from 1.5 to
        // 4.5 either way.
        dc.DrawRectangle(Paint.Brush(0xF2D66B), null, new Rect(1.5, body.Bottom - 2.8, 3, 1));
        // Stove pipe.
        dc.DrawEllipse(Dome(Paint.Rgb(0x2A2A2A), 0.35, -0.3), null, new Point(body.Left + 9, 0), 1.3, 1.3);
    }

    /// <summary>
    /// Builds a closed, filled outline facing +X. Straight sides run from the square rear end to
    /// taper short of the front, then two Bezier curves meet at the tip (l/2, 0).
    /// </summary>
    private static Geometry Nose(double l, double w, double taper)
    {
        // A body whose front end is swept into a rounded nose.
        var g = new StreamGeometry();
        using (StreamGeometryContext c = g.Open())
        {
            c.BeginFigure(new Point(-l / 2, -w / 2), true, true);
            c.LineTo(new Point(l / 2 - taper, -w / 2), true, true);
            // The side control point lies 0.3 of the taper behind the tip. The tip control points
            // are fixed at 3 either side of the centre, so the bluntness of the tip does not
            // change with width. For taper 26, the straight side ends at l/2 - 26 and its control
            // point sits at l/2 - 7.8.
            c.BezierTo(new Point(l / 2 - taper * 0.3, -w / 2), new Point(l / 2, -3),
                       new Point(l / 2, 0), true, true);
            c.BezierTo(new Point(l / 2, 3), new Point(l / 2 - taper * 0.3, w / 2),
                       new Point(l / 2 - taper, w / 2), true, true);
            // Because the figure is closed, the rear end is the straight edge back to the start
            // point.
            c.LineTo(new Point(-l / 2, w / 2), true, true);
        }
        // Frozen because the geometry goes into the cached drawing, and in DieselLoco it is also
        // combined with another geometry.
        g.Freeze();
        return g;
    }

    private static void PowerCar(DrawingContext dc, double l, double w, bool rear)
    {
        // Mirroring in X puts the nose at -X. Every shape below uses forward coordinates, and the
        // Pop at the end must pair with this push.
        if (rear) dc.PushTransform(new ScaleTransform(-1, 1)); // nose to the left

        // Taper 26 gives a long nose: the straight sides end 26 short of the front.
        var shell = Nose(l, w, 26);
        Color white = Paint.Rgb(0xF4F6F8);
        dc.DrawGeometry(Across(white, 0.05, -0.22), Paint.Pen(0x8A939D, 0.9), shell);

        // The nose darkens towards its tip.
        var noseShade = new LinearGradientBrush(Color.FromArgb(0, 0x28, 0x32, 0x3C),
            Color.FromArgb(70, 0x28, 0x32, 0x3C), new Point(0.62, 0), new Point(1, 0));
        // The brush is relative to the shell's bounds: transparent up to 0.62 of its length and
        // reaching alpha 70 at the tip. Because it is drawn inside the mirror, it follows the nose
        // in the rear variant too.
        noseShade.Freeze();
        dc.DrawGeometry(noseShade, null, shell);

        // Stripes along both sides.
        foreach (double y in new[] { -w / 2 + 1.3, w / 2 - 1.3 })
            dc.DrawLine(Paint.Pen(0x1F5FBF, 1.8), new Point(-l / 2 + 0.5, y), new Point(l / 2 - 21, y));

        // Windscreen.
        var screen = new LinearGradientBrush(Paint.Rgb(0x2C3E52), Paint.Rgb(0x141C26),
            new Point(0, 0), new Point(1, 1));
        screen.Freeze();
        // The windscreen spans from 24 to 15 behind the tip. The side stripes end 21 behind the
        // tip, inside that span.
        dc.DrawRoundedRectangle(screen, Paint.Pen(0x0E141A, 0.5),
            new Rect(l / 2 - 24, -5, 9, 10), 3, 3);
        // One glint on the glass.
        dc.DrawLine(Paint.Pen(Color.FromArgb(140, 255, 255, 255), 0.8, PenLineCap.Round),
            new Point(l / 2 - 21.5, -3.6), new Point(l / 2 - 18, -1));

        // Roof equipment box.
        dc.DrawRoundedRectangle(Across(Paint.Rgb(0xA8B0B8), 0.2, -0.2), Paint.Pen(0x6A727A, 0.4),
            new Rect(-l / 2 + 22, -3, 14, 6), 1, 1);

        // Pantograph at the rear of the roof.
        var pantograph = Paint.Pen(0x3E444A, 1);
        // The two crossed arms span 10 along X, centred 13 from the rear, with the bar across the
        // car at that centre.
        dc.DrawLine(pantograph, new Point(-l / 2 + 8, -4), new Point(-l / 2 + 18, 4));
        dc.DrawLine(pantograph, new Point(-l / 2 + 8, 4), new Point(-l / 2 + 18, -4));
        dc.DrawLine(Paint.Pen(0x2A2E32, 1.4), new Point(-l / 2 + 13, -5.5), new Point(-l / 2 + 13, 5.5));

        if (rear) dc.Pop();
    }

    private static void HsCoach(DrawingContext dc, Rect body)
    {
        // Uses the same white, shading and outline as the PowerCar shell, so the coaches match the
        // power cars.
        dc.DrawRoundedRectangle(Across(Paint.Rgb(0xF4F6F8), 0.05, -0.22), Paint.Pen(0x8A939D, 0.9),
            body, 2, 2);
        Windows(dc, body.Left + 4, body.Right - 4, body.Height / 2 - 0.5, 5, 3.6);
        // Stripes along both sides.
        foreach (double y in new[] { -body.Height / 2 + 1.3, body.Height / 2 - 1.3 })
            dc.DrawLine(Paint.Pen(0x1F5FBF, 1.8), new Point(body.Left + 0.5, y), new Point(body.Right - 0.5, y));
        // Roof equipment near each end, and the gangways.
        foreach (double x in new[] { body.Left + 9, body.Right - 15 })
            dc.DrawRoundedRectangle(Across(Paint.Rgb(0xC9CFD5), 0.2, -0.2), Paint.Pen(0x8A939D, 0.4),
                new Rect(x, -2.6, 6, 5.2), 1, 1);
        // Each gangway is 2 wide and centred on its end, so half of it lies beyond the body.
        foreach (double x in new[] { body.Left - 1, body.Right - 1 })
            dc.DrawRectangle(Paint.Brush(0x3A3E42), null, new Rect(x, -3.4, 2, 6.8));
    }

    private static void DieselLoco(DrawingContext dc, double l, double w)
    {
        // Frame, long hood and cab.
        dc.DrawRectangle(Paint.Brush(0x2A2C2E), Paint.Pen(0x141516, 0.5),
            new Rect(-l / 2, -w / 2, l - 6, w));
        // The frame stops 6 short of the front, and the hood is 2 narrower than the frame, so the
        // frame shows along both sides. Taper 14 gives a shorter nose than the power car's.
        var hood = Nose(l, w - 2, 14);
        dc.DrawGeometry(Across(Paint.Rgb(0xB9BEC4), 0.2, -0.28), Paint.Pen(0x6A7078, 0.8), hood);
        // Cab end of the hood in its own colour.
        var cab = Geometry.Combine(hood, new RectangleGeometry(new Rect(l / 2 - 16, -w, 16, w * 2)),
            GeometryCombineMode.Intersect, null);
        // The cab piece is the hood intersected with a band over its front 16. The band is 2w
        // high, so the intersection keeps the hood's full width.
        dc.DrawGeometry(Across(Paint.Rgb(0xC8302A), 0.2, -0.3), null, cab);
        // A yellow line marks the cab boundary, 16 from the front, where the side stripes also
        // stop.
        dc.DrawLine(Paint.Pen(0xF2C230, 1.2),
            new Point(l / 2 - 16, -w / 2 + 1), new Point(l / 2 - 16, w / 2 - 1));

        // Stripes along the hood sides.
        foreach (double y in new[] { -w / 2 + 1.6, w / 2 - 1.6 })
            dc.DrawLine(Paint.Pen(0xC8302A, 1.4), new Point(-l / 2 + 1, y), new Point(l / 2 - 16, y));

        // Windscreen with a glint, and a roof hatch behind it.
        var screen = new LinearGradientBrush(Paint.Rgb(0x2C3E52), Paint.Rgb(0x141C26),
            new Point(0, 0), new Point(1, 1));
        screen.Freeze();
        dc.DrawRoundedRectangle(screen, Paint.Pen(0x0E141A, 0.5),
            new Rect(l / 2 - 20, -4.6, 4, 9.2), 1.5, 1.5);
        dc.DrawLine(Paint.Pen(Color.FromArgb(140, 255, 255, 255), 0.7, PenLineCap.Round),
            new Point(l / 2 - 19.3, -3.4), new Point(l / 2 - 17, -1));
        dc.DrawEllipse(Dome(Paint.Rgb(0x3A3E42), 0.35, -0.3), null,
            new Point(l / 2 - 23, 0), 1.3, 1.3);

        // Radiator grille mid-hood.
        dc.DrawRectangle(Paint.Brush(0x55595E), Paint.Pen(0x3A3E42, 0.4), new Rect(-2, -3.2, 10, 6.4));
        // Slats start at -1 and repeat every 1.6 while below 8, which gives six lines inside the
        // grille running from -2 to 8.
        for (double x = -1; x < 8; x += 1.6)
            dc.DrawLine(Paint.Pen(0x2E3236, 0.4), new Point(x, -3), new Point(x, 3));
        // Two exhaust stacks.
        foreach (double x in new[] { -6.4, -4.2 })
            dc.DrawRoundedRectangle(Paint.Brush(0x1A1C1E), null, new Rect(x, -1.4, 1.7, 2.8), 0.5, 0.5);
        // Roof fans: round caps with a cross, towards the tail end.
        var fan = Paint.Pen(0x55595E, 0.5);
        // Fan centres are 6.5 apart with radius 2.8, so the caps stay clear of one another.
        foreach (double x in new[] { -l / 2 + 6, -l / 2 + 12.5, -l / 2 + 19 })
        {
            dc.DrawEllipse(Paint.Brush(0x232528), Paint.Pen(0x4A4E52, 0.5), new Point(x, 0), 2.8, 2.8);
            dc.DrawLine(fan, new Point(x - 2.2, -1), new Point(x + 2.2, 1));
            dc.DrawLine(fan, new Point(x - 1, 2.2), new Point(x + 1, -2.2));
        }
        // Coupler at the far end.
        dc.DrawRectangle(Paint.Brush(0x1A1A1A), null, new Rect(-l / 2 - 1, -3.4, 2, 6.8));
    }

    private static void TramEnd(DrawingContext dc, double l, double w, bool rear)
    {
        // Pushes the mirror for the rear section. The Pop at the end must pair with it.
        if (rear) dc.PushTransform(new ScaleTransform(-1, 1));

        // A short tapered nose on a white body with blue stripes along both sides.
        var shell = Nose(l, w, 7);
        dc.DrawGeometry(Across(TramWhite, 0.05, -0.22), Paint.Pen(0x8A939D, 0.7), shell);
        // The stripes stop 7 from the front, where the taper of the nose begins.
        foreach (double y in new[] { -w / 2 + 1.1, w / 2 - 1.1 })
            dc.DrawLine(Paint.Pen(TramBlue, 1.4, PenLineCap.Round),
                new Point(-l / 2 + 0.5, y), new Point(l / 2 - 7, y));

        // Windscreen.
        var screen = new LinearGradientBrush(Paint.Rgb(0x2C3E52), Paint.Rgb(0x141C26),
            new Point(0, 0), new Point(1, 1));
        screen.Freeze();
        // The windscreen sits 6.5 to 2.5 behind the tip, within the tapered part.
        dc.DrawRoundedRectangle(screen, Paint.Pen(0x0E141A, 0.4),
            new Rect(l / 2 - 6.5, -4.6, 4, 9.2), 1.8, 1.8);
        // Roof equipment box.
        dc.DrawRoundedRectangle(Across(Paint.Rgb(0xC9CFD5), 0.2, -0.2), Paint.Pen(0x8A939D, 0.4),
            new Rect(-l / 2 + 6, -3, 10, 6), 1, 1);

        // Articulation joint at the tail.
        dc.DrawRectangle(Paint.Brush(0x3A3E42), null, new Rect(-l / 2 - 1, -4, 2, 8));

        if (rear) dc.Pop();
    }

    private static void TramMiddle(DrawingContext dc, Rect body)
    {
        // Uses TramEnd's colours and stripe spacing so the sections read as one vehicle.
        var shell = Across(TramWhite, 0.05, -0.22);
        dc.DrawRoundedRectangle(shell, Paint.Pen(0x8A939D, 0.7), body, 1.5, 1.5);
        foreach (double y in new[] { -body.Height / 2 + 1.1, body.Height / 2 - 1.1 })
            dc.DrawLine(Paint.Pen(TramBlue, 1.4, PenLineCap.Round),
                new Point(body.Left + 0.5, y), new Point(body.Right - 0.5, y));
        // Pantograph on the roof.
        var pantograph = Paint.Pen(0x3E444A, 0.9);
        dc.DrawLine(pantograph, new Point(-5, -3.5), new Point(5, 3.5));
        dc.DrawLine(pantograph, new Point(-5, 3.5), new Point(5, -3.5));
        dc.DrawLine(Paint.Pen(0x2A2E32, 1.2), new Point(0, -5), new Point(0, 5));

        // Joint pieces sit at both ends, each 2 wide and centred on its end, unlike TramEnd, which
        // has one only at its tail.
        foreach (double x in new[] { body.Left - 1, body.Right - 1 })
            dc.DrawRectangle(Paint.Brush(0x3A3E42), null, new Rect(x, -4, 2, 8));
    }

    private static void TrolleyCar(DrawingContext dc, double l, double w)
    {
        // Green body with a pale roof and a clerestory along its middle.
        var body = new Rect(-l / 2, -w / 2, l, w);
        Color paint = Paint.Rgb(0x2E5E3A);
        // The roof is the body shrunk by 2 at each end and 1.6 at each side, with a smaller
        // corner. The clerestory spans all but 8 at each end.
        dc.DrawRoundedRectangle(Across(paint, 0.15, -0.35), Paint.Pen(0x173020, 0.7), body, 5, 5);
        dc.DrawRoundedRectangle(Across(Paint.Rgb(0xD9CFB4), 0.12, -0.25), Paint.Pen(0x8A7F66, 0.5),
            Rect.Inflate(body, -2, -1.6), 4, 4);
        dc.DrawRoundedRectangle(Across(Paint.Rgb(0xC2B79A), 0.15, -0.2), Paint.Pen(0x8A7F66, 0.4),
            new Rect(-l / 2 + 8, -2.4, l - 16, 4.8), 1.5, 1.5);
        // Headlamps at both ends.
        foreach (double x in new[] { -l / 2 + 0.8, l / 2 - 0.8 })
            dc.DrawEllipse(Dome(Paint.Rgb(0xF2D66B), 0.35, -0.3), Paint.Pen(0x5A4A1A, 0.4),
                new Point(x, 0), 1.3, 1.3);
        // Trolley pole with its shadow, reaching back past the rear end, and its base.
        dc.DrawLine(Paint.Pen(0x000000, 1, 60), new Point(4.5, 0.6),
            new Point(-l / 2 - 4.5, 0.6));
        // The shadow line is drawn first, offset 0.6 to the side, so the pole covers it. The pole
        // runs from its base at X = 4 to 5 beyond the rear end.
        dc.DrawLine(Paint.Pen(0x2A2A2A, 0.9), new Point(4, 0), new Point(-l / 2 - 5, 0));
        dc.DrawEllipse(Paint.Brush(0x3A3A3A), null, new Point(4, 0), 1.4, 1.4);
    }

    private static void SubwayCar(DrawingContext dc, double l, double w, int cab)
    {
        // cab: 0 no cab, -1 cab on the left, 1 cab on the right.  Ribbed steel sides, a red
        // stripe along each side, and a red cab end with its window.
        if (cab < 0) dc.PushTransform(new ScaleTransform(-1, 1));
        var body = new Rect(-l / 2, -w / 2, l, w);
        dc.DrawRoundedRectangle(Across(SubwaySteel, 0.2, -0.3), Paint.Pen(0x7C848C, 0.6), body, 1.2, 1.2);
        // Roof ribs along the length.
        var rib = Paint.Pen(Color.FromArgb(0x46, 0x5A, 0x62, 0x6A), 0.35, PenLineCap.Round);
        // Ribs start 3.5 in from one side and repeat every 1.6 while more than 3 from the other.
        // With a cab they stop 6 from the +X end, clear of the cab end, which begins 5 from it.
        for (double y = -w / 2 + 3.5; y < w / 2 - 3; y += 1.6)
            dc.DrawLine(rib, new Point(body.Left + 2, y), new Point(body.Right - (cab != 0 ? 6 : 2), y));
        // Red stripe along both sides.
        foreach (double y in new[] { -w / 2 + 0.9, w / 2 - 0.9 })
            dc.DrawLine(Paint.Pen(SubwayRed, 1.3, PenLineCap.Round),
                new Point(body.Left + 0.6, y), new Point(body.Right - 0.6, y));
        // Roof equipment boxes.
        foreach (double x in cab != 0 ? new[] { -l / 4 + 2, l / 6 - 4 } : new[] { -l / 4, l / 4 })
            dc.DrawRoundedRectangle(Across(Paint.Rgb(0x9AA2AA), 0.25, -0.25),
                Paint.Pen(0x666E76, 0.4), new Rect(x - 5, -3.2, 10, 6.4), 1.4, 1.4);
        // The cab end is drawn after the stripes and boxes, so it covers their +X ends. In this
        // case the boxes above were shifted towards -X: for l = 60 their centres are -13 and 6,
        // against -15 and 15 without a cab.
        if (cab != 0)
        {
            // Cab end and its window.
            dc.DrawRectangle(Across(SubwayRed, 0.15, -0.3), null,
                new Rect(l / 2 - 5, -w / 2 + 0.3, 4.6, w - 0.6));
            var glass = new LinearGradientBrush(Paint.Rgb(0x2C3A48), Paint.Rgb(0x10161C),
                new Point(0, 0), new Point(1, 1));
            glass.Freeze();
            // The window is 2.2 deep at the very front, inset 2.2 from each side.
            dc.DrawRectangle(glass, null, new Rect(l / 2 - 2.6, -w / 2 + 2.2, 2.2, w - 4.4));
        }
        // Gangways at the ends without a cab.
        foreach (double x in cab != 0 ? new[] { -l / 2 - 1 } : new[] { -l / 2 - 1, l / 2 - 1 })
            dc.DrawRectangle(Paint.Brush(0x3A3E42), null, new Rect(x, -4, 2, 8));
        // Only the -1 side pushed a mirror, so only that side pops it.
        if (cab < 0) dc.Pop();
    }

    private static void MonoCab(DrawingContext dc, double l, double w, bool rear)
    {
        if (rear) dc.PushTransform(new ScaleTransform(-1, 1)); // the operating cab leads

        // A body ending in a half-ellipse nose.
        var shell = new StreamGeometry();
        using (StreamGeometryContext c = shell.Open())
        {
            c.BeginFigure(new Point(-l / 2, -w / 2), true, true);
            c.LineTo(new Point(l / 2 - 16, -w / 2), true, true);
            // The straight sides end 16 from the front. ArcTo then sweeps a half ellipse with
            // radii 16 and w/2 from the top corner to the bottom one, clockwise on screen, so the
            // tip lands on l/2.
            c.ArcTo(new Point(l / 2 - 16, w / 2), new Size(16, w / 2),
                0, false, SweepDirection.Clockwise, true, true);
            c.LineTo(new Point(-l / 2, w / 2), true, true);
        }
        shell.Freeze();
        Color paint = Paint.Rgb(0x1FA2A6);
        dc.DrawGeometry(Across(paint, 0.25, -0.35), Paint.Pen(0x0E5A5D, 0.9), shell);

        // Pale roof band and the side windows.
        dc.DrawRectangle(Across(Paint.Rgb(0xF2F2F2), 0.12, -0.15), null,
            new Rect(-l / 2 + 3, -2.6, l - 18, 5.2));
        // The roof band ends 15 from the front end and the windows 18 from it.
        Windows(dc, -l / 2 + 6, l / 2 - 18, w / 2 - 1.6, 7, 4.2);

        // Windscreen: the nose shrunk towards its tip and cut to its front part.
        var cap = shell.Clone();
        // Scaling by 0.86 along X and 0.76 along Y about the tip keeps the tip in place. The arc's
        // base moves from l/2 - 16 to l/2 - 13.76, so the clip from l/2 - 12 keeps only a curved
        // piece of the nose.
        cap.Transform = new ScaleTransform(0.86, 0.76, l / 2, 0);
        var windscreen = Geometry.Combine(cap, new RectangleGeometry(new Rect(l / 2 - 12, -w / 2, 14, w)),
            GeometryCombineMode.Intersect, null);
        windscreen.Freeze();
        var glass = new LinearGradientBrush(Paint.Rgb(0x3A5068), Paint.Rgb(0x141C26),
            new Point(0, 0), new Point(1, 1));
        glass.Freeze();
        dc.DrawGeometry(glass, Paint.Pen(0x0E141A, 0.5), windscreen);

        // Pairs with the push at the start for the rear cab.
        if (rear) dc.Pop();
    }
}
