using System.Windows;
using System.Windows.Media;

namespace LocoSim.Views;

/// <summary>One retained visual per 256 px tile, each with its own pixel cache, so a big layout
/// is never drawn as one large surface. Off-screen tiles are detached from the tree.</summary>
public sealed class TiledHost : FrameworkElement
{
    /// <summary>
    /// Tile coordinates come from floor(x / 256), so a point at x = -1 falls in tile -1 and one at
    /// x = 256 in tile 1.
    /// </summary>
    public const double TileSize = 256;
    const double Largest = 8192; // never cache a surface bigger than this

    sealed class Tile
    {
        public required DrawingVisual Visual { get; init; }
        public required Rect Area { get; init; }
        public bool Shown;
    }

    readonly List<Tile> _tiles = [];
    readonly List<Visual> _shown = [];
    BitmapCache? _cache;
    Rect _view = Rect.Empty;

    public TiledHost()
    {
        IsHitTestVisible = false;
    }

    /// <summary>True while the tiles on screen are drawn from a pixel cache.</summary>
    public bool Cached => _cache is not null && _tiles.Any(t => t.Shown);

    /// <summary>Record <paramref name="draw"/> into one drawing group, split its pieces across
    /// the tiles they touch, and put the visible ones on screen.</summary>
    public void Render(Action<DrawingContext> draw)
    {
        var recorded = new DrawingGroup();
        using (var context = recorded.Open())
            draw(context);
        recorded.Freeze();

        // Keyed by tile index; a piece whose bounds cross a boundary is added to every tile it
        // touches and clipped in each.
        var perTile = new Dictionary<(int X, int Y), List<Drawing>>();
        foreach (var piece in Pieces(recorded))
        {
            var bounds = piece.Bounds;
            // Empty or unbounded pieces have no tile range to loop over, so they are dropped
            // rather than drawn.
            if (bounds.IsEmpty || double.IsInfinity(bounds.Width) || double.IsInfinity(bounds.Height)) continue;
            // Right and Bottom are inclusive here, so a piece ending exactly on a boundary, say
            // Right = 512, also lands in tile 2.
            for (int tx = (int)Math.Floor(bounds.Left / TileSize); tx <= (int)Math.Floor(bounds.Right / TileSize); tx++)
                for (int ty = (int)Math.Floor(bounds.Top / TileSize); ty <= (int)Math.Floor(bounds.Bottom / TileSize); ty++)
                {
                    if (!perTile.TryGetValue((tx, ty), out var pieces))
                        perTile[(tx, ty)] = pieces = [];
                    pieces.Add(piece);
                }
        }

        // Only shown tiles are visual children; removing a hidden one would fail, so the old set
        // is unhooked before the list is cleared.
        foreach (var old in _tiles.Where(t => t.Shown)) RemoveVisualChild(old.Visual);
        _tiles.Clear();
        _shown.Clear();

        foreach (var ((tx, ty), pieces) in perTile)
        {
            var area = new Rect(tx * TileSize, ty * TileSize, TileSize, TileSize);
            var visual = new DrawingVisual();
            using (var context = visual.RenderOpen())
            {
                context.PushClip(new RectangleGeometry(area));
                foreach (var piece in pieces) context.DrawDrawing(piece);
                context.Pop();
            }
            _tiles.Add(new Tile { Visual = visual, Area = area });
        }

        Apply();
    }

    /// <summary>Called as the view moves; only the tiles it touches stay cached.</summary>
    public void Show(Rect view, double scale)
    {
        _view = view;

        // A non-positive or NaN scale, or a tile that would cache to more than 8192 px (scale
        // above 32), turns caching off.
        if (!(scale > 0) || TileSize * scale > Largest)
            _cache = null; // a tile zoomed past this is a normal vector tile
        else if (_cache is null || Math.Abs(_cache.RenderAtScale - scale) > 0.01)
        {
            _cache = new BitmapCache(scale);
            // Frozen so the one cache object can be shared by all shown tiles.
            _cache.Freeze();
        }

        Apply();
    }

    void Apply()
    {
        bool changed = false;
        foreach (var tile in _tiles)
        {
            // With no view yet, every tile counts as shown.
            bool shown = _view.IsEmpty || tile.Area.IntersectsWith(_view);
            if (shown != tile.Shown)
            {
                tile.Shown = shown;
                changed = true;
                if (shown) AddVisualChild(tile.Visual); else RemoveVisualChild(tile.Visual);
            }

            // Hidden tiles drop their cache so their bitmaps are not held while off screen.
            var wanted = shown ? _cache : null;
            if (tile.Visual.CacheMode != wanted) tile.Visual.CacheMode = wanted;
        }
        // The child list is rebuilt only when membership changes, because VisualChildrenCount and
        // GetVisualChild index into it.
        if (changed)
        {
            _shown.Clear();
            _shown.AddRange(_tiles.Where(t => t.Shown).Select(t => t.Visual));
        }
    }

    /// <summary>A drawing and everything inside it, so that two pieces that really are one
    /// object stay together instead of straddling a tile boundary.</summary>
    static IEnumerable<Drawing> Pieces(DrawingGroup group)
    {
        foreach (var child in group.Children)
        {
            // Only plain groups are flattened; a group with a transform, clip, mask, opacity or
            // guidelines must stay whole or that effect would be lost on its children.
            if (child is DrawingGroup inner && inner.Transform is null && inner.ClipGeometry is null
                && inner.OpacityMask is null && inner.Opacity >= 1 && inner.GuidelineSet is null)
            {
                foreach (var nested in Pieces(inner)) yield return nested;
                continue;
            }
            yield return child;
        }
    }

    /// <summary>
    /// Children are exactly the shown tiles, in the order of _tiles.
    /// </summary>
    protected override int VisualChildrenCount => _shown.Count;
    protected override Visual GetVisualChild(int index) => _shown[index];
}
