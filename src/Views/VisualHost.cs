using System.Windows;
using System.Windows.Media;

namespace LocoSim.Views;

/// <summary>Hosts live DrawingVisuals so the canvas only redraws what has changed.</summary>
public sealed class VisualHost : FrameworkElement
{
    /// <summary>
    /// One visual, added once, is redrawn in place on every Render.
    /// </summary>
    readonly DrawingVisual _visual = new();

    public VisualHost()
    {
        AddVisualChild(_visual);
        IsHitTestVisible = false;
    }

    /// <summary>Fill the visual with <paramref name="draw"/>'s drawing. The caller picks what
    /// happens when rendering fails; this stays about where the drawing goes.</summary>
    public void Render(Action<DrawingContext> draw)
    {
        // Disposing the context commits the drawing; if draw throws, whatever was recorded up to
        // then still replaces the old content.
        using var context = _visual.RenderOpen();
        draw(context);
    }

    /// <summary>
    /// Always exactly one child, matching the visual added in the constructor.
    /// </summary>
    protected override int VisualChildrenCount => 1;
    protected override Visual GetVisualChild(int index) => _visual;
}
