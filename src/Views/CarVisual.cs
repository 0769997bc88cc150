using System.Windows;
using System.Windows.Media;
using LocoSim.Models;
using LocoSim.Rendering;

namespace LocoSim.Views;

/// <summary>One rolling stock body. Kept as its own visual so a car can turn
/// on the spot instead of having every car in the layout redrawn each step.</summary>
public sealed class CarVisual : FrameworkElement
{
    readonly CarKind _kind;
    readonly Car? _car;
    Cargo _drawnLoad;
    readonly RotateTransform _turn = new();
    readonly TranslateTransform _move = new();

    public CarVisual(CarKind kind, bool shadow, Car? car = null)
    {
        _kind = kind;
        _car = car;
        IsShadow = shadow;
        IsHitTestVisible = false;
        // Rotation comes before translation so the car turns about its own centre, which is drawn
        // at the origin, and then moves to its place.
        var group = new TransformGroup();
        group.Children.Add(_turn);
        group.Children.Add(_move);
        RenderTransform = group;
    }

    public bool IsShadow { get; }

    /// <summary>Redraw when the truck's cargo has changed. Checked once a frame rather than by
    /// writing half the simulation to raise change events.</summary>
    public void CheckLoad()
    {
        // Compares against the cargo last drawn, so one change causes one redraw, not one per
        // frame.
        if (_car is not null && _car.Load != _drawnLoad)
            InvalidateVisual();
    }

    public void Place(Point center, double heading)
    {
        _turn.Angle = heading;
        _move.X = center.X;
        _move.Y = center.Y;
    }

    protected override void OnRender(DrawingContext dc)
    {
        if (IsShadow)
        {
            // The shadow is a plain rounded rectangle centred on the origin, sized by the car
            // kind, and never shows cargo.
            double length = Car.LengthOf(_kind), width = Car.WidthOf(_kind);
            dc.DrawRoundedRectangle(Paint.Brush(0x000000, 70), null,
                new Rect(-length / 2, -width / 2, length, width), 4, 4);
        }
        else
        {
            // The cargo drawn is recorded here, so CheckLoad compares against what is really on
            // screen; with no car it is Cargo.None.
            _drawnLoad = _car?.Load ?? Cargo.None;
            CarRenderer.Draw(dc, _kind, _drawnLoad);
        }
    }
}
