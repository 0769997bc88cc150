using System.Windows;

namespace LocoSim.Models;

/// <summary>One vehicle: its front and rear wheel sets on the track, what kind it is and what it carries.</summary>
public sealed class Car
{
    public TrackCursor Front;
    public TrackCursor Rear;

    public const double BogieShare = 0.7;

    public Car(CarKind kind, TrackCursor front, TrackCursor rear)
    {
        Kind = kind;
        Front = front;
        Rear = rear;
    }

    public CarKind Kind { get; }
    public double Length => LengthOf(Kind);

    /// <summary>What this one's carrying, if anything.</summary>
    public Cargo Load { get; set; }

    /// <summary>The scenery item where it was loaded.</summary>
    public SceneryItem? LoadedAt { get; set; }

    public string? LeftBy { get; set; }

    public void TurnRound()
    {
        (Front, Rear) = (Rear, Front);
        Front.Dir = -Front.Dir;
        Rear.Dir = -Rear.Dir;
    }

    /// <summary>
    /// Lengths are shared by front and rear variants of the same vehicle so a train reads the same
    /// either way round.
    /// </summary>
    public static double LengthOf(CarKind kind) => kind switch
    {
        CarKind.SteamLoco => 60,
        CarKind.DieselLoco => 58,
        CarKind.TramEnd or CarKind.TramEndRear => 30,
        CarKind.TramMiddle => 24,
        CarKind.TrolleyCar => 44,
        CarKind.SubwayCab or CarKind.SubwayCabRear => 50,
        CarKind.SubwayCar => 46,
        CarKind.Tender => 34,
        CarKind.Caboose => 40,
        CarKind.PowerCar or CarKind.PowerCarRear => 68,
        CarKind.HsCoach => 58,
        CarKind.MonoCab or CarKind.MonoCabRear => 56,
        CarKind.MonoCar => 50,
        _ => 52
    };

    public static double WidthOf(CarKind kind) => kind switch
    {
        CarKind.PowerCar or CarKind.HsCoach or CarKind.PowerCarRear => 18,
        CarKind.TramEnd or CarKind.TramMiddle or CarKind.TramEndRear or CarKind.TrolleyCar => 14,
        _ => 16
    };

    public (Point Pos, double Heading, double Level, double Pitch) Pose()
    {
        var (fp, fh, fl) = Front.Sample();
        var (rp, _, rl) = Rear.Sample();
        var mid = new Point((fp.X + rp.X) / 2, (fp.Y + rp.Y) / 2);
        var span = fp - rp;
        // When the wheel sets nearly coincide the span's direction is meaningless, so the front
        // set's track heading stands in.
        var heading = span.Length > 0.01 ? Geo.HeadingOf(span) : fh;
        // Pitch from the levels at both ends over the distance between them.
        var pitch = span.Length > 0.01 ? Geo.Deg(Math.Atan2(fl - rl, span.Length)) : 0;
        // Position and level are the averages of both wheel sets, the car's centre between them.
        return (mid, heading, (fl + rl) / 2, pitch);
    }
}
