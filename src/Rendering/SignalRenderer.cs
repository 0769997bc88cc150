using System.Windows;
using System.Windows.Media;
using LocoSim.Models;

namespace LocoSim.Rendering;

/// <summary>
/// Draws the signals, the routes trains hold, and markers on track that is
/// closed or to be kept off.
/// </summary>
public static class SignalRenderer
{
    public static void DrawAll(DrawingContext dc, Layout layout, Signalling signalling, double darkness = 0, Train? selected = null)
    {
        // Closed pieces get a no-entry marker.
        foreach (var p in layout.Pieces.Where(p => p.Closed))
            NoEntry(dc, p, Paint.Rgb(0xD8332A));

        // While a train is selected, the track it is to keep off is marked
        // the same way, in a lighter colour.
        if (selected?.KeepOff is { } excluded)
            foreach (var p in excluded.Where(p => !p.Closed && layout.Pieces.Contains(p)))
                NoEntry(dc, p, Paint.Rgb(0xE8892A));

        // Held routes: a soft band along the track, fainter as it gets darker.
        var holds = Paint.Pen(Color.FromArgb((byte)(110 * (1 - 0.7 * darkness)), 255, 244, 200), 4, PenLineCap.Round);

        // Only the piece and route index are used; the third field of each held entry is ignored
        // here.
        foreach (var (piece, index, _) in signalling.Held)
        {
            var route = piece.Def.Routes[index];
            // One sample per 8 units of route, plus the end point, and never fewer than two; a
            // 20-unit route gives ceil(2.5)+1 = 4 samples at 0, 6.67, 13.3 and 20.
            var steps = Math.Max(2, (int)Math.Ceiling(route.Length / 8) + 1);
            var g = new StreamGeometry();
            using (var c = g.Open())
            {
                // The figure is neither filled nor closed, so only the stroke of the band is
                // drawn.
                c.BeginFigure(piece.Sample(index, 0).At, false, false);
                for (var k = 1; k < steps; k++)
                    c.LineTo(piece.Sample(index, route.Length * k / (steps - 1)).At, true, true);
            }
            // Frozen so the geometry is immutable once handed to the drawing context.
            g.Freeze();
            dc.DrawGeometry(default, holds, g);
        }

        foreach (var signal in layout.Signals)
            Draw(dc, signal, signalling.AspectOf(signal), darkness);
    }

    /// <summary>
    /// The no-entry marker: a filled ring with a white bar across it, at the
    /// middle of the piece's first route.
    /// </summary>
    static void NoEntry(DrawingContext dc, PlacedTrack piece, Color color)
    {
        // Markers always use route 0, so a piece must have at least one route.
        var mid = piece.Sample(0, piece.Def.Routes[0].Length / 2).At;
        dc.DrawEllipse(new SolidColorBrush(color), Paint.Pen(0xffffff, 1.2, 0xFF), mid, 8, 8);
        dc.DrawRectangle(Brushes.White, null, new Rect(mid.X - 5, mid.Y - 1.6, 10, 3.2));
    }

    /// <summary>
    /// A signal: post, head and lamp. Without an aspect the lamp is grey; with
    /// one it also gets a halo in its own colour, which grows as it gets darker.
    /// </summary>
    public static void Draw(DrawingContext dc, Signal signal, Aspect? aspect, double darkness = 0)
    {
        var (at, tangent, _) = signal.Piece.ConnectorAt(signal.Connector);
        var hang = signal.Piece.Style == TrackStyle.Monorail ? 15.0 : 22.0;
        // The post stands 8 units back from the connector, against the tangent, and the head hangs
        // to the right of it, 15 units for monorail and 22 otherwise.
        var post = at - 8 * Geo.Dir(tangent);
        var head = post + Geo.Right(tangent) * hang;
        // The arm starts 55% of the way out, so with a hang of 22 it runs from 12.1 to 22 units
        // from the post.
        dc.DrawLine(Paint.Pen(0x2A2A2A, 2), post + Geo.Right(tangent) * (hang * 0.55), head);

        // Translate is pushed first, then rotate, so the housing turns about the head and not
        // about the origin; the two pops must match the two pushes.
        dc.PushTransform(new TranslateTransform(head.X, head.Y));
        dc.PushTransform(new RotateTransform(tangent));
        dc.DrawRoundedRectangle(Paint.Brush(0x1C1C1C), Paint.Pen(0x5A5A5A, 1), new Rect(-9, -5.5, 18, 11), 3.5, 3.5);
        dc.Pop();
        dc.Pop();

        var eye = head + Geo.Dir(tangent) * 4;
        var lit = aspect switch
        {
            Models.Aspect.Red    => Paint.Rgb(0xFF3B30),
            Models.Aspect.Yellow => Paint.Rgb(0xFFC83D),
            Models.Aspect.Green  => Paint.Rgb(0x3BE36B),
            _                    => Paint.Rgb(0x8A8A8A),
        };

        // At darkness 0 the halo has alpha 70 and radius 11; at darkness 1 it has alpha 115 and
        // radius 18.
        if (aspect is { })
            dc.DrawEllipse(Paint.Brush(Color.FromArgb((byte)(70 + 45 * darkness), lit.R, lit.G, lit.B)), null, eye, 11 + 7 * darkness, 11 + 7 * darkness);
        dc.DrawEllipse(Paint.Brush(lit), Paint.Pen(0x111111, 0.8), eye, 4.4, 4.4);
    }
}
