namespace LocoSim.Models
{
    /// The day's light. Darkness and the warm tint depend only on the clock
    /// hour, so they are deterministic and never use wall time or chance.
    /// Darkness is a scrim laid over the view. It is not a time of day, and
    /// the clock and schedules are unchanged by it. From 8am to 5pm it is
    /// full day (level 0).
    public static class DayNight
    {
        /// <summary>
        /// Game seconds per day, judging by the WorkTime unit.
        /// </summary>
        public const double DayLength = 600;
        private const double NightShade = 0.66;
        private const double DuskShade = 0.2;

        /// Darkness 0 (light) .. 1 (night), from the clock hour. Smooth, so
        /// the lamps fade rather than pop.
        public static double Darkness(double hour)
        {
            hour = Wrap(hour);
            // Ends inclusive: exactly 8.0 and 17.0 are full light.
            if (hour >= 8 && hour <= 17) return 0;              // 8am-5pm: light
            // Eased over three hours. At 18.5, t=0.5 and darkness is 0.5.
            if (hour > 17 && hour < 20) return Geo.Smooth((hour - 17) / 3);   // dusk
            if (hour > 5 && hour < 8) return 1 - Geo.Smooth((hour - 5) / 3);  // dawn
            return 1;                                           // night
        }

        /// How gold the dusk/dawn scrim is.
        public static double Warmth(double hour)
        {
            hour = Wrap(hour);
            // Sine peaks mid-dusk, about 18.5, and is 0 at both ends, so the gold comes and goes.
            if (hour > 17 && hour < 20) return Math.Sin(Math.PI * (hour - 17) / 3);  // dusk gold
            if (hour > 5 && hour < 8) return Math.Sin(Math.PI * (hour - 5) / 3);    // dawn gold
            return 0;
        }

        /// The scrim level, in steps: darkness in twelfths and warmth in
        /// sixths.
        public static (double Dark, double Warmth) Level(double hour) =>
            (Math.Round(Darkness(hour) * 12) / 12, Math.Round(Warmth(hour) * 6) / 6);

        /// The one scrim colour for a level. It is night blue by darkness
        /// and shifted toward gold by warmth. The gold's share falls as the
        /// scrim darkens.
        public static System.Windows.Media.Color Shade((double Dark, double Warmth) level)
        {
            var night = System.Windows.Media.Color.FromRgb(10, 20, 48);
            var gold = System.Windows.Media.Color.FromRgb(154, 72, 20);
            // Gold share fades as the scrim darkens. At full dark only 30% of the warmth is left.
            double goldShare = level.Warmth * (1 - level.Dark * 0.7);
            byte Mix(byte a, byte b) => (byte)(a + (b - a) * goldShare);
            return System.Windows.Media.Color.FromArgb(
                (byte)(Math.Clamp(NightShade * level.Dark + DuskShade * level.Warmth
                    * (1 - level.Dark), 0, 1) * 255),
                Mix(night.R, gold.R), Mix(night.G, gold.G), Mix(night.B, gold.B));
        }

        /// The hour as 24h "HH:mm" for the clock.
        public static string Clock(double hour)
        {
            // Rounding can give 1440 at 23:59:30 and later. The % 1440 wraps that to 00:00.
            int minutes = (int)Math.Round(Wrap(hour) * 60) % 1440;
            return $"{minutes / 60:00}:{minutes % 60:00}";
        }

        /// <summary>
        /// Double modulo keeps negative hours in 0..24. For example -1 gives 23.
        /// </summary>
        public static double Wrap(double hour) => ((hour % 24) + 24) % 24;
    }
}
