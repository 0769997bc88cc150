using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using WForms  = System.Windows.Forms;
using DrawingRect = System.Drawing.Rectangle;

namespace LocoSim.Services;

/// <summary>One display, described consistently in both currencies.</summary>
/// <param name="Name">Windows device name, \\.\DISPLAY1 — the stable identity.</param>
/// <param name="Number">1-based for people: Display 1, Display 2, …</param>
/// <param name="Primary">Windows’ primary monitor.</param>
/// <param name="Pixels">Physical pixels.</param>
/// <param name="WorkPixels">Physical pixels, excluding the taskbar.</param>
/// <param name="Scale">HiDPI factor (1, 1.25, 1.5, 2). Pixels = Units × Scale.</param>
public sealed record Display(string Name, int Number, bool Primary,
                             Rect Pixels, Rect WorkPixels, double Scale)
{
    /// <summary>WPF device-independent units — what a Window is sized in.</summary>
    public Rect Bounds     => Units(Pixels,     Scale);
    /// <summary>
    /// Same division as Bounds, so a work area at 1.5 scale of 2880×1680 px becomes 1920×1120
    /// units.
    /// </summary>
    public Rect WorkingArea => Units(WorkPixels, Scale);

    /// <summary>
    /// Divides every coordinate, position included, by one scale. Scale must be non-zero; ScaleOf
    /// never returns 0.
    /// </summary>
    public static Rect Units(Rect pixels, double scale)
        => new(pixels.X / scale, pixels.Y / scale, pixels.Width / scale, pixels.Height / scale);
}

/// <summary>
/// Enumerates displays and converts between pixels and WPF units — the one
/// place the two coordinate systems meet.
/// </summary>
public static class Screens
{
    /// <summary>A WinForms rectangle as a WPF Rect, in the same physical pixels.</summary>
    internal static Rect RectOf(DrawingRect r) => new(r.X, r.Y, r.Width, r.Height);

    // ── Per-monitor DPI ──
    [DllImport("user32.dll")] private static extern nint MonitorFromPoint(PointI pt, uint flags);
    /// <summary>
    /// Type 0 asks for the effective DPI, which already includes the user's scaling setting. A
    /// return of 0 means success.
    /// </summary>
    [DllImport("shcore.dll")] private static extern int  GetDpiForMonitor(nint monitor, int type,
                                        out uint dpiX, out uint dpiY);

    /// <summary>
    /// Matches the Win32 POINT layout of two 32-bit ints, so it can be passed by value.
    /// </summary>
    private struct PointI { public int X, Y; }

    /// <summary>A monitor’s own scale, from its effective DPI; 1 when it can’t be read.</summary>
    private static double ScaleOf(DrawingRect bounds)
    {
        // The P/Invoke can throw when a DLL or entry point is absent. Falling back to 1 keeps
        // enumeration working.
        try
        {
            // Samples the monitor's centre point. Flag 2 picks the nearest monitor, so a point
            // that lands on no monitor still yields a handle.
            nint h = MonitorFromPoint(new PointI { X = bounds.X + bounds.Width / 2,
                                                   Y = bounds.Y + bounds.Height / 2 }, 2);
            // 96 DPI is scale 1. For example, 144 DPI gives 1.5 and 120 gives 1.25. A reported 0
            // DPI is rejected so that Units never divides by zero.
            if (h != nint.Zero && GetDpiForMonitor(h, 0, out uint x, out _) == 0 && x > 0)
                return x / 96.0;
        }
        catch { }
        return 1;
    }

    /// <summary>Every monitor, ordered left to right then top to bottom, numbered from 1.</summary>
    public static IReadOnlyList<Display> All()
    {
        // No scaling is applied here, so Pixels stays in the same physical pixels WinForms
        // reports.
        // Numbering follows this sort rather than Windows' own display numbers, so Number can
        // change when monitors are rearranged.
        return WForms.Screen.AllScreens
            .OrderBy(s => s.Bounds.X).ThenBy(s => s.Bounds.Y)
            .Select((s, i) => new Display(s.DeviceName, i + 1, s.Primary,
                                          RectOf(s.Bounds), RectOf(s.WorkingArea), ScaleOf(s.Bounds)))
            .ToList();
    }

    /// <summary>Enumerate and resolve which of them this installation uses.</summary>
    public static IReadOnlyList<Display> Chosen()
    {
        var all = All();
        var ids = LoadChoice();
        // Saved names that no longer match a connected monitor are simply dropped.
        var chosen = all.Where(d => ids.Contains(d.Name)).ToList();
        // If none of the saved names is present, every monitor is used. The result is therefore
        // never empty while a monitor exists, which the Aggregate calls below rely on.
        return chosen.Count > 0 ? chosen : all;
    }

