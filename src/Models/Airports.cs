using System.Windows;

namespace LocoSim.Models;

// An airport is a runway joined to a terminal. Each runway with a terminal
// close beside it is an airport; everything reads off where the pieces stand,
// whatever the airport is called.
public sealed class Airports
{
    // Runway: its length and width, on its centre line.
    public const double RunwayLength = 360, RunwayWidth = 30;
    // Taxiway and its lead lines sit this far either side of the centre line.
    public const double TaxiOffset = 48;
    // Terminal building: its apron, and three gates along it.
    public const double TerminalLength = 164, TerminalDepth = 32;
    public const double StandY = 46, LaneY = 104;
    public const double ApronDepth = 128, ApronHalf = 94;
    public static readonly double[] GateX = { -60, 0, 60 };

    readonly Random _random = new();
    readonly Dictionary<SceneryItem, double> _nextArrival = new();
    readonly Dictionary<SceneryItem, double> _toFlyDue = new();

    public List<Aircraft> Planes { get; } = new();
    public Dictionary<SceneryItem, int> ToFly { get; } = new();
    public int Landed { get; private set; }
    public int TookOff { get; private set; }
    public int FlownIn { get; private set; }
    public int FlownOut { get; private set; }
    public int Version { get; private set; }

    // Seats, and how big an aeroplane is on the page, by what it is.
    public static int SeatsOf(AircraftKind kind) => kind switch
    {
        AircraftKind.Jumbo => 160,
        AircraftKind.Turboprop => 40,
        _ => 90,
    };

    // Whether a point lies on a piece, give or take the margin: a runway or a
    // terminal by its rectangle, anything else by its radius.
    public static bool Covers(SceneryItem s, Point p, double margin)
    {
        if (s.Kind is not (SceneryKind.Runway or SceneryKind.Terminal))
            return (s.Pos - p).Length < s.Radius + margin;
        var d = p - s.Pos;
        var along = d * Geo.Dir(s.Rotation);
        var across = d * Geo.Right(s.Rotation);
        return s.Kind == SceneryKind.Runway
            ? System.Math.Abs(along) <= Airports.RunwayLength / 2 + margin && System.Math.Abs(across) <= 60 + margin
            : System.Math.Abs(along) <= Airports.ApronHalf + margin && across >= -40 - margin && across <= Airports.ApronDepth + Airports.TerminalDepth + margin;
    }

    public static (double Width, double Depth) SizeOf(AircraftKind kind) => kind switch
    {
        AircraftKind.Jumbo => (56, 52),
        AircraftKind.Turboprop => (33, 37),
        _ => (46, 43),
    };

    // Airports read off the layout, not off a name: a runway with a terminal
    // close beside it, the nearest one for each runway. `signalling` lets each
    // one know its own station, so the passengers pile up at the right door.
    public static List<AirportPlan> Find(Layout layout, Signalling? signalling = null)
    {
        var plans = new List<AirportPlan>();
        var runways = layout.Scenery.Where(s => s.Kind == SceneryKind.Runway).ToList();
        var terminals = layout.Scenery.Where(s => s.Kind == SceneryKind.Terminal).ToList();
        foreach (var runway in runways)
        {
            var terminal = terminals.Where(t => (t.Pos - runway.Pos).Length < Reach)
                .OrderBy(t => (t.Pos - runway.Pos).Length).FirstOrDefault();
            if (terminal == null) continue;
            terminals.Remove(terminal);   // never two airports to one building
            var side = (terminal.Pos - runway.Pos) * Geo.Right(runway.Rotation) < 0 ? -1 : 1;
            // The station this one's terminal sits beside, read off the
            // layout; none if nothing is near.
            var station = signalling?.Stops.Select(s => s.Station).Distinct()
                .Where(s => (s.Pos - terminal.Pos).Length < StationReach)
                .OrderBy(s => (s.Pos - terminal.Pos).Length).FirstOrDefault();
            var stop = station == null ? null : signalling!.StationOf(station);
            plans.Add(new AirportPlan(runway, terminal, side, stop));
        }
        return plans;
    }

