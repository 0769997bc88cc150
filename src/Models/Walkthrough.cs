using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace LocoSim.Models;

/// <summary>
/// The walkthrough for a newcomer. A short series of screens, each one small
/// enough to read without a table in front of you: what a straight is, then a
/// switch, then two bends, then a loop, then a signal and a station, and only
/// at the end a train to run round it.
///
/// Nothing here is a feature of the simulator. It is a second way of talking
/// to exactly the same model the rest of the program talks to, which is why
/// none of it is saved with anything you make and none of it is in Layout or
/// Train at all. <see cref="Look"/> reads the real pieces and asks "has
/// something been built yet, has a switch been thrown, is a train standing
/// here" — when those answers change, the walkthrough puts a new screen up.
/// </summary>
public sealed class Walkthrough
{
    /// <summary>Where the first piece goes on an empty table.</summary>
    Point _start;

    /// <summary>How long somebody may take before we stop running the clock.</summary>
    public const double MostFreeSeconds = 20 * 60;

    /// <summary>How many times the walkthrough asks for 'just two more straights'. Named once so the card and the run use one number.</summary>
    public const int StraightsInLoop = 2;

    /// <summary>How many signals it asks for, for the same reason.</summary>
    public const int SignalsInLoop = 2;
    /// <summary>How far a signal is placed away from the point it is measured from.</summary>
    const double SignalFromMiddle = 30;
    /// <summary>How close a finished straight has to be for a signal bolted to that same place to count as one of them.</summary>
    const double SignalNear = 60;

    /// <summary>How far ahead of the running end the next piece is shown.</summary>
    const double PieceReach = 60;

    /// <summary>How far from a tile's centre a station is built: to one side, never on top of it.</summary>
    const double StationBeside = 36;

    /// <summary>How close two free ends have to point to be the two ends of a loop rather than the end of a run.</summary>
    const double TurnedWithin = 25;

    /// <summary>Faster than this and we are no longer sitting still with the switch.</summary>
    const double MovingSpeed = 1;

    /// <summary>How long the throttle stays open before the train is simply run for us.</summary>
    const double ThrottlePatience = 6;

    /// <summary>Steps <see cref="WalkthroughStep.Straight"/> through <see cref="WalkthroughStep.AutoDrive"/> — the lines on the side of the window and the number it starts with.</summary>
    public const int Steps = 15;

    /// <summary>How much room a step card may take when Card has to make space for it, clear of the well of table the ghost has to come into.</summary>
    public const double CardRoom = 116;

    /// <summary>How long the throttle has been open in the throttle step.</summary>
    double _throttleOpen;

    /// <summary>How long the clock has been running, so that <see cref="TrialClockWaits"/> can stop it.</summary>
    double _freeSeconds;

    public Walkthrough(Point start)
    {
        _start = start;
    }

    public WalkthroughStep Step { get; private set; }

    /// <summary>
    /// Whether the clicks of this step are made on the table.
    /// </summary>
    public bool ClicksOnTable =>
        Step < WalkthroughStep.OpenCab;

    public int Number => (int)Step + 1;

    /// <summary>
    /// The rotation of the ghost of the thing we are about to put down on the
    /// table, where we are showing one — or <c>null</c> where there is not one.
    /// </summary>
    public double? GhostRotation => Step switch
    {
        WalkthroughStep.Straight
            or WalkthroughStep.SecondStation      => 0,
        WalkthroughStep.Curves                   => 330,
        WalkthroughStep.FirstSwitch
            or WalkthroughStep.SecondSwitch
            or WalkthroughStep.Station            => 180,
        _                                         => null,
    };

    /// <summary>
    /// Which turnout the lesson asks for in this step, where it asks for one.
    /// </summary>
    public string? TurnoutWanted => Step switch
    {
        WalkthroughStep.FirstSwitch  => "turnout-l",
        WalkthroughStep.SecondSwitch => "turnout-r",
        _                            => null,
    };

    /// <summary>
    /// Every fact the walkthrough decides from, on its own, so that a test can
    /// say exactly what is on the table without building a window.
    /// </summary>
    public readonly record struct Seen(int Pieces, int Straights, int Switches, int OpenEnds, int MainOpen,
                                       bool Turned, bool CanClose, bool Thrown, int Signals, int Stations,
                                       bool HasTrain, bool CabOpen, double Speed, double Throttle, bool Auto);

