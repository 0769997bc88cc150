using System;
using System.Linq;

namespace LocoSim.Models;

/// <summary>Drives the trains under automatic control. Each call handles one
/// move through <see cref="Train.Drive"/> and sets the Throttle and Brake
/// that the move needs.</summary>
public static class AutoDriver
{
    // Seconds a train stands at a stop.
    const double StationDwell = 9;
    const double EndOfLineDwell = 4;
    const double GoodsDwell = 10;

    // Longest time, in seconds, a train is held on for passengers who are
    // still getting on or off.
    const double MostHeld = 15;

    // Distances kept short of a stop, in metres.
    const double SignalGap = 14, EndGap = 8, TrainGap = 36;

    // Speed limit when buffering up to stock, metres a second.
    const double CouplingPace = 14;

    // This close, and this slow, counts as stopped.
    const double ArriveWithin = 6, ArriveSpeed = 4;

    // How far behind a stop mark it still counts, in metres.
    const double Overshoot = 5;

    // Seconds within which the station just called at is not called at again.
    const double CalledRecently = 400;

    // Why the train stops, for the words on the train.
    enum Reason
    {
        None, Station, Goods, Signal, EndOfLine, Train, Couple, WaitTable, OnTable, Shed
    }

    /// <summary>Distance in metres from the middle car's front to the centre
    /// of the train's length. A turntable needs this value.</summary>
    static double MiddleAhead(Train train)
    {
        var before = train.Cars.Count / 2;
        // Each car ahead of the middle one counts its length plus 4 m, and the middle car adds
        // 0.15 of its own length.
        var already = train.Cars.Take(before).Sum(c => c.Length + 4)
            + train.Cars[before].Length * (1 - Car.BogieShare) / 2;
        return Turntables.Length(train) / 2 - already;
    }

    /// <summary>The cruising speed in metres a second. It is a fraction of
    /// the train's top speed that depends on the kind of locomotive.</summary>
    public static double CruiseSpeed(Train train) =>
        train.MaxSpeed * (train.Kind == TrainKind.Diesel ? 0.6 : 0.5);

