/*
 * Draws the bridge once through TrackRenderer and places it only through transforms, so moving it
 * needs no redraw.
 */
using System.Windows;
using System.Windows.Media;
using LocoSim.Models;
using LocoSim.Rendering;

namespace LocoSim.Views;

/// <summary>A railway bridge, drawn over the track so the world shows through it.</summary>
public sealed class BridgeVisual : FrameworkElement
{
    readonly RotateTransform _turn = new();
    readonly TranslateTransform _move = new();

    public BridgeVisual()
    {
        IsHitTestVisible = false;
        var group = new TransformGroup();
        // Rotation comes first, so the bridge turns about its own origin before moving to center;
        // in the other order it would swing around the world origin.
        group.Children.Add(_turn);
        group.Children.Add(_move);
        RenderTransform = group;
    }

    public void Place(Point center, double heading)
    {
        _turn.Angle = heading;
        _move.X = center.X;
        _move.Y = center.Y;
    }

    protected override void OnRender(DrawingContext dc) => TrackRenderer.DrawBridge(dc);
}