    /// <summary>
    /// Reads what is on the table right now — not what we knew a moment ago,
    /// because nobody built anything without asking us.
    /// </summary>
    public static Seen Look(Layout layout, Train? train, bool cabOpen)
    {
        var open = layout.OpenConnectors().ToList();
        var main = open.Where(o => !IsBranch(o.Piece, o.Connector)).ToList();

        // Two open ends of the main line pointing nearly the same way means
        // the line has turned round.
        bool turned = main.Count == 2 && Geo.AngleBetween(main[0].Angle, main[1].Angle) < TurnedWithin;

        // Whether a piece can be laid between the two free ends.
        bool canClose = main.Count == 2 && Layout.FlexBetween(main[0].Piece, main[0].Connector, main[1].Piece, main[1].Connector).Item1 != null;
        // A train that is present but unpowered counts as no train, so the driving steps send the
        // lesson back to placing one.
        bool powered = train != null && train.Powered;

        return new Seen(
            Pieces: layout.Pieces.Count,
            Straights: layout.Pieces.Count(IsStraight),
            Switches: layout.Pieces.Count(p => p.Def.IsSwitch),
            OpenEnds: open.Count,
            MainOpen: main.Count,
            Turned: turned,
            CanClose: canClose,
            Thrown: layout.Pieces.Where(p => p.Def.IsSwitch).All(p => p.SwitchState != 0),
            Signals: layout.Signals.Count,
            Stations: layout.Scenery.Count(s => s.Kind == SceneryKind.Station),
            HasTrain: powered,
            CabOpen: cabOpen,
            Speed: train?.Speed ?? 0,
            Throttle: train?.Throttle ?? 0,
            Auto: train?.Auto ?? false);
    }

    /// <summary>
    /// Adds the time taken to the clock and says whether it may go on running:
    /// not once the walkthrough is finished, nor after <see cref="MostFreeSeconds"/>.
    /// </summary>
    public bool TrialClockWaits(double dt)
    {
        if (Step == WalkthroughStep.Finished)
        {
            return false;
        }
        _freeSeconds += dt;
        // The clock keeps adding while it runs, so once MostFreeSeconds is reached every later
        // call also returns false.
        return _freeSeconds < MostFreeSeconds;
    }

    /// <summary>
    /// Moves on through as many steps as what is on the table already satisfies.
    /// </summary>
    public void Update(Seen seen, double dt)
    {
        // Each pass that moves on is re-checked against the same Seen, so a table that already
        // meets several steps skips them all in one call; dt is zeroed so the throttle wait counts
        // this frame's time only once.
        while (Passed(seen, dt))
        {
            dt = 0;
        }
    }

    bool Passed(Seen seen, double dt)
    {
        // A main line with no open ends left: the loop is already closed.
        if (seen.Pieces > 0 && seen.MainOpen == 0)
        {
            // The closed-loop check comes before the per-step switch so that a loop finished early
            // jumps straight ahead: with fewer than two open ends of any kind, even the roads are
            // joined and the lesson goes to throwing a switch.
            if (Step <= WalkthroughStep.JoinRoads && seen.OpenEnds < 2)
            {
                return Go(WalkthroughStep.ThrowSwitch);
            }
            // With open branch ends still left, the loop is closed but the roads are not; any
            // earlier step is skipped forward to joining them, while a later step is left where it
            // is.
            if (Step < WalkthroughStep.JoinRoads)
            {
                return Go(WalkthroughStep.JoinRoads);
            }
        }

        // The train has gone while it was being driven.
        if (Step >= WalkthroughStep.OpenCab && (int)Step < Steps && !seen.HasTrain)
        {
            return Go(WalkthroughStep.PutTrain);
        }

        switch (Step)
        {
            case WalkthroughStep.Straight:
                return seen.Straights >= 1 && Go(WalkthroughStep.FirstSwitch);
            case WalkthroughStep.FirstSwitch:
                return seen.Switches >= 1 && Go(WalkthroughStep.Curves);
            case WalkthroughStep.Curves:
                return seen.Turned && Go(WalkthroughStep.SecondSwitch);
            case WalkthroughStep.SecondSwitch:
                return seen.Switches >= 2 && Go(WalkthroughStep.StraightBack);
            case WalkthroughStep.StraightBack:
                // Turned alone is not enough here: the two free ends must face each other closely
                // enough that a piece fits between them, or the CloseLoop screen would point at a
                // gap nothing can fill.
                return seen.Straights >= StraightsInLoop && seen.Turned && seen.CanClose && Go(WalkthroughStep.CloseLoop);
            case WalkthroughStep.ThrowSwitch:
                // A layout with no switches at all has nothing to throw, and All over an empty set
                // would already be true, so this step passes at once in that case.
                return (seen.Thrown || seen.Switches == 0) && Go(WalkthroughStep.Signals);
            case WalkthroughStep.Signals:
                return seen.Signals >= SignalsInLoop && Go(WalkthroughStep.Station);
            case WalkthroughStep.Station:
                return seen.Stations >= 1 && Go(WalkthroughStep.SecondStation);
            case WalkthroughStep.SecondStation:
                return seen.Stations >= 2 && Go(WalkthroughStep.PutTrain);
            case WalkthroughStep.PutTrain:
                return seen.HasTrain && Go(WalkthroughStep.OpenCab);
            case WalkthroughStep.OpenCab:
                return seen.CabOpen && Go(WalkthroughStep.Throttle);
            case WalkthroughStep.Throttle:
                // The patience clock restarts whenever the throttle is shut, so only one unbroken
                // stretch of open throttle longer than ThrottlePatience seconds moves the lesson
                // on.
                _throttleOpen = seen.Throttle > 0 ? _throttleOpen + dt : 0;
                // Speed is taken as an absolute value so that driving backwards counts as moving
                // too.
                return (seen.Auto || Math.Abs(seen.Speed) > MovingSpeed || _throttleOpen > ThrottlePatience)
                    && Go(WalkthroughStep.AutoDrive);
            case WalkthroughStep.AutoDrive:
                return seen.Auto && Go(WalkthroughStep.Finished);
            default:
                return false;
        }
    }

