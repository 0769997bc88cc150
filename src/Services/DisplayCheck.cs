/*
 * Gathers every monitor with its graphics adapter, whether it is on the table and its current
 * refresh rate, then turns that list into findings about what slows the table's drawing. Run reads
 * the live system through Screens, WPF's RenderCapability and the Win32 EnumDisplaySettings call;
 * Assess works only on the values handed to it, so it can be fed a made-up list of monitors. Each
 * check adds at most one finding, and the findings are sorted by health before the report is
 * built. Sentence helpers such as Short, Plural and ScreenNumbers shape the adapter names and
 * screen numbers inside the finding texts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Media;

namespace LocoSim.Services
{
    /// <summary>
    /// Checks the monitors and graphics adapters the table is drawn on, and reports what makes  <br />
    /// it draw slowly: a missing driver, software rendering, table screens spread across more   <br />
    /// than one adapter, or screens that differ in scale or refresh rate.
    /// </summary>
    public static class DisplayCheck
    {
        /// <summary>
        /// CharSet.Unicode makes the marshaler bind the wide-character export, so DevMode's strings
        /// must be Unicode as well.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "EnumDisplaySettings", CharSet = CharSet.Unicode)]
        private static extern bool EnumDisplaySettings(string device, int mode, ref DevMode found);

        /// <summary> Reads the monitors and works out whether each graphics card can draw the table well </summary>
        public static DisplayReport Run()
        {
            // Keyed by display name; a name missing from this lookup, or mapped to an empty
            // string, becomes "Unknown graphics", which IsIntegrated treats as not built-in.
            var adapters   = Screens.Adapters();
            // Put into a set so each monitor's OnTable flag is a single lookup by name.
            var chosen     = Screens.Chosen().Select(d => d.Name).ToHashSet();
            var monitors   = Screens.All()
                .Select(d => new CheckedMonitor(d,
                    adapters.TryGetValue(d.Name, out var a) && a.Length > 0 ? a : "Unknown graphics",
                    chosen.Contains(d.Name), HertzOf(d.Name)))
                .ToList();
            // WPF keeps the rendering tier in the high word of RenderCapability.Tier, so shifting
            // by 16 leaves 0 (software), 1 (partial) or 2 (full hardware).
            int tier       = RenderCapability.Tier >> 16;
            return Assess(monitors, tier);
        }

        /// <summary> Turns the monitors LocoSim found, and how well WPF is drawing, into findings </summary>
        public static DisplayReport Assess(IReadOnlyList<CheckedMonitor> monitors, int renderTier)
        {
            var findings = new List<DisplayFinding>();
            // Adapters across all monitors, used to tell whether a faster card is present
            // elsewhere; cards below counts only the table's adapters.
            var adapters = monitors.Select(m => m.Adapter).Distinct().ToList();
            var table    = monitors.Where(m => m.OnTable).ToList();
            var cards    = table.Select(m => m.Adapter).Distinct().ToList();

            // Checks every monitor, not only table ones, since a missing driver on any screen is
            // reported.
            if (monitors.Any(m => m.Adapter.Contains("Basic Display", StringComparison.OrdinalIgnoreCase)
                               || m.Adapter.Contains("Basic Render",  StringComparison.OrdinalIgnoreCase)))
                findings.Add(new DisplayFinding(DisplayHealth.Poor,
                    "A screen has no graphics driver",
                    "Windows is using its basic display driver, which draws everything without the graphics card's help.",
                    "Install the graphics card's driver (from NVIDIA, AMD or Intel, or Windows Update), then restart LocoSim."));

            // Tier 2 is full hardware drawing; 0 and 1 get one finding whose detail depends on
            // which.
            if (renderTier < 2)
                findings.Add(new DisplayFinding(DisplayHealth.Poor,
                    "Drawing without the graphics card",
                    renderTier == 0
                        ? "WPF is drawing the table in software: every frame is worked out by the processor."
                        : "WPF is only partly using the graphics card.",
                    "Update the graphics driver. Over Remote Desktop this is expected: run LocoSim on the computer itself."));

            if (cards.Count > 1)
            {
                // false sorts before true, so a dedicated card wins first, then the card with more
                // table screens. Example: screens 1 and 2 on Intel UHD and screen 3 on an NVIDIA
                // card gives the NVIDIA card as best, with 1 and 2 as the ones to move.
                var best = cards.OrderBy(a => IsIntegrated(a)).ThenByDescending(a => table.Count(m => m.Adapter == a)).First();
                var onBest = table.Where(m => m.Adapter == best).ToList();
                var onOther = table.Where(m => m.Adapter != best).ToList();
                // With the example above this reads like "NVIDIA GeForce RTX 3060: screen 3; Intel
                // UHD Graphics 630: screens 1 and 2".
                string spread = string.Join("; ", cards.Select(a => $"{Short(a)}: screen{Plural(table.Count(m => m.Adapter == a))} {
                    ScreenNumbers(table.Where(m => m.Adapter == a))}"));
                // The last argument, Keep, names the screens already on the best card.
                findings.Add(new DisplayFinding(DisplayHealth.Poor,
                    $"The table spans {cards.Count} graphics adapters",
                    spread + ". Every frame is drawn on one adapter and copied to the other, "
                           + "so the table runs slowly whatever it shows - measured on a table like "
                           + "this, LocoSim's own work was 3-6 ms of each 60-80 ms frame.",
                    $"Plug screen{Plural(onOther.Count)} {ScreenNumbers(onOther)} into the {Short(best)} "
                      + $"too, so every table screen is on one card. Or take screen{Plural(onOther.Count)} "
                      + $"{ScreenNumbers(onOther)} off the table (the button below, or the workshop's World tab).",
                    onBest.Select(m => m.Display.Name).ToList()));
            }
            else if (cards.Count == 1 && IsIntegrated(cards[0]) && adapters.Any(a => !IsIntegrated(a)))
            {
                // Only reached when the whole table is on one built-in adapter; the first
                // dedicated adapter among all monitors is named as the place to move it.
                string other = adapters.First(a => !IsIntegrated(a));
                findings.Add(new DisplayFinding(DisplayHealth.Fair,
                    "The table is on the built-in graphics",
                    $"Its screen{Plural(table.Count)} {ScreenNumbers(table)} {(table.Count == 1 ? "is" : "are")} plugged into "
                      + $"the processor's {Short(cards[0])}, while the {Short(other)} drives the others.",
                    $"Plug the table's screen{Plural(table.Count)} into the {Short(other)}: it draws far faster."));
            }

            // Distinct scales among table screens only; the detail then lists every table screen,
            // with Scale formatted as a percentage.
            var scales = table.Select(m => m.Display.Scale).Distinct().ToList();
            if (scales.Count > 1)
                findings.Add(new DisplayFinding(DisplayHealth.Fair,
                    "The table's screens are scaled differently",
                    string.Join("; ", table.Select(m => $"screen {m.Display.Number} at {m.Display.Scale:P0}"))
                      + ". One window draws at one scale, so the track looks bigger or smaller on some "
                      + "screens than the rest of Windows does.",
                    "Set the table's screens to the same scale in Windows' Display settings (Scale and layout)."));

            // A rate of 0 means it could not be read, so those screens are left out and cannot
            // cause a mismatch on their own.
            var hz = table.Where(m => m.Hertz > 0).Select(m => m.Hertz).Distinct().ToList();
            if (hz.Count > 1)
                findings.Add(new DisplayFinding(DisplayHealth.Fair,
                    "The table's screens refresh at different rates",
                    string.Join("; ", table.Where(m => m.Hertz > 0).Select(m => $"screen {m.Display.Number} at {m.Hertz} Hz"))
                      + ". Windows paces the table to one of them, so trains can judder a little on the others.",
                    "Set the table's screens to the same refresh rate in Windows' Display settings (Advanced display)."));

            // Descending DisplayHealth order, the same ordering DisplayReport.Health takes the Max
            // of.
            findings.Sort((a, b) => b.Health.CompareTo(a.Health));
            return new DisplayReport(monitors, adapters, findings, renderTier);
        }

        /// <summary> Graphics built into a processor (Intel UHD / Iris, AMD Radeon Graphics) </summary>
        public static bool IsIntegrated(string adapter) =>
            adapter.Contains("Intel", StringComparison.OrdinalIgnoreCase) && !adapter.Contains("Arc", StringComparison.OrdinalIgnoreCase)
            || adapter.Contains("Basic Display", StringComparison.OrdinalIgnoreCase)
            || adapter.Contains("Basic Render",  StringComparison.OrdinalIgnoreCase)
            || adapter.Trim().Equals("AMD Radeon(TM) Graphics", StringComparison.OrdinalIgnoreCase);

        /// <summary> A GPU's name without the trademark glyphs, for a sentence </summary>
        public static string Short(string adapter) => adapter.Replace("(R)", "").Replace("(TM)", "").Replace("  ", " ").Trim();

        /// <summary> "screen" or "screens" </summary>
        private static string Plural(int n) => n == 1 ? "" : "s";

        /// <summary> The screens' numbers, for a sentence </summary>
        internal static string ScreenNumbers(IEnumerable<CheckedMonitor> ms) => Numbers(ms.Select(m => m.Display.Number));

        /// <summary> "1", "1 and 2" or "1, 2 and 3" </summary>
        private static string Numbers(IEnumerable<int> numbers)
        {
            var n = numbers.Select(x => x.ToString()).ToList();
            // Joins all but the last with commas and adds the last with "and": [1, 2, 3] gives "1,
            // 2 and 3", [4] gives "4" and an empty list gives "".
            return n.Count > 1 ? string.Join(", ", n.Take(n.Count - 1)) + " and " + n[^1] : string.Concat(n);
        }

        /// <summary> The refresh rate Windows has the screen running at now, or 0 if it cannot be read </summary>
        private static int HertzOf(string device)
        {
            // Any failure of the native call ends in 0, the same value as an unreadable rate.
            try
            {
                // The API reads Size to know which layout it was given, so it is set to this
                // struct's marshaled size before the call.
                var dm = new DevMode { Size = (short)Marshal.SizeOf<DevMode>() };
                // Mode -1 asks for the current settings; a frequency of 0 or 1 stands for the
                // hardware default rather than a real rate, so it is reported as 0.
                return EnumDisplaySettings(device, -1, ref dm) && dm.DisplayFrequency > 1 ? dm.DisplayFrequency : 0;
            }
            catch (Exception) { return 0; }
        }

        /// <summary>
        /// Marshaled field by field into the display form of the Win32 DEVMODE structure, so field
        /// order and widths must stay as they are or DisplayFrequency is read from the wrong
        /// offset.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct DevMode
        {
            /// <summary>
            /// Fixed 32-character buffer, matching the native structure's inline array; a plain
            /// string marshaling here would shift every later field.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public string DeviceName;
            public short SpecVersion;
            public short DriverVersion;
            public short Size;
            public short DriverExtra;
            public int Fields;
            /// <summary>
            /// These position and output fields take the place the structure shares with printer
            /// settings, in its display form.
            /// </summary>
            public int PositionX;
            public int PositionY;
            public int DisplayOrientation;
            public int DisplayFixedOutput;
            public short Color;
            public short Duplex;
            public short YResolution;
            public short TTOption;
            public short Collate;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public string FormName;
            public short LogPixels;
            public int BitsPerPel;
            public int PelsWidth;
            public int PelsHeight;
            public int DisplayFlags;
            public int DisplayFrequency;
            public int ICMMethod;
            public int ICMIntent;
            public int MediaType;
            public int DitherType;
            public int Reserved1;
            public int Reserved2;
            public int PanningWidth;
            public int PanningHeight;
        }
    }
}
