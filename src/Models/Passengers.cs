namespace LocoSim.Models;

/// <summary>
/// Passengers waiting at stations. They board trains that call where they are
/// going, get off there, and give up if they wait longer than GiveUpAfter.
/// No more than MostWaiting gather at a station on their own.
/// </summary>
public sealed class Passengers
{
    public const double GiveUpAfter = 180d;
    public const int MostWaiting = 120;

    // Rates at which a standing train exchanges passengers.
    private const double PerMinute = 9;
    public const double PerSecond = 10;

    // What happened at each platform: how many got off and how many got on, the last 200 of them.
    private readonly List<(SceneryItem At, int Off, int On)> _moves = [];

    // Who is waiting at each station, the time he began to wait, and whether he came with a crowd.
    private readonly Dictionary<SceneryItem, List<Traveller>> _waiting = [];

    // The part of a passenger each station has built up towards the next one.
    private readonly Dictionary<SceneryItem, double> _due = [];

    // How many have got off at each station since it was last asked.
    private readonly Dictionary<SceneryItem, int> _setDown = [];

    // Running totals, and a version that changes whenever a crowd or a load does.
    public int CrowdArrived      { get; private set; }
    public int Carried           { get; private set; }
    public int GaveUp            { get; private set; }
    public int Version           { get; private set; }
    public List<(SceneryItem At, int Off, int On)> TakeMoves()
    { var all = _moves.ToList(); _moves.Clear(); return all; }
    public int WaitingAt(SceneryItem station)
        => _waiting.TryGetValue(station, out var crowd) ? crowd.Count : 0;

    // Every crowd still on the platform.
    public IEnumerable<(SceneryItem At, int Count)> Crowds
        => _waiting.Where(w => w.Value.Count > 0).Select(w => (w.Key, w.Value.Count));

    public static int SeatsOf(CarKind kind)
    {
        return kind switch
        {
            CarKind.Coach => 40,            // ordinary coach
            CarKind.HsCoach => 56,          // high-speed coach
            CarKind.MonoCar => 32,          // monorail car
            CarKind.TramEnd or CarKind.TramEndRear => 20,          // tram end
            CarKind.TramMiddle => 30,       // tram middle
            CarKind.TrolleyCar => 36,       // trolley car
            CarKind.SubwayCab or CarKind.SubwayCabRear => 36,      // subway cab car
            CarKind.SubwayCar => 48,        // subway middle carriage
            _ => 0,
        };
    }
    // The train's seats, from its consist.
    public static int Seats(Train train)
    {
        return train.Cars.Sum(c => SeatsOf(c.Kind));
    }
    // 2.0 across the two rush hours, 0.2 in the dead of the night, 1.0 otherwise.
    public static double Rush(double hour)
    {
        if (hour >= 7 && hour < 9.5 || hour >= 16 && hour < 18.5) return 2;
        if (hour < 5.5 || hour >= 22) return 0.2;
        return 1;
    }