    /// <summary>
    /// Always returns true so a step test can chain it with &amp;&amp; and both move the step and
    /// report progress.
    /// </summary>
    bool Go(WalkthroughStep step)
    {
        Step = step;
        return true;
    }

    /// <summary>
    /// Where the track the lesson is asking about is, calculated from this
    /// moment — never remembered, for the same reason <see cref="Look"/> is not.
    /// Empty where there is nothing to work it out from.
    /// </summary>
    public IReadOnlyList<Point> Spots(Layout layout)
    {
        switch (Step)
        {
            case WalkthroughStep.Straight:
            case WalkthroughStep.FirstSwitch:
            case WalkthroughStep.Curves:
            case WalkthroughStep.SecondSwitch:
            case WalkthroughStep.StraightBack:
                if (layout.Pieces.Count == 0)
                {
                    // On an empty table the first ghost goes to the start point given at
                    // construction.
                    return new[] { _start };
                }
                (Point At, double Angle)? end = NextEnd(layout);
                // The ghost stands PieceReach ahead of the open end along its heading; with an end
                // at (100, 200) facing 0 degrees and a Dir of (1, 0), it shows at (160, 200).
                return end.HasValue ? new[] { end.Value.At + Geo.Dir(end.Value.Angle) * PieceReach } : Array.Empty<Point>();

            case WalkthroughStep.CloseLoop:
                return layout.OpenConnectors().Where(o => !IsBranch(o.Piece, o.Connector)).Select(o => o.At).ToList();

            case WalkthroughStep.JoinRoads:
                // Both ends of the track already laid, which is where the last straight has to
                // go so that none of it is wasted.
                return layout.OpenConnectors().Select(o => o.At).ToList();

            case WalkthroughStep.ThrowSwitch:
                return layout.Pieces.Where(p => p.Def.IsSwitch && p.SwitchState == 0)
                                    .Select(p => p.Sample(0, p.Def.Routes[0].Length / 2).At).ToList();

            case WalkthroughStep.Signals:
                // A signal place already holding a signal within SignalNear of it is dropped, so
                // the spots shrink as signals are added and are empty once both are down.
                return SignalPlaces(layout).Where(at => !layout.Signals.Any(s => (s.Piece.ConnectorAt(s.Connector).Pos - at).Length < SignalNear)).ToList();

            case WalkthroughStep.Station:
                Point? side = Side(layout, true);
                // The first station is offset StationBeside in +Y from the top row so that it sits
                // beside the track and not on it; the second one below uses -StationBeside.
                return side.HasValue ? new[] { side.Value + new Vector(0, StationBeside) } : Array.Empty<Point>();

            case WalkthroughStep.SecondStation:
                Point? other = Side(layout, false);
                return other.HasValue ? new[] { other.Value - new Vector(0, StationBeside) } : Array.Empty<Point>();

            case WalkthroughStep.PutTrain:
                Point? top = Side(layout, true);
                return top.HasValue ? new[] { top.Value } : Array.Empty<Point>();

            default:
                return Array.Empty<Point>();
        }
    }