    public const double Reach = 700;         // runway to nearest terminal
    public const double StationReach = 560;  // terminal to nearest station
    const double ApproachFrom = 1500, ApproachHeight = 300, ApproachSpeed = 120;
    const double TouchdownSpeed = 75, TaxiSpeed = 18, RolloutBrake = 22;
    const double TakeoffPull = 28, RotateSpeed = 90, ClimbSpeed = 150, GoneAt = 1900;
    const double PerSecond = 10, TurnRound = 12, LeastAtGate = 30, ByRoad = 3.0;
    // The most that can wait to fly at one terminal.
    const int MostToFly = 300;

    static readonly string[] Cities =
        { "Lisbon", "Oslo", "Rome", "Dublin", "Vienna", "Madrid", "Prague", "Geneva",
          "Seville", "Bergen", "Naples", "Porto", "Krakow", "Lyon", "Bruges", "Malta",
          "Athens", "Zurich", "Copenhagen", "Edinburgh" };
    // The airlines an aircraft's livery can show, with their flight-number letters.
    public static readonly string[] Airlines = { "Bluebird", "Coral Air", "Northstar", "Saffron" };
    static readonly string[] Letters = { "BB", "CR", "NS", "SF" };

    // First reads where everything stands; then flies each airport it found.
    public void Step(Layout layout, Signalling signalling, double hour, double dt)
    {
        var plans = Find(layout, signalling);
        var byRunway = plans.ToDictionary(p => p.Runway);
        // A plane whose runway has gone, or whose runway now pairs with another terminal, is
        // dropped rather than flown against a plan it no longer fits.
        if (Planes.RemoveAll(p => !byRunway.TryGetValue(p.Runway, out var plan)
            || plan.Terminal != p.Terminal) > 0) Version++;
        foreach (var runway in _nextArrival.Keys.Where(r => !byRunway.ContainsKey(r)).ToList())
            _nextArrival.Remove(runway);
        foreach (var plan in plans)
        {
            // Those set down at the airport's station join the ones waiting to
            // fly, and more turn up with the hour's rush.
            var passengers = ToFly.GetValueOrDefault(plan.Terminal);
            if (plan.Station is { } station) passengers += layout.Passengers.TakeSetDown(station);
            // Fractions carry over between steps, so a slow rush still yields whole passengers in
            // time; at 0.4 per second one arrives every two and a half seconds.
            var dueSoFar = _toFlyDue.GetValueOrDefault(plan.Terminal) + 0.05 * Passengers.Rush(hour) * dt;
            var due = (int)dueSoFar;
            _toFlyDue[plan.Terminal] = dueSoFar - due;
            // Both station arrivals and the rush are cut to MostToFly, so anyone over the cap is
            // lost, not queued.
            passengers = Math.Min(MostToFly, passengers + due);
            if (passengers != ToFly.GetValueOrDefault(plan.Terminal)) Version++;
            ToFly[plan.Terminal] = passengers;
            // A runway seen for the first time waits six seconds before its first arrival.
            _nextArrival.TryAdd(plan.Runway, 6);
            _nextArrival[plan.Runway] -= dt;
            // No new arrival while a plane waits at stage three, so a ready departure is not shut
            // out by a stream of landings.
            if (_nextArrival[plan.Runway] <= 0 && !Busy(plan)
                && !Planes.Any(p => p.Runway == plan.Runway && p.Phase == FlightPhase.AtGate && p.Stage == 3)
                && FreeGate(plan) is int gate)
            {
                Planes.Add(Arriving(plan, gate));
                _nextArrival[plan.Runway] = 35 + _random.NextDouble() * 40;
                Version++;
            }
        }
        foreach (var plane in Planes.ToList())
            if (byRunway.TryGetValue(plane.Runway, out var plan))
                Fly(layout, plane, plan, dt);
    }