    /// <summary>Called once a tick, before the trains move.</summary>
    public void Work(Layout layout, Signalling signalling, double hour, double dt)
    {
        _clock += dt;
        // Survey runs only when signalling.Stops is a different list object from the one last
        // surveyed; a stop list changed in place is not seen here.
        if (ReferenceEquals(_stopsSeen, signalling.Stops)) { /* nothing moved */ }
        else Survey(layout, signalling);

        // Stations are taken from _linesAt, which Survey rebuilds from the present stops, so a
        // station whose stops are gone gets no arrivals and no give-up check.
        var stations = _linesAt.Keys.ToList();     // _linesAt, which Survey has just made of the present layout,
                                                   // not _due, which it never clears.

        foreach (var station in stations)
        {
            var crowd = Waiting(station);
            var before = crowd.Count;

            // A traveller also leaves when his destination no longer has a stop, so nobody waits
            // for a train that cannot take him.
            var away = crowd.RemoveAll(t => _clock - t.Since > GiveUpAfter
                                            || !_linesAt.ContainsKey(t.To));
            GaveUp += away;
            if (away > 0) layout.Ledger.GaveUp(Ledger.NameOf(layout, station), away);
            var served = stations.Where(s => s != station
                                             && _linesAt[s].Overlaps(_linesAt[station])).ToList();

            // New passengers gather only where another station shares a line, and never past
            // MostWaiting; AddArrivals and AddCrowd can go past it.
            if (served.Count > 0 && crowd.Count < MostWaiting)
            {
                // Arrivals per second are 0.15 x town x rush. A town of 3 at rush hour gives 0.15
                // x 3 x 2 = 0.9 a second; a town of 1 at night gives 0.03, about one every 33
                // seconds.
                var due = 0.15 * _townAt[station] * Rush(hour);
                // Fractions carry over from tick to tick, so slow rates still produce people in
                // the end.
                _due[station] = _due.GetValueOrDefault(station) + due * dt;

                // Whole passengers are taken from the build-up. Once the station is full the
                // remainder stays in _due and is spent when room appears.
                while (_due[station] >= 1 && crowd.Count < MostWaiting)
                {
                    _due[station] -= 1;
                    crowd.Add(new(served[_random.Next(served.Count)], _clock));
                }
            }

            if (crowd.Count != before) Version++;
        }

        // Passengers get on and off only a powered passenger train standing at a
        // platform of a station it calls at.
        foreach (var train in layout.Trains)
        {
            // Cleared on every train first, so a train that has left or stopped being served stops
            // showing as exchanging.
            train.Exchanging = false;

            if (train.Role != TrainRole.Passenger || !train.Powered ||
                Math.Abs(train.Speed) > 0.5 || PlatformAt(train, signalling) is not { } platform ||
                !train.Calls(signalling.StationOf(platform)))
            {
                // Any allowance built up is dropped, so a train cannot bring credit from one stop
                // to the next.
                train.ExchangeDue = 0;
                continue;
            }

            // The allowance grows at PerSecond and is capped at 3. At 60 frames a second a tick
            // adds about 0.17, so one passenger moves about every 6 ticks, and no tick moves more
            // than 3.
            train.ExchangeDue   = Math.Min(train.ExchangeDue + PerSecond * dt, 3);
            int setDown, boarded;
            (setDown, boarded)      = Exchange(train, signalling.StationOf(platform), (int)train.ExchangeDue);
            // Only whole moves are taken off, so the fraction stays for the next tick.
            train.ExchangeDue  -= setDown + boarded;

            if (setDown > 0) layout.Ledger.Journeys(train, Ledger.NameOf(layout, signalling.StationOf(platform)), setDown);
            if (setDown > 0) _setDown[signalling.StationOf(platform)] = _setDown.GetValueOrDefault(signalling.StationOf(platform)) + setDown;
            if (boarded > 0) layout.Ledger.SetOff(Ledger.NameOf(layout, signalling.StationOf(platform)), boarded);
            if (setDown + boarded > 0)
            {
                _moves.Add((platform, setDown, boarded));
                // Only the last 200 moves are kept; the oldest goes first.
                if (_moves.Count > 200) _moves.RemoveAt(0);
            }
        }
    }

    private List<Traveller> Waiting(SceneryItem station)
    {
        if (!_waiting.TryGetValue(station, out var crowd)) _waiting[station] = crowd = [];
        return crowd;
    }

    // A crowd of a known number, all bound for one station.
    public void AddCrowd(SceneryItem at, SceneryItem to, int count)
    {
        var crowd = Waiting(at);
        for (int i = 0; i < count; i++) crowd.Add(new(to, _clock, InCrowd: true));
        Version++;
    }

