using System.Windows;
using System.Windows.Media;
using LocoSim.Models;
using LocoSim.Rendering;

namespace LocoSim.Views;

/// <summary>A car's glow, drawn just for the night pictures. Kept separate from <see cref="CarVisual"/>'s body so a car's lights do not
/// force its body (and its cargo mesh) to be drawn again, and so the lights sit on top of other cars.</summary>
public sealed class CarLightsVisual : FrameworkElement
{
    readonly CarKind _kind;
    (bool HeadFront, bool HeadBack, bool TailFront, bool TailBack) _ends;
    readonly RotateTransform _turn = new();
    readonly TranslateTransform _move = new();

    public CarLightsVisual(CarKind kind)
    {
        _kind = kind;
        IsHitTestVisible = false;
        // Same rotate-then-move order as the car body, so the glow stays aligned with it.
        var group = new TransformGroup();
        group.Children.Add(_turn);
        group.Children.Add(_move);
        RenderTransform = group;
    }

    /// <summary>Which lights are on at each end of the car, from how the lights are set on the
    /// cab that has the controls.</summary>
    public void SetEnds(bool headFront, bool headBack, bool tailFront, bool tailBack)
    {
        var ends = (headFront, headBack, tailFront, tailBack);
        // Unchanged lights skip the redraw, so calling this every frame costs only a comparison.
        if (ends == _ends) return;
        _ends = ends;
        InvalidateVisual();
    }

    public void Place(Point center, double heading)
    {
        _turn.Angle = heading;
        _move.X = center.X;
        _move.Y = center.Y;
    }

    protected override void OnRender(DrawingContext dc) =>
        NightRenderer.DrawCar(dc, _kind, _ends.HeadFront, _ends.HeadBack, _ends.TailFront, _ends.TailBack);
}
