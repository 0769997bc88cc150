namespace LocoSim.Models
{
    /// Cargo at the farm and the factory. A factory makes supplies and wants
    /// grain. A farm makes grain and wants supplies. Wagons left standing
    /// at an industry's goods stop are worked there. What they carry that
    /// the industry wants is delivered, and they are loaded with what it
    /// makes. The counts here are deterministic.
    public sealed class Freight
    {
        /// One work at an industry, in game seconds.
        public const double WorkTime = 15;

        public Dictionary<Cargo, int> Delivered { get; } = new();
        /// <summary>
        /// Sum over all cargo kinds delivered.
        /// </summary>
        public int Total => Delivered.Values.Sum();
        public int Version { get; private set; }

        public static Cargo Makes(SceneryKind industry) => industry switch
        {
            SceneryKind.Factory => Cargo.Supplies, SceneryKind.Barn => Cargo.Grain, _ => Cargo.None,
        };

        public static Cargo Wants(SceneryKind industry) => industry switch
        {
            SceneryKind.Factory => Cargo.Grain, SceneryKind.Barn => Cargo.Supplies, _ => Cargo.None,
        };

        /// "grain" / "supplies" / "nothing".
        public static string NameOf(Cargo cargo) => cargo switch
        {
            Cargo.Grain => "grain", Cargo.Supplies => "supplies", _ => "nothing",
        };

        /// "the farm" / "the factory".
        public static string NameOf(SceneryKind industry)
            => industry == SceneryKind.Barn ? "the farm" : "the factory";

        /// The consist's freight in plain words, counting boxcars only:
        /// "empty", "3 grain", or "2 supplies, 2 grain".
        public static string Manifest(Train train)
        {
            var names = train.Cars.Where(c => c.Kind == CarKind.Boxcar)
                .GroupBy(c => c.Load).Where(g => g.Key != Cargo.None)
                .Select(g => $"{g.Count()} {NameOf(g.Key)}").ToList();
            return names.Count > 0 ? string.Join(", ", names) : "empty";
        }

        /// How many cars a train leaves at this industry. First choice is
        /// the run of boxcars at the back that carry what the industry
        /// wants and were not loaded here. Otherwise, if nothing was
        /// collected here and the train has three or more boxcars, it
        /// leaves two.
        public static int ToLeave(Train train, SceneryItem industry, bool collectedHere)
        {
            int cars = train.Cars.Count(c => c.Kind == CarKind.Boxcar);
            // The freight is taken from the back of the train.
            if (train.Cars.Count == 0 || train.Cars[^1].Kind != CarKind.Boxcar)
                return 0;   // no boxcar at the back
            var wants = Wants(industry.Kind);
            int wanted = 0;
            for (int i = train.Cars.Count - 1; i >= 0; i--)
            {
                var car = train.Cars[i];
                // The run stops at the first car that is not a boxcar, was loaded here, or carries
                // other cargo.
                if (car.Kind != CarKind.Boxcar || car.LoadedAt == industry
                    || car.Load != wants)
                    break;
                wanted++;
            }
            if (wanted > 0)
                return wanted;
            // Fallback of two cars is offered only on a first visit, and only when at least one
            // boxcar would remain.
            return !collectedHere && cars >= 3 ? 2 : 0;
        }

        /// Works every set of unpowered, standing wagons at a goods stop.
        /// After WorkTime, the wanted cargo is delivered and the boxcars
        /// are loaded with what the industry makes. The returned messages
        /// say what was delivered.
        public List<string> Work(Layout layout, Signalling signalling, double dt)
        {
            var news = new List<string>();
            foreach (var train in layout.Trains)
            {
                // Any move, power, or having no boxcar resets the work clock.
                if (train.Powered || train.Speed != 0 || !train.Cars.Any(c => c.Kind == CarKind.Boxcar))
                {
                    train.YardTime = 0;
                    continue;
                }
                var stop = signalling.GoodsStops.FirstOrDefault(s => train.Occupies(s.Piece));
                if (stop == null)
                {
                    train.YardTime = 0;
                    continue;
                }
                var industry = stop.Station;
                // Once everything has been worked, the timer is held as it stands rather than
                // reset.
                if (train.Cars.All(c => c.Kind != CarKind.Boxcar || c.LoadedAt == industry))
                    continue;   // everything here was already worked
                train.YardTime += dt;
                if (train.YardTime < WorkTime)
                    continue;
                var wanted = Wants(industry.Kind);
                int delivered = 0;
                // Every boxcar not loaded here is reloaded, wanted or not. Unwanted cargo is
                // swapped without being counted.
                foreach (var car in train.Cars.Where(c => c.Kind == CarKind.Boxcar && c.LoadedAt != industry))
                {
                    if (car.Load == wanted && wanted != Cargo.None)
                        delivered++;
                    car.Load = Makes(industry.Kind);
                    car.LoadedAt = industry;
                }
                if (delivered > 0)
                {
                    Delivered[wanted] = Delivered.GetValueOrDefault(wanted) + delivered;
                    layout.Ledger.Delivered(wanted, delivered,
                        train.Cars.Select(c => c.LeftBy).FirstOrDefault(n => n != null));
                    news.Add($"{(delivered == 1 ? "A wagon" : $"{delivered} wagons")} of {NameOf(wanted)} "
                        + $"delivered to {NameOf(industry.Kind)}, and loaded with {NameOf(Makes(industry.Kind))}.");
                }
                // Bumped after any work, even with nothing delivered, because loads changed.
                Version++;
            }
            return news;
        }

        /// Loads the delivered counts from a save.
        public void Restore(Dictionary<Cargo, int> counts)
        {
            Delivered.Clear();
            if (counts != null)
                foreach (var (cargo, count) in counts)
                    Delivered[cargo] = count;
            Version++;
        }
    }
}