    /// <summary>The chosen set as ONE rectangle in physical pixels — the union
    /// of the chosen displays’ pixel rects.</summary>
    public static Rect WindowPixels()
        => Chosen().Select(d => d.Pixels).Aggregate(Rect.Union);

    /// <summary>
    /// Everything one caller needs, measured from one enumeration: the window
    /// rectangle; each chosen display in window coordinates ready to map to that
    /// display’s own canvas; and where the window sits on the desktop.
    /// </summary>
    public static (Rect window,
                   IReadOnlyList<Rect> displays,
                   System.Windows.Vector offset) Measure(double scale)
    {
        // This is the whole desktop, used only as the origin for the offset.
        var every = All().Select(d => d.Pixels).Aggregate(Rect.Union);
        var chosen = Chosen();
        // The window spans the union of the chosen monitors, including any gaps between them.
        var window = chosen.Select(d => d.Pixels).Aggregate(Rect.Union);
        // The primary display comes first when it is chosen. Work areas are shifted to be relative
        // to the window's top-left before scaling.
        var targets = chosen.OrderByDescending(d => d.Primary)
            .Select(d => Display.Units(new Rect(d.WorkPixels.X - window.Left,
                                                d.WorkPixels.Y - window.Top,
                                                d.WorkPixels.Width, d.WorkPixels.Height), scale))
            .ToList();
        // All three results are divided by the one caller-supplied scale rather than each
        // display's own scale. For example, window X 1920 against desktop X 0 at scale 2 gives an
        // offset of 960.
        return (Display.Units(window, scale), targets, (window.TopLeft - every.TopLeft) / scale);
    }

    // ── Which GPU drives each monitor ──
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DisplayDevice
    {
        /// <summary>
        /// Must be set to the struct size before the call, or Windows rejects it.
        /// </summary>
        public int Size;
        /// <summary>
        /// The fixed sizes mirror DISPLAY_DEVICEW: 32 characters for the name and 128 for each
        /// other string, so the marshalled size matches.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]  public string Name;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string Adapter;
        public int Flags;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string Id;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string Key;
    }
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern bool EnumDisplayDevices(string? device, uint number, ref DisplayDevice found, uint flags);

    /// <summary>Adapter behind each display, by device name. "Display 2 is the
    /// GTX" is answerable here — and nothing WPF or Windows.Forms can give.</summary>
    public static IReadOnlyDictionary<string, string> Adapters()
    {
        var map = new Dictionary<string, string>();
        // Walks adapters by index until Windows reports no more. The cap of 32 bounds the loop.
        for (uint n = 0; n < 32; n++)
        {
            var d = new DisplayDevice { Size = Marshal.SizeOf<DisplayDevice>() };
            if (!EnumDisplayDevices(null, n, ref d, 0)) break;
            // The device name is the same \\.\DISPLAYn string as Display.Name, so the two can be
            // joined. A duplicate name keeps the last adapter.
            map[d.Name] = d.Adapter;
        }
        return map;
    }

    /// <summary>The distinct adapters behind what’s chosen; "?" for a display
    /// whose adapter is unknown.</summary>
    public static IReadOnlyList<string> ChosenAdapters()
    {
        var map = Adapters();
        // Each unknown adapter maps to "?", and Distinct collapses several unknowns into one.
        return Chosen().Select(d => map.TryGetValue(d.Name, out var a) ? a : "?").Distinct().ToList();
    }

    // ── Selection, persisted by device name ──

    private static string ChoicePath => Path.Combine(LayoutStore.Folder, "screens.json");

    public static void SaveChoice(IEnumerable<string> names)
    {
        try { Directory.CreateDirectory(LayoutStore.Folder);
              // Stores a plain JSON array of device names. Write failures are swallowed, so the
              // choice may simply not persist.
              File.WriteAllText(ChoicePath, JsonSerializer.Serialize(names.ToList())); }
        catch { }
    }

    /// <summary>The saved device names; empty when nothing has been chosen yet,
    /// which <see cref="Chosen"/> takes as every monitor.</summary>
    private static HashSet<string> LoadChoice()
    {
        try
        {
            // A missing, unreadable or malformed file, or JSON null, all end up as an empty set,
            // meaning every monitor.
            if (File.Exists(ChoicePath) &&
                JsonSerializer.Deserialize<List<string>>(File.ReadAllText(ChoicePath)) is { } xs)
                return xs.ToHashSet();
        }
        catch { }
        return new HashSet<string>();
    }
}
