using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace LocoSim.Models;

/// <summary>
/// A line of cars on the track, with its engine's throttle and brake state, the stops it calls at,
/// and its bookkeeping at stations and yards.
/// </summary>
public sealed class Train
{
    /// <summary>Space left between one car's coupler and the next.</summary>
    public const double CarGap = 4;

    public Train(string name, TrainKind kind, List<Car> cars)
    {
        Name = name;
        Kind = kind;
        Cars = cars;
    }

    public string Name { get; set; }
    public TrainKind Kind { get; }
    public List<Car> Cars { get; }

    /// <summary>The only power is the engine. The rest are cars an engine has pulled.</summary>
    public bool Powered => Cars.Any(c => IsPower(c.Kind));

    /// <summary>
    /// Cabs at both ends count, so a push-pull or twin-cab train stays powered whichever way it is
    /// marshalled.
    /// </summary>
    public static bool IsPower(CarKind kind) => kind is CarKind.SteamLoco or CarKind.PowerCar or CarKind.PowerCarRear or CarKind.MonoCab or CarKind.MonoCabRear or CarKind.DieselLoco or CarKind.TramEnd or CarKind.TramEndRear or CarKind.TrolleyCar or CarKind.SubwayCab or CarKind.SubwayCabRear;

    /// <summary>Signed speed, smoothed to zero so a train stops instead of rocking.</summary>
    public double Speed { get; set; }

    /// <summary>0–1, what the taps set.</summary>
    public double Throttle { get; set; }

    public double Brake { get; set; }

    /// <summary>Why it last stopped, if it did.</summary>
    public string? Stopped { get; set; }

    /// <summary>What the train is doing; null when there is nothing to report.</summary>
    public string? Doing { get; set; }

    public int WagonsToLeave { get; set; }

    /// <summary>Let the footplate run the engine itself.</summary>
    public bool Auto { get; set; }

    public bool ShedBound { get; set; }
    internal double Dwell;
    internal bool TurnBackAfter;

    public Dictionary<SceneryItem, int> Riders { get; } = [];

    public Dictionary<SceneryItem, int> CrowdRiders { get; } = [];

    internal double HeldForPassengers;

    /// <summary>Which way its nose points: +1 the way the run is going, -1 back along it.</summary>
    public int Reverser { get; set; } = 1;

    internal SceneryItem? WorkingAt;
    internal bool CollectedHere;

    internal bool Collected;
    internal bool Exchanging;
    internal double ExchangeDue;
    internal double YardTime;
    internal SceneryItem? LastStation;
    internal SceneryItem? CallingAt;
    internal double SinceStation;

    internal readonly Dictionary<SceneryItem, SceneryItem> LastPlatform = [];

    /// <summary>
    /// Tractive effort per unit of throttle; kinds not listed, such as the monorail, get 48.
    /// </summary>
    internal double Pull => Kind switch
    {
        TrainKind.Steam => 28, TrainKind.Diesel => 38, TrainKind.Tram => 45, TrainKind.Trolley => 35,
        TrainKind.Subway => 55, TrainKind.HighSpeed => 60, _ => 48,
    };

    /// <summary>Service braking, half of what the brakes can do.</summary>
    public double ServiceBraking => BrakeRate * 0.5;
    private double BrakeRate => Kind switch
    {
        TrainKind.Steam => 80, TrainKind.Diesel => 95, TrainKind.Tram => 120,
        TrainKind.Trolley => 100, TrainKind.Subway => 125, TrainKind.HighSpeed => 130, _ => 110,
    };

    /// <summary>
    /// Display speed is half the simulated speed, so a high-speed train's 420 shows as 210 mph.
    /// </summary>
    public double ScaleMph => System.Math.Abs(Speed) * 0.5;
    public double MaxMph => MaxSpeed * 0.5;

    public double MaxSpeed => Kind switch
    {
        TrainKind.Steam => 150, TrainKind.Diesel => 200, TrainKind.Tram => 120,
        TrainKind.Trolley => 80, TrainKind.Subway => 160, TrainKind.HighSpeed => 420, _ => 260,
    };

    public static string KindName(TrainKind kind) => kind == TrainKind.HighSpeed ? "High-speed" : kind.ToString();

    public static bool PassengersOnly(TrainKind kind) => OnStreet(kind) || kind == TrainKind.Subway;

    /// <summary>Runs in the road rather than on a roadbed.</summary>
    public static bool OnStreet(TrainKind kind) => kind is TrainKind.Tram or TrainKind.Trolley;

    /// <summary>Which laying a train of this kind runs on.</summary>
    public static TrackStyle StyleFor(TrainKind kind) =>
        kind == TrainKind.Monorail ? TrackStyle.Monorail : OnStreet(kind) ? TrackStyle.Tram : TrackStyle.Classic;

