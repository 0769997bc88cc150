using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace LocoSim.Models;

/// <summary>The turntable's own sums: which roads it lines up with and how many stalls round it is between them.</summary>
public static partial class Turntables
{
    public const double TurnRate = 30;
    public const double SpinUp = 18;

    /// <summary>How many roads meet the turntable.</summary>
    public static int Stalls(PlacedTrack table) => table.Def.Connectors.Count;

    /// <summary>The two stalls the bridge lines up with, one at each end.</summary>
    public static (int, int) Ends(PlacedTrack table)
    {
        int stalls = Stalls(table);
        // The switch state stands for the stall the near end faces; the far end is half the stalls
        // round, so with 12 stalls, state 3 lines up with 3 and 9.
        int near = table.SwitchState % stalls;
        return (near, (near + stalls / 2) % stalls);
    }

    /// <summary>Steps to turn the bridge so one of its ends meets a stall; half a turn when it already does.</summary>
    public static int StepsToMeet(PlacedTrack table, int stall)
    {
        int stalls = Stalls(table);
        (int near, int far) = Ends(table);
        // A stall already lined up needs half a turn to bring the bridge's other end round to it.
        if (stall == near || stall == far)
        {
            return stalls / 2;
        }

        int toNear = Shortest(stall - near, stalls);
        int toFar = Shortest(stall - far, stalls);
        // Takes the nearer of the two ends; on a tie it turns the near end.
        return System.Math.Abs(toNear) > System.Math.Abs(toFar) ? toFar : toNear;
    }

    /// <summary>Steps, the shorter way round, to bring one stall's place to another's.</summary>
    public static int StepsToBring(PlacedTrack table, int from, int to) => Shortest(to - from, Stalls(table));

    private static int Shortest(int steps, int n)
    {
        // Brings any step count into 0 to n-1, then picks the signed shorter way: with n=12, 10
        // becomes -2.
        steps = (steps % n + n) % n;
        return steps <= n / 2 ? steps : steps - n;
    }

    /// <summary>Which stall is the nearest the point asked about, from the centre.</summary>
    public static int StallNearest(PlacedTrack table, Point p)
    {
        double heading = Geo.HeadingOf(p - table.WorldCenter);
        int best = 0;
        double bestAngle = double.PositiveInfinity;
        for (int i = 0; i < Stalls(table); i++)
        {
            double angle = Geo.AngleBetween(table.ConnectorAt(i).Item2, heading);
            if (angle < bestAngle)
            {
                bestAngle = angle;
                best = i;
            }
        }
        return best;
    }

    /// <summary>Whether the train stands wholly on the turntable; null when no part of it does.</summary>
    public static System.Nullable<bool> On(Train train, PlacedTrack table)
    {
        int over = 0, bogies = 0;
        foreach (Car car in train.Cars)
        {
            // Counts each car's two bogies, so a train half on the table gives false rather than
            // null.
            bogies += 2; // each end independently
            if (ReferenceEquals(car.Front.Piece, table))
            {
                over++;
            }

            if (ReferenceEquals(car.Rear.Piece, table))
            {
                over++;
            }
        }
        return over == 0 ? null : over == bogies;
    }

    /// <summary>The turntable the train stands wholly on; null otherwise.</summary>
    public static PlacedTrack? Under(Train train)
    {
        // Only the first car's piece is tried; On then makes sure every other bogie is on it too.
        PlacedTrack? table = train.Cars.Count > 0 ? train.Cars[0].Front.Piece : null;
        if (table == null || !table.Def.IsTurntable || On(train, table) != true)
        {
            return null;
        }

        return table;
    }

    /// <summary>The train's length, the gaps between its cars included.</summary>
    public static double Length(Train train) =>
        train.Cars.Sum(c => c.Length) + Train.CarGap * System.Math.Max(0, train.Cars.Count - 1);

    /// <summary>True when the train fits on the bridge with room to spare.</summary>
    public static bool Fits(Train train, PlacedTrack table) => Length(train) <= table.Def.Routes[0].Length - 10;