    // New passengers arriving at a station, each bound for a station that shares
    // a line with it. False if there is none.
    public bool AddArrivals(SceneryItem at, int count)
    {
        if (!_linesAt.TryGetValue(at, out var lines)) return false;
        var served = _linesAt.Where(s => s.Key != at && s.Value.Overlaps(lines)).Select(s => s.Key).ToList();
        if (served.Count == 0) return false;
        var crowd = Waiting(at);
        // Arrivals added here stop at 180 waiting, above the MostWaiting limit that Work keeps to.
        for (int i = 0; i < count && crowd.Count < 180; i++)
            crowd.Add(new(served[_random.Next(served.Count)], _clock));
        Version++;
        return true;
    }

    public int TakeSetDown(SceneryItem station)
    {
        var n = _setDown.GetValueOrDefault(station);
        // Each count is handed out once; asking again returns 0 until more get off.
        _setDown.Remove(station);
        return n;
    }

    public static SceneryItem? StandingAt(Train train, Signalling signalling)
    {
        return PlatformAt(train, signalling) is { } platform ? signalling.StationOf(platform) : null;
    }
    // The station of the stop the train is standing on, if any.
    private static SceneryItem? PlatformAt(Train train, Signalling signalling)
    {
        // The first stop whose piece the train occupies counts, even if it occupies more than one.
        return signalling.Stops.FirstOrDefault(s => train.Occupies(s.Piece))?.Station;
    }
    // Lets up to `most` off and on, while she sits there.
    private (int Off, int On) Exchange(Train train, SceneryItem station, int most)
    {
        // Alighting comes before boarding and uses the same allowance, so seats freed here can be
        // filled in the same tick.
        var setDown = Math.Min(most, train.Riders.GetValueOrDefault(station));
        if (setDown > 0)
        {
            if ((train.Riders[station] -= setDown) == 0) train.Riders.Remove(station);
            Carried += setDown;
            // Crowd riders are counted within the ordinary riders for a station, never more than
            // them.
            var crowdAmong = Math.Min(setDown, train.CrowdRiders.GetValueOrDefault(station));
            if (crowdAmong > 0) { if ((train.CrowdRiders[station] -= crowdAmong) == 0) train.CrowdRiders.Remove(station); }
            CrowdArrived += crowdAmong;
            Version++;
        }

        // Riders bound for a station this train no longer calls at get off here
        // and wait for another.
        var crowd = Waiting(station);
        // The keys are copied first because the loop removes from Riders.
        foreach (var to in train.Riders.Keys
                                       .Where(s => s != station && !train.Calls(s)).ToList())
        {
            int among = train.CrowdRiders.GetValueOrDefault(to);
            // The first `among` of them are marked as crowd again, so the crowd count survives the
            // change of train.
            for (int i = 0; i < train.Riders[to]; i++) crowd.Add(new(to, _clock, i < among));
            train.Riders.Remove(to);
            train.CrowdRiders.Remove(to);
            Version++;
        }

        // Seats already counts riders who were put off here for another train, since they have
        // just left Riders.
        var seats = Seats(train) - train.Riders.Values.Sum();

        // A passenger boards only a train that calls at his station and runs on
        // a line that reaches it. The line is the one the train's front car is on.
        int line = train.Cars.Count > 0 && _lineOf.TryGetValue(train.Cars[0].Front.Piece, out var l) ? l : -1;

        int board = 0;
        // i moves on only when nobody was removed, because RemoveAt shifts the next traveller into
        // slot i.
        for (int i = 0; i < crowd.Count && seats > 0 && setDown + board < most; )
        {
            var t = crowd[i];
            bool onLine = t.To != station && train.Calls(t.To) && _linesAt.TryGetValue(t.To, out var destLines)
                          && (line < 0 || destLines.Contains(line));
            if (onLine)
            {
                train.Riders[t.To] = train.Riders.GetValueOrDefault(t.To) + 1;
                if (t.InCrowd) train.CrowdRiders[t.To] = train.CrowdRiders.GetValueOrDefault(t.To) + 1;
                crowd.RemoveAt(i); seats--; board++;
            }
            else i++;
        }
        if (board > 0) Version++;

        // Exchanging while anyone is still to get off or could get on.
        train.Exchanging = train.Riders.ContainsKey(station) ||
            (seats > 0 && crowd.Any(t => t.To != station && train.Calls(t.To) && _linesAt.TryGetValue(t.To, out var destLines)
                                         && (line < 0 || destLines.Contains(line))));

        return (setDown, board);
    }

