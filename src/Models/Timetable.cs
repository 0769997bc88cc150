namespace LocoSim.Models;

/// <summary>
/// How on time the railway is. Each time a train leaves a station the dispatcher times the lap since
/// it last left that station, and books its next call there one lap (with a little slack) later; the
/// train's lateness is how far past its booked time it left. The lap time is taken once and only
/// revised upwards when the train is running late.
/// </summary>
public sealed class Timetable
{

    /// The dispatcher allows a little over a train's measured lap time and rounds each booking up
    /// to whole steps rather than to the minute.
    private const double Slack = 1.1, Round = 5;
    /// <summary>
    /// Lateness in minutes above which a longer measured lap may replace the known one.
    /// </summary>
    public const double OnTimeWithin = 2;

    private readonly Dictionary<(Train Train, SceneryItem Station), double> _due = [];
    private readonly Dictionary<(Train Train, SceneryItem Station), double> _lastAway = [];
    private readonly Dictionary<Train, double> _roundTrip = [];
    private readonly Dictionary<Train, double> _late = [];

    /// Bumps when an engine's schedule changes, so the panels that show it know to rebuild.
    public int Version { get; private set; }

    public void Clear()
    {
        _due.Clear(); _lastAway.Clear(); _roundTrip.Clear(); _late.Clear();
        Version++;
    }

    public double? Due(Train train, SceneryItem station) =>
        _due.TryGetValue((train, station), out var t) ? t : null;

    public double? Late(Train train) => _late.TryGetValue(train, out var l) ? l : null;

    /// The station a train is due at next, and when.
    public (double At, SceneryItem Station)? NextFor(Train train)
    {
        var next = _due.Where(d => d.Key.Train == train).OrderBy(d => d.Value).FirstOrDefault();
        // With no booking, FirstOrDefault gives a default pair whose Train is null, which is how
        // "none" is detected.
        return next.Key.Train is not null ? (next.Value, next.Key.Station) : null;
    }

    /// A train has left a station (first stop included).
    public void Departed(Train train, SceneryItem station, double now)
    {
        var key = (train, station);
        // Null when this train has never left this station, so the first departure there cannot
        // time a lap.
        double? away = _lastAway.TryGetValue(key, out var la) ? now - la : null;
        _lastAway[key] = now;
        // Lateness is never negative: an early departure, or one with no booking, counts as 0.
        var late = _due.TryGetValue(key, out var d) ? Math.Max(0, now - d) : 0;

        // A station never left before cannot have been timed, and a very short interval is not
        // a lap. A real interval is taken at face value the first time, then only ever grows, and
        // only while the train is running late: the train's old bookings are then dropped.
        if (away is > Round)
        {
            // The lap gets its slack and is rounded up to whole steps, e.g. 20 measured becomes
            // 22, then 25.
            var trip = Up(away.Value * Slack);
            if (!_roundTrip.TryGetValue(train, out var known)) _roundTrip[train] = trip;
            else if (late > OnTimeWithin && trip > known)
            {
                _roundTrip[train] = trip;
                // Bookings made with the shorter lap are dropped, so every station is booked
                // afresh from this departure.
                foreach (var k in _due.Keys.Where(k => k.Train == train).ToList()) _due.Remove(k);
            }
        }

        // A train with no known lap gets no booking and no lateness entry yet.
        if (_roundTrip.TryGetValue(train, out var lap))
        {
            _late[train] = late;
            // Carry the train's schedule forward: each call comes one round trip after the last,
            // moved on by further laps until it lies ahead of now.
            if (_due.TryGetValue(key, out var prev))
            {
                // With 100 booked, a 30 lap and now at 160: 130 and 160 are both under 165, so the
                // call is booked at 190.
                var due = prev + lap;
                while (due < now + Round) due += lap;
                _due[key] = due;
            }
            else _due[key] = Up(now + lap);
        }
        Version++;
    }

    /// <summary>
    /// Rounds up to a multiple of Round: 23 becomes 25, while 20 stays 20.
    /// </summary>
    private static double Up(double minutes) => Math.Ceiling(minutes / Round) * Round;

    /// The trains due at a station, soonest first.
    public List<(double At, Train Train, double Late)> Board(
        SceneryItem station, IEnumerable<Train> trains, int count)
    {
        // Bookings for trains not in the given list are left off the board.
        var running = trains.ToHashSet();
        return _due
            .Where(d => d.Key.Station == station && running.Contains(d.Key.Train))
            .Select(d => (d.Value, d.Key.Train, _late.GetValueOrDefault(d.Key.Train)))
            .OrderBy(d => d.Value)
            .Take(count)
            .ToList();
    }

    /// Timetable minutes are the day's clock minutes.
    public static string Clock(double minutes) => DayNight.Clock(minutes / 60.0);

    /// One timetable minute is one clock minute, and a whole day of 1440 clock minutes lasts
    /// 600 simulation seconds: ten playing minutes.
    public static double ToSeconds(double minutes) => minutes * DayNight.DayLength / 1440;
}
