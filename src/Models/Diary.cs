namespace LocoSim.Models
{
    /// The day's diary, drawn every morning. It can hold three kinds of
    /// event: a crowd of fans to carry between two stations joined by
    /// track, a harvest of grain to bring from the farm to the factory, or
    /// engineering works that close a piece of line. Only what the layout
    /// can actually give is ever drawn.
    public sealed class Diary
    {
        public List<DayEvent> Events { get; } = new();
        public int Day { get; set; }
        public int Version { get; private set; }

        /// Morning: draw what the day may be. A crowd needs two stops joined
        /// by track and passenger seats to carry it. A harvest needs the
        /// farm, the factory, a goods train and two goods stops. Works need
        /// a stop on a line that has another way round. Up to three of
        /// these offers are drawn, in random order, and then sorted by hour.
        public void Plan(Layout layout, Signalling signalling, int day, Random random)
        {
            Events.Clear();
            Day = day;
            // Bumped on every replan so anything watching the diary sees the change even if the
            // same events come up.
            Version++;
            // One entry per station, not per stop: stops sharing a station collapse through
            // Distinct.
            var stations = layout.Scenery
                .Where(s => SceneryItem.IsStop(s.Kind))
                .Select(signalling.StationOf).Distinct().ToList();
            var offers = new List<Func<DayEvent?>>();
            // For each station, the lines its stops lie on. Two stations form a pair when any of
            // their lines overlap.
            var lines = stations.Select(s => (s, sides: signalling.Stops
                .Where(p => signalling.StationOf(p.Station) == s)
                .Select(p => layout.LineOf(p.Piece)).ToList())).ToList();
            // Self-join of all stations. Both orders of a pair are kept, so a crowd may run either
            // way.
            var pairs = lines.SelectMany(_ => lines, (a, b) => (a, b))
                .Where(ab => ab.a.s != ab.b.s
                    && ab.a.sides.Any(la => ab.b.sides.Any(lb => la.Overlaps(lb))))
                .Select(ab => (ab.a.s, ab.b.s)).ToList();
            // Seats counted only on powered passenger trains. Unpowered stock cannot carry the
            // crowd.
            int seats = layout.Trains.Where(t => t.Powered
                && t.Role == TrainRole.Passenger).Sum(Passengers.Seats);
            if (pairs.Count > 0 && seats > 0)
                offers.Add(() =>
                {
                    var (a, b) = pairs[random.Next(pairs.Count)];
                    // Crowd starts between 10 and 15 and lasts six hours, so it always ends by 21.
                    double start = 10 + random.Next(6);
                    return new DayEvent
                    {
                        Kind = EventKind.Crowd, At = a, To = b, Start = start,
                        End = start + 6, Count = Math.Clamp(seats / 4 / 10 * 10, 30, 80),
                    };
                });
            if (layout.Scenery.Any(s => s.Kind == SceneryKind.Barn)
                && layout.Scenery.Any(s => s.Kind == SceneryKind.Factory)
                && layout.Trains.Any(t => t.Powered && t.Role == TrainRole.Goods)
                && signalling.GoodsStops.Count >= 2)
            offers.Add(() => new DayEvent
            { Kind = EventKind.Harvest, Start = 6, End = 22, Count = 2 });
            // Works close a piece of line that has another way round
            // (closing a spur's only way in would strand it).
            var roads = signalling.Stops.Where(s => HasAnotherWay(layout, s.Piece)).ToList();
            if (roads.Count > 0)
                offers.Add(() =>
                {
                    var at = roads[random.Next(roads.Count)];
                    // Works start between 8 and 16 and last three hours.
                    double start = 8 + random.Next(9);
                    return new DayEvent
                    {
                        Kind = EventKind.Works, Piece = at.Piece, At = signalling.StationOf(at.Station),
                        Start = start, End = start + 3,
                    };
                });
            // Up to three offers, in random order, every morning.
            foreach (var offer in offers.OrderBy(_ => random.Next()).Take(3))
            {
                var drawn = offer();
                if (drawn != null)
                    Events.Add(drawn);
            }
            // Sorted by start so the HUD and Step see events in hour order.
            Events.Sort((a, b) => a.Start.CompareTo(b.Start));
        }

        /// Closing a piece still leaves a way through if its first two
        /// neighbours are joined some other way, over track of the same
        /// style.
        public static bool HasAnotherWay(Layout layout, PlacedTrack piece)
        {
            // Only track neighbours count. Distinct stops a piece linked twice to the same
            // neighbour from looking like two ends.
            var ends = piece.Links.OfType<PlacedTrack>().Distinct().ToList();
            // A dead end or lone piece has no way round.
            if (ends.Count < 2)
                return false;
            // The closed piece is marked seen so the search cannot pass through it.
            var seen = new HashSet<PlacedTrack> { piece, ends[0] };
            var stack = new Stack<PlacedTrack>();
            stack.Push(ends[0]);
            while (stack.Count > 0)
            {
                var at = stack.Pop();
                if (at == ends[1])
                    return true;
                foreach (var next in at.Links)
                    if (next != null && next.Style == piece.Style && seen.Add(next))
                        stack.Push(next);
            }
            return false;
        }

        /// Runs the diary up to the given hour. Events start and end on
        /// their hours, and works close and reopen their piece. A crowd or
        /// harvest counts as met once enough has been delivered. Returns
        /// the news for the player.
        public List<string> Step(Layout layout, double hour)
        {
            var news = new List<string>();
            foreach (var e in Events)
            {
                // Checked first, so an event whose whole window was skipped goes straight to Over
                // without starting or closing track.
                if (e.State == EventState.Coming && hour >= e.End)
                {
                    // Its hour has passed without it ever starting.
                    e.State = EventState.Over;
                    Version++;
                }
                if (e.State == EventState.Coming && hour >= e.Start && hour < e.End)
                {
                    e.State = EventState.On;
                    Version++;
                    switch (e.Kind)
                    {
                        case EventKind.Crowd:
                            // Progress counts only what arrives after this point, not earlier
                            // deliveries.
                            e.Baseline = layout.Passengers.CrowdArrived;
                            layout.Passengers.AddCrowd(e.At!, e.To!, e.Count);
                            news.Add($"{e.Count}"
                                + $" football fans have turned up at {Ledger.NameOf(layout, e.At)} for "
                                + $"{Ledger.NameOf(layout, e.To)}: get them there by "
                                + $"{DayEvent.Clock(e.End)}.");
                            break;
                        case EventKind.Harvest:
                            e.Baseline = layout.Freight.Delivered.GetValueOrDefault(Cargo.Grain);
                            news.Add($"The harvest is in at the farm: {e.Count} wagonloads of grain "
                                + $"wanted at the factory by {DayEvent.Clock(e.End)}.");
                            break;
                        case EventKind.Works:
                            e.WasClosed = e.Piece!.Closed;   // never reopen someone else's closure
                            e.Piece.Closed = true;
                            news.Add("Engineering works close a platform road at "
                                + $"{(e.At is null ? "the station" : Ledger.NameOf(layout, e.At))}"
                                + $" until {DayEvent.Clock(e.End)}: trains run past on the other road.");
                            break;
                    }
                    // An event never starts and gets judged in the same step.
                    continue;
                }
                // Met is checked before the end hour, so delivery finished at the last moment
                // still counts.
                if (e.State == EventState.On && Progress(layout, e) >= 1)
                {
                    e.State = EventState.Met;
                    e.Final = 1;
                    Version++;
                }
                else if (e.State == EventState.On && hour >= e.End)
                {
                    // Progress is read before State changes. After Missed, Progress returns Final.
                    e.Final = Progress(layout, e);   // what was delivered is still on the scoreboard
                    // Works cannot be met or missed. At their end they just finish.
                    e.State = e.Kind == EventKind.Works ? EventState.Over : EventState.Missed;
                    Version++;
                    if (e.Kind == EventKind.Works)
                    {
                        // Reopen only if this event did the closing.
                        if (!e.WasClosed)
                            e.Piece!.Closed = false;
                        news.Add("The engineering works at "
                            + $"{(e.At is null ? "the station" : Ledger.NameOf(layout, e.At))}"
                            + " are finished: the road is open again.");
                    }
                }
            }
            return news;
        }

        /// 0..1 for how far an event has got.
        public static double Progress(Layout layout, DayEvent e) => e.State switch
        {
            EventState.Met or EventState.Missed => e.Final,
            _ => e.Kind switch
            {
                EventKind.Crowd => (double)(layout.Passengers.CrowdArrived - e.Baseline) / e.Count,
                EventKind.Harvest => (double)(layout.Freight.Delivered.GetValueOrDefault(Cargo.Grain) - e.Baseline) / e.Count,
                _ => 0,
            },
        };

        /// The diary's goals for the HUD. Works are road work, not goals.
        public IEnumerable<Goal> Goals(Layout layout) => Events
            .Where(e => e.Kind != EventKind.Works)
            .Select(e =>
            {
                string name = e.Name(layout);
                return e.State switch
                {
                    EventState.Coming => new Goal(name, $"from {DayEvent.Clock(e.Start)}", 0),
                    EventState.Met => new Goal(name, "done", 1, false),
                    EventState.Missed => new Goal(name, "not in time", Progress(layout, e), true),
                    _ => new Goal(name,
                        e.Kind == EventKind.Crowd
                            ? $"{Math.Max(0, (int)(Progress(layout, e) * e.Count))} of {e.Count} there"
                            : $"{Math.Max(0, (int)Math.Round(Progress(layout, e) * e.Count))} of {e.Count} delivered",
                        Progress(layout, e)),
                };
            });
    }
}