    /// <summary>
    /// A plane on the runway's path counts as busy until it has climbed to 80, so the next movement
    /// waits for a clear runway.
    /// </summary>
    public bool Busy(AirportPlan plan) => Planes.Any(p =>
        (p.Runway == plan.Runway && p.Phase is not (FlightPhase.AtGate or FlightPhase.Climb))
        || (p.Runway == plan.Runway && p.Phase == FlightPhase.Climb && p.Altitude < 80));

    /// <summary>
    /// A gate is taken from approach through the gate stay; once pushback starts the next arrival
    /// may claim it.
    /// </summary>
    int? FreeGate(AirportPlan plan)
    {
        for (var g = 0; g < GateX.Length; g++)
            if (!Planes.Any(p => p.Runway == plan.Runway && p.Gate == g
                && p.Phase is >= FlightPhase.Approach and <= FlightPhase.AtGate)) return g;
        return null;
    }

    Aircraft Arriving(AirportPlan plan, int gate)
    {
        // One in five a turboprop, most of the rest airliners, the others jumbos.
        var roll = _random.NextDouble();
        // Rolls below 0.2 give turboprops, from 0.2 to 0.82 airliners, and the rest, 18 in a
        // hundred, jumbos.
        var kind = roll < 0.2 ? AircraftKind.Turboprop
            : roll < 0.82 ? AircraftKind.Airliner : AircraftKind.Jumbo;
        var livery = _random.Next(Airlines.Length);
        return new Aircraft
        {
            Kind = kind, Livery = livery, Runway = plan.Runway, Terminal = plan.Terminal, Gate = gate,
            Flight = $"{Letters[livery]} {_random.Next(100, 990)}",
            City = Cities[_random.Next(Cities.Length)],
            Phase = FlightPhase.Approach, Pos = plan.R(-ApproachFrom - Airports.RunwayLength / 2d, 0),
            Heading = plan.Runway.Rotation, Altitude = ApproachHeight, Speed = ApproachSpeed,
            Aboard = (int)(SeatsOf(kind) * (0.5 + _random.NextDouble() * 0.5))
        };
    }