    /// <summary>Turns the bridge by a number of stalls, carrying any train on it; returns why it cannot, or null.</summary>
    public static string? Turn(PlacedTrack table, int steps, Layout layout)
    {
        if (table.Turning)
        {
            return "The turntable is still turning.";
        }

        int stalls = Stalls(table);
        // A full turn or more is cut down, and turning by 0 just checks that nothing blocks it.
        steps %= stalls;
        List<Train> aboard = [];
        foreach (Train train in layout.Trains)
        {
            bool? on = On(train, table);
            if (on.HasValue)
            {
                if (!on.Value)
                {
                    // A train hanging over the edge, or one still moving, blocks the turn, so
                    // nothing is turned under it.
                    return train.Name + " is only partly on the turntable.";
                }

                if (System.Math.Abs(train.Speed) > 0.5)
                {
                    return train.Name + " must stop on the turntable first.";
                }

                aboard.Add(train);
            }
        }
        if (steps == 0)
        {
            return null;
        }

        // The shift is made non-negative so the route indices wrap round: a turn of -3 on 12
        // stalls adds 9.
        int shift = (steps + stalls) % stalls;
        foreach (Train train in aboard)
        {
            train.Speed = 0;
            foreach (Car car in train.Cars)
            {
                // Routes on the bridge are numbered by stall, so each bogie's route is moved round
                // with the bridge.
                car.Front.Route = (car.Front.Route + shift) % stalls;
                car.Rear.Route = (car.Rear.Route + shift) % stalls;
            }
        }
        table.SwitchState = (table.SwitchState % stalls + shift) % stalls;
        // Sets up the drawn bridge to lag and spin through the angle it has turned: 3 steps of 12
        // is 90 degrees.
        table.BridgeLag -= steps * 360.0 / stalls;
        table.BridgeSpin = 0;
        return null;
    }

    /// <summary>Lines the bridge up with a stall for a train; false while it is held for another or cannot be turned.</summary>
    public static bool LineUpFor(PlacedTrack table, int stall, Train train, Layout layout)
    {
        Train? holder = table.LinedUpFor;
        // One train holds the table at a time; another must wait until it is let go.
        if (holder != null && !ReferenceEquals(holder, train))
        {
            return false;
        }

        if (table.Turning)
        {
            // While turning, only the holder is told yes, so it waits on the turn already under
            // way.
            return ReferenceEquals(table.LinedUpFor, train);
        }

        if (layout.Trains.Any(other => Blocks(other, train, table)))
        {
            return false;
        }

        // A new holder starts with the boarding and waiting flags reset.
        if (!ReferenceEquals(table.LinedUpFor, train))
        {
            table.LinedUpFor = train;
            table.LinedUpBoarded = false;
            table.LinedUpWait = 0;
        }
        (int near, int far) = Ends(table);
        if (stall == near || stall == far)
        {
            return true;
        }

        return Turn(table, StepsToMeet(table, stall), layout) == null;
    }

    /// <summary>How long, in seconds, a table stays lined up for a train that doesn't come on to it.</summary>
    public const double HoldFor = 60;

    /// <summary>
    /// Swings each turning bridge on towards where it is set, speeding up by SpinUp a second to
    /// TurnRate, and lets a table go once the train it was lined up for has been on and left, has
    /// gone, is driven by hand or hasn't come within HoldFor. True when a bridge moved.
    /// </summary>
    public static bool Step(Layout layout, double dt)
    {
        bool moved = false;
        foreach (PlacedTrack table in layout.Pieces.Where(p => p.Def.IsTurntable))
        {
            if (table.Turning)
            {
                table.BridgeSpin = System.Math.Min(TurnRate, table.BridgeSpin + SpinUp * dt);
                double swing = table.BridgeSpin * dt;
                table.BridgeLag = System.Math.Abs(table.BridgeLag) <= swing
                    ? 0 : table.BridgeLag - System.Math.Sign(table.BridgeLag) * swing;
                if (!table.Turning)
                {
                    table.BridgeSpin = 0;
                }

                moved = true;
            }

            if (table.LinedUpFor is not { } train)
            {
                continue;
            }

            bool? on = On(train, table);
            if (on.HasValue)
            {
                table.LinedUpBoarded = true;
            }
            else
            {
                table.LinedUpWait += dt;
            }

            if (!layout.Trains.Contains(train) || !train.Auto || (table.LinedUpBoarded && !on.HasValue)
                || table.LinedUpWait > HoldFor)
            {
                table.LinedUpFor = null;
                table.LinedUpBoarded = false;
                table.LinedUpWait = 0;
            }
        }
        return moved;
    }

    /// <summary>Whether another train stands on the table, so lining it up for this one would carry that one off.</summary>
    private static bool Blocks(Train other, Train train, PlacedTrack table) =>
        !ReferenceEquals(other, train) && On(other, table).HasValue;
}
