using System.Globalization;
using System.Windows;
using System.Windows.Media;
using LocoSim.Models;

namespace LocoSim.Rendering;

/// <summary>
/// Departure boards, one per station, drawn in the classic airport-board style: a dark panel of amber
/// lines under the station's name. It reuses Timetable.Board, so the same programme that drives the
/// station clock drives the boards.
/// </summary>
public static class BoardRenderer
{
    static readonly Typeface Face = new(new FontFamily("Consolas"), FontStyles.Normal,
        FontWeights.SemiBold, FontStretches.Normal);

    static readonly Brush Amber = Paint.Brush(0xFFC64A, 255);
    static readonly Brush Late = Paint.Brush(0xFF7A45, 255);
    static readonly Brush Dim = Paint.Brush(0x9A8A60, 255);

    static CultureInfo Inv => CultureInfo.InvariantCulture;

    public static void DrawAll(DrawingContext dc, Layout layout, Timetable timetable, Signalling signalling, double pixelsPerDip)
    {
        foreach (var station in layout.Scenery.Where(s => s.Kind == SceneryKind.Station))
            Draw(dc, layout, station, Ledger.NameOf(layout, station).ToUpperInvariant(),
                timetable.Board(signalling.StationOf(station), layout.Trains, 3),
                layout.Passengers.WaitingAt(signalling.StationOf(station)), pixelsPerDip);
    }

    // The render only lays the board out: which station it belongs to, the three lines it shows and
    // how many are waiting all arrive already resolved, so this takes what it draws rather than the world.
    static void Draw(DrawingContext dc, Layout layout, SceneryItem station, string title,
        List<(double when, Train who, double lateBy)> lines, int waiting, double ppd)
    {
        // The board hangs a little offset from the station's line, so that it is never underneath
        // a train standing at the platform: it goes on whichever side lies further from any track.
        Point sp = station.Pos;
        // Tries a spot 76 units to each side of the station, 6 back along its heading, and keeps
        // the one whose nearest track is furthest away; a spot with no track within 80 counts as
        // 80, so open ground wins.
        Point hang = new[] { 76.0, -76 }
            .Select(x => sp + (Vector)Geo.Rotate(new Point(x, -6), station.Rotation))
            .OrderByDescending(p => layout.NearestTrack(p, 80)?.Item4 ?? 80).First();

        // One 13-unit header plus 9 per line, with at least one line so the empty notice still
        // fits: three trains give 13 + 27 = 40.
        double h = 13 + 9 * Math.Max(1, lines.Count);
        var rect = new Rect(hang.X - 48, hang.Y - h / 2, 96, h);

        dc.DrawRoundedRectangle(Paint.Brush(0x0E141C, 235),
            Paint.Pen(0x3A4652, 1.0, 255), rect, 2.5, 2.5);

        Text(dc, title, new Point(rect.X + 4, rect.Y + 2), Dim, 7, ppd);
        if (waiting > 0)
            Text(dc, $"{waiting} waiting", new Point(rect.X + 56, rect.Y + 2.5), Dim, 6.5, ppd);

        if (lines.Count == 0)
        {
            Text(dc, "timetable being drawn up", new Point(rect.X + 4, rect.Y + 12), Dim, 6.5, ppd);
            return;
        }

        for (int i = 0; i < lines.Count; i++)
        {
            var (when, train, late) = lines[i];
            // Rows start 12 below the top and step 9 apart, matching the 9 per line allowed for in
            // the height.
            double y = rect.Y + 12 + i * 9;
            // Up to 2 late still reads as on time, so small slips do not turn a line red.
            bool onTime = late <= 2;
            Text(dc, Timetable.Clock(when), new Point(rect.X + 4, y), Amber, 7.5, ppd);
            Text(dc, train.Name, new Point(rect.X + 30, y), Amber, 7.5, ppd);
            // The lateness is rounded to a whole number for display, with no unit shown.
            Text(dc, onTime ? "on time" : $"{late:0} late", new Point(rect.X + 70, y), onTime ? Amber : Late, 6.5, ppd);
        }
    }

    /// <summary>
    /// One board per terminal, drawn beside it, the way the station boards hang beside their platforms.
    /// Arrivals are listed first, then departures, each ordered by flight phase.
    /// </summary>
    public static void DrawFlights(DrawingContext dc, Layout layout, double ppd)
    {
        Airports air = layout.Airports;
        foreach (var terminal in layout.Scenery.Where(s => s.Kind == SceneryKind.Terminal))
        {
            // Sorting on the Departing flag puts arrivals (false) before departures (true); within
            // each, flights follow the order of their phase. Only the first five after that
            // ordering are shown.
            List<Aircraft> flights = air.Planes
                .Where(p => ReferenceEquals(p.Terminal, terminal))
                .OrderBy(p => p.Departing)
                .ThenBy(p => p.Phase)
                .Take(5).ToList();
            // A terminal missing from ToFly counts as nobody waiting, which hides the count.
            int waiting = air.ToFly.GetValueOrDefault(terminal);

            // Terminal boards sit 176 out along the terminal's own heading rather than choosing a
            // side clear of track like the station boards.
            Point at = terminal.Pos + (Vector)Geo.Rotate(new Point(176, 0), terminal.Rotation);
            double h = 13 + 9 * Math.Max(1, flights.Count);
            var rect = new Rect(at.X - 75, at.Y - h / 2, 150, h);

            dc.DrawRoundedRectangle(Paint.Brush(0x0E141C, 235),
                Paint.Pen(0x3A4652, 1.0, 255), rect, 2.5, 2.5);
            Text(dc, "FLIGHTS", new Point(rect.X + 4, rect.Y + 2), Dim, 7, ppd);
            if (waiting > 0)
                Text(dc, $"{waiting} waiting to fly", new Point(rect.X + 82, rect.Y + 2.5), Dim, 6.5, ppd);

            if (flights.Count == 0)
            {
                Text(dc, "no flights just now", new Point(rect.X + 4, rect.Y + 12), Dim, 6.5, ppd);
                continue;
            }

            // Same shape as a station board: flight number, the city it is to or from, and where it is.
            for (int i = 0; i < flights.Count; i++)
            {
                Aircraft p = flights[i];
                double y = rect.Y + 12 + i * 9;
                Text(dc, p.Flight, new Point(rect.X + 4, y), Amber, 7.5, ppd);
                Text(dc, (p.Departing ? "to " : "from ") + p.City, new Point(rect.X + 36, y), Amber, 7.5, ppd);
                // Departing flights are drawn in the late colour whatever their status, so they
                // stand apart from arrivals.
                Text(dc, StatusOf(p), new Point(rect.X + 104, y), p.Departing ? Late : Amber, 6.5, ppd);
            }
        }
    }

    static string StatusOf(Aircraft p) => p.Phase switch
    {
        FlightPhase.Approach => "landing",
        FlightPhase.Rollout => "landed",
        FlightPhase.TaxiIn => "taxiing in",
        FlightPhase.AtGate => p.Stage switch { 0 => "arrived", 1 => "turning round", 2 => "boarding", _ => "closed" },
        FlightPhase.Takeoff or FlightPhase.Climb => "departed",
        _ => "departing",
    };

    static void Text(DrawingContext dc, string text, Point at, Brush brush, double size, double ppd)
        => dc.DrawText(new FormattedText(text, Inv, FlowDirection.LeftToRight, Face, size, brush, ppd), at);
}