    static (Point At, double Angle)? NextEnd(Layout layout)
    {
        List<(PlacedTrack Piece, int Connector, Point At, double Angle, int Level)> main =
            layout.OpenConnectors().Where(o => !IsBranch(o.Piece, o.Connector)).ToList();

        // The open end of the newest piece, not whichever end the list happens to hold first.
        List<(PlacedTrack Piece, int Connector, Point At, double Angle, int Level)> newest =
            main.Where(o => ReferenceEquals(o.Piece, layout.Pieces[^1])).ToList();
        // When the newest piece has no open main end, for instance after it closed something, any
        // open main end will do.
        if (newest.Count == 0)
        {
            newest = main;
        }
        if (newest.Count == 0)
        {
            return null;
        }
        // Of several candidates, the end whose heading is nearest 180 degrees is chosen, so the
        // run is led in one steady direction.
        var end = newest.OrderBy(o => Geo.AngleBetween(o.Angle, 180)).First();
        return (end.At, end.Angle);
    }

    /// <summary>
    /// A point at the <paramref name="top"/> (or bottom) row of the laid-out
    /// tracks — where the stations, the signals and the train go.
    /// </summary>
    static Point? Side(Layout layout, bool top)
    {
        if (layout.Pieces.Count == 0)
        {
            return null;
        }
        double y = top ? layout.Pieces.Min(p => Middle(p).Y) : layout.Pieces.Max(p => Middle(p).Y);
        // Pieces within 10 of the extreme middle Y count as one row, which absorbs small
        // differences between piece centres.
        List<PlacedTrack> row = layout.Pieces.Where(p => Math.Abs(Middle(p).Y - y) < 10).ToList();

        // Centre on the straight only — the switches at its ends would be averaged in and pull the line off
        // to one side, which is exactly where the station turns up on the left instead of sitting in the
        // middle of the straight it was meant for.
        if (row.Any(IsStraight))
        {
            row = row.Where(IsStraight).ToList();
        }
        else if (row.Any(p => p.Def.IsSwitch))
        {
            row = row.Where(p => p.Def.IsSwitch).ToList();
        }
        // Row cannot be empty here: it always holds the piece that set y.
        return new Point(row.Average(p => Middle(p).X), y);
    }

    /// <summary>
    /// Where a signal can go: beside the switch at the middle of the bottom row
    /// if there is one, otherwise to the left of that row's middle; and to the
    /// right of the top row's middle.
    /// </summary>
    static IEnumerable<Point> SignalPlaces(Layout layout)
    {
        Point? under = Side(layout, false);
        if (under.HasValue)
        {
            // MovingSpeed is reused as a distance tolerance: the switch counts as the bottom row's
            // middle only if its middle lies within 1 of that point.
            PlacedTrack? end = layout.Pieces.FirstOrDefault(p => p.Def.IsSwitch && (Middle(p) - under.Value).Length < MovingSpeed);
            if (end != null)
            {
                Point at = end.ConnectorAt(0).Pos;
                double angle = end.ConnectorAt(0).Heading;
                // The signal stands SignalFromMiddle out from the switch's connector 0, along that
                // connector's heading.
                yield return at + Geo.Dir(angle) * SignalFromMiddle;
            }
            else
            {
                yield return under.Value - new Vector(SignalFromMiddle, 0);
            }
        }
        Point? top = Side(layout, true);
        if (top.HasValue)
        {
            yield return top.Value + new Vector(SignalFromMiddle, 0);
        }
    }

    /// <summary>
    /// The middle of a piece is the point halfway along its first route, so a switch is centred on
    /// route 0.
    /// </summary>
    static Point Middle(PlacedTrack piece) => piece.Sample(0, piece.Def.Routes[0].Length / 2).At;

    /// <summary>
    /// Ordinal comparison keeps the test independent of the current culture; any definition id
    /// starting with straight counts.
    /// </summary>
    static bool IsStraight(PlacedTrack piece) => piece.Def.Id.StartsWith("straight", StringComparison.Ordinal);

    /// <summary>
    /// Whether connector <paramref name="connector"/> is the diverging side of a
    /// switch rather than one of the two main ends.
    /// </summary>
    static bool IsBranch(PlacedTrack piece, int connector) => piece.Def.IsSwitch && connector >= 2;
}
