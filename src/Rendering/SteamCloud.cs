using System.Windows;
using System.Windows.Controls;

namespace LocoSim.Rendering;

/// <summary>
/// The puffs one engine has sent up: they are carried by the wind, then swell
/// and fade rather than cutting off. Each puff is a pooled
/// <see cref="PuffVisual"/> on the canvas, so per-frame work is only moving
/// and scaling.
/// </summary>
public sealed class SteamCloud
{
    /// <summary>
    /// Once this many puffs are live, new ones are dropped instead of evicting old ones.
    /// </summary>
    public int Most { get; init; } = 360;

    readonly Canvas _canvas;
    int _born;

    public SteamCloud(Canvas canvas) => _canvas = canvas;

    /// <summary>Puffs currently drawn.</summary>
    public int Count => _puffs.Count;

    // the puffs on screen
    readonly List<Puff> _puffs = new();
    // finished puffs keep their visual, and the next one takes it
    readonly Stack<PuffVisual> _spare = new();

    /// <summary>Start a puff of size <paramref name="from"/>, growing to
    /// <paramref name="to"/>, <paramref name="life"/> seconds on screen.</summary>
    public void Add(Point at, Vector velocity, double from, double to, double life, double strength)
    {
        if (_puffs.Count >= Most) return;   // cap the number of puffs on screen

        if (!_spare.TryPop(out var visual))
        {
            visual = new PuffVisual();
            // A visual is added to the canvas only once; after that it is hidden and reused, never
            // removed.
            _canvas.Children.Add(visual);
        }
        // The running counter cycles the four shapes in turn, so neighbouring puffs look
        // different.
        visual.Reset(_born++);
        var puff = new Puff { Visual = visual, At = at, Velocity = velocity, Life = life, From = from, To = to, Strength = strength };
        _puffs.Add(puff);
        Show(puff);
    }

    /// <summary>Carry every puff on by the wind and age it; recycle the dead ones.</summary>
    public void Step(double dt, Vector wind)
    {
        // Iterating backwards lets RemoveAt drop dead puffs without skipping the next one.
        for (var i = _puffs.Count - 1; i >= 0; i--)
        {
            var p = _puffs[i];
            p.Age += dt;
            if (p.Age >= p.Life)
            {
                p.Visual.Visibility = Visibility.Collapsed;
                _spare.Push(p.Visual);
                _puffs.RemoveAt(i);
                continue;
            }

            // velocity relaxes towards the wind over a second or two, so a puff
            // drifts away rather than hanging where it was raised
            var k = Math.Exp(-dt * 1.6);
            // k = exp(-1.6 dt); at dt = 1/60 about 2.6% of the gap to the wind closes each frame.
            p.Velocity = p.Velocity * k + wind * (1 - k);
            p.At += p.Velocity * dt;
            Show(p);
        }
    }

    public void Clear()
    {
        foreach (var p in _puffs) { p.Visual.Visibility = Visibility.Collapsed; _spare.Push(p.Visual); }
        _puffs.Clear();
    }

    static void Show(Puff p)
    {
        // Life must be non-zero, or f and every value derived from it become NaN or infinite.
        var f = p.Age / p.Life;
        // swells fast then slowly: most of the growth is in the first quarter of its life
        var bloom = 1 - Math.Pow(1 - f, 3);
        // fades in quickly at the start, and is fully gone by the end
        var opacity = p.Strength * Math.Min(1, f * 10) * Math.Pow(1 - f, 0.8);
        p.Visual.Place(p.At, p.From + (p.To - p.From) * bloom, opacity);
    }

    sealed class Puff
    {
        public required PuffVisual Visual;
        public Point At;
        public Vector Velocity;
        public double Age, Life;
        public double From, To;
        public double Strength;
    }
}
