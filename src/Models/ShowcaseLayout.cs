using System.Windows;

namespace LocoSim.Models;

/// <summary>
/// A generated railway arranged to show the things the generator does: bridges in
/// different styles, an express service and a closed siding.
/// </summary>
public static class ShowcaseLayout
{
    public static readonly RailwayPlan Plan = new(RailwaySetting.Countryside, true, true, true, Busyness.RushHour,
        true, true, true, true, true, true, 1955, true, true, true, true, true);

    public static GeneratedRailway Create(Rect area)
    {
        // The result is changed in place after generation; the layout inside it is the one edited.
        GeneratedRailway generated = RailwayGenerator.Create(area, Plan);
        Layout layout = generated.Layout;

        MixBridges(layout);
        MakeExpress(layout);
        CloseSiding(layout);
        return generated;
    }

    /// <summary>Water crossings get truss, stone arch and girder bridges, in turn along the list.</summary>
    private static void MixBridges(Layout layout)
    {
        var styles = new[] { BridgeStyle.Truss, BridgeStyle.StoneArch, BridgeStyle.Girder };
        List<PlacedTrack> crossings = layout.Pieces
            .Where(p => p.Level == 0 && p.Style != TrackStyle.Monorail && Crosses(layout, p)).ToList();
        // Crossings are split into equal consecutive runs, one style per run; e.g. 6 crossings
        // give 2 truss, 2 stone arch and 2 girder. With fewer crossings than styles, only the
        // first styles are used.
        for (int i = 0; i < crossings.Count; i++)
            crossings[i].Bridge = styles[(int)(i * 1.0 / crossings.Count * Math.Min(crossings.Count, styles.Length))];

        // The raised high-speed line runs on stone arches.
        foreach (PlacedTrack p in layout.Pieces.Where(p => p.Level >= 1 && p.Style == TrackStyle.HighSpeed))
            p.Bridge = BridgeStyle.StoneArch;
    }

    /// <summary>True when any of five points along the piece lies over water.</summary>
    private static bool Crosses(Layout layout, PlacedTrack p) =>
        Enumerable.Range(0, 5).Any(i => layout.IsWater(p.Sample(0, p.Def.Routes[0].Length * i / 4.0).At));

    /// <summary>
    /// One automatic diesel passenger train becomes an express calling only at the
    /// station the first station belongs to.
    /// </summary>
    private static void MakeExpress(Layout layout)
    {
        List<SceneryItem> halts = layout.Scenery.Where(s => s.Kind == SceneryKind.Station).ToList();
        // With fewer than two stations there is nothing for an express to pass, so the layout is
        // left as generated.
        if (halts.Count < 2) return;

        SceneryItem terminus = Signalling.StationOf(halts, halts[0]);
        Train? express = layout.Trains.FirstOrDefault(t =>
            t.Powered && t.Auto && t.Kind == TrainKind.Diesel && t.Role == TrainRole.Passenger);
        if (express is null) return;

        // Replaces any calling list the train had with just this one station.
        express.CallsAt = new HashSet<SceneryItem> { terminus };
        express.Name = "Express";
    }

    /// <summary>
    /// The track behind a buffer stop that links to a turntable, farthest from the engine
    /// shed, is closed.
    /// </summary>
    private static void CloseSiding(Layout layout)
    {
        SceneryItem? shed = layout.Scenery.FirstOrDefault(s => s.Kind == SceneryKind.EngineShed);

        // Takes the first non-null link of each buffer stop, keeps those also linked to a
        // turntable, and picks the one farthest from the shed.
        PlacedTrack? branch = layout.Pieces
            .Where(p => p.Def.Id == "buffer")
            .Select(b => b.Links.FirstOrDefault(l => l is not null))
            .OfType<PlacedTrack>()
            .Where(p => p.Links.Any(l => l?.Def.IsTurntable == true))
            .OrderByDescending(p => shed is null ? 0 : (Middle(p) - shed.Pos).Length)
            .FirstOrDefault();
        if (branch is not null) branch.Closed = true;
    }

    private static Point Middle(PlacedTrack piece) => piece.Sample(0, piece.Def.Routes[0].Length / 2).At;
}
