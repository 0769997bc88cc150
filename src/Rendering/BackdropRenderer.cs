using System.Windows;
using System.Windows.Media;

namespace LocoSim.Rendering;

/// <summary>
/// What is behind the aircraft: a flat fill in the land's ground colour, or nothing
/// when the desktop itself is the backdrop.
/// </summary>
public static class BackdropRenderer
{
    public static void Draw(DrawingContext dc, string backdrop, Size window)
    {
        // Only the exact string "Desktop" skips the fill. Every other value is passed to LandFor.
        if (backdrop == "Desktop") return; // the desktop shows through
        dc.DrawRectangle(Paint.Brush(Paint.LandFor(backdrop).Ground), null, new Rect(window));
    }
}