    /// <summary>Ballasted road for locomotives; pavage for the street cars; the slab for the monorail.</summary>
    public static bool RunsOn(TrainKind kind, TrackStyle style) =>
        kind == TrainKind.Monorail ? style == TrackStyle.Monorail
        : OnStreet(kind) ? style == TrackStyle.Tram
        : style is TrackStyle.Classic or TrackStyle.HighSpeed;

    /// <summary>Its consist: a cab or engine at the front, then the cars behind it.</summary>
    public static List<CarKind> Consist(TrainKind kind, int cars, TrainRole role = TrainRole.Passenger)
    {
        // A trolley is always a single car, whatever count is asked for.
        if (kind == TrainKind.Trolley)
        {
            return [CarKind.TrolleyCar];
        }
        if (kind == TrainKind.Tram)
        {
            List<CarKind> car = [CarKind.TramEnd];
            // A tram gets one to three middle sections between its two ends: 2 cars still gives
            // one middle, 7 gives three.
            for (int i = 0; i < System.Math.Clamp(cars - 2, 1, 3); i++)
            {
                car.Add(CarKind.TramMiddle);
            }

            car.Add(CarKind.TramEndRear);
            return car;
        }
        // Every other kind is held to 2 to 10 cars, counting the engine and any tender or rear
        // cab.
        cars = System.Math.Clamp(cars, 2, 10);
        List<CarKind> train = [];
        switch (kind)
        {
            case TrainKind.Diesel:
                train.Add(CarKind.DieselLoco);
                for (int i = 0; i < cars - 1; i++)
                {
                    train.Add(role == TrainRole.Goods ? CarKind.Boxcar : CarKind.Coach);
                }
                break;
            case TrainKind.Steam:
                if (role == TrainRole.Goods)
                {
                    train.Add(CarKind.SteamLoco);
                    train.Add(CarKind.Tender);
                    for (int i = 0; i < cars - 2; i++)
                    {
                        train.Add(CarKind.Boxcar);
                    }
                }
                else
                {
                    train.Add(CarKind.SteamLoco);
                    train.Add(CarKind.Tender);
                    if (cars > 2)
                    {
                        for (int i = 0; i < cars - 2; i++)
                        {
                            // Every third car behind the tender is a boxcar: 7 cars give tender,
                            // coach, coach, boxcar, coach, coach, then a caboose, 8 in
                            // all.
                            train.Add((i % 3) == 2 ? CarKind.Boxcar : CarKind.Coach);
                        }

                        // The caboose comes on top of the count, and a two-car passenger steam
                        // train gets none.
                        train.Add(CarKind.Caboose);
                    }
                }
                break;
            case TrainKind.Subway:
                train.Add(CarKind.SubwayCab);
                for (int i = 0; i < cars - 2; i++)
                {
                    train.Add(CarKind.SubwayCar);
                }

                train.Add(CarKind.SubwayCabRear);
                break;
            case TrainKind.HighSpeed:
                train.Add(CarKind.PowerCar);
                for (int i = 0; i < cars - 2; i++)
                {
                    train.Add(CarKind.HsCoach);
                }

                train.Add(CarKind.PowerCarRear);
                break;
            default:
                train.Add(CarKind.MonoCab);
                for (int i = 0; i < cars - 2; i++)
                {
                    train.Add(CarKind.MonoCar);
                }

                train.Add(CarKind.MonoCabRear);
                break;
        }
        return train;
    }

    /// <summary>Builds a train of this kind and lays it back from the given nose; null if it does not fit on the track.</summary>
    public static Train? Place(string name, TrainKind kind, int cars, TrackCursor nose, TrainRole role = TrainRole.Passenger)
    {
        // Null means some car would run off the end of the track, and then no train is built.
        List<Car>? placed = StringOut(Consist(kind, cars, role), nose);
        if (placed == null)
        {
            return null;
        }

        Train train = new(name, kind, placed) { Role = role };
        if (role == TrainRole.Goods)
        {
            foreach (Car car in placed.Where(c => c.Kind == CarKind.Boxcar))
            {
                car.Load = Cargo.Supplies;
            }
        }
        // Sets each switch under a wheel to the route that wheel stands on, so the next move
        // follows the track the cars are on.
        train.SetSwitchesUnder();
        return train;
    }

    public HashSet<SceneryItem>? CallsAt { get; set; }

    public bool Calls(SceneryItem stop) => CallsAt == null || CallsAt.Contains(stop);

    public HashSet<PlacedTrack>? KeepOff { get; set; }

    public bool KeepsOff(PlacedTrack piece) => piece.Closed || KeepOff?.Contains(piece) == true;