    /// <summary>Drives one move. It looks ahead as far as the braking
    /// distance plus a margin and finds the nearest stop from signals,
    /// station and yard stops, other trains and the end of the line. It
    /// then stands at the station or yard for a while. Only Throttle and
    /// Brake are set here.</summary>
    public static void Drive(Train train, Layout layout, Signalling signalling,
        Timetable? timetable, double now, double dt)
    {
        // A reverser of 0 would give no direction for the look ahead, so the train is set to run
        // forwards.
        if (train.Reverser == 0) train.Reverser = 1;

        // Hold the train while a turntable under it is turning.
        if (train.Cars.Any(c => c.Front.Piece.Turning))
        {
            train.Throttle = 0;
            train.Brake = 0.6;
            train.Doing = "On the turntable: turning";
            return;
        }

        if (train.Dwell > 0)
        {
            train.Dwell -= dt;
            // Passengers still getting on or off keep the dwell going one step at a time, up to
            // MostHeld seconds in all.
            if (train.Dwell <= 0 && train.Exchanging
                && train.HeldForPassengers < MostHeld)
            {
                train.HeldForPassengers += dt;
                train.Dwell = dt;
            }
            train.Throttle = 0;
            train.Brake = 0.6;
            // These steps run only in the move in which the dwell runs out, so each happens once.
            if (train.Dwell <= 0 && train.CallingAt is { } station)
            {
                train.CallingAt = null;
                timetable?.Departed(train, station, now);
                if (timetable is not null)
                    layout.Ledger.Departed(train, (timetable.Late(train) ?? 0) <= 2);
            }
            if (train.Dwell <= 0 && train.WorkingAt is { } yard)
            {
                train.WagonsToLeave = Freight.ToLeave(train, yard, train.CollectedHere);
                train.WorkingAt = null;
                train.CollectedHere = false;
            }
            if (train.Dwell <= 0 && train.TurnBackAfter)
            {
                train.TurnBackAfter = false;
                // Turning back flips the direction. The route set up for the old direction is
                // released so that a new one can be asked for.
                train.Reverser = -train.Reverser;
                signalling.Release(train);
            }
            return;
        }

        int ahead = train.Reverser;
        double cruise = CruiseSpeed(train), braking = train.ServiceBraking;
        double speedCap = cruise;
        // The single nearest stop found during the look ahead, and its reason.
        double stopAt = double.PositiveInfinity;
        var reason = Reason.None;
        void StopBy(double distance, Reason why)
        {
            if (distance < stopAt) { stopAt = distance; reason = why; }
        }
        string? behind = null;
        SceneryItem? callingAt = null;
        bool goods = train.Role == TrainRole.Goods;
        bool first = true;
        // Braking distance at cruise is v²/2a, plus 300 m. For example a cruise of 20 m/s with
        // service braking of 0.5 m/s² gives 400 + 300 = 700 m.
        double lookAhead = cruise * cruise / (2 * braking) + 300;

        // Request a route from the next signal ahead.
        var signalAhead = signalling.SignalAhead(train.End(ahead), lookAhead);
        if (signalAhead is { Item1: { } nextSignal }) signalling.TryRoute(train, nextSignal);

        var look = train.End(ahead);
        foreach (var st in look.Ahead(lookAhead))
        {
            // Once the look ahead has passed the nearest stop found so far, nothing further on can
            // be nearer, so the search ends.
            if (st.From > stopAt) break;

            foreach (var other in layout.Trains)
            {
                if (other == train) continue;
                foreach (var car in other.Cars)
                    foreach (var end in new[] { car.Front, car.Rear })
                    {
                        if (end.Piece != st.Piece || end.Route != st.Route) continue;
                        double toEnd = st.DistanceTo(end.S);
                        // An end up to 1 m behind the section start still counts, so a train that
                        // is already touching is not missed.
                        if (toEnd < -1 || toEnd > st.To) continue;
                        // A goods train buffers up to unpowered stock.
                        // Any other train keeps its distance.
                        if (toEnd - TrainGap < stopAt) behind = other.Name;
                        if (goods && !other.Powered) StopBy(toEnd + EndGap, Reason.Couple);
                        else StopBy(toEnd - TrainGap, Reason.Train);
                    }
            }

            if (st.End)
            {
                if (!st.Piece.Turning && st.Exit >= 0 && st.Piece.Links[st.Exit] is { Def.IsTurntable: true } table)
                {
                    // The next piece is a turntable. Line it up if it is
                    // free, and wait short of it.
                    var locked = signalling.LockedFor(table);
                    if (locked is null || locked == train)
                        Turntables.LineUpFor(table, st.Piece.LinkConnectors[st.Exit], train, layout);
                    // 8 m short of the table's edge, so the train waits off the table while it
                    // lines up.
                    StopBy(st.To - 8, Reason.WaitTable);
                    break;
                }
                // Stop on a turntable that fits. Otherwise stop at the end
                // of the line.
                bool fitsTable = st.Piece.Def.IsTurntable && Turntables.Fits(train, st.Piece);
                StopBy(st.To - EndGap, fitsTable ? Reason.OnTable : Reason.EndOfLine);
                break;
            }

            // A train bound for the shed stops on a turntable that is not
            // yet set to the shed stall.
            if (train.ShedBound && st.Piece.Def.IsTurntable
                && Turntables.Fits(train, st.Piece))
            {
                int shedStop = signalling.ShedStall(st.Piece);
                // A negative stall means there is no shed stall. In that case the table is run
                // over like any other piece.
                if (shedStop >= 0 && shedStop != st.Exit)
                {
                    StopBy(st.To - 8, Reason.OnTable);
                    break;
                }
            }

            if (signalling.SignalAt(st.Piece, st.Exit) is { } signal)
            {
                var aspect = signalling.AspectOf(signal);
                // A goods train that is called on past a red signal creeps at 18% of cruise and
                // does not stop.
                if (aspect == Aspect.Red && goods && signalling.IsCallOn(train, signal))
                {
                    speedCap = Math.Min(speedCap, cruise * 0.18);
                }
                else if (aspect == Aspect.Red)
                {
                    StopBy(st.To - SignalGap, Reason.Signal);
                }
                else if (aspect == Aspect.Yellow && first)
                {
                    speedCap = Math.Min(speedCap, cruise * 0.5);
                }
                first = false;
            }
        }

        // Stops are measured from the middle of the train.
        var halfWay = train.Cars[train.Cars.Count / 2].Front;
        // When the train runs in reverse, the search must run the other way from the middle car.
        if (ahead < 0) halfWay.Dir = -halfWay.Dir;
        foreach (var st in halfWay.Ahead(lookAhead))
        {
            if (st.From > stopAt) break;
            bool atGoods = train.Role == TrainRole.Goods;
            bool shed = train.ShedBound;
            foreach (var stop in shed ? signalling.ShedStops :
                atGoods ? signalling.GoodsStops : signalling.Stops)
            {
                if (stop.Piece != st.Piece) continue;
                double standAt = st.DistanceTo(stop.S);
                // A mark up to 5 m behind the middle still counts, so a train that rolls slightly
                // past still calls. Math.Max below then treats it as 0.
                if (standAt < -Overshoot || standAt > st.To) continue;
                // Stops the train calling again at the station it has just left. SinceStation is
                // set to 0 at every call.
                if (!shed && stop.Station == train.LastStation
                    && train.SinceStation < CalledRecently) continue;
                // Skip stations and yards that the train does not call at.
                if (!shed && !train.Calls(atGoods ? stop.Station : signalling.StationOf(stop.Station))) continue;
                // At the shed, the centre of the train's length stands at
                // the mark.
                if (shed) standAt += MiddleAhead(train);
                standAt = Math.Max(0, standAt);
                if (standAt < stopAt) callingAt = stop.Station;
                StopBy(standAt, shed ? Reason.Shed : atGoods ? Reason.Goods : Reason.Station);
            }
            if (st.End) break;
        }

        double speed = Math.Abs(train.Speed);
        // The speed from which the train can still halt within stopAt - 2 metres at 90% of service
        // braking. For example, with 0.5 m/s² and 102 m to go, sqrt(2 × 0.5 × 0.9 × 100) = 9.5
        // m/s.
        double limit = Math.Min(speedCap,
            Math.Sqrt(2 * braking * 0.9 * Math.Max(0, stopAt - 2)));
        // When the train is close to the stock it couples to, keep to the
        // coupling speed.
        if (reason == Reason.Couple && stopAt < 80) limit = Math.Min(limit, CouplingPace);

        // The band from limit - 2 to limit + 1 holds the present speed, so throttle and brake do
        // not switch against each other on every move.
        if (speed > limit + 1)
        {
            train.Throttle = 0;
            // Braking starts at 0.5 and grows by 1/30 for each metre a second over the limit. At
            // 15 m/s over, it reaches 1.
            train.Brake = Math.Clamp(0.5 + (speed - limit) / 30, 0, 1);
        }
        else if (speed < limit - 2)
        {
            // At least 0.2 throttle, so a train that is just under the limit still moves off.
            train.Throttle = Math.Clamp((limit - speed) / 20, 0.2, 1);
            train.Brake = 0;
        }
        else
        {
            // Holding speed: use only enough throttle for the train's pull,
            // and less as the speed nears the maximum.
            train.Throttle = speed > 1
                ? Math.Clamp(3 / (train.Pull * Math.Max(0.1, 1 - speed / train.MaxSpeed)), 0, 1)
                : 0;
            train.Brake = 0;
        }

        // The train counts as stopped when it is close enough and slow
        // enough.
        bool stopped = stopAt < ArriveWithin && speed < ArriveSpeed;
        train.Doing = reason switch
        {
            Reason.Signal when stopAt < 120 => "Held at a red signal",
            Reason.Train when stopAt < 120 => $"Waiting behind {behind}",
            Reason.Station when stopAt < 200 => "Calling at the station",
            Reason.Goods when stopAt < 200 => callingAt == null ? "At the goods yard"
                : $"At {Freight.NameOf(callingAt.Kind)}'s yard",
            Reason.Couple when stopAt < 160 => $"Buffering up to {behind}",
            Reason.EndOfLine when stopAt < 120 => "End of the line: turning back",
            Reason.WaitTable when stopAt < 160 => "Waiting for the turntable",
            Reason.OnTable when stopAt < 160 => train.ShedBound
                ? "On to the turntable, to be turned for the shed"
                : "On to the turntable, to be turned",
            Reason.Shed when stopAt < 200 => "Into the engine shed",
            _ => null
        };
        if (!stopped) return;

        train.Throttle = 0;
        train.Brake = 0.6;
        if (reason == Reason.Station)
        {
            train.LastStation = callingAt;
            if (callingAt is not null) train.LastPlatform[signalling.StationOf(callingAt)] = callingAt;
            train.SinceStation = 0;
            train.Dwell = StationDwell + Random.Shared.NextDouble() * 4;
            train.HeldForPassengers = 0;
            // If the timetable has a departure time for this train, stand
            // until then.
            train.CallingAt = callingAt is null ? null : signalling.StationOf(callingAt);
            if (timetable is not null && train.CallingAt is { } platform && timetable.Due(train, platform) is { } away)
            {
                // The timetable can make the dwell longer, never shorter than the random 9 to 13
                // seconds.
                train.Dwell = Math.Max(train.Dwell, Timetable.ToSeconds(away - now));
                train.Doing = $"Calling at the station: due away {Timetable.Clock(away)}";
            }
        }
        else if (reason == Reason.Goods)
        {
            train.LastStation = callingAt;
            train.SinceStation = 0;
            train.Dwell = GoodsDwell;
            train.CollectedHere = train.Collected;
            train.Collected = false;
            if (train.CollectedHere && train.Marshal())
                train.Doing = $"At {(callingAt == null ? "the goods yard" : Freight.NameOf(callingAt.Kind) + "'s yard")}: wagons shunted round behind the engine";
            train.WorkingAt = callingAt;
        }
        else if (reason == Reason.Shed)
        {
            // In the shed: automatic driving ends here.
            train.Auto = false;
            train.ShedBound = false;
            train.Doing = null;
            train.Speed = 0;
            train.Stopped = "In the engine shed";
        }
        else if (reason is Reason.EndOfLine or Reason.OnTable)
        {
            // On a turntable that fits, turn the train. It turns to the
            // shed stall if it is bound for the shed, and half way round
            // otherwise. Then it stands and turns back.
            var table = Turntables.Under(train);
            if (table is not null && Turntables.Fits(train, table))
            {
                var before = train.End(ahead);
                var r = table.Def.Routes[before.Route];
                int fromStall = before.Dir > 0 ? r.To : r.From;
                int shedStop = train.ShedBound ? signalling.ShedStall(table) : -1;
                // A shed-bound train is turned to the shed stall. Otherwise it goes half of the
                // stall count round, which sends it back the way it came.
                int steps = shedStop >= 0
                    ? Turntables.StepsToBring(table, fromStall, shedStop)
                    : Turntables.Stalls(table) / 2;
                train.Speed = 0;
                var refusal = Turntables.Turn(table, steps, layout);
                // A null result means the turn has started. The train then waits 1 s at a time,
                // while the check for a turning piece at the top holds it.
                if (refusal is null)
                {
                    // The turn has started. Wait on the table, and release
                    // the route so that other trains are not held up.
                    train.Dwell = 1;
                    train.Doing = "On the turntable: turning";
                    signalling.Release(train);
                    return;
                }
                train.Dwell = EndOfLineDwell;
                train.TurnBackAfter = true;
            }
            else if (reason == Reason.EndOfLine)
            {
                train.Dwell = EndOfLineDwell;
                train.TurnBackAfter = true;
            }
        }
    }
}
