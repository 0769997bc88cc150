using System.Windows;

namespace LocoSim.Models;

/// <summary>
/// One piece of a walk along the track: the piece, which route runs through it, where along that
/// route this walk enters it and which way it goes, the mileage range covered, how the walk leaves it,
/// and whether the walk ends here.
/// </summary>
public readonly record struct Stretch(PlacedTrack Piece, int Route, double EnterS, int Dir,
    double From, double To, int Exit, bool End)
{
    /// <summary>Mileage along the walk of the point at route position s on this stretch.</summary>
    public double DistanceTo(double s) => From + (Dir > 0 ? s - EnterS : EnterS - s);
}