    public bool Advance(double distance)
    {
        // every axle is moved before any is written back, so a wheel that has left the track
        // leaves the train where it was instead of half along it.
        (TrackCursor front, TrackCursor rear)[] moved = new (TrackCursor, TrackCursor)[Cars.Count];
        for (int c = 0; c < Cars.Count; c++)
        {
            TrackCursor fr = Cars[c].Front, rr = Cars[c].Rear;
            // Cursors are copies, so the cars are untouched until every axle has moved.
            if (!fr.Move(distance) || !rr.Move(distance))
            {
                return false;
            }

            moved[c] = (fr, rr);
        }

        for (int c = 0; c < Cars.Count; c++)
        {
            Cars[c].Front = moved[c].front;
            Cars[c].Rear = moved[c].rear;
        }
        return true;
    }

    public bool StandAt(TrackCursor nose)
    {
        // Re-lays the same car kinds back from the new nose; the old cars are replaced by new ones
        // only if all of them fit.
        List<Car>? placed = StringOut(Cars.Select(c => c.Kind).ToList(), nose);
        if (placed == null)
        {
            return false;
        }

        Cars.Clear();
        Cars.AddRange(placed);
        SetSwitchesUnder();
        return true;
    }

    private static List<Car>? StringOut(IEnumerable<CarKind> kinds, TrackCursor nose)
    {
        List<Car> placed = [];
        TrackCursor edge = nose;
        foreach (CarKind kind in kinds)
        {
            double length = Car.LengthOf(kind);
            // The bogies stand 70% of a car's length apart, and the rest is split between its two
            // ends: a 40-long car has its bogies 28 apart and 6 in from each coupler.
            double gap = length * (1 - Car.BogieShare) / 2;    // knuckle to bogie, on each side
            TrackCursor front = edge;
            if (!front.Move(-gap))
            {
                return null;
            }

            TrackCursor rear = front;
            if (!rear.Move(-length * Car.BogieShare))
            {
                return null;
            }

            placed.Add(new Car(kind, front, rear));
            // The next car's front coupler sits one car length plus the gap behind this one's.
            if (!edge.Move(-(length + CarGap)))
            {
                return null;
            }
        }
        return placed;
    }

    public void SetSwitchesUnder()
    {
        foreach (Car car in Cars)
        {
            foreach (TrackCursor c in new[] { car.Front, car.Rear })
            {
                PlacedTrack sw = c.Piece;
                if (sw.Def.IsSwitch)
                {
                    IReadOnlyList<int> routes = sw.Def.RoutesAt[sw.Def.SwitchConnector];
                    for (int k = 0; k < routes.Count; k++)
                    {
                        // The state becomes the index of the route the wheel is on within the
                        // switch's routes, so the rails under the train set the switch.
                        if (routes[k] == c.Route)
                        {
                            sw.SwitchState = k;
                        }
                    }
                }
            }
        }
    }

    public Train? Uncouple(int keep, string name)
    {
        // At least one car must stay and one must go; otherwise nothing is split off.
        if (keep < 1 || keep >= Cars.Count)
        {
            return null;
        }
        List<Car> cut = Cars.GetRange(keep, Cars.Count - keep);
        Cars.RemoveRange(keep, Cars.Count - keep);
        // The cut-off cars keep their own track positions, and the new train takes this train's
        // kind and role.
        return new Train(name, Kind, cut) { FromSplit = true, Role = Role };
    }

    public bool FromSplit { get; set; }
    public TrainRole Role { get; set; }

    /// <param name="end">+1 joins onto this train's front; -1 onto its rear.</param>
    /// <param name="otherEnd">+1 is its nose end, -1 its tail.</param>
    public void Couple(Train other, int end, int otherEnd)
    {
        List<Car> joining = other.Cars.ToList();
        other.Cars.Clear();
        // Meeting like ends, nose to nose or tail to tail, means the other train is reversed, both
        // in its order and in each car's facing, before it joins.
        if (end == otherEnd)
        {
            joining.Reverse();
            foreach (Car c in joining)
            {
                c.TurnRound();
            }
        }
        if (end > 0)
        {
            Cars.InsertRange(0, joining);
        }

        else
        {
            Cars.AddRange(joining);
        }

        // Coupling stops the joined train dead.
        Speed = 0;
    }