    // Which line each piece lies on, the lines at each station, and the size of its town.
    // Rebuilt when the stops change.
    private readonly Dictionary<PlacedTrack, int> _lineOf = [];
    private readonly Dictionary<SceneryItem, HashSet<int>> _linesAt = [];
    private readonly Dictionary<SceneryItem, double> _townAt = [];

    // The clock every wait is measured against.
    private double _clock;
    private readonly Random _random = new();

    // Rebuilds the lines, the stations on them and the town around each from the
    // layout and its stops.
    private void Survey(Layout layout, Signalling signalling)
    {
        _stopsSeen = signalling.Stops;
        _lineOf.Clear();
        // Every set of pieces that LineOf joins gets one number; pieces already numbered are
        // skipped, so each line is numbered once.
        int line = 0;
        foreach (var p in layout.Pieces)
        {
            if (_lineOf.ContainsKey(p)) continue;
            foreach (var q in layout.LineOf(p)) _lineOf[q] = line;
            line++;
        }

        _linesAt.Clear(); _townAt.Clear();
        foreach (var p in signalling.Stops)
        {
            var station = signalling.StationOf(p.Station);
            if (!_linesAt.TryGetValue(station, out var lines)) _linesAt[station] = lines = [];
            // A station whose stops lie on several lines gets all of those lines.
            lines.Add(_lineOf[p.Piece]);

            // The stations and town buildings nearby.
            int near = layout.Scenery.Count(s =>
                (SceneryItem.IsStop(s.Kind) || SceneryItem.IsCity(s.Kind)) &&
                (s.Pos - station.Pos).Length < 500);
            // The town factor is 1 plus one for each 6 stations or town buildings within 500,
            // capped at 3; 12 nearby gives 3.
            _townAt[station] = Math.Min(3, 1 + near / 6.0);
        }

        // Riders bound for a station that is gone are dropped, and anyone waiting
        // at one gives up.
        foreach (var train in layout.Trains)
            foreach (var s in train.Riders.Keys.Where(s => !_linesAt.ContainsKey(s)).ToList())
                train.Riders.Remove(s);
        foreach (var s in _waiting.Keys.Where(s => !_linesAt.ContainsKey(s)).ToList())
        { GaveUp += _waiting[s].Count; _waiting.Remove(s); }
        Version++;
    }

    // Who is waiting where and for where, and how many of them came with a crowd, for saving.
    public IEnumerable<(SceneryItem At, SceneryItem To, int Count, int InCrowd)> Saved()
        => _waiting.SelectMany(w => w.Value.GroupBy(t => t.To).Select(g => (w.Key, g.Key, g.Count(), g.Count(t => t.InCrowd))));

    public void Restore(int carried, int gaveUp, IEnumerable<(SceneryItem At, SceneryItem To, int Count, int InCrowd)> waiting, int crowdArrived = 0)
    {
        Carried = carried; GaveUp = gaveUp; CrowdArrived = crowdArrived;
        _waiting.Clear();
        foreach (var (at, to, count, among) in waiting)
            for (int i = 0; i < count; i++) Waiting(at).Add(new(to, _clock, i < among));
        Version++;
    }

    /// <summary>
    /// Since is a value of the passenger clock, which counts from when this object was made, not an
    /// hour of the day.
    /// </summary>
    public readonly record struct Traveller(SceneryItem To, double Since, bool InCrowd = false);

    // The set of stops the last survey was taken from.
    private IReadOnlyList<StopPoint>? _stopsSeen;
}