    void Fly(Layout layout, Aircraft plane, AirportPlan plan, double dt)
    {
        var along = Geo.Dir(plan.Runway.Rotation);
        switch (plane.Phase)
        {
            case FlightPhase.Approach:
                var toGo = plan.Along(plan.Touchdown) - plan.Along(plane.Pos);
                // Far is 1 at 1545 from touchdown and 0 at it, so speed falls from 120 to 75 and
                // height from 300 to nothing.
                var far = Math.Clamp(toGo / 1545d, 0, 1);
                plane.Speed = TouchdownSpeed + 45 * far;
                plane.Altitude = ApproachHeight * far;
                plane.Heading = plan.Runway.Rotation;
                plane.Pos += along * plane.Speed * dt;
                // Touchdown counts as reached once the plane is level with it or past, so a large
                // step still lands it.
                if (toGo <= 0)
                {
                    plane.Altitude = 0;
                    plane.Phase = FlightPhase.Rollout;
                    Landed++;
                    layout.Ledger.Landed();
                    Version++;
                }
                break;
            case FlightPhase.Rollout:
                // Braking stops at 26 so the plane always reaches the exit.
                plane.Speed = Math.Max(26, plane.Speed - RolloutBrake * dt);
                plane.Pos += along * plane.Speed * dt;
                // Past the exit it turns off onto the taxiway and on to its gate.
                if (plan.Along(plane.Pos) >= plan.Along(plan.Exit))
                {
                    // Path through the taxi lead line, the link, the apron front, the gate's lane
                    // and in to the stand.
                    plane.Path = new() { plan.ExitOn, plan.Link, plan.ApronFront, plan.Lane(plane.Gate), plan.Stand(plane.Gate) };
                    plane.Leg = 0;
                    plane.Phase = FlightPhase.TaxiIn;
                }
                break;
            case FlightPhase.TaxiIn:
                if (Taxi(plane, dt, slowAtEnd: true))
                {
                    plane.Pos = plan.Stand(plane.Gate);
                    plane.Heading = plan.NoseIn;
                    plane.Speed = 0;
                    plane.Phase = FlightPhase.AtGate;
                    plane.Stage = 0;
                    plane.Timer = 0;
                    Version++;
                }
                break;
            case FlightPhase.AtGate:
                AtGate(layout, plane, plan, dt);
                break;
            case FlightPhase.Pushback:
                var lanePoint = plan.Lane(plane.Gate);
                var back = lanePoint - plane.Pos;
                // Negative speed only marks moving backwards; the position moves at 5 per second
                // toward the lane point.
                plane.Speed = -5;
                // Snaps to the lane point when this step would reach or pass it.
                if (back.Length <= 5 * dt)
                {
                    plane.Pos = lanePoint;
                    plane.Speed = 0;
                    // Then out across the apron to hold short of the runway.
                    plane.Path = new() { plan.ApronFront, plan.Link, plan.Hold };
                    plane.Leg = 0;
                    plane.Phase = FlightPhase.TaxiOut;
                }
                else plane.Pos += back / back.Length * 5 * dt;
                break;
            case FlightPhase.TaxiOut:
                if (Taxi(plane, dt, slowAtEnd: true)) { plane.Speed = 0; plane.Phase = FlightPhase.Holding; }
                break;
            // Holding lasts one step: the plane is given its line-up path at once.
            case FlightPhase.Holding:
                plane.Path = new() { plan.LineUp, plan.Rolling };
                plane.Leg = 0;
                plane.Phase = FlightPhase.LineUp;
                break;
            case FlightPhase.LineUp:
                // Lines up crawling, on the centre line.
                if (Taxi(plane, dt, slowAtEnd: false, 9)) { plane.Phase = FlightPhase.Takeoff; Version++; }
                break;
            case FlightPhase.Takeoff:
                plane.Speed += TakeoffPull * dt;
                plane.Heading = Turn(plane.Heading, plan.Runway.Rotation, 60 * dt);
                // Settles on the runway's centre line as it gathers speed.
                var across = (plane.Pos - plan.Runway.Pos) * Geo.Right(plan.Runway.Rotation);
                plane.Pos += Geo.Dir(plane.Heading) * plane.Speed * dt
                    - Geo.Right(plan.Runway.Rotation) * (across * Math.Min(1, 2 * dt));
                if (plane.Speed >= RotateSpeed) plane.Phase = FlightPhase.Climb;
                break;
            case FlightPhase.Climb:
                plane.Speed = Math.Min(ClimbSpeed, plane.Speed + PerSecond * dt);
                plane.Altitude += plane.Speed * 0.2 * dt;
                plane.Heading = plan.Runway.Rotation;
                plane.Pos += along * plane.Speed * dt;
                // Distance from the runway's centre, not along it, decides when the plane is gone.
                if ((plane.Pos - plan.Runway.Pos).Length > GoneAt)
                {
                    Planes.Remove(plane);
                    TookOff++;
                    FlownOut += plane.Aboard;
                    layout.Ledger.TookOff(plane.Aboard);
                    Version++;
                }
                break;
        }
    }