    /// <summary>The two ends nearest one another, closer than <paramref name="within"/>: front is +1, rear is -1.</summary>
    public (int mine, int theirs)? Touching(Train other, double within)
    {
        (int, int)? best = null;
        // Pairs must be closer than the limit; among the four end pairs the nearest wins.
        double d = within;
        foreach (int a in new[] { 1, -1 })
        {
            foreach (int b in new[] { 1, -1 })
            {
                double gap = (End(a).Sample().Item1 - other.End(b).Sample().Item1).Length;
                if (gap < d)
                {
                    d = gap;
                    best = (a, b);
                }
            }
        }

        return best;
    }
    /// <summary>
    /// Moves the engine, with its tender, to the head of the train and lays the whole consist
    /// afresh back from the front coupling.
    /// </summary>
    public bool Marshal()
    {
        int i = Cars.FindIndex(c => IsPower(c.Kind));
        // Returns false when there is no engine, or when it already leads.
        if (i <= 0)
        {
            return false;
        }
        // The block runs from the first engine to the last engine or tender, so a tender behind
        // the engine moves with it.
        int end = Cars.FindLastIndex(c => IsPower(c.Kind) || c.Kind == CarKind.Tender) + 1;
        List<Car> turned = Cars.Skip(i).Take(end - i).Concat(Cars.Take(i)).Concat(Cars.Skip(end)).ToList();
        TrackCursor nose = Cars[0].Front;
        // Steps forward from the lead bogie to the front coupling, so the train is laid out again
        // from where its nose was.
        nose.Move(Cars[0].Length * (1 - Car.BogieShare) / 2);
        List<Car>? placed = StringOut(turned.Select(c => c.Kind), nose);
        if (placed == null)
        {
            return false;
        }

        // The existing car objects are kept and given their new positions, so their loads go with
        // them.
        for (int k = 0; k < turned.Count; k++)
        {
            turned[k].Front = placed[k].Front;
            turned[k].Rear = placed[k].Rear;
        }
        Cars.Clear();
        Cars.AddRange(turned);
        SetSwitchesUnder();
        return true;
    }

    /// <summary>True when a car's bogies are no longer the right distance apart.</summary>
    public bool OffTheTrack => Cars.Any(c => System.Math.Abs((c.Front.Sample().Item1 - c.Rear.Sample().Item1).Length - c.Length * Car.BogieShare) > 6);

    public bool Rerail()
    {
        // Puts the cars back on the rails behind the first car's coupling, in the same order.
        TrackCursor nose = Cars[0].Front;
        nose.Move(Cars[0].Length * (1 - Car.BogieShare) / 2);
        List<Car>? placed = StringOut(Cars.Select(c => c.Kind), nose);
        if (placed == null)
        {
            return false;
        }

        for (int i = 0; i < Cars.Count; i++)
        {
            Cars[i].Front = placed[i].Front;
            Cars[i].Rear = placed[i].Rear;
        }
        SetSwitchesUnder();
        return true;
    }

    /// <summary>
    /// The track under the train, and so anything its wheels touch.
    /// </summary>
    public IEnumerable<PlacedTrack> Pieces => Cars.SelectMany(c => new[] { c.Front.Piece, c.Rear.Piece }).Distinct();
    public bool Occupies(PlacedTrack piece) => Cars.Any(c => ReferenceEquals(c.Front.Piece, piece) || ReferenceEquals(c.Rear.Piece, piece));

    /// <summary>The coupling at this end of the whole train.</summary>
    public TrackCursor End(int dir)
    {
        if (dir > 0)
        {
            Car car = Cars[0];
            TrackCursor c = car.Front;
            c.Move(car.Length * (1 - Car.BogieShare) / 2);
            return c;
        }
        else
        {
            Car car = Cars[^1];
            TrackCursor c = car.Rear;
            c.Move(-car.Length * (1 - Car.BogieShare) / 2);
            // The rear end's cursor is flipped to face out of the train, so both ends point away
            // from it.
            c.Dir = -c.Dir;
            return c;
        }
    }

    public void UpdateSpeed(double dt)
    {
        if (Reverser != 0 && Throttle > 0 && Powered)
        {
            double push = Throttle * Pull * Reverser;
            // While driving the way it already runs, push falls to nothing at top speed; driving
            // against its motion, push is 2.2 times stronger, so the train reverses quickly.
            if (System.Math.Sign(Speed) == Reverser) // with the reverser set the way it is regulated is the way it goes
            {
                push *= System.Math.Max(0, 1 - System.Math.Abs(Speed) / MaxSpeed);
            }
            else
            {
                push *= 2.2;
            }

            Speed += push * dt;
        }
        // Brakes and a constant drag of 3 both act; once the train is slow enough to stop within
        // this step, speed is set to zero rather than flipping sign.
        double slowing = (Brake * BrakeRate + 3) * dt;
        Speed = System.Math.Abs(Speed) <= slowing ? 0 : Speed - System.Math.Sign(Speed) * slowing;
    }

    /// <summary>Every wheel on the running rail, for the drawing.</summary>
    public IEnumerable<(Point At, double Level)> BogiePoints() =>
            Cars.SelectMany(c => new[] { c.Front.Sample(), c.Rear.Sample() }).Select(s => (s.Item1, s.Item3));
}
