/*
 * Draws one part of a helicopter, fixed at construction, around its own origin through
 * HelicopterRenderer, and ignores hit testing. Parts can be layered as separate elements; Place
 * changes only the transforms, so moving or turning never re-renders, while Landing redraws only
 * when the flag actually flips.
 */
using LocoSim.Models;
using System.Windows;
using System.Windows.Media;

namespace LocoSim.Rendering;

public sealed class HelicopterVisual : FrameworkElement
{
    private readonly HeliKind _kind;
    private readonly Part _part;
    private bool _landing;

    /// <summary>
    /// Applied in the group order set below: scale, then turn about the origin, then move, so a
    /// part is sized and rotated around its centre before being placed.
    /// </summary>
    private readonly RotateTransform _turn = new();
    private readonly ScaleTransform _scale = new();
    private readonly TranslateTransform _move = new();

    public enum Part { Body, Shadow, Lights, Disc, Blades }

    public HelicopterVisual(HeliKind kind, Part part)
    {
        _kind = kind;
        _part = part;
        IsHitTestVisible = false;

        var g = new TransformGroup();
        g.Children.Add(_scale);
        g.Children.Add(_turn);
        g.Children.Add(_move);
        RenderTransform = g;
    }

    public void Place(Point center, double heading, double scale)
    {
        _turn.Angle = heading;
        _scale.ScaleX = _scale.ScaleY = scale;
        _move.X = center.X;
        _move.Y = center.Y;
    }

    public void Landing(bool on)
    {
        if (on == _landing) return;
        _landing = on;
        InvalidateVisual();
    }

    protected override void OnRender(DrawingContext dc)
    {
        switch (_part)
        {
            case Part.Shadow:
                dc.DrawGeometry(Paint.Brush(0x000000, 70), null, HelicopterRenderer.Silhouette);
                // The faint circle matches the 7.5 radius of the rotor disc.
                dc.DrawEllipse(Paint.Brush(0x000000, 22), null, new Point(0, 0), 7.5, 7.5);
                break;
            case Part.Lights:
                HelicopterRenderer.DrawLights(dc, _landing);
                break;
            case Part.Disc:
                HelicopterRenderer.DrawDisc(dc);
                break;
            case Part.Blades:
                HelicopterRenderer.DrawBlades(dc);
                break;
            default:
                HelicopterRenderer.Draw(dc, _kind);
                break;
        }
    }
}