    // One stop at the gate: the arrivals get off first, then the turn-round,
    // then those waiting at the terminal board, and it leaves when it may.
    void AtGate(Layout layout, Aircraft plane, AirportPlan plan, double dt)
    {
        plane.Timer += dt;
        switch (plane.Stage)
        {
            case 0:
                // Trickled out of the door, not dumped at once.
                plane.Due = Math.Min(3, plane.Due + PerSecond * dt);
                var landing = Math.Min(plane.Aboard, (int)plane.Due);
                plane.Due -= landing;
                if (landing > 0)
                {
                    plane.Aboard -= landing;
                    FlownIn += landing;
                    if (plan.Station is { } arrivals) layout.Passengers.AddArrivals(arrivals, landing);
                    layout.Ledger.FlewIn(landing);
                    Version++;
                }
                // A plane that lands with nobody aboard still goes straight to the turn-round.
                if (plane.Aboard == 0) { plane.Stage = 1; plane.Timer = 0; }
                break;
            case 1:
                if (plane.Timer >= TurnRound)
                {
                    // A fresh destination and flight number for the outbound leg, same livery
                    // letters.
                    plane.City = Cities[_random.Next(Cities.Length)];
                    plane.Flight = $"{Letters[plane.Livery]} {_random.Next(100, 990)}";
                    plane.Stage = 2; plane.Timer = 0;
                    Version++;
                }
                break;
            case 2:
                var waiting = ToFly.GetValueOrDefault(plane.Terminal);
                plane.Due = Math.Min(3, plane.Due + PerSecond * dt);
                // Limited by those waiting, free seats and the trickle allowance.
                var boardingNow = Math.Min(Math.Min(waiting, plane.Seats - plane.Aboard), (int)plane.Due);
                plane.Due -= boardingNow;
                if (boardingNow > 0)
                {
                    plane.Aboard += boardingNow;
                    ToFly[plane.Terminal] = waiting - boardingNow;
                    Version++;
                }
                // Done once full, or once nobody is left waiting after the least stay.
                if (plane.Aboard >= plane.Seats || (plane.Timer >= LeastAtGate && ToFly.GetValueOrDefault(plane.Terminal) == 0))
                    plane.Stage = 3;
                break;
            case 3:
                // Leaves once the runway is free.
                if (!Busy(plan)) { plane.Phase = FlightPhase.Pushback; plane.Due = 0; Version++; }
                break;
        }
    }

    // True once the last point is reached. The heading turns faster the nearer
    // the point, and the plane slows while it still faces away from it.
    static bool Taxi(Aircraft plane, double dt, bool slowAtEnd, double speed = TaxiSpeed)
    {
        // An empty path, or one already finished, counts as arrived.
        if (plane.Leg >= plane.Path.Count) return true;
        var target = plane.Path[plane.Leg];
        var toTarget = target - plane.Pos;
        var last = plane.Leg == plane.Path.Count - 1;
        // On the final leg the pace falls with distance, 0.4 per unit, from full speed down to 4.
        var pace = last && slowAtEnd ? Math.Clamp(toTarget.Length * 0.4, 4, speed) : speed;
        // Speeds up by at most 10 per second, brakes by at most 20.
        plane.Speed += Math.Clamp(pace - plane.Speed, -20 * dt, PerSecond * dt);
        // The reach window grows with speed so a fast step does not overshoot and circle the
        // point; the final point also counts within 6.
        if (toTarget.Length < Math.Max(3, plane.Speed * dt * 1.5) || last && toTarget.Length < 6)
        {
            plane.Leg += 1;
            if (plane.Leg >= plane.Path.Count) { plane.Pos = target; return true; }
            return false;
        }
        // Turn rate rises near the point: 200 degrees a second at 4 away, about 110 at 40.
        var cornering = 100 + 400 / Math.Max(4, toTarget.Length);
        plane.Heading = Turn(plane.Heading, Geo.HeadingOf(toTarget), cornering * dt);
        var sharpness = Math.Cos(Geo.Rad(Geo.HeadingOf(toTarget) - plane.Heading));
        // Facing away moves at only a quarter speed, so the plane turns mostly on the spot instead
        // of swinging wide.
        plane.Pos += Geo.Dir(plane.Heading) * plane.Speed * Math.Max(0.25, sharpness) * dt;
        return false;
    }

    static double Turn(double from, double to, double most)
    {
        // Brings the difference into minus 180 to 180 so the turn takes the short way round.
        var delta = Geo.Norm(to - from + 180) - 180;
        return Geo.Norm(from + Math.Clamp(delta, -most, most));
    }

    // Puts a restored timetable in place of whatever this one was running.
    public void Restore(IEnumerable<Aircraft> planes, Dictionary<SceneryItem, int> toFly,
        int landed, int tookOff, int flownIn, int flownOut)
    {
        Planes.Clear();
        Planes.AddRange(planes);
        ToFly.Clear();
        // Copies entries so the caller's dictionary stays its own.
        foreach (var (terminal, waiting) in toFly) ToFly[terminal] = waiting;
        Landed = landed;
        TookOff = tookOff;
        FlownIn = flownIn;
        FlownOut = flownOut;
        Version++;
    }
}
