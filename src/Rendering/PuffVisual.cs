using System.Windows;
using System.Windows.Media;

namespace LocoSim.Rendering;

/// <summary>
/// One puff of steam: a soft pale shape drawn once at a fixed world size.
/// The render transform only places and scales it, and a bitmap cache keeps
/// it from being rasterised again every frame.
/// </summary>
public sealed class PuffVisual : FrameworkElement
{
    /// <summary>World-space radius of every puff shape.</summary>
    public const double Radius = 16;

    // A handful of shapes is all you need: puffs are told apart by size and
    // phase rather than by drawing a hundred different blobs.
    static readonly Drawing[] Shapes = Enumerable.Range(0, 4).Select(MakeShape).ToArray();
    /// <summary>
    /// One frozen cache is shared by every puff; a render scale of 2 keeps the bitmap sharp when a
    /// puff is scaled up.
    /// </summary>
    static readonly BitmapCache Cache = Freeze(new BitmapCache(2));   // one rasterise, per element

    readonly ScaleTransform _scale = new();
    readonly TranslateTransform _move = new();
    Drawing _shape = Shapes[0];

    public PuffVisual()
    {
        // Puffs are decoration and must never take mouse input away from the layout underneath.
        IsHitTestVisible = false;
        // Scale comes before translate, so scaling happens about the shape's own centre at the
        // origin and the offset is not scaled with it.
        RenderTransform = new TransformGroup { Children = { _scale, _move } };
        CacheMode = Cache;
    }

    /// <summary>Recycle this visual as a different puff, without allocating.</summary>
    public void Reset(int shape)
    {
        // Math.Abs keeps a negative seed in range; note that Math.Abs(int.MinValue) throws.
        var s = Shapes[Math.Abs(shape) % Shapes.Length];
        if (!ReferenceEquals(s, _shape))
        {
            _shape = s;
            // Changing _shape without invalidating would keep showing the old cached drawing.
            InvalidateVisual();   // redraw only when the shape actually changes
        }
        Visibility = Visibility.Visible;
    }

    /// <summary>Put it in place: <paramref name="at"/> in logical coordinates
    /// (the same the engine is drawn in), <paramref name="radius"/> in the same
    /// units as <see cref="Radius"/>.</summary>
    public void Place(Point at, double radius, double opacity)
    {
        // The shape is drawn at Radius, so a requested radius of 24 gives a scale of 1.5.
        _scale.ScaleX = _scale.ScaleY = radius / Radius;
        _move.X = at.X;
        _move.Y = at.Y;
        Opacity = opacity;
    }

    protected override void OnRender(DrawingContext dc) => dc.DrawDrawing(_shape);

    /// <summary>
    /// A soft radial core with four overlapping blobs placed at random around it,
    /// all painted with the same fading brush.
    /// </summary>
    static Drawing MakeShape(int seed)
    {
        // A fixed seed per shape index makes the four shapes identical on every run.
        var rnd = new Random(seed * 7919 + 3);
        var g = new DrawingGroup();
        using (var dc = g.Open())
        {
            // the core: bright in the middle, fading to nothing at the edge
            var core = new RadialGradientBrush();
            core.GradientStops.Add(new GradientStop(Color.FromArgb(235, 248, 249, 250), 0.0));
            core.GradientStops.Add(new GradientStop(Color.FromArgb(170, 226, 230, 234), 0.45));
            core.GradientStops.Add(new GradientStop(Color.FromArgb(70, 200, 205, 212), 0.75));
            core.GradientStops.Add(new GradientStop(Color.FromArgb(0, 190, 196, 204), 1.0));
            core.Freeze();
            dc.DrawEllipse(core, null, new Point(0, 0), Radius * 0.80, Radius * 0.80);

            // and some outliers, which read as the chuffs puffing out
            for (var k = 0; k < 4; k++)
            {
                var a = rnd.NextDouble() * Math.PI * 2;
                // Blob centres sit between 0.30 and 0.55 of Radius out, and blob radii are 0.42 to
                // 0.62 of Radius.
                var offset = Radius * (0.30 + rnd.NextDouble() * 0.25);
                var rad = Radius * (0.42 + rnd.NextDouble() * 0.20);
                dc.DrawEllipse(core, null, new Point(Math.Cos(a) * offset, Math.Sin(a) * offset), rad, rad);
            }
        }
        g.Freeze();
        return g;
    }

    static T Freeze<T>(T f) where T : Freezable { f.Freeze(); return f; }
}
